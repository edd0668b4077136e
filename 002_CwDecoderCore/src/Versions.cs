/*
 * Orders release version strings such as 1.2.0 or v1.0.0-beta.2. Parts strips the v prefix and any
 * +build suffix, then splits the rest into a numeric core and a list of pre-release identifiers.
 * Compare walks the numeric cores first and looks at the pre-release lists only when the cores are
 * equal.
 */
namespace CwDecoder.Core;

using System;
using System.Linq;

/// <summary>
/// Porównywanie i parsowanie wersji semantycznych.
///
/// Wersja to sekwencja części liczbowych i tekstowych rozdzielonych kropkami, np.
/// 0.8.2, 1.0.0, 1.0.0-beta.1, 1.0.0-beta.10. Po zdjęciu ewentualnego prefiksu v,
/// klucz build (+...) jest ignorowany, a część przedpremierowa (-...) zostaje
/// zachowana i brana pod uwagę przy porównaniu.
/// </summary>
public static class Versions
{
    /// <summary>
    /// Różnica wersji a - b: dodatnia, gdy a jest nowsza; 0, gdy równe.
    /// Porównanie liczbowe segment po segmencie; różne liczby segmentów uzupełniane
    /// zerami (1.0 == 1.0.0). Wersja bez części -pre jest NOWSZA niż ta sama z nią
    /// (1.0.0 > 1.0.0-beta.10). W części -pre segmenty liczbowe są starsze
    /// niż tekstowe.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var (na, pa) = Parts(a);
        var (nb, pb) = Parts(b);
        for (int i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            // A missing segment reads as 0, so comparing 1.2 with 1.2.0 sets 0 against 0 in the
            // third round and the cores stay equal.
            int x = i < na.Length ? na[i] : 0, y = i < nb.Length ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // ta sama podstawa wersji: bez -pre większa, inaczej SemVer porównuje
        // identyfikatory przedpremierowe segment po segmencie
        if (pa.Length == 0 || pb.Length == 0) return pb.Length.CompareTo(pa.Length);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            if (i >= pa.Length) return -1; // krótsze prefiksem: 1.0.0-beta < 1.0.0-beta.1
            if (i >= pb.Length) return 1;
            bool na2 = int.TryParse(pa[i], out int xa), nb2 = int.TryParse(pb[i], out int xb);
            // A numeric identifier sorts below a text one, and two texts use ordinal order; beta.2
            // against beta.10 compares 2 with 10 as numbers, while alpha against beta compares
            // character codes.
            int c = na2 && nb2 ? xa.CompareTo(xb) : na2 ? -1 : nb2 ? 1 : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Segmenty liczbowe i przedpremierowe wersji; tekstowe jako 0, ignoruje prefiks
    /// v i klucz build (+...).
    /// </summary>
    internal static (int[] Nums, string[] Pre) Parts(string v)
    {
        // TrimStart removes every leading v or V, not just the first.
        v = v.Trim().TrimStart('v', 'V');
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        int dash = v.IndexOf('-');
        string id = dash >= 0 ? v[..dash] : v;
        string pre = dash >= 0 ? v[(dash + 1)..] : "";
        // Non-numeric core segments become 0, so 1.x.3 parses as 1, 0, 3.
        var nums = id.Split('.').Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
        return (nums, pre.Length > 0 ? pre.Split('.') : Array.Empty<string>());
    }
}
