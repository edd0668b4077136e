/*
 * Checks each decoded word against close misreadings by scoring every reading on the audio and
 * reporting how far the word's own reading leads. CheckWords estimates a unit length and candidate
 * pitches, builds each word's variants with NearVariants, and passes them to FactoryTruth. For
 * each pitch, FactoryTruth takes a cached baseband (EnvFor, Baseband) and a coherent projection
 * (WordXr). From these, Context derives per-frame keying evidence, start and end bounds and
 * element timing models. ScoreCore then aligns each reading to that evidence with a
 * duration-constrained dynamic programme. The first ScoreCore call on a context must be the word
 * itself, because it fills the prefix cache that every later variant resumes from. Time spent in
 * each stage is added atomically into the shared Ticks array.
 */
using CwDecoder.Core.Classic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;

namespace CwDecoder.Core.Factory;

/// <summary>
/// Scores a word transcript against its near-miss variants.  A duration-constrained dynamic
/// programme runs over per-frame keying evidence taken from the audio.  Words whose reading
/// the audio does not clearly support can then be flagged.
/// </summary>
public static class TruthTester
{
    /// <summary>
    /// Audio is taken at FS samples per second and averaged into frames of FR samples, so one frame
    /// is 16/8000 s = 2 ms. Every frame index below is a time in seconds divided by DT.
    /// </summary>
    private const int FS = 8000, FR = 16;
    private const double DT = FR / (double)FS;          //  2 ms frames
    /// <summary>
    /// Multiplies each frame's log-likelihood ratio and the window energy in Context, and also
    /// serves as the jitter of the in-letter gap model.
    /// </summary>
    private const double SCALE = 0.25;
    private const double DUTY = 0.45;
    private const double GUARD_MAX = 20;
    /// <summary>
    /// The noise term used per frame is at least the level divided by S_MAX, which caps the
    /// per-frame level-to-noise ratio at 100.
    /// </summary>
    private const double S_MAX = 100;
    /// <summary>
    /// Frame evidence is clamped to [-FRAME_NEG, FRAME_MAX] = [-2, 6], so no single frame can
    /// dominate an alignment.
    /// </summary>
    private const double FRAME_MAX = 6;
    private const double FRAME_NEG = 2;
    private const double W_UNITS = 6;
    /// <summary>
    /// Factor for the level clip in LevelClose: the floor is at most 4 times the noise and the cap
    /// is 4 times the word level.
    /// </summary>
    private const double UP = 4;
    private const double LP_HZ = 60;
    private const double COH_W = 0.4;
    private const double COH_EXCL = 0.02;
    private const double FINE_HZ = 4;
    /// <summary>
    /// Upper limit on the phase-prior concentration kk in the coherent evidence of Context.
    /// </summary>
    private const double KAPPA = 8;
    private const double GUARD_M = 6;
    private const double COH_SPAN = 3;

    /// <summary>
    /// Transition costs of the two-state chain in Context: ln(1/60) ≈ -4.09 to switch state and
    /// ln(59/60) ≈ -0.017 to stay, per frame.
    /// </summary>
    private static readonly double SWITCH = Math.Log(1 / 60.0);  //  per-frame switch probability
    private static readonly double STAY = Math.Log(59 / 60.0);
    /// <summary>
    /// Added once per letter in ScoreCore, about -3.69 each, so a reading one letter shorter gains
    /// about 3.69.
    /// </summary>
    private static readonly double LETTER = Math.Log(1 / 40.0); //  the one transcript-level term

    private static readonly Dictionary<char, string> Morse = ClassicDecoder.Morse;
    private static readonly Dictionary<string, char> Inv = ClassicDecoder.Inv;
    /// <summary>
    /// Low-pass section coefficients designed once; Baseband runs them forward and backward through
    /// SosFiltFilt on both baseband rails.
    /// </summary>
    private static readonly double[][] Lp60 = ClassicDsp.ButterLow(4, LP_HZ, FS);

    /// <summary>
    /// Per-frame baseband of the whole signal at one pitch; all four arrays have one entry per
    /// complete FR-sample frame.
    /// </summary>
    private sealed class Env
    {
        public required double[] Db;   //  frame level in dB
        public required double[] P;    //  power
        public required double[] ZRe;  //  frame mean of the baseband
        public required double[] ZIm;
    }

    /// <summary>
    /// The arrays cover every frame of the signal, but only the frames of the word window are
    /// filled; the rest stay zero, with Nw set to 1.
    /// </summary>
    private sealed class Xr
    {
        public required double[] ZRe;  //  projection onto the surrounding window sum (per frame)
        public required double[] ZIm;
        public required double[] R2;   //  energy of that window sum
        public required double[] Nw;   //  frame count of that window sum
        public double S2c;             //  noise power around the word
    }

    /// <summary>
    /// Arrays are indexed from the start of Context's padded segment and have one entry more than
    /// its frame count. ScoreCore fills WSeq and Prefix on its first call.
    /// </summary>
    private sealed class Ctx
    {
        public required double[] CumOn;     //  cum[i] = sum t[0..i-1]
        public required double[] StartOk;   //  log-probability of starting at each frame
        public required double[] EndOk;     //  log-probability of ending at each frame
        /// <summary>
        /// Each tuple holds a mean duration in frames and a log-normal spread.
        /// </summary>
        public required (double Unit, double Jitter) Dit, Dah, Gap, Let;
        public double SnrDb;
        public int MaskLo, MaskHi;
        public List<char>? WSeq;            //  element sequence whose prefixes are cached
        public List<double[]>? Prefix;
    }


