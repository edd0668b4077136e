/*
 * Machine rhythm decoder. A station keyed by a machine (contest keyer, beacon, CW robot) puts
 * every key edge on an exact time grid. The dot unit is first estimated from the mark lengths,
 * then refined by a search over the edge phasors in which each transmission (marks between long
 * pauses) gets its own grid phase. The grid cells are read from the network's key blended with
 * the audio envelope at the measured tone; runs of cells become dots, dashes and 1/3/7-unit gaps,
 * then letters and words with times in seconds. Validity is the share of key edges lying on the
 * grid, so hand keying does not lock.
 */
using System.Numerics;

namespace CwDecoder.Core;

/// <summary>Dekoder rytmu stacji automatycznej: elementy odczytane na dokładnej siatce czasu.</summary>
public static class TimingLock
{
    const double FrameS = 0.002;
    const int FrameLen = 16;                 // próbek 8 kHz na ramkę
    /// <summary>Validity from which the rhythm counts as locked.</summary>
    const double LockAt = 0.8;
    /// <summary>Transmissions fitting their grid worse than this are not read.</summary>
    const double ReadAt = 0.6;
    /// <summary>Largest distance of an edge from its grid line, in units.</summary>
    const double Tol = 0.2;
    /// <summary>A pause longer than this many units ends a transmission; the next one gets its own phase.</summary>
    const double SplitUnits = 10;
    /// <summary>Relative span of the fine unit search around the rough estimate.</summary>
    const double Span = 0.05;

    /// <summary>Odczyt rytmu. Validity: odsetek zboczy na siatce (0..1); Locked gdy dość wysoki.</summary>
    public sealed record Result(bool Locked, IReadOnlyList<Stage2.Word> Words, double Wpm, string Text, double Validity);

    static readonly Dictionary<string, char> Reverse = Morse.Table.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>
    /// Reads the signal on a machine time grid. key and freq are per 2 ms frame, audio8k holds up
    /// to 16 samples per frame (may be empty). Null when there are too few marks or the speed is
    /// out of range.
    /// </summary>
    public static Result? Decode(double[] audio8k, double[] key, double[] freq, int threads = 1)
    {
        var k = key.Select(v => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0).ToArray();
        var env = Envelope(audio8k, k, freq);
        // najpierw krótkie okno obwiedni (±4 ms) do zgrubnej jednostki, potem okno pół jednostki
        var rough = Runs(Blend(k, env?.Invoke(32)), 2);
        if (rough.Count < CwSpeed.MinMarks) return null;
        double u0 = RoughUnit(rough, threads);
        var c = Blend(k, env?.Invoke(Math.Max(32, (int)(u0 * FrameLen / 4))));
        var marks = Runs(c, Math.Max(2, 0.3 * u0));
        if (marks.Count < CwSpeed.MinMarks) return null;
        // nadawania: ciągi znaków między pauzami dłuższymi niż SplitUnits jednostek
        var segs = new List<(int A, int B)>();
        for (int i = 0, a = 0; i < marks.Count; i++)
            if (i == marks.Count - 1 || marks[i + 1].Rise - marks[i].Fall > SplitUnits * u0) { segs.Add((a, i + 1)); a = i + 1; }

        double u = FineUnit(marks, segs, u0, threads);
        double wpm = 600 / u;   // jednostka w ramkach 2 ms: kropka 1,2/WPM s
        if (wpm < CwSpeed.MinWpm || wpm > CwSpeed.MaxWpm) return null;

        // δ: poszerzenie znaku przez próg (długości znaków = k·u + δ); zbocza opadające przesunięte o δ leżą na siatce narastających
        double delta = MarkShift(marks, u);
        int onGrid = 0, edges = 0;
        var words = new List<Stage2.Word>();
        foreach (var (a, b) in segs)
        {
            Complex s = Complex.Zero;
            for (int i = a; i < b; i++) s += Phasor(marks[i].Rise, u) + Phasor(marks[i].Fall - delta, u);
            double phase = s.Phase / (2 * Math.PI) * u;
            int fit = 0;
            for (int i = a; i < b; i++)
            {
                if (Math.Abs(Wrap((marks[i].Rise - phase) / u)) <= Tol) fit++;
                if (Math.Abs(Wrap((marks[i].Fall - delta - phase) / u)) <= Tol) fit++;
            }
            // nadawanie z jednym-dwoma znakami mieści się w każdej siatce: nie świadczy o rytmie
            if (b - a >= 3) { onGrid += fit; edges += 2 * (b - a); }
            if (fit < ReadAt * 2 * (b - a)) continue;
            int n0 = (int)Math.Round((marks[a].Rise - phase) / u);
            int n1 = (int)Math.Round((marks[b - 1].Fall - delta - phase) / u);
            ReadCells(c, phase + delta / 2, u, n0, n1, words);
        }
        double validity = edges > 0 ? (double)onGrid / edges : 0;
        return new Result(validity >= LockAt && words.Count > 0, words, wpm,
                          string.Join(" ", words.Select(w => w.Text)), validity);
    }

