/*
 * Chooses which capture device to pre-select: Saved matches a stored id or name, and Default falls
 * back on the device names alone.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>What the Capture menu would pre-tick: the saved device if it's around, otherwise the plain USB AUDIO CODEC, otherwise the only input there is — and nothing at all when there's a choice and nothing to base it on.</summary>
public static class InputChoice
{
    /// <summary>The first input named like a USB AUDIO CODEC, otherwise the only input, otherwise -1.</summary>
    public static int Default(IReadOnlyList<string> names)
    {
        for (int i = 0; i < names.Count; i++)
            if (names[i].Replace(" ", "").Contains("USBAUDIOCODEC", StringComparison.OrdinalIgnoreCase))
                return i;
        // Zero inputs or several non-codec inputs give -1.
        return names.Count == 1 ? 0 : -1;
    }

    /// <summary>The first device whose id or name equals the saved value, or -1.</summary>
    public static int Saved(IReadOnlyList<(string Id, string Name)> devices, string? saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return -1;
        for (int i = 0; i < devices.Count; i++)
        {
            // The comparison is exact and case-sensitive, and the first device to match on either
            // field wins.
            if (devices[i].Id == saved || devices[i].Name == saved) return i;
        }
        return -1;
    }
}
