/*
 * Set picks the source tone and phase step and narrows the post-filter. Process mixes each block
 * with a running cosine and then bandpasses it, carrying the phase from one call to the next.
 */
using CwDecoder.Core.Audio;

namespace CwDecoder.Core.Dsp;

// Moves a tracked tone from its real pitch to the decoder's working tone.
// Multiplying by cos forms two images, one at the sum and one at the
// difference of the frequencies; the bandpass around the working tone keeps
// the difference image. Tones at or below 1000 Hz are passed unchanged.
public sealed class ToneShift
{
    public const double TargetHz = 600, MinFromHz = 1000;
    private readonly int _fs;
    private readonly CwBandpass _post;
    /// <summary>
    /// Set replaces the whole record in one write, and Process reads it once per call, so one block
    /// never mixes the old tone with the new step.
    /// </summary>
    private volatile State _st = new(0, 0);
    private double _phase;

    public ToneShift(int fs, double fromHz = 0, double widthHz = 300)
    {
        _fs = fs;
        _post = new CwBandpass(fs, TargetHz, Math.Max(widthHz, 100));
        Set(fromHz, widthHz);
    }

    public double FromHz => _st.FromHz;
    public double OffsetHz => _st.FromHz > 0 ? _st.FromHz - TargetHz : 0;

    public void Set(double fromHz, double widthHz)
    {
        // A tone is shifted only above 1000 Hz and with its upper band edge more than 50 Hz below
        // Nyquist; otherwise it is 0, and Process passes audio through.
        double f = fromHz > MinFromHz && fromHz + widthHz / 2 < _fs / 2 - 50 ? fromHz : 0;
        double off = f > 0 ? f - TargetHz : 0;
        // The bandpass after the mixer is kept narrower than the gap to the
        // sum image, so that image does not reach the decoder.
        if (f > 0) _post.Set(TargetHz, Math.Clamp(widthHz * 1.2, 100, Math.Max(100, 2 * off - widthHz)));
        _st = new State(f, 2 * Math.PI * off / _fs);
    }

    public float[] Process(float[] x)
    {
        var s = _st;
        if (s.FromHz <= 0) return x;
        var y = new float[x.Length];
        double ph = _phase, dphi = s.Dphi;
        for (int k = 0; k < x.Length; k++)
        {
            // The factor 2 restores the amplitude, since each image carries half of it.
            y[k] = (float)(2 * x[k] * Math.Cos(ph));
            // Wrapping the phase keeps it small over long runs.
            ph += dphi; if (ph > Math.PI) ph -= 2 * Math.PI;
        }
        _phase = ph;
        return _post.Process(y);
    }

    private sealed record State(double FromHz, double Dphi);
}