    /// <summary>Marks as sub-frame (rise, fall) crossings of 0.5; marks and gaps shorter than minLen frames are absorbed.</summary>
    static List<(double Rise, double Fall)> Runs(double[] x, double minLen)
    {
        var raw = new List<(double Rise, double Fall)>();
        double rise = double.NaN;   // znak ucięty na początku lub końcu nagrania nie ma obu zboczy: pomijany
        for (int i = 1; i < x.Length; i++)
        {
            bool up = x[i] > 0.5, was = x[i - 1] > 0.5;
            if (up == was) continue;
            double t = i - 1 + (0.5 - x[i - 1]) / (x[i] - x[i - 1]);
            if (up) rise = t;
            else if (!double.IsNaN(rise)) { raw.Add((rise, t)); rise = double.NaN; }
        }
        // krótkie przerwy sklejają sąsiednie znaki, potem odpadają krótkie znaki
        var merged = new List<(double Rise, double Fall)>();
        foreach (var m in raw)
            if (merged.Count > 0 && m.Rise - merged[^1].Fall < minLen) merged[^1] = (merged[^1].Rise, m.Fall);
            else merged.Add(m);
        return merged.Where(m => m.Fall - m.Rise >= minLen).ToList();
    }

    /// <summary>
    /// Envelope of the audio at the measured tone (median of the network's tone under key-down),
    /// per frame, for a window of ±half samples, scaled 0..1 between the two levels of its own
    /// histogram, with a weight from how far these levels stand apart in noise units. Null when
    /// there is no audio or tone.
    /// </summary>
    static Func<int, (double[] E, double W)>? Envelope(double[] audio, double[] k, double[] freq)
    {
        int n = Math.Min(k.Length, freq.Length);
        var fk = new List<double>();
        for (int i = 0; i < n; i++) if (k[i] > 0.5 && double.IsFinite(freq[i]) && freq[i] > 0 && freq[i] < 4000) fk.Add(freq[i]);
        if (fk.Count < 10 || audio.Length < 2 * FrameLen) return null;
        double w = 2 * Math.PI * Stats.Median(fk.ToArray()) / 8000;
        // sumy prefiksowe sygnału zmieszanego z tonem: okno dowolnej długości w O(1)
        var acc = new Complex[audio.Length + 1];
        for (int j = 0; j < audio.Length; j++)
            acc[j + 1] = acc[j] + audio[j] * new Complex(Math.Cos(w * j), -Math.Sin(w * j));
        return half =>
        {
            var e = new double[k.Length];
            var ok = new List<double>();
            for (int i = 0; i < k.Length; i++)
            {
                int mid = i * FrameLen + FrameLen / 2, lo = Math.Max(0, mid - half), hi = Math.Min(audio.Length, mid + half);
                e[i] = hi - lo >= FrameLen ? (acc[hi] - acc[lo]).Magnitude / (hi - lo) : double.NaN;
                if (!double.IsNaN(e[i])) ok.Add(e[i]);
            }
            // dwa poziomy obwiedni (cisza / ton) jak w k-średnich, na posortowanych wartościach
            if (ok.Count < 20) return (e, 0);
            var v = ok.ToArray();
            Array.Sort(v);
            double floor = v[v.Length / 10], top = v[v.Length * 9 / 10];
            int cut = 0;
            for (int it = 0; it < 20 && top > floor; it++)
            {
                cut = Array.BinarySearch(v, (floor + top) / 2);
                if (cut < 0) cut = ~cut;
                if (cut < 10 || v.Length - cut < 10) return (e, 0);
                floor = v[cut / 2]; top = v[(cut + v.Length) / 2];
            }
            if (!(top > floor)) return (e, 0);
            double sep = (top - floor) / Stats.Std(v[..cut]);
            for (int i = 0; i < e.Length; i++) if (!double.IsNaN(e[i])) e[i] = Math.Clamp((e[i] - floor) / (top - floor), 0, 1);
            return (e, double.IsFinite(sep) ? Math.Clamp((sep - 2) / 3, 0, 2) : 0);
        };
    }

