/*
 * Sums each waterfall bin's linear power over all rows, finds the highest bin within hz ± spanHz,
 * and measures it against the median of a wider region of hz ± 3·spanHz.
 */
namespace CwDecoder.Core.Dsp;

// Tone discovery from waterfall rows alone. Rows are traces in dB; they are
// summed in power over the whole history so that only a carrier that holds
// up keeps a height far above the region's own median.
public static class SpectrumPeak
{
    // Highest bin near a frequency over the given history, interpolated on a
    // parabola; null when no carrier stands out in that region.
    public static double? Near(IReadOnlyList<float[]> rows, double binHz, double hz,
        double spanHz, double minProminenceDb = 3)
    {
        if (rows.Count == 0 || binHz <= 0) return null;
        // The shortest row sets the bin limit, so every index is valid in every row.
        int n = rows.Min(r => r.Length);
        int lo = Math.Max(1, (int)Math.Floor((hz - spanHz) / binHz));
        int hi = Math.Min(n - 2, (int)Math.Ceiling((hz + spanHz) / binHz));
        int plo = Math.Max(0, (int)((hz - 3 * spanHz) / binHz));
        int phi = Math.Min(n - 1, (int)((hz + 3 * spanHz) / binHz));
        // With binHz 10, hz 600 and span 60, the search covers bins 54 to 66 and the median region
        // covers bins 42 to 78.
        if (hi - lo < 1 || phi - plo < 4) return null;
        var mean = new double[phi - plo + 1];
        foreach (var r in rows)
            for (int i = plo; i <= phi; i++) mean[i - plo] += Math.Pow(10, r[i] / 10);
        int peak = -1; double best = 0;
        for (int i = lo; i <= hi; i++)
            if (mean[i - plo] > best) { best = mean[i - plo]; peak = i; }
        if (peak < 0) return null;
        var sorted = (double[])mean.Clone(); Array.Sort(sorted);
        // Anything below the given prominence over the region's median is
        // not a carrier.
        double med = sorted[sorted.Length / 2];
        // The default 3 dB asks for the peak to be about twice the median.
        if (10 * Math.Log10(best / Math.Max(1e-30, med)) < minProminenceDb) return null;
        // A neighbour outside the region is replaced by the peak value itself.
        double a = peak - 1 >= plo ? mean[peak - 1 - plo] : best;
        double c = peak + 1 <= phi ? mean[peak + 1 - plo] : best;
        return (peak + ListenTone.Parabola(a, best, c)) * binHz;
    }
}
