/*
 * Estimates sending speed in WPM from the key trace. Runs of key above 0.5 lasting at least two
 * frames become marks, and the spaces between them become gaps. These go to Stage2.EstimateTiming,
 * and the returned unit is converted to WPM, rejecting too few marks or speeds outside the
 * plausible range. PerOp splits marks by operator using decoded character times, while InRange
 * uses one time window.
 */
namespace CwDecoder.Core;
/// <summary>Tempo CW ze stanu modelu — estymator dot-as-unit (Stage2.EstimateTiming).</summary>
public static class CwSpeed
{
    public const double MinWpm = 5, MaxWpm = 70;   // poza = niewiarygodne
    public const int MinMarks = 12;                        // poniżej — za mało znaków do estymaty

    /// <summary>Tempo per operator — odcinki key>0.5 leżące między kolejnymi znakami tego samego
    /// operatora (odstęp ≤ maxGapS) dają elementy i przerwy do EstimateTiming.</summary>
    public static Dictionary<int, double> PerOp(IReadOnlyList<float> key,
        IReadOnlyList<(int Op, double TimeS)> chars, double frameS = 0.002, double maxGapS = 1.5)
    {
        var res = new Dictionary<int, double>();
        // Empty key or fewer than two characters yields an empty dictionary.
        if (key.Count == 0 || chars.Count < 2) return res;
        // odcinki key=1 trwające co najmniej 2 ramki
        var segs = new List<(double T0, double T1)>();
        int st = 0;
        while (st < key.Count)
        {
            if (key[st] <= 0.5f) { st++; continue; }
            int en = st; while (en < key.Count && key[en] > 0.5f) en++;
            // Single-frame runs are skipped. For example, frames 10 to 14 above 0.5 at 2 ms give a
            // mark from 0.020 to 0.030 s.
            if (en - st >= 2) segs.Add((st * frameS, en * frameS));
            st = en;
        }
        // This count covers all operators together; each operator is checked again in Estimate.
        if (segs.Count < MinMarks) return res;
        var ordered = chars.OrderBy(c => c.TimeS).ToList();
        var spans = new List<(int Op, double L, double R)>();    // (operator, czas znaku poprzedniego, czas znaku bieżącego)
        for (int i = 1; i < ordered.Count; i++)
        {
            // Only neighbours in time from the same operator form a span. Equal timestamps and
            // gaps above maxGapS are dropped.
            if (ordered[i].Op != ordered[i - 1].Op) continue;
            double gap = ordered[i].TimeS - ordered[i - 1].TimeS;
            if (gap > 0 && gap <= maxGapS) spans.Add((ordered[i].Op, ordered[i - 1].TimeS, ordered[i].TimeS));
        }
        foreach (var g in spans.GroupBy(s => s.Op))
        {
            var marks = new List<Stage2.Mark>(); var gaps = new List<double>();
            foreach (var (_, l, r) in g)
            {
                // A mark belongs to a span when its midpoint lies in (l, r]. Because the interval
                // is half-open, a mark on a shared boundary is counted once, in the earlier span.
                var inside = segs.Where(m => (m.T0 + m.T1) / 2 > l && (m.T0 + m.T1) / 2 <= r).ToList();
                for (int i = 0; i < inside.Count; i++)
                {
                    marks.Add(new Stage2.Mark(inside[i].T0, inside[i].T1, 1.0, 0));
                    // Gaps are taken only between marks in the same span, so pauses between spans
                    // are never counted.
                    if (i > 0) gaps.Add(inside[i].T0 - inside[i - 1].T1);
                }
            }
            var w = Estimate(marks, gaps);
            // Operators whose estimate is null are left out of the result.
            if (w is { } ww) res[g.Key] = ww;
        }
        return res;
    }

    /// <summary>Tempo w przedziale czasowym [t0, t1].</summary>
    public static double? InRange(IReadOnlyList<float> key, double t0, double t1, double frameS = 0.002)
    {
        // Converts the window to frames and clamps it to the trace; for example, 1.0 to 2.0 s at
        // 0.002 s gives frames 500 to 1000.
        int f0 = Math.Max(0, (int)Math.Floor(t0 / frameS));
        int f1 = Math.Min(key.Count, (int)Math.Ceiling(t1 / frameS));
        var marks = new List<Stage2.Mark>();
        var gaps = new List<double>();
        int i = f0;
        while (i < f1)
        {
            if (key[i] <= 0.5f) { i++; continue; }
            int j = i;
            while (j < f1 && key[j] > 0.5f) j++;
            if (j - i >= 2)
            {
                if (marks.Count > 0) gaps.Add(i * frameS - marks[^1].T1);
                marks.Add(new Stage2.Mark(i * frameS, j * frameS, 1.0, 0));
            }
            i = j;
        }
        return Estimate(marks, gaps);
    }
    private static double? Estimate(List<Stage2.Mark> marks, List<double> gaps)
    {
        if (marks.Count < MinMarks) return null;                // za mało danych
        // Gaps of 1 s or more are excluded before estimating.
        var t = Stage2.EstimateTiming(marks, gaps.Where(g => g < 1.0).ToArray());
        // The unit is the mean of the estimator's Dot and Elem durations.
        double unit = (t.Dot + t.Elem) / 2;
        if (unit <= 0) return null;
        // Uses the standard PARIS relation, so a 0.06 s unit gives 20 WPM. Results outside 5 to 70
        // WPM return null.
        double wpm = 1.2 / unit;
        return wpm is >= MinWpm and <= MaxWpm ? wpm : null;
    }
}
