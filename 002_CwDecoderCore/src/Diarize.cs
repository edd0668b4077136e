/*
 * Splits a list of marks into runs at likely operator changes and gives each run an operator
 * number. ChangeStats scores every mark index by comparing level, pitch and tempo features of the
 * windows before and after it. Segments keeps the scores at or above ChangeTh that are local peaks
 * at least MinSeg apart, and cuts the list there. AssignOperators then clusters the segments
 * greedily, in order. The static GapGuard setting changes how ChangeStats scores.
 */
namespace CwDecoder.Core;
// Unsupervised operator segmentation for DX monitoring: detect speaker change points (timing+tone feature
// dissimilarity peaked at maxima), segment between them, cluster features to assign OperatorID per segment.
public static class Diarize
{
    const int W = 12, MinSide = 8, MinSeg = 10, MaxOps = 3;
    const double WordGapUnits = 4.5;
    /// <summary>
    /// A log tempo ratio of 0.22 counts as one distance unit: units of 60 and 75 ms give |ln 0.8| ≈
    /// 0.223, about 1.0.
    /// </summary>
    const double LogUnit = 0.22;
    public static bool GapGuard { get; set; }
    public sealed record Weights(double LevelDb, double FreqHz, double ChangeTh, double OpTh, double MinNewLevel = double.NegativeInfinity);
    public static readonly Weights Reading = new(5, 25, ChangeTh: 2.2, OpTh: 2.0);
    public static readonly Weights Display = new(5, 15, ChangeTh: 3.0, OpTh: 2.0, MinNewLevel: 3.0);
    public sealed class Segment { public int Start, End, Op; public double Level, Freq, Unit; }
    /// <summary>
    /// The 30th percentile of the mark durations, or 0 when empty; a 0 unit turns off the tempo
    /// term in Dist and the word-gap check.
    /// </summary>
    static double Unit(IEnumerable<double> durs) { var a = durs.ToArray(); return a.Length == 0 ? 0 : Stats.Percentile(a, 30); }
    // gapUnit: segment tempo from the gaps between marks. tone: optional (from,to)->median Hz
    // used as pitch instead of the marks' Freq when positive.
    static (double ampl, double freq, double unit) Feats(List<Stage2.Mark> m, int a, int b, bool gapUnit = false, Func<double, double, double>? tone = null)
    {
        var seg = m.GetRange(a, b - a);
        double ampl = Stats.Median(seg.Select(x => x.Level).ToArray());
        var hz = seg.Where(x => double.IsFinite(x.Freq)).Select(x => x.Freq).ToArray();
        // tone is called only for a non-empty range, since m[b - 1] needs b > a; a result that is
        // not positive falls back to the median of the finite mark frequencies, or NaN if there
        // are none.
        double tn = tone != null && b > a ? tone(m[a].T0, m[b - 1].T1) : 0;
        double freq = tn > 0 ? tn : hz.Length > 0 ? Stats.Median(hz) : double.NaN;
        double unit = gapUnit ? GapUnit(m, a, b) : Unit(seg.Select(x => x.Dur));
        return (ampl, freq, unit);
    }
    static double Dist((double a, double f, double u) f1, (double a, double f, double u) f2, Weights w, double wUnit = 1.0)
    {
        // With Reading weights, a 10 dB level difference alone scores 2.0; pitch counts only when
        // both values are finite, tempo only when both units are positive.
        double d = Math.Abs(f1.a - f2.a) / w.LevelDb;
        if (double.IsFinite(f1.f) && double.IsFinite(f2.f)) d += Math.Abs(f1.f - f2.f) / w.FreqHz;
        if (f1.u > 0 && f2.u > 0) d += wUnit * Math.Abs(Math.Log(f1.u / f2.u)) / LogUnit;
        return d;
    }
    // 30th percentile of the gaps between consecutive marks.
    static double GapUnit(List<Stage2.Mark> m, int a, int b)
    {
        int n = b - a - 1;
        // Fewer than 3 gaps gives 0, which callers treat as an unknown tempo.
        if (n < 3) return 0;
        var gaps = new double[n];
        for (int k = a; k < b - 1; k++) gaps[k - a] = m[k + 1].T0 - m[k].T1;
        return Stats.Percentile(gaps, 30);
    }
    public static double[] ChangeStats(List<Stage2.Mark> m, bool gapUnit = false, Func<double, double, double>? tone = null, Weights? weights = null)
    {
        var w = weights ?? Reading;
        int n = m.Count;
        var ch = new double[n];
        // Only indices with MinSide marks on each side are scored; all other entries stay 0.
        for (int k = MinSide; k <= n - MinSide; k++)
        {
            int wa = Math.Max(0, k - W), wb = Math.Min(n, k + W);
            var f1 = Feats(m, wa, k, gapUnit, tone); var f2 = Feats(m, k, wb, gapUnit, tone);
            double minu = Math.Min(f1.unit, f2.unit);
            // For example, minu = 60 ms needs a gap of at least 270 ms before mark k; skipped
            // indices keep a score of 0.
            if (minu <= 0 || m[k].T0 - m[k - 1].T1 < WordGapUnits * minu) continue;  // word-gap guard: changes only at word gaps
            double score = Dist(f1, f2, w, 1.0);
            // Cross-side: discount the part of the speed difference that the gap spacing on both sides does not show.
            double ga = GapUnit(m, wa, k), gb = GapUnit(m, k, wb);  // space-unit per side
            if (GapGuard && ga > 0 && gb > 0 && f1.unit > 0 && f2.unit > 0)
            {
                double du = Math.Abs(Math.Log(f1.unit / f2.unit)), dg = Math.Abs(Math.Log(ga / gb));
                // When the duration tempo differs more than the gap tempo, the excess is removed:
                // du 0.44 and dg 0.22 subtract 1.0. The score may go negative.
                if (dg < du) score -= (du - dg) / LogUnit;
            }
            ch[k] = score;
        }
        return ch;
    }
    public static List<Segment> Segments(List<Stage2.Mark> m, bool gapUnit = false, Func<double, double, double>? tone = null, Weights? weights = null)
    {
        var w = weights ?? Reading;
        int n = m.Count;
        // Fewer than 16 marks always give a single segment.
        if (n < 2 * MinSide) return new() { MakeSeg(m, 0, n, gapUnit, tone) };
        var ch = ChangeStats(m, gapUnit, tone, w);
        var cand = new List<int>();
        for (int k = 1; k < n; k++)
        {
            if (ch[k] < w.ChangeTh) continue;
            // ch[k] >= peak holds only when k is the maximum over indices k-6..k+6; ties pass here,
            // but the MinSeg spacing drops later ones.
            int l = Math.Max(1, k - 6), r = Math.Min(n, k + 6 + 1);  // local maximum (6-mark radius) in score space
            double peak = double.NegativeInfinity;
            for (int j = l; j < r; j++) peak = Math.Max(peak, ch[j]);
            // The scan runs left to right, so the first peak that qualifies wins within MinSeg
            // marks, and no cut falls within MinSeg of either end.
            if (ch[k] >= peak && (cand.Count == 0 || k - cand[^1] >= MinSeg) && n - k >= MinSeg && k >= MinSeg)
                cand.Add(k);
        }
        // Bounds 0, the cuts, then n, so the segments are contiguous and cover every mark.
        var bounds = new List<int> { 0 }; bounds.AddRange(cand); bounds.Add(n);
        return Enumerable.Range(0, bounds.Count - 1).Select(k => MakeSeg(m, bounds[k], bounds[k + 1], gapUnit, tone)).ToList();
    }
    static Segment MakeSeg(List<Stage2.Mark> m, int a, int b, bool gapUnit, Func<double, double, double>? tone)
    {
        var (ampl, freq, unit) = Feats(m, a, b, gapUnit, tone);
        return new Segment { Start = a, End = b, Level = ampl, Freq = freq, Unit = unit };
    }
    public static int AssignOperators(List<Segment> segs, Weights? weights = null)
    {
        var w = weights ?? Reading;
        var cl = new List<(double ampl, double freq, double unit)>(); var cnt = new List<int>();
        foreach (var s in segs)
        {
            var f = (s.Level, s.Freq, s.Unit);
            // Unit difference weighted by half when matching segments to clusters.
            int? best = null; double bd = 1e9;
            for (int k = 0; k < cl.Count; k++) { double d = Dist(f, cl[k], w, 0.5); if (d < bd) { bd = d; best = k; } }
            // A segment joins the nearest cluster when it is close enough, when MaxOps clusters
            // already exist, or when it is too quiet to start a new operator; the first segment
            // always opens cluster 0.
            if (best != null && (bd < w.OpTh || cl.Count >= MaxOps || s.Level < w.MinNewLevel))
            {
                s.Op = best.Value; int c = cnt[best.Value]; var oc = cl[best.Value];
                // Centroids are running means over the member count; pitch stays finite if either
                // side has a finite value.
                double fNew = !double.IsFinite(s.Freq) ? oc.freq : !double.IsFinite(oc.freq) ? s.Freq : (oc.freq * c + s.Freq) / (c + 1);
                cl[best.Value] = ((oc.ampl * c + s.Level) / (c + 1), fNew, (oc.unit * c + s.Unit) / (c + 1)); cnt[best.Value]++;
            }
            else { s.Op = cl.Count; cl.Add(f); cnt.Add(1); }
        }
        // Op values run from 0 to the returned count minus 1.
        return cl.Count;
    }
}
