/*
 * Rewrites up to three adjacent tokens of one operator into a dictionary word, or a two-word
 * split, with the same or nearly the same Morse elements. Apply estimates the usual gap between
 * words, then tries the longest span first at each position and hands it to Lookup. Lookup tries
 * an exact element match, a unique close spelling, a unique split, and finally a single element
 * edit confirmed by the tokens' alternative readings. Per-language element indexes are built once
 * and cached against the set instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace CwDecoder.Core.Scan;

/// <summary>Naprawa słów, które nie trafiają w słownik języka. Ciąg kropek/kresek słowa
///          porównujemy ze słowami słownika o tym samym (lub prawie tym samym) zapisie Morse'a,
///          sprawdzamy też podział na dwa słowa i pojedynczą zmianę elementu.
///          <b>Zmiana tylko wtedy, gdy daje jedno SŁOWO ZE SŁOWNIKA</b> — inaczej słowa
///          zostają bez zmian.</summary>
public static class MorseRespell
{
    /// <summary>Słowo → ciąg kropek i kresek; <c>null</c>, gdy znaku nie ma w tabeli.</summary>
    public static string? Elements(string w)
    {
        // Capacity assumes about three element characters per letter; any character missing from
        // Morse.Table aborts with null.
        var sb = new StringBuilder(w.Length * 3);
        foreach (char ch in w)
        {
            if (!Morse.Table.TryGetValue(ch, out var code))
                return null;
            sb.Append(code);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Groups words of four or more letters by element string, so words whose dots and dashes match
    /// only when spacing is ignored share one list.
    /// </summary>
    private static Dictionary<string, List<string>> ByElements(IReadOnlySet<string> lang) =>
        Index.GetValue(lang, set =>
        {
            var idx = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string word in set)
            {
                if (word.Length < 4)
                    continue;
                string? el = Elements(word);
                if (el == null)
                    continue;
                if (!idx.TryGetValue(el, out var list))
                    idx[el] = list = new List<string>(1);
                list.Add(word);
            }
            return idx;
        });

    /// <summary>
    /// Picks the language whose set holds the most candidate words; at least 3 hits are needed,
    /// ties keep the earlier index, and -1 means none qualified.
    /// </summary>
    public static int DetectLanguage(IEnumerable<string> words, WordList lex)
    {
        var cand = words.Where(w => w.Length >= 4 && !RhythmGlue.IsQsoWord(w)).ToList();
        int best = -1;
        int bestHits = 2;
        for (int i = 0; i < lex.Languages; i++)
        {
            var set = lex.Language(i);
            int hits = cand.Count(set.Contains);
            if (hits > bestHits)
            {
                bestHits = hits;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Call signs and all-digit tokens are never respelled or merged.
    /// </summary>
    private static bool Hard(string w) => Calls.IsCall(w) || w.All(char.IsDigit);

    public static List<ScanWord> Apply(List<ScanWord> words, WordList lex, int lang)
    {
        if (lang < 0 || words.Count == 0)
            return words;
        var set = lex.Language(lang);
        var idx = ByElements(set);

        // Gaps between neighbouring words of the same operator, kept only when strictly between 0
        // and 3.
        var gaps = Enumerable.Range(0, Math.Max(0, words.Count - 1))
            .Where(i => words[i].Op == words[i + 1].Op)
            .Select(i => words[i + 1].T0 - words[i].T1)
            .Where(g => g > 0 && g < 3)
            .OrderBy(g => g)
            .ToList();
        // With three or more gaps the limit is 1.5 times the median, e.g. gaps 0.2, 0.3, 0.4 give
        // 0.45; with fewer gaps it is 0.6.
        double maxGap = gaps.Count >= 3 ? gaps[gaps.Count / 2] * 1.5 : 0.6;

        var result = new List<ScanWord>(words.Count);
        int h = 0;
        while (h < words.Count)
        {
            bool done = false;
            // Spans of 3, 2 and then 1 tokens are tried, and the first span that yields a fix is
            // consumed whole.
            for (int n = Math.Min(3, words.Count - h); n >= 1 && !done; n--)
            {
                var span = words.GetRange(h, n);
                if (span.Any(w => w.Op != span[0].Op || Hard(w.Text) || w.Text.Any(c => !char.IsLetterOrDigit(c))))
                    continue;
                string joined = string.Concat(span.Select(w => w.Text));
                // When the tokens already join into a known word of 7 or more letters, the allowed
                // gap grows to 2.5 times the median, e.g. 0.45 becomes 0.75.
                double lim = n > 1 && joined.Length >= 7 && set.Contains(joined) ? maxGap / 1.5 * 2.5 : maxGap;
                if (Enumerable.Range(1, n - 1).Any(k => span[k].T0 - span[k - 1].T1 > lim))
                    continue;
                // Nothing is repaired when every token is known, a QSO word, hard, or at most two
                // characters long.
                if (span.All(w => set.Contains(w.Text) || RhythmGlue.IsQsoWord(w.Text) || Hard(w.Text) || w.Text.Length <= 2))
                    continue;
                if (joined.Length < 4)
                    continue;
                string? el = Elements(joined);
                if (el == null)
                    continue;

                // Alternative and classic readings, with spaces removed; only the one-edit stage
                // in Lookup uses them.
                var support = new HashSet<string>(span.SelectMany(w => w.Alts).Select(x => x.Replace(" ", "")), StringComparer.Ordinal);
                foreach (var w in span)
                {
                    if (w.Classic is string classic)
                        support.Add(classic.Replace(" ", ""));
                }
                var fix = Lookup(el, joined, idx, set, n, support);
                if (fix == null)
                    continue;

                // Replacements split the span's time evenly, e.g. two words over 1.0 to 2.0 get
                // 1.0 to 1.5 and 1.5 to 2.0, and take the lowest confidence in the span.
                double conf = span.Min(w => w.Conf);
                double t0 = span[0].T0;
                double t1 = span[span.Count - 1].T1;
                string orig = string.Join(' ', span.Select(w => w.Text));
                for (int z = 0; z < fix.Length; z++)
                {
                    result.Add(new ScanWord(fix[z], conf, t0 + (t1 - t0) * z / fix.Length, t0 + (t1 - t0) * (z + 1) / fix.Length, span[0].Op)
                    {
                        Alts = new[] { orig }.Concat(span[0].Alts).Distinct().Take(6).ToArray(),
                        Classic = span[0].Classic,
                    });
                }
                h += n;
                done = true;
            }
            if (!done)
                result.Add(words[h++]);
        }
        return result;
    }

    /// <summary>
    /// Returns one word, two words, or null; any ambiguous case gives null.
    /// </summary>
    private static string[]? Lookup(string el, string joined, Dictionary<string, List<string>> idx, IReadOnlySet<string> set, int tokens, HashSet<string> support)
    {
        if (idx.TryGetValue(el, out var same))
        {
            if (same.Contains(joined))
                return new[] { joined };
            // A close spelling is accepted only when exactly one word with the same elements
            // qualifies.
            var near = same.Where(w => Close(w, joined)).ToList();
            if (near.Count == 1)
                return new[] { near[0] };
        }

        var splits = new List<string[]>();
        // Splits are tried only for multi-token spans; each part has at least two letters, one
        // part at least five, and exactly one split must fit.
        for (int g = 2; g <= joined.Length - 2 && tokens >= 2; g++)
        {
            string left = joined.Substring(0, g);
            string right = joined.Substring(g);
            if ((set.Contains(left) || RhythmGlue.IsQsoWord(left)) && set.Contains(right) && Math.Max(left.Length, right.Length) >= 5)
                splits.Add(new[] { left, right });
        }
        if (splits.Count == 1)
            return splits[0];
        // If the elements matched the index but nothing was resolved, element edits are not tried.
        if (same != null)
            return null;
        if (joined.Length < 6 || support.Count == 0)
            return null;

        var hits = new HashSet<string>(StringComparer.Ordinal);
        foreach (string alt in OneEdit(el))
        {
            if (!idx.TryGetValue(alt, out var list))
                continue;
            foreach (string w in list)
            {
                if (w.Length >= 6 && Math.Abs(w.Length - joined.Length) <= 1)
                    hits.Add(w);
            }
        }
        // Only edited candidates also seen among the alternative readings survive, and exactly one
        // is required.
        hits.IntersectWith(support);
        return hits.Count == 1 ? new[] { hits.First() } : null;
    }

    private static bool Close(string w, string joined)
    {
        int d = Lev(w, joined);
        // Distance 2 is accepted only for words of six or more letters that match the input up to
        // their last three letters, e.g. an 8-letter word needs a common prefix of 5.
        return d <= 1 || (d == 2 && w.Length >= 6 && CommonPrefix(w, joined) >= w.Length - 3);
    }

    private static int CommonPrefix(string x, string y)
    {
        int n = 0;
        while (n < x.Length && n < y.Length && x[n] == y[n])
            n++;
        return n;
    }

    private static int Lev(string a, string b)
    {
        // Single-row Levenshtein distance; diag carries the previous row's value at j - 1 before
        // it is overwritten.
        var row = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
            row[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int up = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = up;
            }
        }
        return row[b.Length];
    }

    /// <summary>
    /// For an element string of length L this yields 2L deletions and flips, then 2(L + 1)
    /// insertions; duplicates can occur.
    /// </summary>
    private static IEnumerable<string> OneEdit(string e)
    {
        for (int i = 0; i < e.Length; i++)
        {
            yield return e.Remove(i, 1);
            yield return e.Substring(0, i) + (e[i] == '.' ? '-' : '.') + e.Substring(i + 1);
        }
        for (int i = 0; i <= e.Length; i++)
        {
            yield return e.Insert(i, ".");
            yield return e.Insert(i, "-");
        }
    }

    /// <summary>
    /// Keyed weakly by set instance, so an index lives only as long as its word set.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlySet<string>, Dictionary<string, List<string>>> Index = new();
}
