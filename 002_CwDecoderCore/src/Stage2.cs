/*
 * Turns per-frame key-probability, confidence and pitch tracks (2 ms frames) into timed marks,
 * keying timing and text lines. Islands and GatedIslands find confident regions. Segment cuts each
 * region into key and space runs by log-likelihood sign and merges weak interior runs.
 * EstimateTiming derives dot, dash, element and gap lengths from those marks. WeakCandidates and
 * SplitMarksOf use that timing to propose faint marks or split merged ones, AssignStations
 * separates two pitches, and ContextWords and TextLines work on decoded text.
 */
namespace CwDecoder.Core;

/// <summary>GPU CTC 後に走らせる CPU 後処理群 (Python の中盤〜後半、Ln ~2550–3295)</summary>
public sealed partial class Stage2
{
    /// <summary>同一発射番号で文字間がこれ以上空いたら別行にする (秒)。</summary>
    public const double LinePauseS = 2.5;

    public const double ConfB = 0.6169;

    /// <summary>
    /// Frame index times 0.002 gives seconds, i.e. 500 frames per second; for example splitS 0.1
    /// becomes 50 frames.
    /// </summary>
    private const double FrameS = 0.002;
    private const double PDel = 0.03;
    private readonly CharLm _lm;
    private readonly PhraseLm? _phrase;
    private readonly Vocab _vocab;
    private readonly Corrector _corrector;
    private readonly Config _cfg;
    /// <summary>
    /// Each context word is expanded into one cell per Morse element, tagged with a role (see the
    /// constructor).
    /// </summary>
    private readonly List<(string Text, List<(char Uch, char Role)> Cells)> _templates;
    private readonly HashSet<string> _contextSet;
    private HashSet<string>? _templateSet;

    /// <summary>
    /// CtcCharS is also reused as the lower clamp of the split probability in SplitMarksOf.
    /// </summary>
    public const double CtcStepS = 0.008;
    public const double CtcCharS = 0.05;
    private const int RepDs = 5;
    private const double RepPosSepS = 0.3;

    /// <summary>同一発射番号で文字間がpause_s以上空いたら別行にする (7.5.3)</summary>
    public static List<(int Op, string Text)> TextLines(IReadOnlyList<Word> words, double pauseS = LinePauseS)
    {
        // Groups start on the first word, on a change of Op, or when the gap from the previous
        // word's end reaches pauseS. For example, T1 3.0 followed by T0 5.6 on the same Op gives
        // 2.6 ≥ 2.5, so a new line starts. Words are compared only with the immediately preceding
        // word, so input is expected in time order, and an empty list yields an empty result.
        var groups = new List<(int Op, List<string> Texts)>();
        Word? prev = null;
        foreach (var w in words)
        {
            if (prev == null || w.Op != prev.Op || w.T0 - prev.T1 >= pauseS)
                groups.Add((w.Op, new List<string>()));
            groups[^1].Texts.Add(w.Text);
            prev = w;
        }
        return groups.Select(x => (x.Op, string.Join(" ", x.Texts))).ToList();
    }

    private readonly Dictionary<string, double> _pbCache = new();

    public Stage2(CharLm lm, Vocab vocab, Config? cfg = null, PhraseLm? phrase = null)
    {
        _lm = lm;
        _vocab = vocab;
        _cfg = cfg ?? new Config();
        _phrase = phrase;
        _corrector = new Corrector(vocab);
        // Configured context words are appended to the vocabulary's template words, skipping ones
        // already present.
        var ctxWords = vocab.TemplateWords.ToList();
        foreach (var w in _cfg.ContextWords ?? Array.Empty<string>())
            if (!ctxWords.Contains(w)) ctxWords.Add(w);
        _templates = ctxWords.Select(w =>
        {
            var cells = new List<(char, char)>();
            foreach (var c in w)
            {
                // Every character of a template word must be a key of Morse.Table here.
                var code = Morse.Table[c];
                for (int j = 0; j < code.Length; j++)
                    cells.Add((code[j], cells.Count == 0 ? '\0' : (j > 0 ? 'e' : 'c')));
            }
            return (w, cells);
        }).ToList();
        // Holds only the configured words, not the vocabulary templates.
        _contextSet = (_cfg.ContextWords ?? Array.Empty<string>()).ToHashSet();
    }