    // ---- helpers -------------------------------------------------------------------------
    public static int LetterUnits(char ch)
    {
        string m = Morse[ch];
        // For example, A (".-") gives 1 + 3 element units plus 1 internal gap, which is 5.
        return m.Sum(e => e == '-' ? 3 : 1) + m.Length - 1;       //  elements plus internal gaps
    }

    /// <summary>
    /// Adds three units between letters: "AN" gives 5 + 5 + 3 = 13. A character without a code
    /// makes the dictionary indexer throw.
    /// </summary>
    public static int WordUnits(string w) => w.Sum(LetterUnits) + 3 * (w.Length - 1);

    private static double? UnitFrames(IReadOnlyList<(string W, double S, double E)> words)
    {
        List<double> vals = [];
        foreach ((string w, double s, double e) in words)
        {
            if (w.Length < 3 || e <= s || !w.All(Morse.ContainsKey))
                continue;
            // The span is taken to cover the word minus its first letter. For "THE", 17 units - 3
            // = 14, so a 0.84 s span gives 420 frames / 14 = 30 frames per unit.
            vals.Add((e - s) / DT / (WordUnits(w) - LetterUnits(w[0])));
        }
        // The median keeps a few badly timed spans from shifting the unit; null when no word has
        // three or more letters with codes and a positive span.
        return vals.Count > 0 ? ClassicDsp.Median(vals.ToArray()) : null;
    }

    // ---- per-sample primitives ---------------------------------------------------------
    /// <summary>Noise power estimated from the 25th percentile of the power.</summary>
    private static double NoisePower(ReadOnlySpan<double> p) =>
        ClassicDsp.Percentile(p, 25) / Math.Log(2);

    /// <summary>Analytic signal of x by one-sided FFT weighting, returned interleaved (re, im).</summary>
    private static double[] Analytic(double[] x)
    {
        // The FFT buffers are interleaved (re, im) pairs. Forward reads the first array and writes
        // the spectrum into the second, and Inverse reverses the roles, so the result returns in
        // re.
        int n = x.Length;
        FftD plan = FftD.For(n);
        double[] re = new double[2 * n], im = new double[2 * n];
        for (int i = 0; i < n; i++) re[2 * i] = x[i];
        plan.Forward(re, im);
        // one-sided weighting: positive bins 2x, DC/Nyquist 1x, negative bins 0
        if (n % 2 == 0)
        {
            // For n = 8, bins 1 to 3 are doubled, the Nyquist bin 4 is kept and bins 5 to 7 are
            // zeroed.
            for (int k = 1; k < n / 2; k++) { im[2 * k] *= 2; im[2 * k + 1] *= 2; }
            for (int k = n / 2 + 1; k < n; k++) { im[2 * k] = 0; im[2 * k + 1] = 0; }
        }
        else
        {
            // With odd n there is no Nyquist bin: for n = 7, bins 1 to 3 are doubled and 4 to 6
            // are zeroed.
            for (int k = 1; k < (n + 1) / 2; k++) { im[2 * k] *= 2; im[2 * k + 1] *= 2; }
            for (int k = (n + 1) / 2; k < n; k++) { im[2 * k] = 0; im[2 * k + 1] = 0; }
        }
        plan.Inverse(im, re);
        return re;
    }

    /// <summary>Mixes the analytic signal down by the tone, low-passes it at LP_HZ and
    /// averages it into FR-sample frames.</summary>
    private static Env Baseband(double[] a, double tone)
    {
        int n = a.Length / 2;
        double[] re = new double[n], im = new double[n];
        for (int k = 0; k < n; k++)
        {
            // Multiplying by exp(-2πi·tone·k/FS) moves the tone to 0 Hz, so the keyed carrier
            // appears as a slowly varying complex value.
            double arg = -2 * Math.PI * tone * k / FS;
            double cs = Math.Cos(arg), sn = Math.Sin(arg);
            re[k] = a[2 * k] * cs - a[2 * k + 1] * sn;
            im[k] = a[2 * k] * sn + a[2 * k + 1] * cs;
        }
        // Forward-backward filtering adds no phase shift, so keying edges stay aligned with the
        // frame times.
        re = FactoryDsp.SosFiltFilt(Lp60, re);
        im = FactoryDsp.SosFiltFilt(Lp60, im);
        // Samples past the last complete frame are dropped.
        int m = n / FR;
        Env e = new() { Db = new double[m], P = new double[m], ZRe = new double[m], ZIm = new double[m] };
        for (int j = 0; j < m; j++)
        {
            double psum = 0, sre = 0, sim = 0;
            for (int k = 0; k < FR; k++)
            {
                double r = re[j * FR + k], q = im[j * FR + k];
                psum += r * r + q * q; sre += r; sim += q;
            }
            // P is the mean power of the frame, while ZRe and ZIm are the frame's mean complex
            // value, which keeps the phase that WordXr uses.
            e.P[j] = psum / FR; e.ZRe[j] = sre / FR; e.ZIm[j] = sim / FR;
            // The 1e-14 floor keeps the logarithm finite for a silent frame, which gives -140 dB.
            e.Db[j] = 10 * Math.Log10(e.P[j] + 1e-14);
        }
        return e;
    }

