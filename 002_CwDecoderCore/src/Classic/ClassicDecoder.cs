/*
 * Word stage of the classic (non-neural) decoder, on top of ClassicFront. The power frames of the
 * tone give a noise floor, a signal level and a per-frame presence LLR, and a two-state smoothing
 * of that LLR gives the key. Dot, dash and the three gaps are measured from the key's runs at the
 * frame length whose runs fit Morse timing best. The frames are then recut to about an eighth of a
 * dot and turned back by the residual tone offset, and a semi-Markov Viterbi over the Morse code
 * tree scores each mark as one segment (coherent LLR over the whole mark, or the sum of per-frame
 * LLRs) with log-normal length priors for marks and gaps. Its best path gives the characters, the
 * word gaps and their times; words whose marks hold no more energy than noise can show are dropped.
 */
using static CwDecoder.Core.Classic.ClassicDsp;

namespace CwDecoder.Core.Classic;

public static class ClassicDecoder
{
    /// <summary>Znak → kropki i kreski (kopia Morse.Table).</summary>
    public static readonly Dictionary<char, string> Morse =
        global::CwDecoder.Core.Morse.Table.ToDictionary(kv => kv.Key, kv => kv.Value);
    /// <summary>Kropki i kreski → znak.</summary>
    public static readonly Dictionary<string, char> Inv = Morse.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Słowo: tekst i czas od początku pierwszego do końca ostatniego elementu (s).</summary>
    public sealed record Word(string Text, double T0, double T1);

    /// <summary>Decoded character: marks from T0 to T1 (s), confidence 0..1, and whether a word gap
    /// (or the start of the reading) comes before it.</summary>
    internal readonly record struct Sym(char Ch, double T0, double T1, double Conf, bool NewWord);

    /// <summary>Wynik odczytu: słowa; dla odczytu na żywo także znaki, klucz i poziom.</summary>
    public sealed class Result
    {
        public required IReadOnlyList<Word> Words { get; init; }
        internal IReadOnlyList<Sym> Chars { get; init; } = [];
        /// <summary>Per-frame key probability and SNR (dB in 2500 Hz), FrameS apart.</summary>
        internal float[] Key { get; init; } = [];
        internal double[] SnrDb { get; init; } = [];
        internal double FrameS { get; init; } = 0.004;
        internal double Tone { get; init; }
        /// <summary>Speed from dot plus intra gap (PARIS unit), 0 when nothing was read.</summary>
        internal double Wpm { get; init; }
        /// <summary>Median noise floor and signal level over the last 3 s, for ClassicLive's quiet
        /// test.</summary>
        internal double Floor { get; init; }
        internal double Level { get; init; }
    }

    /// <summary>Dekoduje kawałek 8 kHz przy tonie toneHz (doprecyzowanym ±50 Hz; ≤ 0 = szukaj).</summary>
    public static Result Decode(float[] audio8k, double toneHz) =>
        Read(Array.ConvertAll(audio8k, v => (double)v), toneHz > 0 ? toneHz : null, 50, true);

    /// <summary>Frame lengths (s) of the first pass; with dots of 4–16 frames each they cover 5 to
    /// 120 WPM.</summary>
    private static readonly double[] Ladder = [0.0025, 0.0035, 0.005, 0.007, 0.010, 0.014];
    /// <summary>Log-normal widths of mark and gap lengths.</summary>
    private const double SigMark = 0.28, SigGap = 0.35;
    /// <summary>Added once per character, so an ambiguous gap leans toward fewer characters.</summary>
    private const double CharCost = -1.0;
    /// <summary>Mark LLR at which a mark counts as half sure in Conf.</summary>
    private const double Kappa = 6;

    /// <summary>A character found by Search: its tree node, marks (frames, end exclusive),
    /// whether a word gap comes before it, and its confidence.</summary>
    private readonly record struct Found(int Node, List<(int A, int B)> Marks, bool NewWord, double Conf);

    private readonly record struct Timing(double Dot, double Dash, double Intra, double Char, double Word)
    {
        public double Unit => (Dot + Intra) / 2;
        public Timing Scale(double k) => new(Dot * k, Dash * k, Intra * k, Char * k, Word * k);
    }

