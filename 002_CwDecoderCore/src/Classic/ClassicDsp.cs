/*
 * Collects stateless signal-processing helpers for the decoder front end. They cover a reflecting
 * moving average and sliding maximum, an edge-clamping median, boolean dilation, percentile and
 * median wrappers, piecewise-linear resampling onto integer positions, a stable log-Bessel term, a
 * windowed power spectrogram and a Butterworth low-pass design. Every routine works in double
 * precision and returns a new array, leaving its input unchanged. Spectral work goes through
 * FftD.RealForward and order statistics through FactoryDsp, while Fs fixes the sample rate that
 * Spectrogram scales by.
 */
using System.Numerics;
using CwDecoder.Core.Factory;

// Port of ham_cwdecoder.cw_viterbi_mod (ClassicDsp.py): pure DSP primitives.
// float64 end-to-end; the FFT comes from FftD and the percentile/median helpers from FactoryDsp.
namespace CwDecoder.Core.Classic;

public static class ClassicDsp
{
    /// <summary>
    /// Sample rate in Hz. The spectrogram density scale depends on it, and the front end imports it
    /// statically.
    /// </summary>
    public const int Fs = 8000;

    /// <summary>Python round() — banker's rounding (ties to even).</summary>
    public static int PyRound(double x) => (int)Math.Round(x, MidpointRounding.ToEven);

    // numpy np.pad(…, 'reflect') — reflection includes the edge sample.
    private static int Reflect(int i, int n)
    {
        // Folds an out-of-range index back into [0, n) by mirroring so that the edge sample
        // repeats: for n=4, -1→0, -2→1, 4→3 and 5→2.
        if (n == 1) return 0;
        // Loops because one reflection can overshoot the opposite end when the index lies far
        // outside. For example, n=2 and i=5 gives -2, which then gives 1.
        while (i < 0 || i >= n)
        {
            if (i < 0) i = -i - 1;
            if (i >= n) i = 2 * n - i - 1;
        }
        return i;
    }

    /// <summary>scipy.ndimage.uniform_filter1d(a, size, mode='reflect') (default origin 0).</summary>
    public static double[] Uniform(ReadOnlySpan<double> a, int size)
    {
        int n = a.Length;
        var o = new double[n];
        if (n == 0) return o;
        size = Math.Max(1, size);
        // Output j averages samples j+origin through j+origin+size-1. For odd size the window is
        // centred; for even size (e.g. 4: j-2..j+1) it reaches one sample further to the left.
        int origin = -(size / 2);
        double s = 0;
        // Seeds the running sum with the first window, so each later output costs only one add and
        // one subtract.
        for (int k = 0; k < size; k++) s += a[Reflect(origin + k, n)];
        o[0] = s / size;
        for (int j = 1; j < n; j++)
        {
            // Slides the window by one, adding the entering sample and removing the leaving one,
            // both taken through Reflect so the edges see mirrored values.
            s += a[Reflect(j + origin + size - 1, n)] - a[Reflect(j + origin - 1, n)];
            o[j] = s / size;
        }
        return o;
    }

    /// <summary>scipy.ndimage.maximum_filter1d(a, size, mode='reflect', origin=origin).
    /// Monotonic deque sliding maximum over the python-reflected padded series.</summary>
    public static double[] MaxFilter(ReadOnlySpan<double> a, int size, int origin)
    {
        int n = a.Length;
        var o = new double[n];
        if (n == 0) return o;
        // Output i looks at a[i+off .. i+off+size-1], so a positive origin shifts the window left.
        // With size 5, origin 2 gives off=-4 and the window i-4..i (a trailing maximum); origin -2
        // gives i..i+4 (a leading maximum).
        int off = -(size / 2) - origin;
        int m = n + size - 1;
        var pad = new double[m];
        // Builds the mirrored padding once, so the deque loop indexes a plain array of n+size-1
        // values.
        for (int k = 0; k < m; k++) pad[k] = a[Reflect(off + k, n)];
        var dq = new int[m];
        int head = 0, tail = 0;
        for (int i = 0; i < m; i++)
        {
            while (tail > head && pad[dq[tail - 1]] <= pad[i]) tail--;
            // dq keeps indices whose values strictly decrease. Popping smaller-or-equal tails
            // before each push means every index enters and leaves at most once, so the whole pass
            // is linear.
            dq[tail++] = i;
            // Output outIdx covers padded samples outIdx..i, so outputs start only once a full
            // window has been read.
            int outIdx = i - size + 1;
            if (outIdx < 0) continue;
            while (dq[head] < outIdx) head++;
            // Front entries older than the window were just dropped, so the head holds the window
            // maximum.
            o[outIdx] = pad[dq[head]];
        }
        return o;
    }

