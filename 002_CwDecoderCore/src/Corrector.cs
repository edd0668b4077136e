/*
 * Repairs decoded words by comparing their Morse element sequences rather than their letters.
 * MorseSeq joins a word's codes with '|', and MorseDist is a weighted edit distance over those
 * strings. BestMatch, Candidates and Near rank dictionary, English, session or hint words by that
 * distance. CorrectText and CorrectWords first cut run-together words with SplitMerged, then pass
 * each piece to CorrectWord, which leaves short, protected or confident words unchanged.
 */
namespace CwDecoder.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class Corrector
{
    /// <summary>
    /// Adding or dropping a '|' costs 0.6, while any other insert, delete or swap costs 1. Swapping
    /// a '|' with a symbol costs 10, so element boundaries effectively move only by indel: ".|-"
    /// against ".-" costs 0.6.
    /// </summary>
    private const double CostSub = 1.0, CostIndel = 1.0, CostBound = 0.6;
    private const double MaxDist = 1.0, Margin = 0.5;
    private const int MinLen = 3;
    private const double ConfLow = 0.6, MaxDistLow = 2.0, ConfKeep = 0.6;

    private readonly Vocab _vocab;
    private readonly List<(string Word, string M)> _seqs;
    private List<(string Word, string M)>? _engSeqs;
    /// <summary>Odczyty odrzucone przez człowieka: nie wracają jako poprawka ani propozycja.</summary>
    private readonly HashSet<string> _refuted = new(StringComparer.Ordinal);

    public Corrector(Vocab vocab)
    {
        _vocab = vocab;
        _seqs = vocab.Words.Where(w => w.All(c => Morse.Table.ContainsKey(c)))
            .Select(w => (w, MorseSeq(w))).ToList();
    }


    public static string MorseSeq(string word) => string.Join("|",
        word.Where(c => Morse.Table.ContainsKey(c)).Select(c => Morse.Table[c]));

    public static double MorseDist(string a, string b)
    {
        int m = a.Length, n = b.Length;
        var prev = new double[n + 1];
        for (int j = 1; j <= n; j++)
            prev[j] = prev[j - 1] + (b[j - 1] == '|' ? CostBound : CostIndel);
        for (int i = 1; i <= m; i++)
        {
            var cur = new double[n + 1];
            cur[0] = prev[0] + (a[i - 1] == '|' ? CostBound : CostIndel);
            for (int j = 1; j <= n; j++)
            {
                char xa = a[i - 1], xb = b[j - 1];
                double sub = xa == xb ? 0 : (xa == '|' || xb == '|') ? 10 : CostSub;
                cur[j] = Math.Min(prev[j - 1] + sub,
                    Math.Min(prev[j] + (xa == '|' ? CostBound : CostIndel),
                             cur[j - 1] + (xb == '|' ? CostBound : CostIndel)));
            }
            prev = cur;
        }
        return prev[n];
    }

    public string? BestMatch(string word, double maxDist = MaxDist, double margin = Margin)
    {
        var s = MorseSeq(word);
        // MinLen doubles as the length window here: only sequences within 3 characters of the
        // input's sequence length are scored.
        var ranked = _seqs.Where(v => Math.Abs(v.M.Length - s.Length) <= MinLen && !_refuted.Contains(v.Word))
            .Select(v => (d: MorseDist(s, v.M), w: v.Word))
            .OrderBy(x => x.d).ThenBy(x => x.w, StringComparer.Ordinal).ToList();
        if (ranked.Count == 0) return null;
        double best = ranked[0].d, second = ranked.Count > 1 ? ranked[1].d : 99.0;
        // A match must be close enough and clearly ahead; with best 0.6 and second 1.0 the gap of
        // 0.4 is under the 0.5 margin, so null is returned. A lone candidate faces a second of 99.
        if (best <= maxDist && second - best >= margin) return ranked[0].w;
        return null;
    }

    public string CorrectWord(string w, double? conf = null)
    {
        if (w.Length < MinLen || _vocab.Protected(w)) return w;
        if (conf is { } keep && keep >= ConfKeep) return w;
        // Since ConfLow equals ConfKeep, any given confidence either keeps the word or is below
        // 0.6 and widens the cap to 2.0; only a null confidence uses the normal 1.0.
        double cap = conf is { } c && c < ConfLow ? MaxDistLow : MaxDist;
        return BestMatch(w, cap) ?? w;
    }

