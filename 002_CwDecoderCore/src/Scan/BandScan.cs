/*
 * Turns a whole recording into a list of Track entries by building a sliding, Hann-windowed FFT
 * spectrogram that stores only the bins covering the searched ranges. Rows are computed in
 * parallel in groups of 64, and only the last analysis window of rows is kept, so memory does not
 * grow with file length. Every StepS seconds the kept rows go to KeyedStations.FromBins for each
 * range. Each reported bin becomes a sample that Add attaches to the nearest open Building, or
 * uses to start a new one. Buildings idle for longer than GapS are closed, and at the end each one
 * with at least two samples becomes a Track with median frequency and level and merged active
 * periods.
 */
using System.Buffers;
using System.Numerics;
using CwDecoder.Core.Dsp;

namespace CwDecoder.Core.Scan;

/// <summary>Skan całego pliku IQ — buduje listę <see cref="Track"/>.
/// FFT idzie porcjami, w wielu wątkach; pamięć jest stała.</summary>
public static class BandScan {
    /// <summary>
    /// Times are in seconds and frequencies in hertz; LoHz and HiHz choose a custom range only when
    /// Custom holds, otherwise IQ files use the CW segments (or the whole span with WholeSpan) and
    /// audio files use AudioLoHz..AudioHiHz.
    /// </summary>
    public sealed record Options(double RowsPerSecond = 25, double WindowS = 12, double StepS = 6,
        double GapS = 120, double SameHz = 80, bool WholeSpan = false, double AudioLoHz = 200, double AudioHiHz = 3000, double ActiveGapS = 20,
        double LoHz = 0, double HiHz = 0) {
        /// <summary>
        /// Both bounds must be set and ordered: LoHz of 0, or HiHz not above LoHz, falls back to
        /// the default ranges.
        /// </summary>
        public bool Custom => HiHz > LoHz && LoHz > 0;
    }

    /// <summary>Pasmo amatorskie — do nazywania zakresu obserwowanego.</summary>
    public static string BandOf(double hz) =>
        CwSegments.FirstOrDefault(s => hz >= (s.Lo - 15) * 1000 && hz <= (s.Hi + 15) * 1000).Name ?? "";

    /// <summary>
    /// Bounds are in kHz and multiplied by 1000 wherever they are compared with hertz; BandOf
    /// widens each by 15 kHz, so 7.05 MHz still names 40m.
    /// </summary>
    public static readonly (string Name, double Lo, double Hi)[] CwSegments = [
        ("160m", 1810, 1840), ("80m", 3500, 3580), ("60m", 5351.5, 5366.5), ("40m", 7000, 7045),
        ("30m", 10100, 10140), ("20m", 14000, 14075), ("17m", 18068, 18100), ("15m", 21000, 21075),
        ("12m", 24890, 24920), ("10m", 28000, 28075), ("6m", 50000, 50100),
    ];

    /// <summary>Zakresy przeszukiwane w pliku: dla audio pasmo akustyczne, dla IQ wybrany zakres,
    /// znane odcinki CW albo cały zakres pliku.</summary>
    public static List<(string Name, double Lo, double Hi)> Ranges(IqInfo info, Options o) {
        var list = new List<(string Name, double Lo, double Hi)>();
        // Audio has no centre frequency, so the range is in audio hertz, capped at 0.45 of the
        // sample rate and at least 50 Hz wide; e.g. at 8000 Hz the defaults give 200..3000.
        if (!info.IsIq) {
            double lo = o.Custom ? Math.Max(50, o.LoHz) : o.AudioLoHz;
            double hi = Math.Min(o.Custom ? o.HiHz : o.AudioHiHz, 0.45 * info.SampleRate);
            list.Add(("", lo, Math.Max(lo + 50, hi)));
            return list;
        }
        // Only the inner 90% of the IQ span is searched, leaving its edges out.
        double spanLo = info.CenterHz - 0.45 * info.SampleRate, spanHi = info.CenterHz + 0.45 * info.SampleRate;
        if (o.Custom) {
            double lo = Math.Max(spanLo, o.LoHz), hi = Math.Min(spanHi, o.HiHz);
            if (hi <= lo) throw new ArgumentException("wybrany zakres nie mieści się w pliku");
            if (hi - lo < 500) {   // za wąski — 500 Hz wokół środka
                // The centre is clamped so the widened 500 Hz stays inside the span; e.g.
                // 7010000..7010200 becomes 7009850..7010350.
                double mid = Math.Clamp((lo + hi) / 2, spanLo + 250, spanHi - 250);
                lo = mid - 250;
                hi = mid + 250;
            }
            list.Add((BandOf((lo + hi) / 2), lo, hi));
            return list;
        }
        if (!o.WholeSpan) {
            foreach (var (name, segLo, segHi) in CwSegments) {
                double lo = Math.Max(spanLo, segLo * 1000), hi = Math.Min(spanHi, segHi * 1000);
                // Overlaps of a segment with the file narrower than 500 Hz are dropped.
                if (hi - lo >= 500) list.Add((name, lo, hi));
            }
        }
        if (list.Count == 0) list.Add((BandOf(info.CenterHz), spanLo, spanHi));
        return list;
    }

