/*
 * Keeps the most recent audio in a fixed ring of 16-bit samples at 8 kHz. Push resamples incoming
 * float audio and writes it at _n modulo the ring length, overwriting the oldest samples, and
 * Extract copies a time range back out. Times are session seconds, where sample i sits at startS +
 * i / 8000. The lock guards the ring and counter that Push, Extract and the time properties share.
 */
namespace CwDecoder.Core.Samples;

/// <summary>Ring of recent audio resampled to 8 kHz mono (SSB filtering keeps
/// everything below 4 kHz, so this loses nothing). 30 min ≈ 29 MB as short.</summary>
public sealed class SampleBuffer
{
    public const int Fs = 8000;
    public const double DefaultMaxS = 1800;

    readonly short[] _ring;
    readonly StreamResampler _rs;
    long _n;                    // samples pushed total
    readonly double _startS;
    readonly object _lock = new();

    public SampleBuffer(int fsIn, double maxS = DefaultMaxS, double startS = 0)
    {
        // Capacity is maxS seconds at 8 kHz but never less than one second; 1800 s gives
        // 14,400,000 samples.
        _ring = new short[Math.Max(Fs, (int)(maxS * Fs))];
        _rs = new StreamResampler(fsIn, Fs);
        _startS = startS;
    }

    public double MaxS => _ring.Length / (double)Fs;
    public double NewestS { get { lock (_lock) return _startS + _n / (double)Fs; } }
    public double OldestS
    {
        get
        {
            // Once more samples than the capacity have been pushed, the oldest kept sample is at
            // index _n − capacity.
            lock (_lock) return _startS + Math.Max(0, _n - _ring.Length) / (double)Fs;
        }
    }

    /// <summary>Feed mono audio at the input rate.</summary>
    public void Push(ReadOnlySpan<float> x)
    {
        // Resampling runs before the lock is taken; only the writes into the ring are locked.
        var y = _rs.Feed(x);
        lock (_lock)
        {
            var cap = _ring.Length;
            foreach (var v in y)
            {
                // Scales floats in [−1, 1] to 16 bits and clamps the rest, so 1.2 is stored as
                // 32767.
                _ring[_n % cap] = (short)Math.Clamp(Math.Round(v * 32767.0), short.MinValue, short.MaxValue);
                _n++;
            }
        }
    }

    /// <summary>Copy [t0, t1) in session seconds; clipped to what's still buffered.</summary>
    public short[] Extract(double t0, double t1)
    {
        lock (_lock)
        {
            // Converts session times to sample indices, raising a to the oldest kept sample and
            // lowering b to the newest. Example: startS 100, t0 100.5 and t1 101 give samples 4000
            // to 8000, if they are still buffered.
            long a = Math.Max(Math.Max(0, _n - _ring.Length), (long)Math.Floor((t0 - _startS) * Fs));
            long b = Math.Min(_n, (long)Math.Ceiling((t1 - _startS) * Fs));
            // An empty or reversed range, or one already overwritten, returns an empty array.
            if (b <= a) return [];
            var r = new short[b - a];
            var cap = _ring.Length;
            for (var i = a; i < b; i++) r[i - a] = _ring[i % cap];
            return r;
        }
    }
}
