/*
 * Decides whether audio went through a narrow receiver filter. It estimates each bin's quiet level
 * and looks for a high, flat-topped band that stands far above the rest. Detect builds that
 * per-bin level from raw samples with short Hann-windowed FFTs. FromRows builds it from existing
 * dB spectrum rows. Both pass a dB-per-bin array to FromMedianDb, which smooths it, measures
 * contrast and width, and picks the passband. Low supplies the 10th-percentile statistic used in
 * both paths.
 */
using System.Numerics;

namespace CwDecoder.Core.Dsp;

public static class RecordingFilter
{
    public const double NarrowContrastDb = 30;
    public const double NarrowMaxHz = 800;

    public const double BandDb = 12;
    public const double MinHz = 150;
    public const double OutsideDropDb = 25;
    public const double StationMedianHz = 120;
    public const double SmoothHz = 40;
    public const double LowPercent = 10;

    /// <summary>
    /// Returns the smallest power of two of at least 256 that covers 42 ms of audio. At 8000 Hz,
    /// 336 samples round up to 512; at 48000 Hz, 2016 round up to 2048.
    /// </summary>
    public static int WindowFor(int fs)
    {
        var n = 256;
        while (n < 0.042 * fs) n *= 2;
        return n;
    }

    /// <summary>Low-percentile in-band spectrum over the first <paramref name="seconds"/> of audio.
    /// null when the capture is too short or the grid degenerate.</summary>
    public static Result? Detect(ReadOnlySpan<float> x, int fs, double seconds = 40)
    {
        int n = WindowFor(fs), hop = n / 2;
        int use = (int)Math.Min(x.Length, seconds * fs);
        // At least four seconds and one full window are needed, and only the first seconds*fs
        // samples are ever read.
        if (use < 4 * fs || use < n) return null;
        double binHz = (double)fs / n;
        int bMin = (int)Math.Ceiling(MinHz / binHz);
        // The band runs from 150 Hz up to 4000 Hz or 100 Hz below Nyquist, whichever is lower. At
        // 8000 Hz with 512 points (15.625 Hz bins), that is bins 10 to 249.
        int bMax = (int)Math.Floor(Math.Min(4000, fs / 2.0 - 100) / binHz);
        if (bMax - bMin < 10) return null;
        int frames = (use - n) / hop + 1;
        int nb = bMax - bMin + 1;

        var win = new double[n];
        for (int t = 0; t < n; t++) win[t] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * t / n);
        var db = new float[nb][];
        for (int b = 0; b < nb; b++) db[b] = new float[frames];
        var re = new double[n]; var im = new double[n];
        for (int f = 0; f < frames; f++)
        {
            var seg = x.Slice(f * hop, n);
            // Removing the segment mean before windowing keeps DC leakage out of the lowest bins.
            double mean = 0; for (int t = 0; t < n; t++) mean += seg[t]; mean /= n;
            for (int t = 0; t < n; t++) { re[t] = (seg[t] - mean) * win[t]; im[t] = 0; }
            Fft.Transform(re, im);
            // Linear power is stored here and converted to dB only after the percentile. Low picks
            // one sorted element and the log keeps order, so the result is the same either way.
            for (int b = 0; b < nb; b++) db[b][f] = (float)(re[bMin + b] * re[bMin + b] + im[bMin + b] * im[bMin + b]);
        }

