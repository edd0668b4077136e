/*
 * Call-sign tests that need no vocabulary: the ITU shape of a call (prefix, digit, suffix, with an
 * optional portable part on either side), and the check for a CW abbreviation glued to a report or
 * a number, which looks like a call but is not one (TU5NN, UR599, R73).
 */
using System.Text.RegularExpressions;

namespace CwDecoder.Core;

/// <summary>Czy słowo to znak wywoławczy.</summary>
public static class Calls
{
    static readonly Regex CallRe = new(
        @"^(?:[A-Z0-9]{1,4}/)?(?:[A-Z]{1,2}|[0-9][A-Z]|[A-Z][0-9])[0-9]{1,2}[A-Z]{1,4}(?:/[A-Z0-9]{1,4})?$",
        RegexOptions.CultureInvariant);
    static readonly Regex ReportRe = new(@"^(?:[1-5][1-9N][1-9N]|[0-9]+)$", RegexOptions.CultureInvariant);

    /// <summary>Kształt znaku wywoławczego (wielkie litery).</summary>
    public static bool IsCall(string w) => w.Length is >= 3 and <= 14 && CallRe.IsMatch(w);

    /// <summary>Skrót sklejony z raportem, liczbą albo drugim skrótem (TU5NN, 5NNTU, UR599).</summary>
    public static bool GluedAbbrev(string w)
    {
        for (int i = 1; i < w.Length; i++)
        {
            string a = w[..i], b = w[i..];
            if ((RhythmGlue.IsCwToken(a) && (ReportRe.IsMatch(b) || RhythmGlue.IsCwToken(b)))
                || (ReportRe.IsMatch(a) && RhythmGlue.IsCwToken(b)))
                return true;
        }
        return false;
    }
}