    /// <summary>scipy.ndimage.median_filter(a, size, mode='nearest') for a 1-D odd-size kernel.</summary>
    public static double[] MedianNearest(ReadOnlySpan<double> a, int size)
    {
        int n = a.Length;
        var o = new double[n];
        var w = new double[size];
        // Each window clamps its indices to the end samples, then a sorted copy yields the middle
        // value. For even size this is the upper of the two middle values.
        for (int c = 0; c < n; c++)
        {
            for (int k = 0; k < size; k++)
                w[k] = a[Math.Clamp(c - size / 2 + k, 0, n - 1)];
            Array.Sort(w);
            o[c] = w[size / 2];
        }
        return o;
    }

    /// <summary>scipy.ndimage.binary_dilation(b, iterations) with the default 3-wide
    /// footprint: out[i] = b[i-1] | b[i] | b[i+1] (zero border outside the array).</summary>
    public static bool[] Dilate(ReadOnlySpan<bool> b, int iterations)
    {
        // Works on a copy, so zero iterations return an unchanged copy. Each pass widens every
        // true run by one sample per side; for example, a lone true at index 5 covers 3..7 after
        // two passes.
        var a = b.ToArray();
        for (int it = 0; it < iterations; it++)
        {
            // A fresh array per pass stops a newly set sample from spreading again within the same
            // pass.
            var o = new bool[a.Length];
            for (int i = 0; i < a.Length; i++)
                o[i] = a[i] || (i > 0 && a[i - 1]) || (i + 1 < a.Length && a[i + 1]);
            a = o;
        }
        return a;
    }

    /// <summary>np.percentile(a, q) (linear) convenience — copies and sorts.</summary>
    public static double Percentile(ReadOnlySpan<double> a, double q)
    {
        // Sorts a copy so the caller's data keeps its order. Callers pass q on a 0–100 scale (90,
        // 30, 20, 70).
        var s = a.ToArray();
        Array.Sort(s);
        return FactoryDsp.PercentileSorted(s, s.Length, q);
    }

    /// <summary>np.median convenience (copies; mean of the two central elements on even n).</summary>
    public static double Median(ReadOnlySpan<double> a)
    {
        var s = a.ToArray();
        return FactoryDsp.MedianInPlace(s, s.Length);
    }

    /// <summary>np.interp(np.arange(n), xp, fp) with numpy's segment evaluation (f = dydx*(x-x0)+y0,
    /// NOT lerp). A persistent monotone cursor replaces the per-point searchsorted.</summary>
    public static double[] InterpRange(int n, IReadOnlyList<double> xp, IReadOnlyList<double> fp)
    {
        var o = new double[n];
        // The cursor j only moves forward because the query points 0..n-1 increase, which keeps
        // the pass at O(n+m). xp must be ascending and non-empty.
        int j = 0;
        int m = xp.Count;
        for (int i = 0; i < n; i++)
        {
            double x = i;
            // Points outside the knot range take the end values; nothing is extrapolated.
            if (x <= xp[0]) { o[i] = fp[0]; continue; }
            if (x >= xp[m - 1]) { o[i] = fp[m - 1]; continue; }
            while (j + 1 < m && xp[j + 1] <= x) j++;
            // An exact knot hit returns fp[j] directly. Example: xp={2,6} and fp={10,30} give
            // slope 5, so x=3 yields 15 and x=0 yields 10.
            if (x == xp[j]) { o[i] = fp[j]; continue; }
            double slope = (fp[j + 1] - fp[j]) / (xp[j + 1] - xp[j]);
            o[i] = slope * (x - xp[j]) + fp[j];
        }
        return o;
    }

    // Numerically stable log(I0(z)*exp(-z)) (ClassicDsp.log_i0e) — the power series with
    // a relative-size stop, plus the asymptotic branch for z>=30.
    public static double LogI0e(double z)
    {
        if (double.IsNaN(z)) return double.NaN;
        // I0 is even, so only |z| matters.
        z = Math.Abs(z);
        if (z < 30)
        {
            // Series I0(z)=Σ(z²/4)^k/(k!)², with each term obtained from the previous one by
            // multiplying by (z²/4)/k². For z=2 the sum is about 2.2796; times e^-2 that gives
            // 0.3085, whose log is about -1.176.
            double sq = z * z / 4; double term = 1, sum = 1;
            for (int k = 1; k < 200; k++)
            {
                term *= sq / ((double)k * k);
                sum += term;
                if (term < 1e-17 * sum) break;
            }
            // The 1e-300 keeps the logarithm finite if the product underflows to zero.
            return Math.Log(sum * Math.Exp(-z) + 1e-300);
        }
        // Large-z expansion: I0(z)e^-z ≈ Σa_k/√(2πz), with a_k = a_{k-1}·(2k-1)²/(8kz). It stops
        // once a term is negligible against the total.
        double a = 1, total = 1, inv = 1 / z;
        for (int k = 1; k < 60; k++)
        {
            a *= (2.0 * k - 1) * (2 * k - 1) / (8.0 * k) * inv;
            total += a;
            if (Math.Abs(a) < 1e-17 * total) break;
        }
        return Math.Log(total / Math.Sqrt(2 * Math.PI * z) + 1e-300);
    }

