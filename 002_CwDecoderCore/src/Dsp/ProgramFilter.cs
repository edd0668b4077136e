/*
 * Bandpasses at the program's real tone, then shifts the result to the working tone, keeping both
 * stages on one tone and width.
 */
using CwDecoder.Core.Audio;

namespace CwDecoder.Core.Dsp;

// The narrow passband at the program's own tone followed by the pitch shift
// to the decoder's working tone.
public sealed class ProgramFilter
{
    private readonly CwBandpass _bp;
    private readonly ToneShift _shift;

    public ProgramFilter(int fs, double toneHz, double widthHz)
    {
        _bp = new CwBandpass(fs, toneHz, widthHz);
        _shift = new ToneShift(fs, toneHz, widthHz);
    }

    public double OffsetHz => _shift.OffsetHz;

    public void Set(double toneHz, double widthHz)
    {
        _bp.Set(toneHz, widthHz);
        _shift.Set(toneHz, widthHz);
    }

    /// <summary>
    /// The bandpass comes first, so only the chosen tone reaches the mixer; below 1000 Hz, this
    /// bandpass is all that is applied.
    /// </summary>
    public float[] Process(float[] x) => _shift.Process(_bp.Process(x));
}
