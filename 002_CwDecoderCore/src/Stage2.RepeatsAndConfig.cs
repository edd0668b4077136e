/*
 * Finds repeated words in a decoded Morse transcript and uses strong repeats to correct garbled
 * copies. RepeatCandidates takes instances in falling confidence order and groups them by edit
 * distance to each group's first text. For each group it picks the text with the lowest weighted
 * distance to all the others and scores the group. ApplyRepeats passes in the output of
 * RepeatInstances, then swaps non-overlapping contiguous word runs for the agreed text, working
 * from the end of the list. The shared lookup tables are built once from Morse.Table.
 */
using System.Text.RegularExpressions;

namespace CwDecoder.Core;

public sealed partial class Stage2
{
    internal List<RepeatCandidate> RepeatCandidates(List<RepInst> inst)
    {
        var clusters = new List<(string Anchor, List<RepInst> Inst)>();
        // Groups are formed greedily, so an instance joins the first group whose anchor is close
        // enough. With a 7-letter anchor the limit is max(1, 7/3) = 2 edits.
        foreach (var o in inst.OrderByDescending(o => o.Conf))
        {
            var hit = false;
            foreach (var (a, insts) in clusters)
                if (Lev(o.Text, a) <= Math.Max(1, a.Length / 3)) { insts.Add(o); hit = true; break; }
            if (!hit) clusters.Add((o.Text, new List<RepInst> { o }));
        }
        var ret = new List<RepeatCandidate>();
        foreach (var (anchor0, insts) in clusters)
        {
            var pos = new List<double>();
            // Counts distinct positions: a start time counts only if it is more than RepPosSepS
            // away from every start time already kept.
            foreach (var o in insts) if (pos.All(x => Math.Abs(o.T0 - x) > RepPosSepS)) pos.Add(o.T0);
            var texts = insts.Select(o => o.Text).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
            // Each text is weighted by 0.5 plus the confidence of each of its instances, so even a
            // zero-confidence copy adds weight.
            var wsum = texts.ToDictionary(t => t, t => insts.Where(o => o.Text == t).Sum(o => 0.5 + o.Conf));
            var anchor = texts[0];
            double bestf = double.PositiveInfinity, bestd = 0;
            foreach (var tc in texts)
            {
                var f = texts.Sum(tb => wsum[tb] * Lev(tc, tb));
                // Ties go to the heavier text, then to the earlier text in ordinal order, since
                // texts is sorted and only a strict improvement replaces the anchor.
                if (f < bestf || (f == bestf && wsum[tc] > bestd)) { bestf = f; bestd = wsum[tc]; anchor = tc; }
            }
            var np = pos.Count; var ni = insts.Count;
            // A group is dropped only when it is below both weak limits; meeting either one keeps
            // it.
            if (np < _cfg.RepWeakPos && ni < _cfg.RepWeakInst) continue;
            // Combined confidence is 1 minus the product of (1 − Conf); for instances at 0.5 and
            // 0.6 it is 1 − 0.5·0.4 = 0.8.
            var u = 1.0; foreach (var o in insts) u *= 1.0 - o.Conf;
            ret.Add(new RepeatCandidate(anchor, 1.0 - u, np, ni,
                insts.Min(o => o.T0), insts.Max(o => o.T1 + (o.N - 1) * o.Period),
                np >= _cfg.RepStrongPos || ni >= _cfg.RepStrongInst)
                { Instances = insts });
        }
        static List<RepeatCandidate> By(IEnumerable<RepeatCandidate> s)
            => s.OrderByDescending(c => c.NPos).ThenByDescending(c => c.NInst).ThenByDescending(c => c.Conf).ThenBy(c => c.Text, StringComparer.Ordinal).ToList();
        return By(ret);
    }

    internal (List<Word> Words, List<RepeatCandidate> Rep) ApplyRepeats(
        double[] key, double[] conf, double[] freq, List<Word> words0, List<(int I0, int I1)> islands)
    {
        // Works on a copy, so the caller's list is never changed.
        var words = new List<Word>(words0);
        var rep = RepeatCandidates(RepeatInstances(key, conf, freq, words, islands));
        var locs = new List<((int, int) Span, RepeatCandidate Cand)>();
        var claimed = new HashSet<int>();
        // Candidates arrive ranked, so higher-ranked repeats claim word indices first and later
        // ones cannot reuse them.
        foreach (var c in rep)
        {
            if (!c.Strong) continue;
            foreach (var o in c.Instances)
                foreach (var (copy, txt) in o.Copies)
                    if (copy.Length > 0 && txt != c.Text && Near(txt, c.Text) &&
                        copy[^1] - copy[0] == copy.Length - 1 && !copy.Any(claimed.Contains))
                    {
                        locs.Add(((copy[0], copy[^1]), c));
                        foreach (var j in copy) claimed.Add(j);
                    }
        }
        // Replacing spans from the highest start index down keeps the lower indices valid while
        // RemoveRange and Insert change the list length. Claimed indices guarantee that spans
        // never overlap.
        foreach (var ((j0, j1), cand) in locs.OrderByDescending(x => x.Span.Item1).ThenByDescending(x => x.Span.Item2))
        {
            cand.Applied = true;
            var old = words[j0]; var sc = 1.0;
            for (var j = j0; j <= j1; j++) sc *= words[j].Conf;
            // The new word runs from the first word's start to the last word's end and keeps the
            // first word's Op. Its confidence is at least the product of the replaced words'
            // confidences.
            var repl = new Word(cand.Text, Math.Max(cand.Conf, sc), old.T0, words[j1].T1, "powtórzenia", old.Op);
            words.RemoveRange(j0, j1 - j0 + 1); words.Insert(j0, repl);
        }
        return (words, rep);
    }