    // ---- matched filter ------------------------------------------------------------------
    /// <summary>Fine drift frequency: |FFT|^2 argmax within ±FINE_HZ on a 4x zero-padded grid.</summary>
    private static double FineFreq(double[] re, double[] im)
    {
        int len = re.Length;
        // Zero-pads to the next power of two of at least four times the length. For 3000 frames
        // this is 16384, a bin spacing of 1/(16384 · 0.002) ≈ 0.03 Hz.
        int pn = 1 << (int)Math.Ceiling(Math.Log2(len * 4));
        double[] wre = new double[2 * pn], fr = new double[2 * pn];
        for (int i = 0; i < len; i++) { wre[2 * i] = re[i]; wre[2 * i + 1] = im[i]; }
        FftD.For(pn).Forward(wre, fr);                            //  complex FFT of re+i*im

        int best = -1; double bestP = double.NegativeInfinity;
        for (int k = 0; k < pn; k++)
        {
            // Bins in the upper half are negative frequencies, so drift either side of the pitch
            // can be found.
            double f = (k < (pn + 1) / 2 ? k : k - pn) / (pn * DT);
            if (f < -FINE_HZ || f > FINE_HZ) continue;
            double p = fr[2 * k] * fr[2 * k] + fr[2 * k + 1] * fr[2 * k + 1];
            // On equal power the first bin found is kept; the result is the drift in Hz relative
            // to the pitch used for the baseband.
            if (best < 0 || p > bestP) { best = k; bestP = p; }
        }
        int kb = best < (pn + 1) / 2 ? best : best - pn;
        return kb / (pn * DT);
    }

    /// <summary>Per-frame projections of the drift-corrected baseband onto the surrounding
    /// window sum (with the close neighbourhood excluded), the energy and frame count of
    /// that sum, and the noise power around the word.</summary>
    private static Xr WordXr(Env e, double t0, double t1)
    {
        int nf = e.ZRe.Length;
        // The window runs 3 s (1500 frames) either side of the word. Under 100 frames it yields
        // null, and Context then falls back to power-only evidence.
        int i0 = Math.Max(0, (int)((t0 - 3) / DT));
        int i1 = Math.Min(nf, (int)((t1 + 3) / DT));
        int len = i1 - i0;
        if (len < 100) return null!;
        double[] re = e.ZRe.AsSpan(i0, len).ToArray(), im = e.ZIm.AsSpan(i0, len).ToArray();
        double fd = FineFreq(re, im);
        for (int k = 0; k < len; k++)                              //  re-centre on the drift estimate
        {
            // Rotating each frame by the drift estimate keeps the carrier phase steady over the
            // window, so the window sums below add up coherently.
            double cs = Math.Cos(-2 * Math.PI * fd * DT * k), sn = Math.Sin(-2 * Math.PI * fd * DT * k);
            double r = re[k], q = im[k];
            re[k] = r * cs - q * sn; im[k] = r * sn + q * cs;
        }
        // noise floor around the word
        int n0 = Math.Max(0, i0 - 1000), n1 = Math.Min(nf, i1 + 1000);
        // Noise is measured on the baseband before drift correction, over the window extended by
        // 1000 frames (2 s) each side.
        double[] post = new double[n1 - n0];
        for (int k = 0; k < post.Length; k++)
        {
            double r = e.ZRe[n0 + k], q = e.ZIm[n0 + k];
            post[k] = r * r + q * q;
        }
        double s2c = NoisePower(post);
        const int win = 200, fgw = 10;
        // Prefix sums of length len+1 give any window sum in constant time as pre[b] - pre[a].
        double[] pre = new double[len + 1], pim = new double[len + 1];
        for (int k = 0; k < len; k++) { pre[k + 1] = pre[k] + re[k]; pim[k + 1] = pim[k] + im[k]; }
        Xr x = new()
        {
            ZRe = new double[nf],
            ZIm = new double[nf],
            R2 = new double[nf],
            Nw = new double[nf],
            S2c = s2c
        };
        Array.Fill(x.Nw, 1);
        for (int k = 0; k < len; k++)
        {
            int qs = Math.Min(len, k + win + 1), qe = Math.Max(0, k - win);
            int ms0 = Math.Min(len, k + fgw + 1), me0 = Math.Max(0, k - fgw);
            // The sum over ±200 frames (0.4 s) minus the sum over ±10 frames (20 ms) gives a phase
            // reference that leaves out the frame's own neighbourhood.
            double dqr = pre[qs] - pre[qe] - (pre[ms0] - pre[me0]), dqi = pim[qs] - pim[qe] - (pim[ms0] - pim[me0]);
            double nrm = Math.Sqrt(dqr * dqr + dqi * dqi) + 1e-30;
            // These are the real and imaginary parts of the frame value times the conjugate of the
            // reference, divided by its magnitude: the components in phase and in quadrature with
            // the surrounding carrier. The 1e-30 avoids a division by zero.
            x.ZRe[i0 + k] = (re[k] * dqr + im[k] * dqi) / nrm;
            x.ZIm[k + i0] = (im[k] * dqr - re[k] * dqi) / nrm;
            x.R2[i0 + k] = dqr * dqr + dqi * dqi;
            // Away from the edges this is 401 - 21 = 380 frames; it shrinks where the windows are
            // cut at the span ends.
            x.Nw[i0 + k] = qs - qe - (ms0 - me0);
        }
        return x;
    }

    // ---- per-sample level extraction -----------------------------------------------------
    /// <summary>ln(exp(a)+exp(b)) (the forward algorithm's sum).</summary>
    private static double LogAddExp(double a, double b)
    {
        // Equal arguments, including two negative infinities, take this branch, which avoids inf
        // minus inf giving NaN.
        if (a == b) return a + Math.Log(2);
        // Adding the log of 1 + exp(-|a-b|) to the larger argument never overflows; with a = 0 and
        // b = -1e9 it returns 0.
        return Math.Max(a, b) + Math.Log(1 + Math.Exp(-Math.Abs(a - b)));
    }