    /// <summary>One-sided power spectrogram with a Tukey(0.25) window, per-segment mean removal,
    /// nfft=nperseg and density scaling 1/(fs·Σw²). Returns [nbins][nT].</summary>
    public static double[][] Spectrogram(ReadOnlySpan<double> x, int nper, int noverlap)
    {
        // Segments start every step samples and nT counts only whole windows. For example, 8000
        // samples with nper 1024 and overlap 768 give (8000-768)/256 = 28 columns; input shorter
        // than nper gives none.
        int step = nper - noverlap;
        int nT = x.Length >= nper ? (x.Length - noverlap) / step : 0;
        int nbins = nper / 2 + 1;
        int M = nper + 1;
        // Taper length at each end of a 0.25 Tukey window laid out over nper+1 points, of which
        // the first nper are used. For nper=1024 this is 128.
        int fOff = (int)Math.Floor(0.25 * (M - 1) / 2.0); // flat-top offset
        var w = new double[nper];
        double se = 0;
        for (int n = 0; n < nper; n++)
        {
            // Rising cosine up to fOff, flat 1 in the middle, falling cosine at the end. se
            // accumulates the window energy for the density scale.
            w[n] = n <= fOff ? 0.5 * (1 + Math.Cos(Math.PI * (-1 + 2.0 * n / 0.25 / (M - 1)))) :
                   n < M - fOff - 1 ? 1.0 :
                   0.5 * (1 + Math.Cos(Math.PI * (-7 + 2.0 * n / 0.25 / (M - 1))));
            se += w[n] * w[n];
        }
        double scale = 1.0 / (Fs * se);
        var sxx = new double[nbins][];
        for (int k = 0; k < nbins; k++) sxx[k] = new double[nT];

        // Scratch rows sized once and reused per window.
        var buf = new double[nper];
        // re is two longer than nper and is read as interleaved pairs re[2k], re[2k+1] for bins
        // 0..nper/2.
        var re = new double[nper + 2];
        var im = new double[nper];
        var work = new double[nper];
        for (int t = 0; t < nT; t++)
        {
            var seg = x.Slice(t * step, nper);
            double mean = 0;
            for (int n = 0; n < nper; n++) mean += seg[n];
            mean /= nper;
            // Removing the segment mean before windowing suppresses the DC bin.
            for (int n = 0; n < nper; n++) buf[n] = (seg[n] - mean) * w[n];
            FftD.RealForward(buf, re, im, work);
            for (int k = 0; k < nbins; k++)
            {
                double p = (re[2 * k] * re[2 * k] + re[2 * k + 1] * re[2 * k + 1]) * scale;
                // Bins other than DC and Nyquist are doubled to fold negative-frequency power into
                // the one-sided spectrum.
                sxx[k][t] = (k == 0 || k == nbins - 1) ? p : 2.0 * p;
            }
        }
        return sxx;
    }

    /// <summary>Butterworth low-pass (even order only) as an SOS matrix [n][5]
    /// (b0,b1,b2,a1,a2 per section): analog poles scaled by the pre-warped cutoff, bilinear
    /// transform with zeros at -1, one section per conjugate pole pair, overall gain on section 0.</summary>
    public static double[][] ButterLow(int order, double f, double fs)
    {
        // wc is the cutoff as a fraction of Nyquist, and fs2 pre-warps it for a bilinear transform
        // with internal rate 2, hence the 4s below. For 200 Hz at 8 kHz, wc=0.05 and fs2≈0.3148.
        double wc = 2.0 * f / fs;
        double fs2 = 4.0 * Math.Tan(Math.PI * wc / 2.0); // pre-warped cutoff
        var zd = new List<Complex>();
        // Places the analog poles on the left half of a circle of radius fs2, symmetric about the
        // real axis. For even order no pole is real, so each has a conjugate partner.
        for (int i = -order + 1; i < order; i += 2)
            zd.Add(-Complex.Exp(new Complex(0, Math.PI * i / (2.0 * order))) * fs2);
        Complex den = Complex.One;
        foreach (var p in zd) den *= (4 - p);
        // k=fs2^order/Π(4−p) is the overall digital gain, applied once to the whole cascade.
        double k = Math.Pow(fs2, order) * (Complex.One / den).Real;

        var sos = new List<double[]>();
        // one section per conjugate pair, taken from the pole with positive Im
        foreach (var p in zd.Where(p => p.Imaginary > 0).OrderBy(p => p.Imaginary))
        {
            // Maps the pole to z=(4+p)/(4−p). The section denominator (1−rz⁻¹)(1−r̄z⁻¹) gives
            // a1=−2Re r and a2=|r|², over a numerator of (1+z⁻¹)².
            var r = (4 + p) / (4 - p);                   // bilinear
            sos.Add(new[] { 1.0, 2, 1, -2 * r.Real, r.Real * r.Real + r.Imaginary * r.Imaginary });
        }
        if (order % 2 == 1) throw new NotSupportedException("rząd nieparzysty");
        // Only the first section carries the gain; the others keep numerator 1,2,1.
        for (int c = 0; c < 3; c++) sos[0][c] *= k;
        return sos.ToArray();
    }
}
