/*
 * Looks in the new rows for a carrier within 60 Hz of the pitch, then 25 Hz around the tone, each
 * needing 6 dB over the median. The old rows serve only to rule out a mirror image.
 */
namespace CwDecoder.Core.Dsp;

// Checking from the waterfall rows alone whether a retune changed where the
// decoded signal peaks relative to the pitch line.
public static class TuneCheck
{
    public enum Result { Unclear, Moved, Stayed }

    // Moved when the filtered rows show a carrier near the pitch. Otherwise,
    // with the tone well away from the pitch and no mirror image of the pitch
    // around the tone in the earlier rows, stayed when the filtered rows show
    // a carrier at the tone. Unclear in every other case.
    public static (Result, double) After(IReadOnlyList<float[]> before, IReadOnlyList<float[]> after,
        double binHz, double toneHz, double pitchHz)
    {
        if (SpectrumPeak.Near(after, binHz, pitchHz, 60, 6) is { } moved)
            return (Result.Moved, moved);
        // Within 80 Hz, a carrier at the tone cannot be told apart from one at the pitch.
        if (Math.Abs(toneHz - pitchHz) <= 80) return (Result.Unclear, 0);
        // A tone of 800 Hz and a pitch of 600 Hz put the mirror at 1000 Hz.
        double image = 2 * toneHz - pitchHz;
        // The mirror test needs at least 20 earlier rows; a carrier at the mirror then blocks the
        // Stayed answer.
        if (!(before is { Count: >= 20 } && image > 100 && image < 2950
              && SpectrumPeak.Near(before, binHz, image, 25, 6) is not null)
            && SpectrumPeak.Near(after, binHz, toneHz, 25, 6) is { } stayed)
            return (Result.Stayed, stayed);
        return (Result.Unclear, 0);
    }
}
