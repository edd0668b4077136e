/*
 * Tracks the peak sample of each second in a ring of HoldS slots, and publishes the loudest of
 * them in decibels along with a silence flag that is read from other threads.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Peak level of the capture over the last few seconds, and whether it has gone silent — not a calibrated meter.</summary>
public sealed class InputLevel
{
    public const int HoldS = 5;          // callbacks must show silence for this long before Silent
    public const double SilentDb = -60;  // a held peak below this counts as silent

    private readonly int _fs;
    private readonly float[] _peaks = new float[HoldS];
    private int _filled, _next, _inSecond;
    private float _peak;
    private double _lastDb = double.NegativeInfinity;
    private volatile bool _silent;

    public InputLevel(int sampleRate) => _fs = Math.Max(1, sampleRate);

    public bool Silent => _silent;
    public double PeakDb => Volatile.Read(ref _lastDb);

    /// <summary>One capture callback's samples — in the audio callback; takes the floats, not the device's buffer.</summary>
    public void Feed(float[] x)
    {
        foreach (var s in x)
        {
            var a = Math.Abs(s);
            if (a > _peak) _peak = a;
            // A second is counted in samples, not callbacks, so buffers of any size fill the slots
            // evenly.
            if (++_inSecond < _fs) continue;
            _peaks[_next] = _peak; _next = (_next + 1) % HoldS;
            if (_filled < HoldS) _filled++;
            _inSecond = 0; _peak = 0;
            // Only filled slots count, so in the first seconds the peak covers just the seconds
            // seen so far.
            float m = 0; for (int i = 0; i < _filled; i++) m = Math.Max(m, _peaks[i]);
            var db = m > 0 ? 20 * Math.Log10(m) : double.NegativeInfinity;
            Volatile.Write(ref _lastDb, db);
            // Silence needs all HoldS seconds filled. For example, a peak of 0.0005 gives about
            // -66 dB and counts as silent.
            _silent = _filled == HoldS && db < SilentDb;
        }
    }
}