    private HashSet<string> TemplateSet => _templateSet ??= _templates.Select(x => x.Text).ToHashSet();

    /// <summary>本文中で語彙外の呼出符号らしい語を出現回数順 (同数は初出順) に最大 maxWords 個選ぶ。</summary>
    public string[] ContextWords(string text, int minCount, int maxWords = 5)
    {
        var order = new List<string>();
        var cnt = new Dictionary<string, int>();
        foreach (var tok in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Keeps tokens of at least four characters that are not vocabulary words, are judged
            // call-like by the vocabulary, and are fully encodable in Morse.
            if (tok.Length < 4 || _vocab.Words.Contains(tok) || !_vocab.IsCall(tok)) continue;
            if (!tok.All(c => Morse.Table.ContainsKey(c))) continue;
            if (!cnt.ContainsKey(tok)) { cnt[tok] = 0; order.Add(tok); }
            cnt[tok]++;
        }
        // Take runs before Where, so minCount filters only the top maxWords and fewer may come
        // back. With counts X:3 and Y:1 and minCount 2, only X is returned.
        return order.Select((w, idx) => (w, idx))
            .OrderByDescending(x => cnt[x.w]).ThenBy(x => x.idx)
            .Take(maxWords)
            .Where(x => cnt[x.w] >= minCount)
            .Select(x => x.w).ToArray();
    }

    /// <summary>
    /// Returns half-open [s, e) ranges of consecutive true values; an empty array gives no runs.
    /// </summary>
    private static List<(int s, int e)> Runs(bool[] b)
    {
        var r = new List<(int s, int e)>();
        for (int i = 0; i < b.Length; i++)
            if (b[i]) { int s = i; while (i < b.Length && b[i]) i++; r.Add((s, i)); }
        return r;
    }

    public List<(int s, int e)> Islands(double[] conf) => Islands(conf, _cfg.ConfVisibleDb, _cfg.InvisibleSplitS);

    /// <summary>conf が visDb を超える区間を、splitS 未満の切れ目はつないで返す。</summary>
    public static List<(int s, int e)> Islands(ReadOnlySpan<double> conf, double visDb, double splitS)
    {
        var vis = new bool[conf.Length];
        for (int i = 0; i < conf.Length; i++) vis[i] = conf[i] > visDb;
        // Runs whose gap from the previous merged run is below split frames join it. With split
        // 20, (0,30) and (40,100) become (0,100). Only islands longer than 25 frames (50 ms)
        // survive.
        int split = (int)(splitS / FrameS);
        var merged = new List<(int s, int e)>();
        foreach (var (s, e) in Runs(vis))
        {
            if (merged.Count > 0 && s - merged[^1].e < split) merged[^1] = (merged[^1].s, e);
            else merged.Add((s, e));
        }
        const int minLen = 25;
        return merged.Where(x => x.e - x.s > minLen).ToList();
    }

    private double[] Llr(ReadOnlySpan<double> p, ReadOnlySpan<double> conf, double visDb)
    {
        var llr = new double[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            // g is a logistic gate that is 0.5 at visDb and tends to 1 well above it. Low
            // confidence pulls q toward 0.5, and the clamp bounds each LLR to about ±5.29 (ln
            // 199).
            double g = 1.0 / (1.0 + Math.Exp(-(conf[i] - visDb) / _cfg.ConfSoftDb));
            double q = Math.Clamp(0.5 + (p[i] - 0.5) * g, 0.005, 0.995);
            llr[i] = Math.Log(q / (1 - q));
        }
        return llr;
    }

    public List<(int s, int e, bool key, double ev)> Segment(ReadOnlySpan<double> p, ReadOnlySpan<double> conf) =>
        Segment(p, conf, _cfg.ConfVisibleDb);