    /// <summary>Drops characters under minConf; a dropped word start passes its word gap on.</summary>
    internal static Result Gate(Result r, double minConf)
    {
        if (minConf <= 0) return r;
        var kept = new List<Sym>();
        bool gap = false;
        foreach (var c in r.Chars)
        {
            if (c.Conf < minConf) { gap |= c.NewWord; continue; }
            kept.Add(gap ? c with { NewWord = true } : c);
            gap = false;
        }
        return new Result
        {
            Words = Words(kept), Chars = kept, Key = r.Key, SnrDb = r.SnrDb, FrameS = r.FrameS, Tone = r.Tone,
            Wpm = kept.Count > 0 ? r.Wpm : 0, Floor = r.Floor, Level = r.Level,
        };
    }

    private static List<Word> Words(List<Sym> chars)
    {
        var words = new List<Word>();
        int a = 0;
        for (int i = 1; i <= chars.Count; i++)
        {
            if (i < chars.Count && !chars[i].NewWord) continue;
            words.Add(new Word(new string(chars.Skip(a).Take(i - a).Select(c => c.Ch).ToArray()),
                chars[a].T0, chars[i - 1].T1));
            a = i;
        }
        return words;
    }

    /// <summary>
    /// Full reading of x (8 kHz) at the given tone, or at the strongest FindTones pick when null.
    /// A given tone is first moved to the spectral peak within ±refineHz (0 keeps it). coherent picks
    /// the mark score: Coherent.Llr over the mark, or the sum of ClassicFront.Llr over its frames.
    /// </summary>
    internal static Result Read(double[] x, double? tone, double refineHz, bool coherent)
    {
        var empty = new Result { Words = [] };
        // RefineTone needs whole 2048-sample segments; half a second is the least worth reading.
        if (x.Length < 4000 || !x.Any(v => v != 0)) return empty;
        double f0 = tone is double t ? (refineHz > 0 ? ClassicFront.RefineTone(x, t, refineHz) : t) : ClassicFront.FindTones(x)[0].Freq;
        var front = new ClassicFront(x, f0);

        // First pass: at each frame length of Ladder the key is smoothed for a dot of 8 frames and
        // dots of 4 to 16 frames are fitted; the length whose fit is closest to Morse timing wins,
        // as too short frames in noise break marks into runs of no particular length.
        if (!(Percentile(front.Power(Ladder[0]).P, 99) > 0)) return empty;
        Timing? tm = null;
        double cost = double.MaxValue;
        foreach (var fa in Ladder)
        {
            var (pa, fra) = front.Power(fa);
            if (Measure(Levels(pa, fra, 8).Key, fra, null) is { } m && m.Cost < cost) (tm, cost) = (m.Tm, m.Cost);
        }

        // Second pass at about an eighth of a dot (2–10 ms, so a residual offset of 10 Hz costs
        // under 0.2 dB in the frame sums).
        var (zr, zi, p, fr) = front.ComplexFrames(Math.Clamp((tm?.Dot ?? 0.06) / 8, 0.002, 0.010));
        int T = p.Length;
        var (s2, a2, llr, key) = Levels(p, fr, (tm?.Unit ?? 0.06) / fr);
        if (tm is Timing t0 && Measure(key, fr, t0.Scale(1 / fr)) is { } t1) tm = t1.Tm;
        var snr = new double[T];
        double bw = 10 * Math.Log10(2500 * fr);
        for (int i = 0; i < T; i++) snr[i] = 10 * Math.Log10(Math.Max(a2[i], 1e-30) / s2[i]) - bw;
        var keyF = Array.ConvertAll(key, v => (float)v);
        int tail = Math.Min(T, (int)(3 / fr));
        double floor = Median(s2.AsSpan(T - tail)), level = Median(a2.AsSpan(T - tail));
        if (tm is not Timing tf)
            return new Result { Words = [], Key = keyF, SnrDb = snr, FrameS = fr, Tone = front.Tone, Floor = floor, Level = level };

        int dMax = (int)Math.Ceiling(Math.Max(tf.Dash, tf.Dot) / fr * Math.Exp(3 * SigMark)) + 1;
        (zr, zi) = Derotate(zr, zi, key, fr);
        Func<int, int, double> mark;
        if (coherent)
        {
            // Offsets spaced so a dash drifts at most a quarter turn between neighbours, for what
            // Derotate leaves.
            double step = 0.25 / Math.Max(tf.Dash, 0.02);
            var offs = Enumerable.Range(-2, 5).Select(k => k * step).ToArray();
            var coh = ClassicFront.Coherent.Build(zr, zi, s2, a2, fr, offs, double.PositiveInfinity);
            coh.Prepare(dMax);
            mark = coh.Get;
        }
        else
        {
            var cum = new double[T + 1];
            for (int i = 0; i < T; i++) cum[i + 1] = cum[i] + llr[i];
            mark = (e, d) => cum[e] - cum[e - d];
        }
        var found = Search(T, mark, tf.Scale(1 / fr), fr);
        // A word stays only if its marks, on average, hold clearly more coherent energy than the
        // best a search finds in noise alone (see Energy): 36 for one mark, 15.5 for ten.
        var kept = new List<Found>();
        for (int a = 0, b; a < found.Count; a = b)
        {
            for (b = a + 1; b < found.Count && !found[b].NewWord; b++) { }
            var marks = found.Skip(a).Take(b - a).SelectMany(c => c.Marks).ToList();
            if (marks.Average(m => Energy(zr, zi, s2, m.A, m.B)) >= 6 + 30 / Math.Sqrt(marks.Count))
                kept.AddRange(found.Skip(a).Take(b - a));
        }
        var chars = kept.Select(c => new Sym(Tree.Ch[c.Node], c.Marks[0].A * fr, c.Marks[^1].B * fr, c.Conf, c.NewWord)).ToList();
        return new Result
        {
            Words = Words(chars), Chars = chars, Key = keyF, SnrDb = snr, FrameS = fr, Tone = front.Tone,
            Wpm = chars.Count > 0 ? 2.4 / (tf.Dot + tf.Intra) : 0, Floor = floor, Level = level,
        };
    }

