/*
 * Compares the band's upper edge with a limit that depends on the view now shown.
 */
namespace CwDecoder.Core.Dsp;

// Whether the band being decoded still fits in the narrow waterfall view or
// needs the full 3 kHz view.
public static class WaterfallRange
{
    public const double NarrowViewHz = 1500, FullViewHz = 3000;
    /// <summary>
    /// Shrinking needs the edge below 1350 Hz: a narrow view grows above 1450 Hz, and a full view
    /// stays full until the edge is at or below 1350 Hz.
    /// </summary>
    private const double GrowAboveHz = 1450, ShrinkBelowHz = .9 * NarrowViewHz;

    public static bool NeedsFullView(double bandHiHz, double currentViewHz) =>
        // The gap between the two limits keeps the view from switching back
        // and forth while the band edge sits near one limit.
        bandHiHz > (currentViewHz > NarrowViewHz ? ShrinkBelowHz : GrowAboveHz);
}