    /// Słowa najbliżej w Morsie (do wyboru człowieka): słownik + sesja.
    public List<(string Word, double Dist)> Candidates(string word,
        IEnumerable<string>? session = null, int k = 6, double maxDist = 3.0)
    {
        var s = MorseSeq(word);
        if (s.Length == 0) return new();
        // English sequences are built on the first call and cached; session words are re-encoded
        // every time.
        _engSeqs ??= _vocab.English.Where(w => w.All(c => Morse.Table.ContainsKey(c)))
            .Select(w => (w, MorseSeq(w))).ToList();
        var pool = _seqs.Concat(_engSeqs)
            .Concat((session ?? Enumerable.Empty<string>()).Distinct()
                .Where(w => w.All(c => Morse.Table.ContainsKey(c))).Select(w => (w, MorseSeq(w))));
        var best = new Dictionary<string, double>();
        foreach (var (wd, m) in pool)
        {
            if (wd == word || _refuted.Contains(wd) || Math.Abs(m.Length - s.Length) > 4) continue;
            double d = MorseDist(s, m);
            if (d > maxDist) continue;
            if (!best.TryGetValue(wd, out double prev) || d < prev) best[wd] = d;
        }
        // A word found in several sources keeps its smallest distance. Distance ties go to the
        // shorter word, then to ordinal order, and at most k results are returned.
        return best.OrderBy(kv => kv.Value).ThenBy(kv => kv.Key.Length)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(k).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// Bliskie w Morsie wyrazy z listy podpowiedzi.
    /// Progi: różnica długości sekwencji ≤ 6, d ≤ max(3, 30% dłuższej sekwencji).
    public static List<(string Word, double Dist)> Near(string word, IEnumerable<string> hints)
    {
        var s = MorseSeq(word);
        if (s.Length == 0) return new();
        // For sequences of 12 and 15 characters the cap is max(3, 4.5) = 4.5. Hints that encode to
        // nothing are dropped.
        return hints.Distinct().Where(h => h != word)
            .Select(h => (w: h, m: MorseSeq(h)))
            .Where(x => x.m.Length > 0 && Math.Abs(x.m.Length - s.Length) <= 6)
            .Select(x => (w: x.w, d: MorseDist(s, x.m), cap: Math.Max(3.0, 0.3 * Math.Max(s.Length, x.m.Length))))
            .Where(x => x.d <= x.cap)
            .Select(x => (x.w, x.d))
            .OrderBy(x => x.d).ThenBy(x => x.w, StringComparer.Ordinal).ToList();
    }

    /// <summary>Człowiek odrzucił ten odczyt (np. kawałek scalony z sąsiednim słowem).</summary>
    public void Refute(string word) => _refuted.Add(word);

    // --- rozklejanie sklejek ---

    public List<string> SplitMerged(string w)
    {
        if (w.Length < 4 || _vocab.Protected(w)) return new() { w };
        (int, int)? best = null;
        List<string>? bestParts = null;
        for (int i = 2; i < w.Length - 1; i++)
        {
            var a = w[..i]; var b = w[i..];
            bool both = _vocab.Words.Contains(a) && _vocab.Words.Contains(b);
            bool mixed = (_vocab.Words.Contains(a) && b.Length >= 4 && _vocab.IsCall(b)) ||
                         (_vocab.Words.Contains(b) && a.Length >= 4 && _vocab.IsCall(a));
            if (both || mixed)
            {
                // Cuts leave at least two characters on each side. Two dictionary words outrank a
                // word plus a call sign, and within a tier the longer shorter piece wins; the
                // strict comparison keeps the earliest cut on a full tie. For "abcdef", if cuts
                // after 2 and 3 both yield words, scores (2,2) and (2,3) pick the cut after 3.
                var score = (both ? 2 : 1, Math.Min(a.Length, b.Length));
                if (best == null || score.CompareTo(best.Value) > 0)
                { best = score; bestParts = new() { a, b }; }
            }
        }
        return bestParts ?? new() { w };
    }

    /// Korekta ciągu (zdanie powitania, opis): sklejki rozkleja, każdy wyraz przez słownik.
    public string CorrectText(string text) => string.Join(" ",
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(SplitMerged).Select(w => CorrectWord(w)));

    /// Korekta wyrazów z czasami: sklejka → dwa wyrazy (czas rozdzielony wg
    /// długości), potem słownikowa.
    public List<Stage2.Word> CorrectWords(List<Stage2.Word> words)
    {
        var o = new List<Stage2.Word>();
        foreach (var w in words)
        {
            var parts = SplitMerged(w.Text);
            double t = w.T0;
            foreach (var p in parts)
            {
                // Time is shared by character count: a 6-letter word from 1.0 to 1.6 split 3 and 3
                // yields 1.0–1.3 and 1.3–1.6.
                double dt = (w.T1 - w.T0) * p.Length / w.Text.Length;
                var txt = CorrectWord(p, w.Conf);
                // The source becomes "słownik" when the text changed or was split, and otherwise
                // stays as before.
                string src = txt != p || parts.Count > 1 ? "słownik" : w.Src;
                o.Add(new Stage2.Word(txt, w.Conf, t, t + dt, src, w.Op));
                t += dt;
            }
        }
        return o;
    }
}