        var med = new double[nb];
        for (int b = 0; b < nb; b++) med[b] = 10 * Math.Log10(Low(db[b]) + 1e-20);
        return FromMedianDb(med, binHz, bMin * binHz);
    }

    /// <summary>From the low percentile of each in-band bin over the rows. null when too few rows or degenerate.</summary>
    public static Result? FromRows(IReadOnlyList<float[]> rows, double binHz, int minRows = 150)
    {
        if (rows.Count < minRows || binHz <= 0) return null;
        int rowBins = rows.Min(r => r.Length);
        int bMin = (int)Math.Ceiling(MinHz / binHz);
        int bMax = Math.Min(rowBins - 1, (int)Math.Floor(4000 / binHz));
        if (bMax - bMin < 10) return null;
        var col = new float[rows.Count];
        var med = new double[bMax - bMin + 1];
        // Rows are used as given, so they must already be in dB as FromMedianDb expects. Capping
        // at rowBins keeps every row index in range even when rows differ in length.
        for (int b = bMin; b <= bMax; b++) { for (int r = 0; r < rows.Count; r++) col[r] = rows[r][b]; med[b - bMin] = Low(col); }
        return FromMedianDb(med, binHz, bMin * binHz);
    }

    public static Result FromMedianDb(double[] med, double binHz, double startHz)
    {
        int nb = med.Length;
        // Running median about 120 Hz wide, forced odd so it has a centre. With 15.625 Hz bins,
        // round(7.68)=8 and OR 1 makes 9 bins. At the edges, Clamp repeats the end value.
        int smoothBins = Math.Max(3, (int)Math.Round(StationMedianHz / binHz) | 1);
        int half = smoothBins / 2;
        var stat = new double[nb];
        var seg = new double[smoothBins];
        for (int i = 0; i < nb; i++)
        {
            for (int k = -half; k <= half; k++) seg[k + half] = med[Math.Clamp(i + k, 0, nb - 1)];
            Array.Sort(seg);
            stat[i] = seg[half];
        }
        // Then a moving average of about 40 Hz, at least 5 bins, shortened at the edges.
        int halfBins = Math.Max(2, (int)Math.Round(SmoothHz / binHz / 2));
        var fv = new double[nb];
        for (int i = 0; i < nb; i++)
        {
            int a = Math.Max(0, i - halfBins), e = Math.Min(nb - 1, i + halfBins);
            double s = 0; for (int k = a; k <= e; k++) s += stat[k];
            fv[i] = s / (e - a + 1);
        }

        // contrast is the spread between the 95th and 10th percentile. Every bin within 12 dB of
        // the 99th percentile counts toward widthHz, whether or not the bins touch.
        double contrast = Stats.Percentile(fv, 95) - Stats.Percentile(fv, LowPercent);
        double thr = Stats.Percentile(fv, 99) - BandDb;
        double widthHz = fv.Count(v => v >= thr) * binHz;

        // The longest contiguous run at or above thr gives the passband. A later run wins only if
        // it is strictly longer.
        int bestS = 0, bestE = 0, bestLen = -1;
        for (int i = 0; i < nb;)
        {
            if (fv[i] < thr) { i++; continue; }
            int s = i; while (i < nb && fv[i] >= thr) i++;
            if (i - s > bestLen) { bestLen = i - s; bestS = s; bestE = i - 1; }
        }

        bool narrow = contrast >= NarrowContrastDb && widthHz <= NarrowMaxHz;
        // A narrow verdict is confirmed by comparing the run's median level with bins from 300 to
        // 2700 Hz that lie more than 100 Hz outside it. With five or fewer such bins, the first
        // verdict stands.
        if (narrow)
        {
            double loB = startHz + bestS * binHz, hiB = startHz + bestE * binHz;
            var ins = new List<double>(); var outs = new List<double>();
            for (int i = 0; i < nb; i++)
            {
                double hz = startHz + i * binHz;
                if (hz >= loB && hz <= hiB) ins.Add(fv[i]);
                else if (hz >= 300 && hz <= 2700 && (hz < loB - 100 || hz > hiB + 100)) outs.Add(fv[i]);
            }
            if (outs.Count > 5 && ins.Count > 0)
                narrow = Stats.Median(ins.ToArray()) - Stats.Median(outs.ToArray()) >= OutsideDropDb;
        }
        return new Result(narrow, startHz + bestS * binHz, startHz + bestE * binHz, widthHz, contrast);
    }

    /// <summary>Low percentile of a bin's history. Inflation from inband
    /// interference gets trimmed away unless it holds the bin more than 90% of the time.</summary>
    private static double Low(float[] v)
    {
        // Sorts a copy so the caller's history is untouched. For 100 values the index is
        // (int)(0.1*99)=9.
        var s = (float[])v.Clone(); Array.Sort(s);
        return s[(int)(LowPercent / 100.0 * (s.Length - 1))];
    }

    public sealed record Result(bool Narrow, double LoHz, double HiHz, double WidthHz, double ContrastDb);
}