    public static List<Track> Find(IqFile file, Options? options = null, Action<double>? progress = null, CancellationToken ct = default) {
        var o = options ?? new Options();
        var info = file.Info;
        int fs = info.SampleRate;
        // rozdzielczość ≤ 8 Hz/bin, hop = 1/RowsPerSecond (40 ms przy 25 wierszach/s)
        int n = 256;
        while (fs / (double)n > 8) n <<= 1;
        // n is the smallest power of two from 256 giving at most 8 Hz per bin; at 48 kHz that is
        // 8192, about 5.86 Hz per bin.
        double binHz = fs / (double)n;
        // At 48 kHz and 25 rows per second the hop is 1920 frames, so rowDt is 0.04 s.
        int hop = Math.Max(1, (int)Math.Round(fs / o.RowsPerSecond));
        double rowDt = hop / (double)fs;

        // zakresy przeszukiwane: wybrany zakres, znane odcinki CW pasm amatorskich (dzięki temu
        // od razu poprawna nazwa pasma) albo — gdy żaden nie pasuje — cały zakres pliku
        var ranges = Ranges(info, o);

        // Each row stores only bins kMin..kMin+width-1, enough to cover every range.
        int kMin = Math.Max(0, ranges.Min(x => Bin(x.Lo))), width = Math.Min(n - 1, ranges.Max(x => Bin(x.Hi))) - kMin + 1;
        // Shifted bin index: offset from CenterHz in bins plus n/2, so negative IQ offsets get the
        // low indices and bin n/2 is CenterHz.
        int Bin(double hz) => (int)Math.Round((hz - info.CenterHz) / binHz) + ((n) / 2);

        var win = new double[n];
        // Hann window, which keeps strong neighbours from leaking far into adjacent bins.
        for (int i = 0; i < n; i++) win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));

        // With the defaults, 12 s and 6 s become 300 and 150 rows; rows holds at most winRows
        // spectra, and nextMark is the row count at which the next evaluation runs.
        int winRows = (int)Math.Round(o.WindowS / rowDt);
        int stepRows = Math.Max(1, (int)Math.Round(o.StepS / rowDt));
        var rows = new List<float[]>();
        long rowIdx = 0, nextMark = winRows;

        var open = new List<Building>();
        var done = new List<Building>();

        // total is the number of whole FFT frames in the file; each buffer holds one group of 64
        // overlapping frames, (Group - 1) hops plus one FFT length.
        long total = Math.Max(0, (info.Frames - n) / hop + 1);
        const int Group = 64;
        var bi = new float[(Group - 1) * hop + n];
        var bq = new float[bi.Length];
        for (long g0 = 0; g0 < total; g0 += Group) {
            ct.ThrowIfCancellationRequested();
            int rows_g = (int)Math.Min(Group, total - g0);
            int have = (rows_g - 1) * hop + n;

            int got = file.Read(g0 * hop, bi.AsSpan(0, have), bq.AsSpan(0, have));
            // A short read keeps only frames that fit fully in what was read, and since rows_g is
            // then below Group the loop ends after this group.
            if (got < have) rows_g = got < n ? 0 : (got - n) / hop + 1;

            var outRows = new float[rows_g][];
            // Each row gets its own work arrays, and outRows keeps the rows in order even though
            // they finish in any order.
            Parallel.For(0, rows_g, j => {
                var fr = new double[n];
                var fi = new double[n];
                int o0 = j * hop;
                for (int i = 0; i < n; i++) {
                    fr[i] = bi[o0 + i] * win[i];
                    fi[i] = bq[o0 + i] * win[i];
                }
                Dsp.Fft.Transform(fr, fi);
                var row = new float[width];
                for (int i = 0; i < width; i++) {
                    // Adding n/2 modulo n maps the shifted index back to the FFT's natural order,
                    // where negative frequencies sit in the upper half.
                    int k = (i + kMin + n / 2) % n;
                    // Power in dB; the 1e-20 floor keeps Log10 finite for all-zero input.
                    row[i] = (float)(10 * Math.Log10(fr[k] * fr[k] + fi[k] * fi[k] + 1e-20));
                }
                outRows[j] = row;
            });

            foreach (var row in outRows) {
                rows.Add(row);
                if (rows.Count > winRows) rows.RemoveAt(0);
                rowIdx++;
                // Evaluates every stepRows rows, and once more at the last row so the tail of the
                // file is seen.
                if (rowIdx < nextMark && rowIdx != total) continue;
                nextMark = rowIdx + stepRows;

                // t1 is the end of the newest frame and t0 the start of the oldest kept one; e.g.
                // rowIdx 300, rowDt 0.04 and 8192-point frames at 48 kHz give t1 ≈ 12.13 s and t0
                // ≈ 0.13 s.
                double t1 = (rowIdx - 1) * rowDt + n / (double)fs;     // koniec okna
                double t0 = Math.Max(0, t1 - rows.Count * rowDt);
                foreach (var r in ranges) {
                    // Range bounds are passed relative to kMin to match the stored rows, and each
                    // returned bin is converted back to hertz before Add.
                    var kSpan = KeyedStations.FromBins(rows, binHz, Bin(r.Lo) - kMin, Bin(r.Hi) - kMin, 80, Math.Max(20, winRows / 2), 1500);
                    foreach (var (k, lv) in kSpan)
                        Add(open, (k + kMin - n / 2) * binHz + info.CenterHz, lv, t0, t1, o);
                }
                // A track whose latest window ended more than GapS before the current window start
                // is closed and no longer matched.
                for (int i = open.Count - 1; i >= 0; i--)
                    if (t0 - open[i].T1 > o.GapS) { done.Add(open[i]); open.RemoveAt(i); }
            }
            progress?.Invoke(Math.Min(1, (g0 + rows_g) / (double)Math.Max(1, total)));
            if (rows_g < Group) break;
        }
        done.AddRange(open);
        // Tracks seen in only one window are dropped; frequency and level are medians of the
        // per-window samples, and the end is clamped to the file length.
        return done.Where(b => b.Hz.Count >= 2).Select(b => new Track(Median(b.Hz), b.T0, Math.Min(b.T1, info.Seconds),
            Median(b.Level), b.Hz.Count) { Active = Merge(b.Wins, o.ActiveGapS, info.Seconds) })
            .OrderBy(t => t.Hz).ThenBy(t => t.T0).ToList();
    }

    /// <summary>Scala okna aktywności oddzielone luką nie większą niż gapS
    /// i przycina je do końca pliku.</summary>
    private static List<(double T0, double T1)> Merge(List<(double T0, double T1)> wins, double gapS, double endS) {
        // Windows are sorted by start, and one starting no more than gapS after the current merged
        // end extends it; e.g. with a gap of 20, (0,12),(6,18),(40,52) give (0,18),(40,52).
        var mg = new List<(double T0, double T1)>();
        foreach (var (t0, t1) in wins.OrderBy(w => w.T0)) {
            double a = t0, b = Math.Min(t1, endS);
            if (mg.Count > 0 && a - mg[^1].T1 <= gapS) mg[^1] = (mg[^1].T0, Math.Max(mg[^1].T1, b));
            else mg.Add((a, b));
        }
        return mg;
    }

    /// <summary>
    /// A track under construction: T0 is the start of its first window, T1 the end of its latest,
    /// Now the smoothed frequency used for matching, and each list holds one entry per window in
    /// which it was seen.
    /// </summary>
    private sealed class Building {
        public double T0, T1, Now;
        public readonly List<double> Hz = [], Level = [];
        public readonly List<(double T0, double T1)> Wins = [];
    }

    /// <summary>Dopisuje próbkę do istniejącego odcinka albo — gdy żaden nie jest blisko —
    /// otwiera nowy.</summary>
    private static void Add(List<Building> open, double hz, double level, double t0, double t1, Options o) {
        Building? best = null;
        foreach (var b in open)
            if (Math.Abs(b.Now - hz) <= o.SameHz && (best == null || Math.Abs(b.Now - hz) < Math.Abs(best.Now - hz))) best = b;
        best ??= new Building { T0 = t0, Now = hz };
        if (!open.Contains(best)) open.Add(best);
        best.Hz.Add(hz);
        best.Level.Add(level);
        best.T1 = t1;
        best.Wins.Add((t0, t1));
        // e.g. Now 7020000 and hz 7020050 give 7020015.
        best.Now = 0.7 * best.Now + 0.3 * hz;  // stacja dryfuje — okno się przesuwa za nią
    }

    private static double Median(List<double> v) {
        var a = v.ToArray();
        Array.Sort(a);
        // For an even count this takes the upper of the two middle values; an empty list gives 0.
        return a.Length == 0 ? 0 : a[a.Length / 2];
    }
}