    /// <summary>Level estimate: box-smoothed power minus the noise floor, the smaller of two
    /// offset running maxima over about six units, clipped to [min(4*s2, a2w/2), 4*a2w].</summary>
    private static double[] LevelClose(double[] seg, double s2, double a2w, double u)
    {
        // Odd box width clamped to 11 to 31 frames: u = 30 gives 31, u = 8 gives 11.
        int size = (int)Math.Clamp(u, 11, 31) | 1;
        double[] w = ClassicDsp.Uniform(seg, size);
        for (int i = 0; i < w.Length; i++) w[i] -= s2;
        // About six units, made odd: u = 30 gives 181 frames with a half-width of 90.
        int wbox = (int)(6 * u) | 1;
        int wr = (wbox - 1) / 2;
        double[] gmax = ClassicDsp.MaxFilter(w, wbox, wr), gmin = ClassicDsp.MaxFilter(w, wbox, -wr);
        // For noise 1 and word level 10, the floor is min(4, 5) = 4 and the cap is 40.
        double floor = Math.Min(UP * s2, 0.5 * a2w);
        double cap = UP * a2w;
        double[] effective = new double[seg.Length];
        for (int i = 0; i < effective.Length; i++)
            effective[i] = Math.Min(Math.Max(Math.Min(gmax[i], gmin[i]), floor), cap);
        return effective;
    }

    /// <summary>Scoring context for one word span: per-frame keying log-likelihood ratios
    /// (from the coherent projection when xr is given, from the power alone otherwise),
    /// forward and backward two-state log-probabilities that bound where the key may start
    /// and end, and the element timing models.  Returns null when the span is too short.</summary>
    private static Ctx Context(double[] p, double t0, double t1, double u, Xr? xr)
    {
        // The segment is the word padded by 1.2 s (600 frames) each side; spans under 200 frames,
        // or words under 20 frames, yield null.
        int i0 = Math.Max(0, (int)((t0 - 1.2) / DT));
        int i1 = Math.Min(p.Length, (int)((t1 + 1.2) / DT));
        int j0 = Math.Max(0, (int)(t0 / DT)), j1 = (int)(t1 / DT) + 1;
        if (i1 - i0 < 200 || j1 - j0 < 20 || j0 >= p.Length) return null!;
        int pad = 2500;
        int b0 = Math.Max(0, i0 - pad), b1 = Math.Min(p.Length, i1 + pad);
        // Noise is measured over a further 2500 frames (5 s) on each side.
        double g = NoisePower(p.AsSpan(b0, b1 - b0));
        int wa = Math.Min(j1, p.Length);
        double ons = 0;
        for (int i = j0; i < wa; i++) ons += p[i];
        ons /= (wa - j0);
        // The mean power over the word above noise, divided by DUTY, floored at 0.05 of the noise,
        // so the SNR is never below about -13 dB. For noise 1 and mean 2.8 the level is 1.8 / 0.45
        // = 4, which is 6.0 dB.
        double a2w = Math.Max((ons - g) / DUTY, 0.05 * g);
        double[] seg = p.AsSpan(i0, i1 - i0).ToArray();
        int l = seg.Length;
        double[] effective = LevelClose(seg, g, a2w, u);
        int ia = Math.Max(0, j0 - i0), ib = Math.Min(l - 1, j1 - i0);

        // hold the level flat outside the word, at its value half a window inside
        int half = (int)(6 * u) / 2;
        // Holding the level flat at its value half a window inside the word stops the padding from
        // taking on levels from neighbouring words.
        double head = effective[Math.Min(ia + half, ib)];
        for (int i = 0; i < ia; i++) effective[i] = head;
        double tail = effective[Math.Max(ib - half, ia)];
        for (int i = ib; i < l; i++) effective[i] = tail;

        double[] t = new double[l];

        if (xr != null)
        {
            for (int i = 0; i < l; i++)
            {
                int idx = i0 + i;
                // The same noise floor as in the power-only branch, but taken from the noise
                // measured around the word.
                double gk = Math.Max(xr.S2c, effective[i] / S_MAX);
                double m = Math.Sqrt(effective[i]);
                double e = Math.Max(0,
                    xr.R2[idx] * SCALE / (Math.Max(xr.Nw[idx], 1.0) * gk) - 1);
                // The excess energy of the window sum over noise sets how strongly the phase
                // reference is trusted, up to KAPPA. With kk = 0, psi is 2·m·|z|/gk, the
                // power-only form with |z|² in place of frame power.
                double kk = Math.Min(KAPPA, 2 * e);
                double ar = kk + 2 * m * xr.ZRe[idx] / gk;
                double ai = 2 * m * xr.ZIm[idx] / gk;
                double psi = Math.Sqrt(ar * ar + ai * ai);
                // LogI0e(x) + x recovers ln I0(x). The value is the log ratio of the keyed
                // hypothesis, amplitude m with a phase prior of concentration kk, to noise alone.
                double v = ClassicDsp.LogI0e(psi) + psi - (ClassicDsp.LogI0e(kk) + kk) - effective[i] / gk;
                t[i] = Math.Clamp(SCALE * v, -FRAME_NEG, FRAME_MAX);
            }
        }
        else
        {
            for (int j = 0; j < l; j++)
            {
                double gk = Math.Max(g, effective[j] / S_MAX);
                // Frame power and level over noise; the 1e-3 floor keeps the square root and the
                // Bessel term defined.
                double rr = seg[j] / gk, bb = Math.Max(effective[j] / gk, 1e-3);
                double g_ = 2 * Math.Sqrt(bb * rr);
                double v = ClassicDsp.LogI0e(g_) + g_ - bb;
                t[j] = Math.Clamp(SCALE * v, -FRAME_NEG, FRAME_MAX);
            }
        }

        // forward and backward two-state log-probabilities over the frame evidence
        double[] cum2 = new double[l + 1], loo = new double[l + 1];
        // run starts as certain and gap as impossible. gap is the state that collects the frame
        // evidence, and cum2[i] is the log-probability of frames 0 to i-1 leaving the chain back
        // in run.
        double run = 0, gap = -1e9;
        for (int i = 0; i < l; i++)
        {
            double ngap = LogAddExp(gap + STAY, run + SWITCH) + t[i];
            run = LogAddExp(run + STAY, gap + SWITCH);
            gap = ngap;
            cum2[i + 1] = LogAddExp(run, gap + SWITCH);
        }
        run = 0; gap = -1e9;
        for (int i = l - 1; i >= 0; i--)
        {
            // The mirror pass from the end: loo[i] covers frames i to l-1 in the same way.
            double ngap = LogAddExp(gap + STAY, run + SWITCH) + t[i];
            run = LogAddExp(run + STAY, gap + SWITCH);
            gap = ngap;
            loo[i] = LogAddExp(run, gap + SWITCH);
        }

        double win = 5 * u;
        // 0.85 of five units, at least 3: u = 30 gives 127 frames.
        int good = Math.Max(3, (int)(0.85 * win));
        double[] startOk = new double[l + 1], endOk = new double[l + 1];
        int mid = (int)(t1 / DT) - i0, mask = 400;
        for (int i = 0; i <= l; i++)
        {
            // Subtracts the evidence gained over the preceding `good` frames, capped at 20. If
            // cum2 is -5 at i and -15 at i-good, startOk is -15, so a start just after keyed
            // frames costs more.
            startOk[i] = cum2[i] - Math.Min(GUARD_MAX, Math.Max(0, cum2[i] - cum2[Math.Max(0, i - good)]));
            // Ends are allowed only within 400 frames (0.8 s) of the frame at t1; elsewhere they
            // get -1e12.
            double runMid = i >= Math.Max(0, mid - mask) && i <= Math.Min(l, mid + mask) ? 0 : -1e12;
            endOk[i] = loo[i] - Math.Min(GUARD_MAX, Math.Max(0, loo[i] - loo[Math.Min(l, i + good)])) + runMid;
        }

        double[] tCum = new double[l + 1];
        // Prefix sums of evidence let ScoreCore take an element's total over frames j-l to j-1 in
        // constant time.
        for (int i = 0; i < l; i++) tCum[i + 1] = tCum[i] + t[i];

        return new Ctx
        {
            CumOn = tCum,
            StartOk = startOk,
            EndOk = endOk,
            SnrDb = 10 * Math.Log10(a2w / g),
            MaskLo = Math.Max(0, mid - mask),
            MaskHi = Math.Min(l, mid + mask),
            Dit = (u, 0.2),
            Dah = (3 * u, 0.15),
            Gap = (u, SCALE),
            Let = (3 * u, 0.2)
        };
    }

