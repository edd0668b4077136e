/*
 * Finds the frequency of the strongest on-off keyed tone in a given band. Find slices audio into
 * 42 ms Hann-windowed frames and scores each bin by how much its dB level swings over time and how
 * far its 90th percentile stands above the median of the whole band. It then gates on that
 * prominence. Refine sharpens the winning bin's frequency by summing power over longer,
 * finer-resolution windows around it. Hann and Spec are the shared window and the mean-removed FFT
 * step.
 */
using System.Numerics;

namespace CwDecoder.Core.Dsp;

/// <summary>Strongest keyed signal in a band, and its frequency.</summary>
public static class KeyedTone
{
    /// <summary>(frequency Hz, prominence in dB over the band's median level) or null. The tone is the
    /// band bin whose level varies most while standing above the band's median.</summary>
    public static (double Hz, double ProminenceDb)? Find(ReadOnlySpan<float> x, int fs,
        double loHz, double hiHz, double minProminenceDb = 6)
    {
        int n = 256;
        while (n < fs * 0.042) n *= 2;
        int hop = n / 2;
        // Needs at least one second and four windows of audio.
        if (x.Length < fs || x.Length < 4 * n) return null;
        double binHz = (double)fs / n;
        // The bin range is clipped to exclude DC and Nyquist, and fewer than three bins gives
        // null.
        int kLo = Math.Max(1, (int)Math.Ceiling(loHz / binHz));
        int kHi = Math.Min(n / 2 - 1, (int)Math.Floor(hiHz / binHz));
        if (kHi - kLo < 2) return null;
        int frames = (x.Length - n) / hop + 1;
        int nb = kHi - kLo + 1;
        var db = new double[nb][];
        for (int b = 0; b < nb; b++) db[b] = new double[frames];
        var win = Hann(n);
        var re = new double[n]; var im = new double[n];
        for (int f = 0; f < frames; f++)
        {
            Spec(x.Slice(f * hop, n), win, re, im);
            for (int b = 0; b < nb; b++) db[b][f] = 10 * Math.Log10(re[kLo + b] * re[kLo + b] + im[kLo + b] * im[kLo + b] + 1e-20);
        }
        // Median in dB over every bin and frame of the band.
        double background = Stats.Median(db.SelectMany(v => v).ToArray());
        // the band's loudest bin decides; collapsing the band to a single spectrum first would let a
        // narrow tone drown in the width of the band it sits in, and then fail the prominence test
        int best = -1; double bestCrest = 0; double bestPeak = 0;
        foreach (int b in Enumerable.Range(0, nb))
        {
            var v = db[b];
            double mean = v.Average();
            // Standard deviation of the bin's dB level over time. A keyed tone alternates between
            // signal and floor, so it swings far more than steady noise or a carrier.
            double swing = Math.Sqrt(v.Sum(s => (s - mean) * (s - mean)) / v.Length);
            double peak = Stats.Percentile(v, 90);
            // rank by how far this bin stands above the band's noise floor, not by absolute peak level
            double crest = swing * Math.Max(0, peak - background);
            // Bins whose 90th percentile is at or below background score 0 and can never win,
            // because the comparison is strict.
            if (crest > bestCrest) { bestCrest = crest; best = b; bestPeak = peak; }
        }
        if (best < 0) return null;
        if (bestPeak - background < minProminenceDb) return null;

        double hz = (kLo + best) * binHz;
        // Refine searches 1.5 coarse bins either side of the pick.
        return (Refine(x, fs, hz, 1.5 * binHz), bestPeak - background);
    }

    /// <summary>Spectrum-peak frequency across every windowed segment of the selection.</summary>
    private static double Refine(ReadOnlySpan<float> x, int fs, double coarse, double spanHz)
    {
        // The window is at least half a second long, so bins are far finer. At 8000 Hz it is 4096
        // points with 1.95 Hz bins, against 15.625 Hz in Find.
        int n = 256;
        while (n < fs / 2) n *= 2;
        // If the audio is too short for one long window, the coarse estimate is returned
        // unchanged.
        if (x.Length < n) return coarse;
        double binHz = (double)fs / n;
        int kLo = Math.Max(1, (int)((coarse - spanHz) / binHz));
        int kHi = Math.Min(n / 2 - 1, (int)Math.Ceiling((coarse + spanHz) / binHz));
        var acc = new double[kHi - kLo + 1];
        var win = Hann(n);
        var re = new double[n]; var im = new double[n];
        for (int p = 0; p + n <= x.Length; p += n / 2)
        {
            Spec(x.Slice(p, n), win, re, im);
            for (int k = kLo; k <= kHi; k++) acc[k - kLo] += re[k] * re[k] + im[k] * im[k];
        }
        // Power is summed over all half-overlapping windows, and IndexOf returns the first bin
        // holding the maximum.
        int best = Array.IndexOf(acc, acc.Max());
        return (kLo + best) * binHz;
    }

    private static double[] Hann(int n)
    {
        var w = new double[n];
        for (int t = 0; t < n; t++) w[t] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * t / n);
        return w;
    }

    private static void Spec(ReadOnlySpan<float> seg, double[] win, double[] re, double[] im)
    {
        int n = win.Length;
        double mean = 0; for (int t = 0; t < n; t++) mean += seg[t]; mean /= n;
        for (int t = 0; t < n; t++) { re[t] = (seg[t] - mean) * win[t]; im[t] = 0; }
        Fft.Transform(re, im);
    }
}