    public sealed partial record Config(
        double ConfVisibleDb = -6, double ConfSoftDb = 2, double InvisibleSplitS = 0.3,
        double MinEvidence = 8, double StationSplitHz = 35, int StationMinMarks = 8,
        int Beam = 64, double LmWeight = 0.3, double NoiseEvidence = 25, double PNoiseMax = 0.3,
        double MelodyBonus = 1.5, bool Consistency = true, bool Dictionary = true, bool Templates = true,
        bool Diarize = true, int SegMinMarks = 15, bool ContextPass = true, string[]? ContextWords = null, int ContextMinCount = 1,
        int MaxEditsLong = 2, bool WeakMarks = true, double WeakTh = -0.9, double WeakM0 = -0.3,
        double WeakS = 0.25, double WeakPMin = 0.5, double WeakPMax = 0.95,
        bool SplitMarks = true, double SplitRel = 0.35, double SplitAbs = 0.6, double SplitR0 = 0.25, double SplitRs = 0.1,
        bool Phrase = true, double PhraseLambda = 0.5, double VisSlowDb = 6, double VisUnitRefS = 0.06,
        double VisSlowMaxSpread = 0.32, bool Boundaries = true, double BoundariesMinConf = 0.15,
        bool RhythmSpaces = true, double RhythmSpaceMargin = 3, double RhythmMinDb = 0, double RhythmBackoffS = 0,
        bool StackRepeats = true, double RepMinS = 1.0, double RepMaxS = 8.0, int RepPeriods = 2,
        int[]? RepCopies = null, int RepMinLen = 3, int RepMaxLen = 10,
        double RepTrust = 0.8, int RepStrongPos = 3, int RepStrongInst = 4,
        int RepWeakPos = 2, int RepWeakInst = 3, double RepIslandDb = -15.0, double RepIslandGapS = 3.0,
        bool Contact = false);

    public static readonly double[] ConfW = [0.8479, 0.9051, 0.035, 0.8732, -0.0033, 2.9265, 0.3232, 1.0247];
    /// <summary>
    /// Maps each code back to its character. ToDictionary throws if two characters share a code.
    /// </summary>
    static readonly Dictionary<string, char> Reverse = Morse.Table.ToDictionary(kv => kv.Value, kv => kv.Key);
    /// <summary>
    /// Holds every non-empty prefix of every code; for ".-" that is "." and ".-".
    /// </summary>
    static readonly HashSet<string> Prefixes = Morse.Table.Values.SelectMany(c => Enumerable.Range(1, c.Length).Select(i => c[..i])).ToHashSet();
    /// <summary>
    /// For each prefix, plus the empty root, gives the prefix reached by adding a dot or a dash, or
    /// null when no code continues that way.
    /// </summary>
    static readonly Dictionary<string, (string? Dot, string? Dash)> NextCode = Prefixes.Append("")
        .ToDictionary(q => q, q => (Prefixes.TryGetValue(q + ".", out var a) ? a : null, Prefixes.TryGetValue(q + "-", out var b) ? b : null));
    static readonly Regex StrictCallRe = new(@"^(?:[A-Z]{1,2}|[0-9][A-Z]|[A-Z][0-9])[0-9][A-Z]{1,4}(?:/[A-Z0-9]{1,3})?$", RegexOptions.CultureInvariant);
    static readonly Regex RstRe = new(@"^[1-5][1-9N][1-9N]$", RegexOptions.CultureInvariant);
    static readonly char[] Prosigns = ['+', '=', '?'];
    /// <summary>
    /// About −0.405.
    /// </summary>
    static readonly double RepPriorLlr = Math.Log(2.0 / 3.0);

    /// <summary>Cache and inputs of <see cref="CachedGapLl"/>.</summary>
    private struct GapParams
    {
        public Dictionary<(int, int), (double, double, double)> gcache;
        public Timing t;
        public List<Mark> marks;
    }

    /// <summary>
    /// Memoizes the gap likelihood per (mark, previous mark) pair. The gap is the start of mark mi
    /// minus the end of mark last.
    /// </summary>
    static (double Lo, double Hi, double Pn) CachedGapLl(int mi, int last, ref GapParams ctx)
        => !ctx.gcache.TryGetValue((mi, last), out var c) ? ctx.gcache[(mi, last)] = GapLl(ctx.t, ctx.marks[mi].T0 - ctx.marks[last].T1) : c;

    static void KeepBest(Dictionary<TKey, (double V, (int I, int Wi)[] Path)> d, TKey k, double v, (int I, int Wi)[] path)
    {
        // Only a strictly higher score replaces the stored entry, so on a tie the first path is
        // kept.
        if (!d.TryGetValue(k, out var o) || v > o.V) d[k] = (v, path);
    }

    internal static (int I, int Wi)[] ExtendPath((int I, int Wi)[] path, int j, int mi)
    {
        // Builds a new array instead of changing the old one, so paths already stored under other
        // keys stay intact.
        var np = new (int I, int Wi)[path.Length + 1];
        path.CopyTo(np, 0);
        np[^1] = (j, mi);
        return np;
    }
}
