/*
 * Holds one decoder channel's slot, centre frequency, band edges, kind, level, and manual and
 * paused flags.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>One decoder channel.</summary>
public sealed record Channel(int Slot, double Hz, double LoHz, double HiHz,
                             bool Manual, ChannelKind Kind,
                             double LevelDb = 0, bool Paused = false)
{
    public double WidthHz => HiHz - LoHz;
}