    public List<(int s, int e, bool key, double ev)> Segment(ReadOnlySpan<double> p, ReadOnlySpan<double> conf, double visDb)
    {
        int n = p.Length;
        var llr = Llr(p, conf, visDb);
        var segs = new List<(int s, int e, bool key, double ev)>();
        int start = 0;
        // Segments are maximal runs of one LLR sign, compared against the run's first frame. Zero
        // counts as space; ev is the run's summed LLR.
        for (int i = 1; i <= n; i++)
            if (i == n || (llr[i] > 0) != (llr[start] > 0))
            {
                segs.Add((start, i, llr[start] > 0, PairwiseSum(llr, start, i)));
                start = i;
            }
        // 証拠の最も弱い内側の区間を両隣ごと一つにまとめていく
        while (segs.Count > 2)
        {
            // Only interior segments are candidates, so the first and last never vanish. The
            // weakest is absorbed with both neighbours, which share a key flag; subtracting its
            // opposite-signed evidence adds its magnitude, e.g. 10, -1, 8 gives 19. Merging stops
            // once the weakest interior |ev| reaches MinEvidence, and alternation of key and space
            // is preserved.
            int k = 1;
            for (int j = 2; j < segs.Count - 1; j++)
                if (Math.Abs(segs[j].ev) < Math.Abs(segs[k].ev)) k = j;
            if (Math.Abs(segs[k].ev) >= _cfg.MinEvidence) break;
            var l = segs[k - 1];
            var r = segs[k + 1];
            var merged = (l.s, r.e, l.key, l.ev + r.ev - segs[k].ev);
            segs.RemoveRange(k - 1, 3);
            segs.Insert(k - 1, merged);
        }
        return segs;
    }

    private static double[] Box(double[] x, int w)
    {
        // The window for frame i is [i+pad-w+1, i+pad+1), centred for odd w. Since the sum is
        // always divided by w, clipped windows at the edges are pulled toward zero.
        int n = x.Length; int pad = (w - 1) / 2;
        var cs = new double[n + 1];
        for (int i = 0; i < n; i++) cs[i + 1] = cs[i] + x[i];
        var o = new double[n];
        for (int i = 0; i < n; i++)
        {
            int s = Math.Clamp(i + pad - w + 1, 0, n), e = Math.Clamp(i + pad + 1, 0, n);
            o[i] = (cs[e] - cs[s]) / w;
        }
        return o;
    }
    /// <summary>
    /// Math.Round rounds midpoints to even, so 2.5 becomes 2.
    /// </summary>
    private static int R(double x) => (int)Math.Round(x);

    private static double FreqOf(double[] freq, int lo, int hi) => Stats.NanMedian(freq, lo, hi);

    private List<Mark> WeakCandidates(double[] llr, double[] conf, double[] freq, int a0, List<Mark> marks, Timing t)
    {
        int n = llr.Length;
        int w = Math.Max(3, R(0.5 * t.Dot / FrameS));
        var cs = Box(llr, w);
        // 確定済みマークと0.5*elem重なる領域は外す
        var taken = new bool[n];
        int ge = Math.Max(1, R(0.5 * t.Elem / FrameS));
        foreach (var m in marks)
            for (int i = Math.Max(R(m.T0 / FrameS) - a0 - ge, 0), j = Math.Min(Math.Max(R(m.T1 / FrameS) - a0 + ge, 0), n); i < j; i++) taken[i] = true;
        var mask = new bool[n];
        for (int i = 0; i < n; i++) mask[i] = cs[i] > _cfg.WeakTh && !taken[i];
        var res = new List<Mark>();
        foreach (var (s, e) in Runs(mask))
        {
            double d = (e - s) * FrameS;
            // Runs are kept only if they last between 0.4 dot and 1.3 dash; PNoise comes from the
            // mean LLR and is clamped to [WeakPMin, WeakPMax].
            if (d < 0.4 * t.Dot || d > 1.3 * t.Dash) continue;
            double score = PairwiseSum(llr, s, e);
            double pn = Math.Min(Math.Max(SigmoidNeg((score / (e - s) - _cfg.WeakM0) / _cfg.WeakS), _cfg.WeakPMin), _cfg.WeakPMax);
            res.Add(new Mark((a0 + s) * FrameS, (a0 + e) * FrameS, score, FreqOf(freq, s, e)) { Level = Stats.Median(conf[s..e]), PNoise = pn });
        }
        return res;
    }

