/*
 * Finds a tone's frequency from 8000 Hz audio and a keying track. It compares average spectra
 * while the key is on against those while it is off, then refines the best bin with a log-domain
 * parabola.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Keyed-vs-unkeyed spectrum difference, parabolically refined.</summary>
public static class ListenTone
{
    public static double Gated(ReadOnlySpan<float> x8k, ReadOnlySpan<float> key, double loHz = 100, double hiHz = 2950)
    {
        // key holds one value per 16 samples (frame), and windows of 512 samples step by 64.
        const int N = 512, frame = 16, hop = 64;
        var win = Window();
        var re = new double[N]; var im = new double[N];
        int bins = N / 2;
        var on = new double[bins]; var off = new double[bins];
        int onF = 0, offF = 0;
        for (int p = 0; p + N <= x8k.Length; p += hop)
        {
            int f = (p + N / 2) / frame;
            if (f >= key.Length) break;
            double k = 0; int kn = 0;
            // Averages the key over 8 frames around the window's centre, where f = (p + 256)/16.
            for (int j = Math.Max(0, f - 4); j < Math.Min(key.Length, f + 4); j++) { k += key[j]; kn++; }
            k /= Math.Max(1, kn);
            if (k > 0.2 && k < 0.8) continue; // mixed
            for (int i = 0; i < N; i++) { re[i] = x8k[p + i] * win[i]; im[i] = 0; }
            Fft.Transform(re, im);
            var acc = k >= 0.8 ? on : off;
            if (k >= 0.8) onF++; else offF++;
            for (int b = 0; b < bins; b++) acc[b] += re[b] * re[b] + im[b] * im[b];
        }
        // Each group needs at least five windows, and 0 means no estimate.
        if (onF < 5 || offF < 5) return 0;
        double binHz = 8000.0 / N; // 15.625
        var d = new double[bins];
        for (int b = 0; b < bins; b++) d[b] = on[b] / onF - off[b] / offF;
        // The bin range keeps one neighbour on each side of any pick for the parabola. The
        // defaults give bins 6 to 188.
        int lo = Math.Max(2, (int)(loHz / binHz)), hi = Math.Min(bins - 3, (int)(hiHz / binHz));
        int best = -1; double bestV = 0;
        for (int b = lo; b <= hi; b++) if (d[b] > bestV) { bestV = d[b]; best = b; }
        if (best < 0) return 0;
        // prominence gate: without it, gate failure on a mid-cycle window picks a stray bin and
        // poisons the displayed band
        if (bestV < 0.5 * off[best] / offF) return 0;
        // Adds the fractional offset to the peak bin and converts the result to Hz.
        return (best + Parabola(d[best - 1], d[best], d[best + 1])) * binHz;
    }

    internal static double Parabola(double l, double c, double r)
    {
        // log domain: the keyed-unkeyed difference at a passband edge decays exponentially, and a
        // linear fit reads the decay rate as offset
        double ll = Math.Log(Math.Max(1e-12, l)), lc = Math.Log(Math.Max(1e-12, c)), lr = Math.Log(Math.Max(1e-12, r));
        double den = ll - 2 * lc + lr;
        // Vertex offset, in bins, of a parabola through three log values. Values under 1e-12 are
        // floored so that non-positive differences still have a log. Example: l=2, c=4, r=1 gives
        // about -0.17, toward the larger neighbour. Offsets beyond one bin are dropped.
        double off = Math.Abs(den) < 1e-12 ? 0 : 0.5 * (ll - lr) / den;
        return Math.Abs(off) <= 1 ? off : 0;
    }

    private static double[]? _win;
    private static double[] Window()
    {
        // The window is built on first use and shared across calls.
        if (_win != null) return _win;
        var w = new double[512];
        for (int i = 0; i < 512; i++) w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / 512);
        return _win = w;
    }
}