    /// <summary>
    /// Floor, level, presence LLR and key probability at one framing. uFr is the unit in frames.
    /// NoiseFloor's quantile is first read as if nearly all frames were key-up (right for noise
    /// alone, 3 dB high under keying), then with the key-up share the key gives; last, the floor is
    /// re-estimated from the frames the key marks as off. It is kept within 50 dB of the 99th
    /// percentile of p, so clean audio keeps finite LLRs.
    /// </summary>
    private static (double[] S2, double[] A2, double[] Llr, double[] Key) Levels(double[] p, double fr, double uFr)
    {
        double top = Percentile(p, 99), off = 0.95;
        double[] s2 = [], a2 = [], llr = [], key = [];
        for (int pass = 0; pass < 3; pass++)
        {
            s2 = pass < 2 ? Floored(ClassicFront.NoiseFloor(p, fr, 6, 20, off), top)
                : ClassicFront.RefineNoise(p, key.Select(k => k > 0.5).ToArray(), fr) is { } s2r ? Floored(s2r, top) : s2;
            a2 = ClassicFront.LevelClose(p, s2, uFr, 6, fr);
            llr = ClassicFront.Llr(p, s2, a2);
            key = Posterior(llr, uFr);
            off = Math.Clamp(key.Count(k => k <= 0.5) / (double)key.Length, 0.4, 0.95);
        }
        return (s2, a2, llr, key);
    }

    private static double[] Floored(double[] s2, double top) => Array.ConvertAll(s2, v => Math.Max(v, 1e-5 * top));

