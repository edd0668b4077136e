/*
 * Immutable records carry the marker state the waterfall draws, including its decode channels.
 * ChannelColors maps each channel's slot number to a colour from a fixed palette.
 */
using System.Collections.Generic;
using CwDecoder.Core.Dsp;

namespace CwDecoder.App.Controls;

// Marker state drawn on the waterfall.
public sealed record WaterfallMarks(
    double ViewHz, double SpecHz,
    double RadioLo = 0, double RadioHi = 0, string RadioLabel = "",
    bool SoftOn = false, double SoftHz = 0, double SoftWidthHz = 0,
    double ListenHz = 0, double SelHz = 0,
    IReadOnlyList<WfChannel> Channels = null,
    int HoverSlot = 0, int DragSlot = 0, double DragHz = 0);

// One decode channel rendered on the waterfall axis.
public sealed record WfChannel(int Slot, double Hz, double LoHz, double HiHz,
    bool Manual, ChannelKind Kind);

public static class ChannelColors
{
    /// <summary>
    /// Four entries, used in order by slot number.
    /// </summary>
    public static readonly (byte R, byte G, byte B)[] Rgb =
    {
        (0x5A, 0xDC, 0x3C), (0x4F, 0xC3, 0xF7), (0xB3, 0x88, 0xFF), (0xF4, 0x8F, 0xB1),
    };

    public static string Hex(int slot)
    {
        // Slots count from 1, so slot 1 takes index 0 and slot 5 wraps back to index 0.
        var (r, g, b) = Rgb[(slot - 1) % Rgb.Length];
        // X2 pads each byte to two uppercase hex digits, so the result always has the form
        // "#RRGGBB".
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