    /// <summary>
    /// Key blended with the envelope by its weight: a clean tone outvotes the network where the
    /// two disagree, a noisy one only tips frames the network leaves undecided. The key counts
    /// by its correlation with the envelope, so a key stuck down (or up) gives way to the tone.
    /// </summary>
    static double[] Blend(double[] k, (double[] E, double W)? env)
    {
        if (env is not { W: > 0 } ew) return k;
        var ok = Enumerable.Range(0, k.Length).Where(i => !double.IsNaN(ew.E[i])).ToArray();
        double mk = ok.Average(i => k[i]), me = ok.Average(i => ew.E[i]), sk = 0, se = 0, ske = 0;
        foreach (int i in ok) { sk += (k[i] - mk) * (k[i] - mk); se += (ew.E[i] - me) * (ew.E[i] - me); ske += (k[i] - mk) * (ew.E[i] - me); }
        double wk = sk > 0 && se > 0 ? Math.Clamp(ske / Math.Sqrt(sk * se), 0, 1) : 0;
        var c = new double[k.Length];
        for (int i = 0; i < k.Length; i++)
            c[i] = double.IsNaN(ew.E[i]) ? k[i] : (wk * k[i] + ew.W * ew.E[i]) / (wk + ew.W);
        return c;
    }

    /// <summary>
    /// Rough unit in frames: the (unit, mark widening) pair under which most marks last 1 or 3
    /// units and most gaps 1, 3 or 7 (longer pauses count for nothing), on a 1 % grid over the
    /// whole speed range. Multiples and fractions of the unit fail on dashes or gaps.
    /// </summary>
    static double RoughUnit(List<(double Rise, double Fall)> marks, int threads)
    {
        double uLo = 600 / CwSpeed.MaxWpm * (1 - Span), uHi = 600 / CwSpeed.MinWpm * (1 + Span);
        int m = (int)Math.Ceiling(Math.Log(uHi / uLo) / 0.01) + 1;
        var score = new double[m];
        static double Fit(double x, ReadOnlySpan<int> ks)
        {
            double r = double.MaxValue;
            foreach (int q in ks) r = Math.Min(r, Math.Abs(x - q));
            return Math.Max(0, 1 - r * r / 0.09);   // zero od 0,3 jednostki
        }
        Parallel.For(0, m, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) }, i =>
        {
            double u = uLo * Math.Exp(0.01 * i);
            for (int d = -9; d <= 9; d++)
            {
                double delta = d * 0.05 * u, s = 0;
                for (int j = 0; j < marks.Count; j++)
                {
                    s += Fit((marks[j].Fall - marks[j].Rise - delta) / u, [1, 3]);
                    double g = j + 1 < marks.Count ? (marks[j + 1].Rise - marks[j].Fall + delta) / u : double.MaxValue;
                    if (g <= SplitUnits) s += Fit(g, [1, 3, 7]);
                }
                score[i] = Math.Max(score[i], s);
            }
        });
        int best = 0;
        for (int i = 1; i < m; i++) if (score[i] > score[best]) best = i;
        return uLo * Math.Exp(0.01 * best);
    }

    /// <summary>
    /// Unit (frames) maximising the sum over transmissions of the edge phasor magnitudes, each
    /// transmission with its own phase, searched on a grid fine enough for the longest one.
    /// </summary>
    static double FineUnit(List<(double Rise, double Fall)> marks, List<(int A, int B)> segs, double u0, int threads)
    {
        double longest = segs.Max(s => marks[s.B - 1].Fall - marks[s.A].Rise) / u0;
        double step = Math.Max(2e-5, Math.Min(1e-3, 0.25 / Math.Max(1, longest)));
        int m = (int)Math.Ceiling(2 * Span / step) + 1;
        double U(int i) => u0 * (1 - Span + i * step);
        var score = new double[m];
        double Score(double u)
        {
            double delta = MarkShift(marks, u), sum = 0;
            foreach (var (a, b) in segs)
            {
                Complex s = Complex.Zero;
                for (int i = a; i < b; i++) s += Phasor(marks[i].Rise, u) + Phasor(marks[i].Fall - delta, u);
                sum += s.Magnitude;
            }
            return sum;
        }
        Parallel.For(0, m, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) }, i => score[i] = Score(U(i)));
        int best = 0;
        for (int i = 1; i < m; i++) if (score[i] > score[best]) best = i;
        if (best == 0 || best == m - 1) return U(best);
        // parabola przez trzy punkty wokół maksimum
        double y0 = score[best - 1], y1 = score[best], y2 = score[best + 1], den = y0 - 2 * y1 + y2;
        return U(best) + (den < 0 ? 0.5 * (y0 - y2) / den : 0) * step * u0;
    }

    /// <summary>Circular mean of the mark lengths modulo the unit: how much the threshold widens a mark (frames).</summary>
    static double MarkShift(List<(double Rise, double Fall)> marks, double u)
    {
        Complex d = Complex.Zero;
        foreach (var (r, f) in marks) d += Phasor(f - r, u);
        return d.Magnitude > 0 ? d.Phase / (2 * Math.PI) * u : 0;
    }

    static Complex Phasor(double t, double u) => Complex.FromPolarCoordinates(1, 2 * Math.PI * t / u);

    /// <summary>Fraction of a unit folded into [−0.5, 0.5).</summary>
    static double Wrap(double x) => x - Math.Floor(x + 0.5);

    /// <summary>
    /// Reads cells n0..n1−1 of the grid starting at origin (frames) with the given unit: the
    /// middle of each cell decides key up or down; runs give elements, 2–4 empty cells end a
    /// letter, 5 or more a word. Unknown codes are dropped and lower the word's confidence.
    /// </summary>
    static void ReadCells(double[] c, double origin, double u, int n0, int n1, List<Stage2.Word> words)
    {
        int cells = n1 - n0;
        if (cells <= 0) return;
        var v = new double[cells];
        for (int j = 0; j < cells; j++)
        {
            double mid = origin + (n0 + j + 0.5) * u;
            int lo = Math.Max(0, (int)Math.Ceiling(mid - 0.3 * u)), hi = Math.Min(c.Length - 1, (int)Math.Floor(mid + 0.3 * u));
            if (hi < lo) { lo = hi = Math.Clamp((int)Math.Round(mid), 0, c.Length - 1); }
            double s = 0;
            for (int i = lo; i <= hi; i++) s += c[i];
            v[j] = s / (hi - lo + 1);
        }
        double Time(int cell) => (origin + (n0 + cell) * u + 0.5) * FrameS;
        var text = new System.Text.StringBuilder();
        var code = new System.Text.StringBuilder();
        int w0 = -1, wEnd = 0, bad = 0, total = 0;
        double clear = 0;
        void EndChar()
        {
            if (code.Length == 0) return;
            total++;
            if (Reverse.TryGetValue(code.ToString(), out char ch)) text.Append(ch); else bad++;
            code.Clear();
        }
        void EndWord()
        {
            EndChar();
            if (text.Length > 0)
                words.Add(new Stage2.Word(text.ToString(), clear / (wEnd - w0) * (total - bad) / total,
                                          Time(w0), Time(wEnd), "automat"));
            text.Clear(); w0 = -1; bad = total = 0; clear = 0;
        }
        for (int j = 0; j < cells;)
        {
            bool on = v[j] > 0.5;
            int e = j;
            while (e < cells && v[e] > 0.5 == on) e++;
            int len = e - j;
            if (on)
            {
                code.Append(len == 1 ? '.' : len <= 4 ? '-' : '!');   // ! — nie-Morse, kod odpadnie
                if (w0 < 0) w0 = j;
                wEnd = e;
            }
            else if (len >= 5) EndWord();
            else if (len >= 2) EndChar();
            if (w0 >= 0 && (on || len < 5))
                for (int i = j; i < e; i++) clear += Math.Abs(2 * v[i] - 1);
            j = e;
        }
        EndWord();
    }
}
