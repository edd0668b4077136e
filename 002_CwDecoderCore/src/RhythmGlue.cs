/*
 * Decides whether two decoded pieces belong to one word by comparing the silence between them with
 * the median of recent word gaps. Typical turns the collected gaps into that median. ShouldGlue
 * applies a window of half the median and leaves alone digits, QSO words, anything Calls.IsCall
 * accepts and a leading one-letter word. MadeOfCwTokens separately spots words that are really
 * several CW tokens run together.
 */
namespace CwDecoder.Core;

/// <summary>CW token gluing on the local timescale: two symbols of one word come shortly apart, neighbouring words clearly further apart.</summary>
public static class RhythmGlue
{
    public const double Ratio = 0.5;
    public const int MinGaps = 8;
    public const double MaxGapS = 3.0;

    private static readonly HashSet<string> QsoWords = new(StringComparer.Ordinal)
    {
        "DE", "K", "KN", "R", "TU", "TNX", "CQ", "QRZ", "QSO", "QTH", "RST", "UR", "ES", "FB", "OM",
        "HI", "BK", "SK", "AR", "AS", "GM", "GA", "GE", "GN", "NR", "OP", "NAME", "PSE", "AGN", "TEST", "DR", "WX", "RIG", "ANT", "=", "?", "+", "/", ","
    };
    // CW tokens — only used to check whether a word is made of these
    private static readonly HashSet<string> CwTokens = new(QsoWords.Concat(["E", "EE", "EEE", "T", "GL", "GB", "GD", "CU", "CUL", "FER", "HR", "HW", "TKS", "VY",
        "BCNU", "SRI", "NIL", "OK", "QSL", "QRL", "QRM", "QRN", "QSB", "QRP", "QRO", "QRS", "QRQ", "QSY", "QRV", "QRT", "QRX", "TNX", "TX", "RX", "PWR", "WID",
        "ABT", "WL", "SN", "INFO", "NW", "PSE", "BURO", "LID", "TEST", "CFM", "RPT", "RR", "TT", "NN"]), StringComparer.Ordinal);
    /// <summary>
    /// Only the first word of a pair is checked against this set in ShouldGlue, so «A» is never
    /// glued onto whatever follows it.
    /// </summary>
    public static readonly HashSet<string> OneLetterWords = new(StringComparer.Ordinal) { "A", "I", "O", "U", "W", "Z", "Y" };

    /// <summary>True if <paramref name="w"/> is two or more CW tokens with no space: «GETHR», «TNXFER», «CQDE».</summary>
    public static bool MadeOfCwTokens(string w)
    {
        // dynamic programming: is w a sequence of at least two CW tokens? a single token on its own is a word, not a glue-up
        bool Split(int from, int parts, int singles)
        {
            if (from == w.Length) return parts >= 2;
            // The longest piece is tried first, up to four letters. «GETHR» splits as GE + T + HR.
            // «EE» alone is a single token, and splitting it as E + E would need two single
            // letters, so it returns false.
            for (var take = Math.Min(4, w.Length - from); take >= 1; take--)
            {
                var s = singles + (take == 1 ? 1 : 0);   // at most one single letter in the candidate by our own rule
                if (s <= 1 && CwTokens.Contains(w.Substring(from, take)) && Split(from + take, parts + 1, s)) return true;
            }
            return false;
        }
        // Words shorter than 2 or longer than 12 letters are never reported as glued tokens.
        return w.Length is >= 2 and <= 12 && Split(0, 0, 0);
    }

    public static bool IsQsoWord(string w) => QsoWords.Contains(w);
    public static bool IsCwToken(string w) => CwTokens.Contains(w);
    public static bool Protected(string w) => w.Any(char.IsDigit) || QsoWords.Contains(w) || Calls.IsCall(w);

    public static double? Typical(IReadOnlyCollection<double> gaps)
    {
        if (gaps.Count < MinGaps) return null;
        var s = gaps.OrderBy(x => x).ToList();
        // This is the upper median: with 8 gaps it takes the fifth smallest, at index 4. Fewer
        // than MinGaps returns null, and ShouldGlue then never glues. With a median of 0.6 s, only
        // gaps under 0.3 s glue.
        return s[s.Count / 2];
    }

    /// <summary>True if the words glue up. <paramref name="typical"/> is the median word spacing (see <see cref="Typical"/>),<br/>
    /// so the window follows the local speed.</summary>
    public static bool ShouldGlue(string a, string b, double gapS, double? typical) =>
        typical is { } t && gapS > 0 && gapS < Ratio * t && a.Length > 0 && b.Length > 0 && !Protected(a) && !Protected(b) && !OneLetterWords.Contains(a);
}