    private List<List<Mark>> SplitMarksOf(double[] llr, double[] conf, double[] freq, int a0, List<Mark> marks, Timing t)
    {
        int w = Math.Max(3, R(0.4 * t.Elem / FrameS));
        var cs = Box(llr, w);
        // eg frames at each end are ignored and the dip must last minGap frames. With Dot and Elem
        // 0.06 s, eg=18 and minGap=9, so at least 45 frames are needed.
        int eg = Math.Max(1, R(0.6 * t.Dot / FrameS));
        int minGap = Math.Max(1, R(RepPosSepS * t.Elem / FrameS));
        var res = new List<List<Mark>>();
        foreach (var m in marks)
        {
            Mark half(int x0, int x1, double pjoin) =>
                new((a0 + x0) * FrameS, (a0 + x1) * FrameS, PairwiseSum(llr, x0, x1), FreqOf(freq, x0, x1)) { Station = m.Station, Level = Stats.Median(conf[x0..x1]), PJoin = pjoin };
            int i0 = R(m.T0 / FrameS) - a0, i1 = R(m.T1 / FrameS) - a0;
            if (m.Dur < 2.2 * t.Dot || i1 - i0 < 2 * eg + minGap) { res.Add(new() { m }); continue; }
            double med = Stats.Median(llr[i0..i1]);
            if (med <= 0) { res.Add(new() { m }); continue; }
            // A frame is in the dip when its smoothed LLR falls below the lesser of SplitRel times
            // the mark's median LLR and SplitAbs.
            double thr = Math.Min(_cfg.SplitRel * med, _cfg.SplitAbs);
            var bmask = new bool[(i1 - eg) - (i0 + eg)];
            for (int k = 0; k < bmask.Length; k++) bmask[k] = cs[i0 + eg + k] < thr;
            (int s, int e)? best = null;
            foreach (var r in Runs(bmask))
                if (r.e - r.s >= minGap && (best == null || r.e - r.s > best.Value.e - best.Value.s)) best = r;
            if (best == null) { res.Add(new() { m }); continue; }
            int a = i0 + eg + best.Value.s, b = i0 + eg + best.Value.e;
            // The dip's mean LLR relative to the median sets the second half's PJoin, clamped to
            // [0.05, 0.95]. The first half always gets 0 and both keep the mark's station.
            double frac = Math.Min(Math.Max(SigmoidNeg(-(PairwiseSum(llr, a, b) / (b - a) / med - _cfg.SplitR0) / _cfg.SplitRs), CtcCharS), 0.95);
            res.Add(new() { half(i0, a, 0), half(b, i1, frac) });
        }
        return res;
    }

    /// <summary>周波数の最大の切れ目で 2 局に分ける。分けられなければ 1 を返す。</summary>
    public int AssignStations(List<Mark> marks)
    {
        // Needs at least 2·StationMinMarks finite pitches.
        var fs = marks.Where(m => double.IsFinite(m.Freq)).Select(m => m.Freq).ToArray();
        if (fs.Length < 2 * _cfg.StationMinMarks) return 1;
        Array.Sort(fs);
        int at = 0;
        double widest = double.NegativeInfinity;
        // The strict comparison keeps the lowest-pitched widest gap on ties. For
        // 600,605,610,800,805,810 the gap of 190 gives a cut at 705.
        for (int i = 0; i < fs.Length - 1; i++)
            if (fs[i + 1] - fs[i] > widest) { widest = fs[i + 1] - fs[i]; at = i; }
        if (widest < _cfg.StationSplitHz || at + 1 < _cfg.StationMinMarks || fs.Length - at - 1 < _cfg.StationMinMarks) return 1;
        double cut = (fs[at] + fs[at + 1]) / 2;
        // Marks with non-finite pitch go to station 0; when 1 is returned, Station is left
        // untouched.
        foreach (var m in marks) m.Station = double.IsFinite(m.Freq) && m.Freq > cut ? 1 : 0;
        return 2;
    }

    /// <summary>対数軸上の重み付き 2-means。(短い側, 長い側) を返す。</summary>
    private static (double lo, double hi) TwoMeansLog(double[] x, double[] w)
    {
        // Centres start at the 25th and 85th percentiles of the logs and run a fixed 30
        // iterations. Ties go to the long side, an empty cluster keeps its centre, and every value
        // must be positive.
        var lx = x.Select(v => Math.Log(v)).ToArray();
        double lo = Stats.Percentile(lx, 25), hi = Stats.Percentile(lx, 85);
        for (int it = 0; it < 30; it++)
        {
            var near = lx.Select(v => Math.Abs(v - lo) < Math.Abs(v - hi)).ToArray();
            double nlo = lo, nhi = hi;
            if (near.Any(z => z)) nlo = Stats.WeightedMean(lx, w, near, true);
            if (near.Any(z => !z)) nhi = Stats.WeightedMean(lx, w, near, false);
            lo = nlo;
            hi = nhi;
        }
        return (Math.Exp(lo), Math.Exp(hi));
    }