    /// <summary>
    /// Two-state (key up/down) forward-backward over per-frame LLRs; a switch is allowed once per
    /// two units on average. Returns P(key down) per frame.
    /// </summary>
    private static double[] Posterior(double[] llr, double uFr)
    {
        int n = llr.Length;
        double q = Math.Min(0.5, 0.5 / Math.Max(uFr, 1));
        // Log-odds after one step of the chain: odds move toward even by the switch probability.
        double Step(double lo)
        {
            double pon = 1 / (1 + Math.Exp(-lo));
            double pr = pon * (1 - q) + (1 - pon) * q;
            return Math.Log(pr / (1 - pr));
        }
        var fwd = new double[n];
        double a = 0;
        for (int i = 0; i < n; i++) { a = (i == 0 ? 0 : Step(a)) + llr[i]; fwd[i] = a; }
        var post = new double[n];
        double b = 0;      // log β(on)/β(off) at frame i
        for (int i = n - 1; i >= 0; i--)
        {
            post[i] = 1 / (1 + Math.Exp(-(fwd[i] + b)));
            b = Step(llr[i] + b);
        }
        return post;
    }

    /// <summary>
    /// Turns the frames back by the residual tone offset, measured per frame as the mean phase
    /// step between consecutive key-down frames within half a second either side (held from the
    /// nearest measured frame elsewhere). The tone track can wander where the tone is weak, which
    /// would break the phase within a mark.
    /// </summary>
    private static (double[] Zr, double[] Zi) Derotate(double[] zr, double[] zi, double[] key, double fr)
    {
        int n = zr.Length, span = (int)Math.Ceiling(0.5 / fr);
        var cr = new double[n + 1]; var ci = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            bool on = i + 1 < n && key[i] > 0.5 && key[i + 1] > 0.5;
            cr[i + 1] = cr[i] + (on ? zr[i + 1] * zr[i] + zi[i + 1] * zi[i] : 0);
            ci[i + 1] = ci[i] + (on ? zi[i + 1] * zr[i] - zr[i + 1] * zi[i] : 0);
        }
        var step = new double[n];
        var known = new bool[n];
        for (int i = 0; i < n; i++)
        {
            int a = Math.Max(0, i - span), b = Math.Min(n, i + span + 1);
            double re = cr[b] - cr[a], im = ci[b] - ci[a];
            if (re != 0 || im != 0) { step[i] = Math.Atan2(im, re); known[i] = true; }
        }
        // Frames far from any mark take the step of the nearest measured frame.
        for (int i = 1; i < n; i++) if (!known[i] && known[i - 1]) { step[i] = step[i - 1]; known[i] = true; }
        for (int i = n - 2; i >= 0; i--) if (!known[i] && known[i + 1]) { step[i] = step[i + 1]; known[i] = true; }
        var yr = new double[n]; var yi = new double[n];
        double th = 0;
        for (int i = 0; i < n; i++)
        {
            double c = Math.Cos(th), s = Math.Sin(th);
            yr[i] = zr[i] * c + zi[i] * s;
            yi[i] = zi[i] * c - zr[i] * s;
            th += step[i];
        }
        return (yr, yi);
    }

    /// <summary>
    /// Dot, dash and gap lengths (s) from the runs of key &gt; 0.5; runs touching either end are
    /// left out. Without a prior (frames) the dot comes from a grid fit over 4 to 16 frames of
    /// marks to 1 and 3 units and gaps to 1, 3 and 7; Cost is that fit's mean cost per run. Dots
    /// and dashes are then the medians of the marks either side of their geometric mean, and the
    /// gaps are classed by Mode. Null under two marks.
    /// </summary>
    private static (Timing Tm, double Cost)? Measure(double[] key, double fr, Timing? prior)
    {
        var marks = new List<double>(); var gaps = new List<double>();
        int i = 0, n = key.Length;
        while (i < n && key[i] > 0.5) i++;
        while (i < n)
        {
            int a = i;
            while (i < n && key[i] <= 0.5) i++;
            if (i == n) break;
            if (marks.Count > 0) gaps.Add(i - a);
            a = i;
            while (i < n && key[i] > 0.5) i++;
            if (i == n) break;
            marks.Add(i - a);
        }
        if (marks.Count < 2) return null;
        double u, best = 0;
        if (prior is Timing pr) u = pr.Dot;
        else
        {
            // 2% steps; a mark read as a dash pays a little, so all-equal marks count as dots. The
            // one extra unit of cost keeps a handful of runs from fitting well by chance.
            static double Rho(double z) => Math.Min(z * z, 0.36);
            best = double.MaxValue; u = 0;
            for (double c = 4; c <= 16; c *= 1.02)
            {
                double cost = 1;
                foreach (var m in marks) cost += Math.Min(Rho(Math.Log(m / c)), Rho(Math.Log(m / (3 * c))) + 0.05);
                foreach (var g in gaps)
                    cost += Math.Min(Math.Min(Rho(Math.Log(g / c)), Rho(Math.Log(g / (3 * c)))),
                        g >= 7 * c ? 0 : Rho(Math.Log(g / (7 * c))));
                if (cost < best) { best = cost; u = c; }
            }
            best /= marks.Count + gaps.Count;
        }
        double dot = prior?.Dot ?? u, dash = prior?.Dash ?? 3 * u;
        static double? Med(IEnumerable<double> v) => v.Any() ? Median(v.ToArray()) : null;
        for (int it = 0; it < 3; it++)
        {
            double th = Math.Sqrt(dot * dash);
            var d1 = Med(marks.Where(m => m < th)); var d2 = Med(marks.Where(m => m >= th));
            dot = d1 ?? d2!.Value / 3; dash = d2 ?? 3 * dot;
        }
        dash = Math.Max(dash, 1.5 * dot);
        // Gap classes are the densest lengths in their ranges, leaning toward the standard 1, 3
        // and 7 units: gaps made by noise inside long pauses spread out, while keyed gaps pile
        // up, also under Farnsworth spacing.
        var lg = gaps.Where(g => g < 35 * dot).Select(g => Math.Log(g)).ToArray();
        double intra = Math.Clamp(Mode(lg, 0, 1.8 * dot, dot) ?? dot, 0.3 * dot, 1.8 * dot);
        double chr = Math.Max(Mode(lg, 1.8 * dot, double.PositiveInfinity, 3 * intra) ?? 3 * intra, 1.6 * intra);
        double word = Math.Max(Mode(lg, 1.6 * chr, double.PositiveInfinity, 7 * chr / 3) ?? 7 * chr / 3, 1.6 * chr);
        return (new Timing(dot * fr, dash * fr, intra * fr, chr * fr, word * fr), best);
    }

    /// <summary>
    /// The member of v (log lengths) within [lo, hi) (lengths) where a Gaussian kernel density of
    /// width 0.15 over all of v, times a broad log-normal weight (width 0.7) around like, peaks, as
    /// a length; null when none lies in the range.
    /// </summary>
    private static double? Mode(double[] v, double lo, double hi, double like)
    {
        double best = -1, at = 0, l0 = Math.Log(lo), l1 = Math.Log(hi), lc = Math.Log(like);
        foreach (var x in v)
        {
            if (x < l0 || x >= l1) continue;
            double d = 0;
            foreach (var y in v) d += Math.Exp(-(x - y) * (x - y) / (2 * 0.15 * 0.15));
            d *= Math.Exp(-(x - lc) * (x - lc) / (2 * 0.7 * 0.7));
            if (d > best) { best = d; at = x; }
        }
        return best < 0 ? null : Math.Exp(at);
    }

    /// <summary>Morse code tree: node 0 is the root, Sym 0 = dot and 1 = dash, Ch '\0' where no
    /// character ends.</summary>
    private static readonly (int[] Parent, int[] Sym, char[] Ch) Tree = BuildTree();

    private static (int[], int[], char[]) BuildTree()
    {
        var index = new Dictionary<string, int> { [""] = 0 };
        var parent = new List<int> { -1 }; var sym = new List<int> { -1 }; var ch = new List<char> { '\0' };
        foreach (var (c, code) in Morse.OrderBy(kv => kv.Value.Length))
            for (int k = 1; k <= code.Length; k++)
            {
                var pre = code[..k];
                if (!index.ContainsKey(pre))
                {
                    index[pre] = parent.Count;
                    parent.Add(index[pre[..^1]]); sym.Add(pre[^1] == '-' ? 1 : 0); ch.Add('\0');
                }
                if (k == code.Length) ch[index[pre]] = c;
            }
        return (parent.ToArray(), sym.ToArray(), ch.ToArray());
    }

    /// <summary>
    /// Log-probability of lengths lo..hi (frames) under a log-normal around mu, normalised over that
    /// range, plus logType (the share of that kind of mark or gap); -∞ elsewhere.
    /// </summary>
    private static double[] Prior(double mu, double sig, int lo, int hi, double logType)
    {
        var tab = new double[hi + 1];
        for (int d = 0; d <= hi; d++)
            tab[d] = d < lo ? double.NegativeInfinity : -0.5 * Math.Pow(Math.Log(d / mu) / sig, 2);
        double norm = Math.Log(tab.Sum(Math.Exp)) - logType;
        for (int d = lo; d <= hi; d++) tab[d] -= norm;
        return tab;
    }

    /// <summary>
    /// Coherent energy of frames a..b-1 over their noise floor. In noise alone it is exponential
    /// with mean 1, but the marks Search places in noise are the best of many placements: on 20
    /// minutes of white noise their mean per word stayed under the gate in Read.
    /// </summary>
    private static double Energy(double[] zr, double[] zi, double[] s2, int a, int b)
    {
        double re = 0, im = 0, n = 0;
        for (int i = a; i < b; i++) { re += zr[i]; im += zi[i]; n += s2[i]; }
        return (re * re + im * im) / n;
    }

    /// <summary>
    /// Semi-Markov Viterbi over T frames. E[t,m]: a mark ends at t and the character read so far is
    /// node m; I[t,n]: a gap inside a character ends at t after node n; S[t]: a character may start
    /// at t — from nothing (score 0, so stretches that score below zero are left out), after a
    /// character gap, or after a word gap, which beyond its mean length costs nothing more. Gaps
    /// add only their length prior, as mark(t,d) is a log-likelihood ratio against noise. tm is in
    /// frames.
    /// </summary>
    private static List<Found> Search(int T, Func<int, int, double> mark, Timing tm, double fr)
    {
        var (parent, sym, chOf) = Tree;
        int N = parent.Length;
        const double Ninf = double.NegativeInfinity;
        double spread = Math.Exp(3 * SigMark), gSpread = Math.Exp(3 * SigGap);
        int Lo(double mu, double k) => Math.Max(1, (int)(mu / k));
        int Hi(double mu, double k) => (int)Math.Ceiling(mu * k);
        // Dots and dashes are taken as equally common; of the gaps 60% are inside characters, 30%
        // between them and 10% between words.
        double[][] mk = [Prior(tm.Dot, SigMark, Lo(tm.Dot, spread), Hi(tm.Dot, spread), Math.Log(0.5)),
                         Prior(tm.Dash, SigMark, Lo(tm.Dash, spread), Hi(tm.Dash, spread), Math.Log(0.5))];
        int[] mLo = [Lo(tm.Dot, spread), Lo(tm.Dash, spread)];
        var intra = Prior(tm.Intra, SigGap, 1, Hi(tm.Intra, gSpread), Math.Log(0.6));
        int chLo = Lo(tm.Char, gSpread);
        var chr = Prior(tm.Char, SigGap, chLo, Hi(tm.Char, gSpread), Math.Log(0.3));
        // Word gaps longer than the mean keep its probability, however long the pause.
        int wd = Math.Max(2, (int)Math.Round(tm.Word)), wLo = Math.Min(wd - 1, Lo(tm.Word, gSpread));
        var word = Prior(tm.Word, SigGap, wLo, Math.Max(wd, Hi(tm.Word, gSpread)), Math.Log(0.1));
        double wordFlat = word[wd];
        int dMax = Math.Max(mk[0].Length, mk[1].Length) - 1;

        var E = new double[(T + 1) * N]; var I = new double[(T + 1) * N];
        Array.Fill(E, Ninf); Array.Fill(I, Ninf);
        var bE = new ushort[(T + 1) * N]; var bI = new ushort[(T + 1) * N];
        var end = new double[T + 1]; var bEnd = new int[T + 1];
        var S = new double[T + 1]; var sFrom = new int[T + 1]; var sKind = new byte[T + 1];
        var Z = new double[T + 1]; var zFrom = new int[T + 1];
        var ms = new double[dMax + 1];
        end[0] = Ninf; Z[0] = Ninf;
        for (int t = 1; t <= T; t++)
        {
            int dm = Math.Min(dMax, t);
            for (int d = 1; d <= dm; d++) ms[d] = mark(t, d);
            for (int m = 1; m < N; m++)
            {
                int pa = parent[m], s = sym[m];
                var tab = mk[s];
                int hi = Math.Min(tab.Length - 1, t);
                double best = Ninf; int bd = 0;
                for (int d = mLo[s]; d <= hi; d++)
                {
                    double prev = pa == 0 ? S[t - d] : I[(t - d) * N + pa];
                    if (prev == Ninf) continue;
                    double v = prev + tab[d] + ms[d];
                    if (v > best) { best = v; bd = d; }
                }
                E[t * N + m] = best; bE[t * N + m] = (ushort)bd;
            }
            for (int n = 1; n < N; n++)
            {
                double best = Ninf; int bd = 0;
                for (int d = 1, hi = Math.Min(intra.Length - 1, t); d <= hi; d++)
                {
                    double v = E[(t - d) * N + n] + intra[d];
                    if (v > best) { best = v; bd = d; }
                }
                I[t * N + n] = best; bI[t * N + n] = (ushort)bd;
            }
            end[t] = Ninf;
            for (int n = 1; n < N; n++)
                if (chOf[n] != '\0' && E[t * N + n] + CharCost > end[t]) { end[t] = E[t * N + n] + CharCost; bEnd[t] = n; }

            // Next character start: fresh, after a character gap, or after a word gap.
            S[t] = 0; sKind[t] = 0;
            for (int d = chLo, hi = Math.Min(chr.Length - 1, t); d <= hi; d++)
                if (end[t - d] + chr[d] > S[t]) { S[t] = end[t - d] + chr[d]; sKind[t] = 1; sFrom[t] = t - d; }
            Z[t] = Z[t - 1]; zFrom[t] = zFrom[t - 1];
            if (t >= wd && end[t - wd] + wordFlat > Z[t]) { Z[t] = end[t - wd] + wordFlat; zFrom[t] = t - wd; }
            if (Z[t] > S[t]) { S[t] = Z[t]; sKind[t] = 2; sFrom[t] = zFrom[t]; }
            for (int d = wLo, hi = Math.Min(wd - 1, t); d <= hi; d++)
                if (end[t - d] + word[d] > S[t]) { S[t] = end[t - d] + word[d]; sKind[t] = 2; sFrom[t] = t - d; }
        }

        // The reading ends after its best-scoring character; whatever follows scored below zero.
        int tEnd = 0;
        double top = 0;
        for (int t = 1; t <= T; t++) if (end[t] > top) { top = end[t]; tEnd = t; }
        var chars = new List<Found>();
        for (int t = tEnd; t > 0;)
        {
            int node = bEnd[t], c = node, tt = t;
            double conf = 1;
            var marks = new List<(int A, int B)>();
            while (true)
            {
                int d = bE[tt * N + c], s = sym[c];
                marks.Add((tt - d, tt));
                // Sure when the mark stands well above noise and its length is clearly a dot or a
                // dash.
                double pm = 1 / (1 + Math.Exp(-(mark(tt, d) - Kappa)));
                double other = d < mk[1 - s].Length ? mk[1 - s][d] : Ninf;
                conf *= pm / (1 + Math.Exp(other - mk[s][d]));
                tt -= d;
                if (parent[c] == 0) break;
                int g = bI[tt * N + parent[c]];
                double asChar = g < chr.Length ? chr[g] : Ninf;
                conf /= 1 + Math.Exp(asChar - intra[g]);
                tt -= g;
                c = parent[c];
            }
            marks.Reverse();
            chars.Add(new Found(node, marks, sKind[tt] != 1, conf));
            t = sKind[tt] == 0 ? 0 : sFrom[tt];
        }
        chars.Reverse();
        return chars;
    }
}
