/*
 * Fixed macro colour palette with helpers. Normalize keeps only palette entries, Rgb parses
 * #RRGGBB, and TextFor picks black or white text by comparing contrast ratios computed from
 * relative luminance.
 */
namespace CwDecoder.Core.Tx;

/// <summary>Stała paleta kolorów makr. Tekst na kolorze jest czarny albo biały.</summary>
public static class MacroColors
{
    public static readonly IReadOnlyList<string> Palette = new[]
        {
            "#C62828", "#D81B60", "#8E24AA", "#3949AB", "#1E88E5", "#00ACC1",
            "#00897B", "#43A047", "#7CB342", "#C0CA33", "#FDD835", "#FFB300",
            "#FB8C00", "#F4511E", "#6D4C41", "#757575",
        };

    public const double BottomFactor = 0.6;

    /// <summary>Kolory domyślne dwunastu makr: puste (kolor przycisku).</summary>
    public static string[] Defaults() => Enumerable.Repeat("", TxMacros.Count).ToArray();

    /// <summary>Normalizuje zapis <c>#RRGGBB</c>; kolor spoza palety, null albo pusty daje "" (bez koloru).</summary>
    public static string Normalize(string? hex)
    {
        var h = (hex ?? "").Trim().ToUpperInvariant();
        // Matching ignores case after trimming, so " #c62828 " gives "#C62828" and "#123456" gives
        // "".
        return Palette.Contains(h) ? h : "";
    }

    public static (byte R, byte G, byte B) Rgb(string hex)
    {
        // Expects '#' followed by six hex digits; a shorter string or a non-hex pair throws.
        return (Convert.ToByte(hex.Substring(1, 2), 16),
                Convert.ToByte(hex.Substring(3, 2), 16),
                Convert.ToByte(hex.Substring(5, 2), 16));
    }

    /// <summary>Czarny albo biały — ten, który daje większy kontrast.</summary>
    public static string TextFor(string hex)
    {
        // Ties go to black. With L the luminance of the dimmed colour, black wins when L is at
        // least about 0.179, where (L+0.05)/0.05 equals 1.05/(L+0.05).
        return Contrast(hex, true) >= Contrast(hex, false) ? "#000000" : "#FFFFFF";
    }

    /// <summary>Kontrast tekstu czarnego albo białego z kolorem przyciemnionym do 0,8.</summary>
    public static double Contrast(string hex, bool black)
    {
        var (r0, g0, b0) = Rgb(hex);
        const double Dim = 0.8;
        var lum = Luminance(r0 * Dim, g0 * Dim, b0 * Dim);
        // Black has luminance 0 and white has 1, so both are (lighter+0.05)/(darker+0.05) ratios
        // between 1 and 21.
        return black ? (lum + 0.05) / 0.05 : 1.05 / (lum + 0.05);
    }

    private static double Luminance(double r, double g, double b)
    {
        // Channel values in 0–255 are scaled to 0–1 and linearised with the sRGB curve before
        // weighting.
        static double Lin(double c) { c /= 255; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }
}