    /// <summary>文字間・語間だけが引き延ばされた送信なら (文字間, 語間) を返す。</summary>
    private static (double Gap3, double Gap7)? Farnsworth(double[] g, double unit)
    {
        // Only gaps between 2 and 30 units are considered. At least eight are required, and fewer
        // than a quarter may be under 4.5 units, since normal three-unit spacing would dominate.
        var mid = g.Where(v => v > 2 * unit && v < 30 * unit).ToArray();
        if (mid.Length < 8 || (double)mid.Count(v => v < 4.5 * unit) / mid.Length >= 0.25) return null;
        var (lo, hi) = TwoMeansLog(mid, Enumerable.Repeat(1.0, mid.Length).ToArray());
        if (lo < 4.5 * unit) return null;
        int nHi = mid.Count(v => Math.Abs(Math.Log(v / hi)) < Math.Abs(Math.Log(v / lo)));
        // hi is the word gap only if it is 1.5·lo or more and at least two gaps lie nearer it;
        // otherwise 2.3·lo is used. With unit 0.05 and clusters at 0.4 and 1.0 s, the result is
        // (0.4, 1.0).
        double word = hi / lo >= 1.5 && nHi >= 2 ? hi : 2.3 * lo;
        return (Math.Min(lo, 14 * unit), Math.Min(Math.Max(word, 1.5 * lo), 35 * unit));
    }

    public static Timing EstimateTiming(List<Mark> marks, double[] gaps)
    {
        var durs = marks.Select(m => m.Dur).ToArray();
        var wts = marks.Select(m => Math.Max(m.Evidence, 1.0)).ToArray();
        var (dot, dash) = TwoMeansLog(durs, wts);
        var pos = gaps.Where(v => v > 0).ToArray();
        // If the clusters are not separated, all marks are treated as one kind. If the median
        // duration is under twice the 20th-percentile gap, the marks are dots: with med 0.06 and
        // g20 0.05, dot becomes 0.06 and dash 0.18.
        if (dash / dot < 1.8)
        {
            double g20 = pos.Length != 0 ? Stats.Percentile(pos, 20) : dot;
            double med = Stats.Median(durs);
            if (med < 2 * g20) { dot = med; dash = 3 * med; }
            else { dash = med; dot = med / 3; }
        }
        dash = Math.Clamp(dash, 1.8 * dot, 5 * dot);
        // Gaps under 1.6 dots are taken as intra-character gaps; unit averages dot and their
        // median.
        var intra = pos.Where(v => v < 1.6 * dot).ToArray();
        double elem = intra.Length != 0 ? Stats.Median(intra) : dot;
        double unit = (dot + elem) / 2;
        var inter = pos.Where(v => v > 2 * unit && v < 9 * unit).ToArray();
        double gap3 = 3 * unit, gap7 = 7 * unit;
        var fw = Farnsworth(pos, unit);
        if (fw is { } f)
        {
            (gap3, gap7) = f;
        }
        else if (inter.Length >= 4)
        {
            var (lo, hi) = TwoMeansLog(inter, Enumerable.Repeat(1.0, inter.Length).ToArray());
            int nHi = inter.Count(v => Math.Abs(Math.Log(v / hi)) < Math.Abs(Math.Log(v / lo)));
            // A long cluster is accepted only if it is over 1.35 times the short one and holds a
            // gap.
            if (hi / lo > 1.35 && nHi >= 1) { gap3 = lo; gap7 = hi; }
            else { gap3 = Stats.Median(inter); gap7 = Math.Max(7 * unit, 1.8 * gap3); }
        }
        else if (inter.Length != 0)
        {
            var shortGaps = inter.Where(v => v < 5 * unit).ToArray();
            gap3 = shortGaps.Length != 0 ? Stats.Median(shortGaps) : 3 * unit;
        }
        // These clamps apply only without the stretched-spacing result, and 1.35·4.5 < 8 keeps the
        // second clamp's range valid.
        if (fw == null)
        {
            gap3 = Math.Clamp(gap3, 1.8 * unit, 4.5 * unit);
            gap7 = Math.Clamp(gap7, 1.35 * gap3, 8 * unit);
        }
        var ld = durs.Select(v => Math.Log(v)).ToArray();
        double lDot = Math.Log(dot), lDash = Math.Log(dash);
        var cls = ld.Select(v => Math.Abs(v - lDot) < Math.Abs(v - lDash)).ToArray();
        var resid = ld.Where((v, i) => cls[i]).Select(v => v - lDot)
            .Concat(ld.Where((v, i) => !cls[i]).Select(v => v - lDash)).ToArray();
        // Sigma is the spread of log durations around the nearer of dot and dash, clamped to [0.1,
        // 0.4], with 0.25 used when there are three or fewer marks.
        double sigma = Math.Clamp(resid.Length > 3 ? Stats.Std(resid) : 0.25, 0.1, 0.4);
        return new Timing(dot, dash, elem, gap3, gap7, sigma, 0.3);
    }