    /// <summary>Element sequence of a transcript: '.'/'-' elements, 'g' gaps inside a letter,
    /// 'L' gaps between letters; null for a character without a code.</summary>
    private static List<char>? Elements(string text)
    {
        // "AN" gives . g - L - g . — letter gaps only between letters, in-letter gaps only between
        // elements.
        List<char> seq = [];
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (!Morse.TryGetValue(ch, out string? m))
                return null;
            for (int k = 0; k < m.Length; k++)
            {
                if (k > 0) seq.Add('g');
                seq.Add(m[k]);
            }
            if (i < text.Length - 1) seq.Add('L');
        }
        return seq;
    }

    /// <summary>Accumulated stopwatch ticks per stage.</summary>
    public static readonly long[] Ticks = new long[4];   //  0 env  1 xr  2 ctx  3 score

    /// <summary>One checked word: its margin over the closest variant, that variant, the
    /// word's SNR in dB and the chosen pitch's offset from the given tone.</summary>
    public sealed record Row(string W, double? Margin, string? Best, double? Snr, double? DTone);

    /// <summary>Baseband for a pitch, computed at most once per 5-Hz-rounded value within
    /// one CheckWords call.</summary>
    private static Env EnvFor(double hz, ref RunState st)
    {
        // Rounding to 5 Hz lets close candidate pitches share one baseband: 703 Hz becomes 705 Hz,
        // and the baseband is mixed at 705 Hz rather than 703 Hz.
        int key = ClassicDsp.PyRound(hz / 5) * 5;
        if (!st.env.TryGetValue(key, out Env? e))
        {
            long ts = Stopwatch.GetTimestamp();
            // The analytic signal does not depend on the pitch, so it is built on first use and
            // reused for every later pitch in the call.
            st.env[key] = e = Baseband(st.analytic ??= Analytic(st.x!), key);
            Interlocked.Add(ref Ticks[0], Stopwatch.GetTimestamp() - ts);
        }
        return e;
    }

    /// <summary>Per-call state: the signal, its analytic form and the baseband cache.</summary>
    private struct RunState
    {
        /// <summary>
        /// Maps the rounded pitch to its baseband; it lives only for one CheckWords call.
        /// </summary>
        public Dictionary<int, Env> env;
        /// <summary>
        /// RunState is a struct, so EnvFor takes it by ref to keep this lazily set array in the
        /// caller's copy.
        /// </summary>
        public double[]? analytic;
        public double[] x;  //  signal; fixed for the whole run
    }

    /// <summary>
    /// Checks each word of a transcript against its near variants on the audio x.  The unit
    /// length comes from the median over the words; the candidate pitches are the two
    /// strongest spectral peaks near the given tone plus the tone itself.  Each pitch yields
    /// the word's smallest score margin over any variant, and the largest margin across the
    /// pitches is kept.
    /// </summary>
    /// <remarks>
    /// Returns one Row per input word.  Best is the closest variant at the chosen pitch; Snr
    /// is the word's level over the noise in dB; DTone is the chosen pitch's offset from the
    /// given tone.  All are null when no unit could be estimated, the word has no variants or
    /// no pitch gave a usable span.
    /// </remarks>
    public static List<Row> CheckWords(double[] x, double tone,
        IReadOnlyList<(string W, double S, double E)> words)
    {
        // Without any usable word span there is no timing model, and every row comes back empty.
        double? uf = UnitFrames(words);
        if (uf == null)
            return [.. words.Select(r => new Row(r.W, null, null, null, null))];
        RunState state = new()
        {
            x = x,
            env = [],           //  hz-rounded-to-5 -> Env, so near-duplicate pitch candidates share one computed pass
            analytic = null     //  analytic signal -- independent of tone, computed once
        };

        List<Row> rows = [];
        foreach ((string w, double s, double e) in words)
        {
            //  the word's own unit when it agrees with the median within a factor of e^0.7
            bool word = w.All(Morse.ContainsKey);
            double unit = uf.Value;
            if (word && w.Length >= 4 && e > s)
            {
                // The word's own unit is used only when it is within a factor of e^0.7 ≈ 2.01 of
                // the median. With a median of 30, 45 is kept (ln 1.5 ≈ 0.41), while 70 reverts to
                // 30 (ln 2.33 ≈ 0.85).
                unit = (e - s) / DT / (WordUnits(w) - LetterUnits(w[0]));
                if (Math.Abs(Math.Log(unit / uf.Value)) > 0.7)
                    unit = uf.Value;
            }
            // Moves the start back by the first letter's length, since the span leaves it out. T
            // at 30 frames per unit moves it back 3 · 30 · 0.002 = 0.18 s.
            double t0 = word ? s - LetterUnits(w[0]) * unit * DT : s;
            // Single letters and words with an uncoded character get no variants and an empty row.
            List<string>? nv = w.Length < 2 ? null : NearVariants(w);
            if (nv == null || nv.Count == 0) { rows.Add(new Row(w, null, null, null, null)); continue; }

            // Up to two spectral peaks plus the given tone; close duplicates share a baseband
            // through EnvFor.
            var best = FactoryTruth(x, t0, e, [.. TopTones(state.x, t0, e, tone), tone], unit, w, nv, ref state);
            rows.Add(best == null ? new Row(w, null, null, null, null)
                : new Row(w, best.Value.q, best.Value.name, best.Value.snr, best.Value.tn - tone));
        }

        return rows;
    }

    /// <summary>The n strongest smoothed spectral peaks within ±400 Hz of the given tone,
    /// at least 40 Hz apart; the given tone alone when the span is too short or has no peak.</summary>
    private static List<double> TopTones(double[] x, double t0, double t1, double toneFile, int n = 2)
    {
        // i1 is the sample count of the span, not an end index; under 400 samples (50 ms) the
        // given tone is returned.
        int i0 = Math.Max(0, (int)(t0 * FS)), i1 = Math.Min(x.Length, (int)(t1 * FS)) - i0;
        if (i1 < 400)
            return [toneFile];

        const int npf = 8192;
        const double spacing = FS / (double)npf;
        // Only the first 8192 samples (1.024 s) of the span are transformed, giving bins 8000/8192
        // ≈ 0.98 Hz apart.
        int wn = Math.Min(i1, npf);
        double[] x0 = new double[npf];
        for (int k = 0; k < wn; k++)
            x0[k] = x[i0 + k] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * k / (i1 - 1)));
        double[] re = new double[npf + 2], t1f = new double[npf], t2f = new double[npf];
        FftD.RealForward(x0, re, t1f, t2f);
        double[] pow = new double[npf / 2 + 1];
        for (int k = 0; k <= npf / 2; k++)
            pow[k] = re[2 * k] * re[2 * k] + re[2 * k + 1] * re[2 * k + 1];
        // A 21-bin box (about 20 Hz) merges the sidebands of a keyed tone into one peak.
        double[] sm = ClassicDsp.Uniform(pow, 21);
        // The search band never goes below 100 Hz.
        double lo = Math.Max(100, toneFile - 400), hi = toneFile + 400;

        List<double> freq = [], pw = [];
        for (int k = 0; k <= npf / 2; k++)
            if (k * spacing >= lo && k * spacing <= hi)
            {
                freq.Add(k * spacing); pw.Add(sm[k]);
            }

        List<double> tones = [];
        for (int it = 0; it < n; it++)
        {
            // Stops early when every bin left in the band has been zeroed.
            if (pw.Count == 0 || pw.Max() <= 0) break;
            int k = 0;
            for (int i = 1; i < pw.Count; i++) if (pw[i] > pw[k]) k = i;
            double f = freq[k];
            tones.Add(f);
            // Zeroing everything within 40 Hz of a chosen peak keeps the next pick off the same
            // tone.
            for (int i = 0; i < pw.Count; i++)
                if (Math.Abs(freq[i] - f) < 40)
                    pw[i] = 0;
        }
        return tones.Count > 0 ? tones : [toneFile];
    }

    /// <summary>
    /// Best margin of the word over its near variants across the candidate pitches.  For each
    /// pitch the margin is the smallest score difference between the word and any variant
    /// (ties broken by ordinal order), zeroed when the coherent and the power-only scores
    /// disagree in sign by more than 6 on both sides.
    /// </summary>
    private static (double q, string name, double snr, double tn)? FactoryTruth(double[] x, double t0, double t1, List<double> tones, double unit,
        string core, List<string> nearv, ref RunState st)
    {
        (double q, string name, double snr, double tn)? chosen = null;
        foreach (double tone in tones)
        {
            // Stage times go into Ticks: 0 for baseband, 1 for the projection, 2 for the context
            // and 3 for scoring.
            Env env = EnvFor(tone, ref st);
            long ts = Stopwatch.GetTimestamp();
            Xr xr = WordXr(env, t0, t1);
            long t2 = Stopwatch.GetTimestamp();
            Ctx c = Context(env.P, t0, t1, unit, xr);
            Interlocked.Add(ref Ticks[1], t2 - ts);
            Interlocked.Add(ref Ticks[2], Stopwatch.GetTimestamp() - t2);
            // A pitch whose span is too short is skipped; if every pitch is skipped the result is
            // null.
            if (c == null) continue;
            // The word is scored first so its element columns fill the context's prefix cache
            // before any variant resumes from it.
            double s = Score(core, c);
            (double d, string best) = (double.PositiveInfinity, "");
            foreach (string n in nearv)
            {
                double v = s - Score(n, c);
                // d is the word's lead over its closest variant; on equal leads the ordinally
                // smaller variant is reported.
                if (v < d || (v == d && string.CompareOrdinal(n, best) < 0))
                    (d, best) = (v, n);
            }
            if (xr != null)
            {
                // A power-only context, scored word first again, gives a second margin to compare
                // with the coherent one.
                Ctx? cp = Context(env.P, t0, t1, unit, null);
                if (cp != null)
                {
                    double sp = Score(core, cp);
                    double dp = nearv.Min(n => sp - Score(n, cp));
                    // With d = 8 and dp = -7 the margin becomes 0; with dp = -5 it stays 8.
                    if (d * dp < 0 && Math.Min(Math.Abs(d), Math.Abs(dp)) > 6) d = 0;
                }
            }
            // Keeps the pitch with the largest margin; on a tie the earlier pitch stays.
            if (chosen == null || d > chosen.Value.q)
                chosen = (d, best, c.SnrDb, tone);
        }
        return chosen;
    }

    /// <summary>Timed wrapper around <see cref="ScoreCore"/>.</summary>
    private static double Score(string text, Ctx c)
    {
        long ts = Stopwatch.GetTimestamp();
        try
        {
            return ScoreCore(text, c);
        }
        finally
        {
            // Runs in finally, so the time is recorded even when scoring throws.
            Interlocked.Add(ref Ticks[3], Stopwatch.GetTimestamp() - ts);
        }
    }

    /// <summary>Best-alignment log score of a transcript: each element's duration follows a
    /// log-normal around its unit, key elements collect the frame evidence, and the end is
    /// weighed by the context's end probabilities.  The first call on a context caches the
    /// per-element columns so later transcripts resume from their shared prefix.</summary>
    private static double ScoreCore(string text, Ctx c)
    {
        List<char>? seq = Elements(text);
        // A reading with an uncoded character gets the fixed -500 score.
        if (seq == null || seq.Count == 0)
            return -500;

        double[] cum = c.CumOn;
        int nl = cum.Length - 1;
        bool start = c.Prefix == null;      //  first expansion extends the start column
        int keep = 0;
        if (start)
        {
            c.WSeq = seq;
            c.Prefix = [c.StartOk];
        }
        else
        {
            // keep counts the leading elements shared with the cached sequence, so scoring resumes
            // from the column after them.
            int lim = Math.Min(seq.Count, c.WSeq!.Count);
            while (keep < lim && seq[keep] == c.WSeq[keep]) keep++;
        }
        // The start column is copied because prev and cur are swapped and overwritten below.
        double[] prev = (double[])(start ? c.StartOk : c.Prefix![keep]).Clone(), cur = new double[nl + 1];
        int ne = seq.Count;
        // per-element duration bounds in frames at ±3.2 log-jitter, capped at the segment length
        int[] lo = new int[ne], hi = new int[ne];
        for (int i = 0; i < ne; i++)
        {
            (double unit, double jt) = seq[i] switch
            {
                '.' => c.Dit,
                '-' => c.Dah,
                'g' => c.Gap,
                _ => c.Let
            };
            // For a dit at u = 30 with jitter 0.2, exp(∓0.64) gives 15 to 57 frames; for a dah, 90
            // frames with 0.15 gives 55 to 146.
            lo[i] = Math.Max(2, (int)(unit * Math.Exp(-3.2 * jt)));
            hi[i] = Math.Min(Math.Max(3, (int)Math.Ceiling(unit * Math.Exp(3.2 * jt))), nl);
        }
        int[] minSfx = new int[ne], maxSfx = new int[ne];
        long minS = 0, maxS = 0;
        for (int i = ne - 1; i >= 0; i--)
        {
            // minS and maxS still hold only the elements after i. An element must end early enough
            // for the rest to fit before MaskHi, and late enough for the rest to reach MaskLo.
            minSfx[i] = start ? 0 : (int)Math.Max(0, c.MaskLo - maxS);
            maxSfx[i] = start ? nl : (int)Math.Min(nl, c.MaskHi - minS);
            minS += Math.Max(0, Math.Min(lo[i], hi[i] + 1));
            maxS += hi[i];
        }
        // An empty end range means no alignment can finish, so the fixed score is returned.
        if (!start && (c.MaskHi < c.MaskLo || maxSfx[ne - 1] < minSfx[ne - 1])) return -500;

        for (int ei = keep; ei < seq.Count; ei++)
        {
            char ch = seq[ei];
            (double unit, double jt) = ch switch
            {
                '.' => c.Dit,
                '-' => c.Dah,
                'g' => c.Gap,
                _ => c.Let
            };
            int lo1 = Math.Max(2, (int)(unit * Math.Exp(-3.2 * jt)));
            int hi1 = Math.Max(3, (int)Math.Ceiling(unit * Math.Exp(3.2 * jt)));
            int mn = minSfx[ei], mx = maxSfx[ei];
            // Only the reachable band of the new column is reset to -1e12 before the maxima are
            // taken.
            if (mx >= mn) Array.Fill(cur, -1e12, mn, mx - mn + 1);
            bool evi = ch is '.' or '-';    //  only key elements collect frame evidence
            // The log-normal duration term is 0 at the mean and -0.5·(ln 2 / 0.2)² ≈ -6.0 for a
            // dit twice its mean.
            for (int l = lo1; l <= Math.Min(hi1, nl); l++)
            {
                double z = Math.Log(l / unit) / jt;
                double zz = -0.5 * z * z;
                // jlo starts at least l so that prev[j-l] never reads before the column.
                int jlo = Math.Max(l, mn);
                int n = Vector<double>.Count;
                int run = mx;
                Vector<double> vz = new(zz);
                if (Vector.IsHardwareAccelerated)
                    for (; jlo + n - 1 <= run; jlo += n)
                    {
                        // Each vector reads Count entries from its start index; the loop bound
                        // keeps those reads inside the arrays, and the scalar loop finishes the
                        // tail.
                        Vector<double> v = new Vector<double>(prev, jlo - l) + vz;
                        if (evi) v += new Vector<double>(cum, jlo) - new Vector<double>(cum, jlo - l);
                        Vector<double> m = Vector.Max(new Vector<double>(cur, jlo), v);
                        m.CopyTo(cur, jlo);
                    }
                for (; jlo <= run; jlo++)
                {
                    double v = prev[jlo - l] + zz;
                    if (evi) v += cum[jlo] - cum[jlo - l];
                    if (v > cur[jlo]) cur[jlo] = v;
                }
            }
            (prev, cur) = (cur, prev);
            // Only the first call stores columns, so Prefix[k] is the column after k elements of
            // WSeq and Prefix[0] is StartOk.
            if (start) c.Prefix!.Add((double[])prev.Clone());   //  trie prefix cache
        }

        double tot = double.NegativeInfinity;
        int t0 = start ? 0 : c.MaskLo, t1 = start ? nl : c.MaskHi;
        // EndOk already holds -1e12 outside MaskLo to MaskHi, so later calls search only that
        // range.
        for (int j = t0; j <= t1; j++) tot = Math.Max(tot, prev[j] + c.EndOk[j]);
        tot += LETTER * text.Length;  //  per-letter prior
        // Scores that never left the -1e12 fill become the same -500 as an uncoded reading.
        return !(tot < -1e10) ? tot : -500;
    }

    /// <summary>Near misses of a word: every single element flip that still reads as a letter,
    /// the word without its first or last letter (three letters or more), and an element
    /// prepended to the first or appended to the last letter's code where that reads as a letter.</summary>
    public static List<string>? NearVariants(string w)
    {
        HashSet<string> v = new(StringComparer.Ordinal);
        int l2, l3;
        string? f;
        for (l2 = 0; l2 < w.Length; l2++)
        {
            // Any uncoded letter makes the word uncheckable, so the code lookups after the loop
            // always succeed.
            if (!Morse.TryGetValue(w[l2], out string? m)) return null;
            for (l3 = 0; l3 < m.Length; l3++)
            {
                // Flipping each element in turn: A (".-") gives "--" (M) and ".." (I).
                string mt = m.Substring(0, l3) + (m[l3] == '.' ? '-' : '.') + m.Substring(l3 + 1);
                if (Inv.TryGetValue(mt, out char ch))
                    v.Add(w.Substring(0, l2) + ch + w.Substring(l2 + 1));
            }
        }
        if (w.Length >= 3)
        {
            v.Add(w.Substring(1));
            v.Add(w.Substring(0, w.Length - 1));
        }
        // one element added at the start of the first letter or the end of the last letter
        f = Morse[w[0]]; string? l = Morse[w[w.Length - 1]];
        // Tries both "." and "-" at the front of the first letter and at the end of the last: E
        // (".") gives ".." (I) and "-." (N) at the front.
        for (l2 = 0, l3 = ".-".Length; l2 < l3; l2++)
        {
            char mv = ".-"[l2];
            if (Inv.TryGetValue(mv + f, out char bg)) v.Add(bg + w.Substring(1));
            if (Inv.TryGetValue(l + mv, out char bq)) v.Add(w.Substring(0, w.Length - 1) + bq);
        }
        // The word itself is never one of its own variants.
        v.Remove(w);
        // Ordinal sorting gives the variants a fixed order from run to run.
        return [.. v.OrderBy(s => s, StringComparer.Ordinal)];
    }
}
