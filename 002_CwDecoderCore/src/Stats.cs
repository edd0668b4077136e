/*
 * Provides statistics over double arrays: percentile with linear interpolation, median,
 * NaN-skipping median, masked weighted mean and population standard deviation. Percentile and
 * Median sort a copy, so the caller's array keeps its order.
 */
namespace CwDecoder.Core;

/// <summary>Percentile (NumPy 'linear' interpolation), median, masked weighted mean, NaN-skipping median.</summary>
internal static class Stats
{
    /// <summary>np.percentile(…, 'linear'), into a pristine buffer.</summary>
    public static double Percentile(double[] x, double q)
    {
        var s = (double[])x.Clone();
        Array.Sort(s);
        // Example: five values and q = 30 give idxr = 1.2, so lo = 1, hi = 2 and the result is
        // s[1] + 0.2·(s[2] − s[1]); hi is clamped so q = 100 stays in range.
        double idxr = q / 100.0 * (s.Length - 1);
        int lo = (int)Math.Floor(idxr), hi = Math.Min(lo + 1, s.Length - 1);
        double fr = idxr - lo;
        double diff = s[hi] - s[lo];
        // Match NumPy's exact 'linear' expression (both sides of the fraction).
        return fr >= 0.5 ? s[hi] - diff * (1 - fr) : s[lo] + diff * fr;
    }

    public static double Median(double[] x)
    {
        var s = (double[])x.Clone();
        Array.Sort(s);
        int n = s.Length;
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2;
    }

    /// <summary>np.nanmedian over x[lo, hi).</summary>
    public static double NanMedian(double[] x, int lo, int hi)
    {
        var vs = new List<double>();
        for (int i = lo; i < hi; i++) if (!double.IsNaN(x[i])) vs.Add(x[i]);
        // An empty range, or one holding only NaN, yields NaN.
        return vs.Count == 0 ? double.NaN : Median(vs.ToArray());
    }

    /// <summary>Weighted mean of x over positions where (want ? mask : !mask), weights w.</summary>
    public static double WeightedMean(double[] x, double[] w, bool[] mask, bool want)
    {
        double num = 0, den = 0;
        for (int i = 0; i < x.Length; i++)
            if (mask[i] == want) { num += x[i] * w[i]; den += w[i]; }
        return num / den;
    }

    /// <summary>Population std (np.std default).</summary>
    public static double Std(double[] x)
    {
        double m = x.Average();
        // Divides by n, not n − 1.
        return Math.Sqrt(x.Select(v => (v - m) * (v - m)).Average());
    }
}