    public List<(int s, int e, double pStn)> GatedIslands(double[] key, double[] conf)
    {
        var res = new List<(int, int, double)>();
        // With no slow margin the plain islands are returned; the third element always carries the
        // threshold used.
        if (_cfg.VisSlowDb <= 0)
        {
            foreach (var (gs, ge) in Islands(conf)) res.Add((gs, ge, _cfg.ConfVisibleDb));
            return res;
        }
        double slow = _cfg.ConfVisibleDb - _cfg.VisSlowDb;
        foreach (var (gs, ge) in Islands(conf, slow, _cfg.InvisibleSplitS))
        {
            double visDb = _cfg.ConfVisibleDb;
            var ptnMarks = new List<Mark>();
            foreach (var (ms, me, isKey, ev) in Segment(key.AsSpan(gs, ge - gs), conf.AsSpan(gs, ge - gs), slow))
                if (isKey && ev >= _cfg.MinEvidence) ptnMarks.Add(new((gs + ms) * FrameS, (gs + me) * FrameS, ev, 0));
            if (ptnMarks.Count >= 6)
            {
                var gaps = Gaps(ptnMarks);
                var tg = EstimateTiming(ptnMarks, gaps);
                double unitS = (tg.Dot + tg.Elem) / 2;
                // A unit longer than VisUnitRefS lowers the threshold by 10·log10 of the ratio,
                // capped at VisSlowDb. For example, 0.12 s against 0.06 s gives about 3 dB,
                // applied only above 0.5 dB when the duration spread is small.
                double visc = Math.Min(Math.Max(10 * Math.Log10(Math.Max(unitS, 0.001) / _cfg.VisUnitRefS), 0.0), _cfg.VisSlowDb);
                if (visc > 0.5 && tg.SMark < _cfg.VisSlowMaxSpread) visDb = _cfg.ConfVisibleDb - visc;
            }
            // Islands are found again inside the coarse island at the chosen threshold and shifted
            // to absolute frames.
            foreach (var (s, e) in Islands(conf[gs..ge], visDb, _cfg.InvisibleSplitS)) res.Add((gs + s, gs + e, visDb));
        }
        return res;
    }

    /// <summary>a[lo..hi) のペアワイズ総和 (8 本並列の部分和で丸め誤差を抑える)。</summary>
    internal static double PairwiseSum(double[] a, int lo, int hi)
    {
        int n = hi - lo;
        // The fixed grouping keeps results reproducible to the bit for a given range.
        if (n < 8) { double s = 0; for (int i = lo; i < hi; i++) s += a[i]; return n == 0 ? 0 : s; }
        if (n <= 128)
        {
            var a8 = new double[8];
            for (int i = 0; i < 8; i++) a8[i] = a[lo + i];
            int i8 = 8;
            for (; i8 < n - n % 8; i8 += 8)
                for (int l = 0; l < 8; l++) a8[l] += a[lo + i8 + l];
            double res = a8[0] + a8[1] + (a8[2] + a8[3]) + (a8[4] + a8[5] + (a8[6] + a8[7]));
            for (; i8 < n; i8++) res += a[lo + i8];
            return res;
        }
        // Ranges over 128 are split at half, rounded down to a multiple of 8, so 156 splits into
        // 72 and 84.
        int mid = n / 2; mid -= mid % 8;
        return PairwiseSum(a, lo, lo + mid) + PairwiseSum(a, lo + mid, hi);
    }
}
