/*
 * Turns mono 8 kHz audio into the quantities the decoder scores. The constructor locates the tone
 * with FindTones (unless one is given), follows its drift with ToneTrack, then mixes to complex
 * baseband and low-passes at 200 Hz with Baseband, keeping only that I/Q pair. ComplexFrames and
 * Power cut the pair into frames. Static helpers then derive a noise floor (NoiseFloor, or
 * RefineNoise once on/off frames are known), a signal level (LevelClose) and per-frame presence
 * log-odds (Llr). The nested Coherent class scores windows of frames over a set of frequency
 * offsets, with an optional cached table.
 */
using System.Numerics;
using CwDecoder.Core.Factory;
using static CwDecoder.Core.Classic.ClassicDsp;

// Port of ham_cwdecoder.cw_viterbi_mod.ClassicCw._tone/_tone_track/_baseband/
// _complex_frames/_power/_noise_floor/_level_close/_llr (ClassicCw.py:43/69/180/236/303/343/
// 359/367). float64; FftD and FactoryDsp.SosFiltFilt replace the scipy/pyfftw path.
// Llr() is the power-based presence log-odds; Coherent.Llr() is the complex-demod one.
namespace CwDecoder.Core.Classic;

public sealed class ClassicFront
{
    /// <summary>
    /// Tone in Hz used to seed tracking: either the caller's value or the top FindTones pick.
    /// </summary>
    public double Tone { get; }
    // _zr/_zi are fixed by the constructor and the Baseband filtfilt and never mutated.
    private readonly double[] _zr, _zi;
    /// <summary>
    /// Sixth-order 200 Hz low-pass shared by all instances, made of three sections from ButterLow.
    /// </summary>
    private static readonly double[][] Lp200 = ButterLow(6, 200, Fs);

    // ClassicCw._tone → FindTones(x,200,1500,3)[0].
    public ClassicFront(ReadOnlySpan<double> x, double? tone = null)
    {
        Tone = tone ?? FindTones(x)[0].Item1;
        // The track holds one frequency per sample because Baseband reads tone[i] for every i.
        var trk = ToneTrack(x, Tone);
        (_zr, _zi) = Baseband(x, trk);
    }

    public static List<(double Freq, double Score)> FindTones(ReadOnlySpan<double> x,
        double lo = 200, double hi = 1500, int n = 3)
    {
        // 1024-point frames every 256 samples give 7.8125 Hz bins. Only bins whose centre lies in
        // [lo,hi] are kept; for 200–1500 Hz that is bins 26..192.
        var sxx = Spectrogram(x, 1024, 768);
        double df = Fs / 1024.0;
        var ks = Enumerable.Range(0, sxx.Length)
            .Where(k => k * df >= lo && k * df <= hi).ToArray();
        int nK = ks.Length, nT = sxx[0].Length;
        // Each interior kept bin is averaged with its two neighbours, and the outermost two are
        // dropped, so the band must hold at least three bins. The 1e-20 terms keep the later
        // logarithms finite.
        var reduced = new double[nK - 2][];
        var freqs = new double[nK - 2];
        for (int ri = 1; ri < nK - 1; ri++)
        {
            var row = reduced[ri - 1] = new double[nT];
            for (int t = 0; t < nT; t++)
                row[t] = (sxx[ks[ri - 1]][t] + 1e-20 + (sxx[ks[ri]][t] + 1e-20)
                          + (sxx[ks[ri + 1]][t] + 1e-20)) / 3.0;
            freqs[ri - 1] = ks[ri] * df;
        }
        int rN = reduced.Length;
        var rows = reduced.Select(row => row.Select(v => 10 * Math.Log10(v)).ToArray()).ToArray();
        // tr is each smoothed bin's mean power in dB. Bins within 15 dB of the loudest are active,
        // and only active bins can score.
        var tr = reduced.Select(row => 10 * Math.Log10(row.Average())).ToArray();
        double mx = tr.Max();
        var act = tr.Select(v => v >= mx - 15).ToArray();
        var rr = new List<double>();
        for (int q = 0; q < rN; q++) if (act[q]) rr.AddRange(rows[q]);
        // noiseTr is the median dB over every frame of every active bin, a band-wide background
        // reference.
        double noiseTr = Median(rr.ToArray());
        var score = new double[rN];
        for (int q = 0; q < rN; q++)
        {
            double pk = Percentile(rows[q], 90), bg = Percentile(rows[q], 30);
            // Scores a bin by how far its 90th-percentile frame stands above its own 30th
            // percentile (keying contrast) times its margin over the shared background. For
            // example, pk 20, bg 5 and noiseTr 8 give 15·12 = 180.
            score[q] = act[q] ? (pk - bg) * Math.Max(pk - noiseTr, 0) : 0;
        }
        var tones = new List<(double, double)>();
        // Greedy picks: after each peak, every bin within 60 Hz is zeroed so the next pick is a
        // separate signal. The loop stops early once no positive score remains.
        for (int pick = 0; pick < n; pick++)
        {
            int best = ArgMax(score);
            if (score[best] <= 0) break;
            tones.Add((freqs[best], score[best]));
            double f0 = freqs[best];
            for (int q = 0; q < rN; q++) if (Math.Abs(freqs[q] - f0) < 60) score[q] = 0;
        }
        // With no positive score, falls back to the bin of highest mean power with score 0. The
        // list is therefore never empty, which the constructor's [0] relies on.
        if (tones.Count == 0)
        {
            var avg = reduced.Select(row => row.Average()).ToArray();
            tones.Add((freqs[ArgMax(avg)], 0));
        }
        var xs = x.ToArray();
        // Each pick's bin centre is refined to sub-bin precision; the scores are kept.
        return tones.Select(o => (RefineTone(xs, o.Item1), o.Item2)).ToList();
    }

    private static int ArgMax(ReadOnlySpan<double> a)
    {
        // Returns the first index of the maximum; an empty span yields 0.
        int b = 0;
        for (int i = 1; i < a.Length; i++) if (a[i] > a[b]) b = i;
        return b;
    }

    // ClassicCw._refine_tone — log-parabolic peak interpolation of the spectrum averaged over
    // the loudest (foreground) frames.
    public static double RefineTone(double[] x, double f0, double half = 25)
    {
        var sxx = Spectrogram(x, 2048, 1024);               // df = 3.90625
        double df = Fs / 2048.0;
        int nK = sxx.Length, nT = sxx[0].Length;
        // k0 is the bin nearest f0, and frames are ranked by power summed over bins k0-2..k0+2.
        int k0 = 0;
        for (int k = 1; k < nK; k++)
            if (Math.Abs(k * df - f0) < Math.Abs(k0 * df - f0)) k0 = k;
        var avg = new double[nT];
        for (int k = Math.Max(0, k0 - 2); k < Math.Min(nK, k0 + 3); k++)
            for (int t = 0; t < nT; t++) avg[t] += sxx[k][t];
        // Frames at or above the 70th percentile of that sum count as foreground, so the profile
        // averages mostly key-down frames.
        double th = Percentile(avg, 70);
        var fg = avg.Select(v => v >= th).ToArray();
        if (fg.Count(v => v) < 2) Array.Fill(fg, true);     // degenerate safety
        int nFg = fg.Count(v => v);
        var prof = new double[nK];
        for (int k = 0; k < nK; k++)
        {
            double s = 0;
            for (int t = 0; t < nT; t++) if (fg[t]) s += sxx[k][t];
            prof[k] = s / nFg;
        }
        // kp is the strongest bin of the foreground profile within ±half Hz of f0.
        int kp = -1;
        for (int k = 0; k < nK; k++)
            if (Math.Abs(k * df - f0) <= half && (kp < 0 || prof[k] > prof[kp])) kp = k;
        if (kp > 0 && kp < nK - 1)
        {
            double al = Math.Log(prof[kp - 1] + 1e-30), be = Math.Log(prof[kp] + 1e-30),
                   ga = Math.Log(prof[kp + 1] + 1e-30);
            // A parabola through the three log powers gives the vertex offset d in bins. It is
            // used only when the curve is concave, and it is clamped to ±0.5. Logs of 1, 3 and 2
            // give d = 0.5·(−1)/(−3) ≈ 0.167, so the result is about 0.65 Hz above bin kp.
            double d = (al - 2 * be + ga) < 0 ? 0.5 * (al - ga) / (al - 2 * be + ga) : 0;
            return kp * df + Math.Clamp(d, -0.5, 0.5) * df;
        }
        // Edge bins skip interpolation.
        return kp * df;
    }

    // ClassicCw._tone_track — per-window spectral peak near f0, median-smoothed and interpolated.
    public static double[] ToneTrack(ReadOnlySpan<double> x, double f0, double winS = 4, double half = 20)
    {
        const int FftLen = 16384;
        int n = x.Length;
        // Windows last winS seconds and hop by half a window. The output defaults to f0 at every
        // sample, and that constant is returned for input shorter than two windows or with fewer
        // than three accepted estimates.
        int nfft = (int)(winS * Fs), step = nfft / 2;
        var track = new double[n];
        Array.Fill(track, f0);
        if (n < 2 * nfft) return track;
        // Resolution comes from the fixed 16384-point transform, about 0.488 Hz per bin.
        double df = Fs / (double)FftLen;
        var win = new double[nfft];
        for (int t = 0; t < nfft; t++) win[t] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * t / (nfft - 1));
        var times = new List<double>(); var freqs = new List<double>();
        // FFT scratch allocated once and reused per window
        var seg = new double[FftLen];
        var fre = new double[FftLen + 2]; var fim = new double[FftLen]; var fwork = new double[FftLen];
        var pow = new List<double>();
        for (int s = 0; s <= n - nfft; s += step)
        {
            for (int k = 0; k < FftLen; k++) seg[k] = x[s + k] * win[k];
            FftD.RealForward(seg, fre, fim, fwork);
            pow.Clear();
            int fi = -1; double peakP = double.NegativeInfinity;
            for (int k = 0; k <= FftLen / 2; k++)
            {
                double f = k * df;
                double p = fre[2 * k] * fre[2 * k] + fre[2 * k + 1] * fre[2 * k + 1];
                // pow gathers bins within ±300 Hz as a local background, while the peak search
                // stays within ±half Hz.
                if (f > f0 - 300 && f < f0 + 300) pow.Add(p);
                if (Math.Abs(f - f0) <= half && p > peakP) { peakP = p; fi = k; }
            }
            // A window counts only if its peak is at least four times the local median power
            // (about 6 dB).
            if (fi < 0 || peakP < 4.0 * Median(pow.ToArray())) continue;
            // Each estimate is stamped at its window centre in samples.
            times.Add(s + step / 2.0);
            freqs.Add(fi * df);
        }
        if (times.Count < 3) return track;
        // A 5-point median removes isolated jumps. Interpolation then gives one frequency per
        // sample, held flat before the first centre and after the last.
        return InterpRange(n, times, MedianNearest(freqs.ToArray(), 5));
    }

    // ClassicCw._baseband — mix down by the tracked tone; FactoryDsp.SosFiltFilt replaces scipy.signal.filtfilt.
    public static (double[] Zr, double[] Zi) Baseband(ReadOnlySpan<double> x, double[] tone)
    {
        int n = x.Length;
        var zr = new double[n]; var zi = new double[n];
        // integ sums the instantaneous frequency, so ang=2π·Σf/Fs is the phase of a drifting
        // oscillator that stays continuous when the track changes. A steady 600 Hz advances it by
        // about 0.471 rad per sample.
        double integ = 0;
        for (int i = 0; i < n; i++)
        {
            integ += tone[i];
            double ang = 2 * Math.PI * integ / Fs;
            zr[i] = x[i] * Math.Cos(ang);
            // Multiplying by cos and −sin shifts the tone to 0 Hz as zr + j·zi.
            zi[i] = x[i] * Math.Sin(-ang);
        }
        // Forward-backward filtering with the 200 Hz low-pass removes the image at twice the tone
        // and out-of-band noise without phase delay.
        return (FactoryDsp.SosFiltFilt(Lp200, zr), FactoryDsp.SosFiltFilt(Lp200, zi));
    }

    // ClassicCw._complex_frames
    public (double[] Zr, double[] Zi, double[] P, double FrameS) ComplexFrames(double frameS)
    {
        // Frame length in samples, never below 8; 0.004 s gives 32. Trailing samples that do not
        // fill a frame are dropped.
        int frame = Math.Max(8, PyRound(frameS * Fs));
        int nF = _zr.Length / frame;
        var zr = new double[nF]; var zi = new double[nF]; var p = new double[nF];
        // Dividing the sums by √frame keeps the variance of white baseband noise per frame equal
        // to its per-sample value. p is then the squared magnitude.
        double s = Math.Sqrt(frame);
        for (int f = 0; f < nF; f++)
        {
            double ar = 0, ai = 0;
            for (int i = 0; i < frame; i++) { ar += _zr[f * frame + i]; ai += _zi[f * frame + i]; }
            zr[f] = ar / s; zi[f] = ai / s;
            p[f] = zr[f] * zr[f] + zi[f] * zi[f];
        }
        // The returned duration reflects the rounding: 0.0041 s becomes 33 samples, reported as
        // 0.004125 s.
        return (zr, zi, p, frame / (double)Fs);
    }

    // ClassicCw._power
    public (double[] P, double FrameS) Power(double frameS)
    {
        int frame = Math.Max(8, PyRound(frameS * Fs));
        int nF = _zr.Length / frame;
        var p = new double[nF];
        for (int f = 0; f < nF; f++)
        {
            double ar = 0, ai = 0;
            for (int i = 0; i < frame; i++) { ar += _zr[f * frame + i]; ai += _zi[f * frame + i]; }
            // Same framing and scale as ComplexFrames' p, without keeping the complex values.
            p[f] = (ar * ar + ai * ai) / frame;
        }
        return (p, frame / (double)Fs);
    }

    // ClassicCw._noise_floor
    public static double[] NoiseFloor(double[] p, double frameS, double winS = 6, double q = 20,
        double offFrac = 0.55)
    {
        // Window length is winS seconds in frames, never under 50.
        int w = Math.Max(50, (int)(winS / frameS));
        // div turns the q-th percentile of power into a mean level, assuming exponentially
        // distributed noise power with only offFrac of frames key-up. q/100 must stay below
        // offFrac. For q=20 and offFrac=0.55, div = −ln(0.6364) ≈ 0.452.
        double div = -Math.Log(1 - q / 100.0 / offFrac);
        // Series no longer than one window get a single global value.
        if (p.Length <= w)
        {
            var f = new double[p.Length];
            Array.Fill(f, Percentile(p, q) / div);
            return f;
        }
        var centers = new List<double>(); var vals = new List<double>();
        // Windows hop by a quarter window, and each value sits at its window centre. InterpRange
        // fills every frame and holds the end values flat.
        for (int a = 0; a <= p.Length - w; a += Math.Max(1, w / 4))
        {
            centers.Add(a + w / 2.0);
            vals.Add(Percentile(p.AsSpan(a, w), q) / div);
        }
        return InterpRange(p.Length, centers, vals);
    }

    // ClassicCw._level_close — signal level from forward/backward sliding maxima.
    public static double[] LevelClose(double[] p, double[] s2, double uFr, double wUnits = 6,
        double frameS = 0.004, double hold = 0.4)
    {
        // cl1 is the unit length in frames, rounded and forced odd by setting the low bit; for
        // example, uFr 4 gives 5.
        int cl1 = System.Math.Max(1, PyRound(uFr)) | 1;
        int n = p.Length;
        var polD = Uniform(p, cl1);
        for (int i = 0; i < n; i++) polD[i] -= s2[i];
        // dWin spans wUnits units and is odd; uFr 5 gives 31. fwd is a trailing and bwd a leading
        // maximum, so min(fwd,bwd) stays high only when strong frames lie within dWin on both
        // sides, bridging the gaps between marks.
        int dWin = (int)(wUnits * uFr) | 1, half = (dWin - 1) / 2;
        var fwd = MaxFilter(polD, dWin, half);
        var bwd = MaxFilter(polD, dWin, -half);
        // The hold window is at least three dWin and at least 3 s of frames (751 at 4 ms), applied
        // to triple-width smoothing. Scaled by hold, it carries the level across longer pauses.
        int hWin = (int)Math.Max(3 * dWin, 3.0 / Math.Max(frameS, 0.001)) | 1, hh = (hWin - 1) / 2;
        var polH = Uniform(p, 3 * cl1);
        for (int i = 0; i < n; i++) polH[i] -= s2[i];
        var fwdH = MaxFilter(polH, hWin, hh);
        var bwdH = MaxFilter(polH, hWin, -hh);
        var s1 = new double[n];
        // The level is the largest of the local bridge, the scaled long bridge and half the floor,
        // so it never drops below 0.5·s2.
        for (int i = 0; i < n; i++)
            s1[i] = Math.Max(Math.Max(Math.Min(fwd[i], bwd[i]),
                hold * Math.Min(fwdH[i], bwdH[i])), 0.5 * s2[i]);
        return s1;
    }

    // ClassicCw._llr (power-only form), clipped to [-neg, pos].
    public static double[] Llr(double[] p, double[] s2, double[] a2, double pos = 8, double neg = 6)
    {
        var outp = new double[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            // nf is the expected-level SNR a2/s2, floored at 0.001. The result, log I0(2√(nf·snr))
            // − nf, is the log-likelihood ratio of a tone of power a2 in exponentially distributed
            // noise power against noise alone.
            double nf = Math.Max(a2[i] / s2[i], 0.001);
            double snr = p[i] / s2[i];
            double arg = 2 * Math.Sqrt(nf * snr);
            // LogI0e(arg)+arg recovers log I0(arg) without overflow. For example, nf 4 and snr 4
            // give arg 8 and log I0(8) ≈ 6.06, so the result is about 2.06 before clipping.
            outp[i] = Math.Clamp(LogI0e(arg) + arg - nf, -neg, pos);
        }
        return outp;
    }

    // ClassicCw._refine_noise — noise floor re-estimated from the frames outside the
    // guard-dilated on mask; null when fewer than 50 such frames remain.
    public static double[] RefineNoise(double[] p, bool[] on, double frameS, int guard = 2,
        double winS = 6, double shortS = 0)
    {
        // Dilating the on mask by guard frames keeps the edges of marks out of the floor estimate.
        var busy = Dilate(on, guard);
        int n = p.Length;
        int nOff = 0;
        var off = new bool[n];
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            off[i] = !busy[i];
            if (off[i]) { nOff++; sum += p[i]; }
        }
        // The mean of all off frames is the fallback where local coverage is thin.
        if (nOff < 50) return null;
        double mean = sum / nOff;
        var val = new double[n]; var wt = new double[n];
        for (int i = 0; i < n; i++)
        {
            val[i] = off[i] ? p[i] : 0;
            wt[i] = off[i] ? 1 : 0;
        }
        int w = Math.Max(50, (int)(winS / frameS)) | 1;
        // Normalised convolution: the smoothed off-only values divided by the smoothed off mask
        // give the local off-frame mean. For example, 10 off frames averaging 2.0 in a 51-frame
        // window give (20/51)/(10/51) = 2.0. Where under 5% of the window is off, the global mean
        // is used instead.
        var num = Uniform(val, w);
        var den = Uniform(wt, w);
        var nf = new double[n];
        for (int i = 0; i < n; i++)
            nf[i] = den[i] > 0.05 ? num[i] / Math.Max(den[i], 1e-9) : mean;
        if (shortS > 0)
        {
            // The optional short window (odd, at least 15 frames) can only raise the floor, and
            // only where over 30% of nearby frames are off, so the floor follows fast rises.
            int ws = Math.Max(15, (int)(shortS / frameS)) | 1;
            num = Uniform(val, ws);
            den = Uniform(wt, ws);
            for (int i = 0; i < n; i++)
                nf[i] = Math.Max(nf[i], den[i] > 0.3 ? num[i] / Math.Max(den[i], 1e-9) : 0);
        }
        return nf;
    }

    /// <summary>ClassicCw._coherent_prepare + ._llr_coherent: prefix sums of the frames mixed by
    /// each frequency offset, with a presence LLR taken from the strongest offset over a
    /// window of d frames and an SNR saturation guard. The LLR table can be cached up to dMax.</summary>
    public sealed class Coherent
    {
        /// <summary>
        /// Prefix arrays have n+1 entries starting at 0, so frames t−d..t−1 sum to X[t] − X[t−d].
        /// </summary>
        public required double[][] YRe;   // prefix comb sums [offset][t], t in 0..nT
        public required double[][] YIm;
        public required double[] A;       // amplitude prefix [t], same indexing
        public required double[] S;       // s2 prefix [t]
        public double LogNf;              // log(number of offsets)
        public double SnrMax;             // saturation guard
        private double[] _cache;          // LLR table (computed lazily, sized by max D)
        private int _cacheD = 0;
        private int _cacheT = 0;

        /// <summary>Build the coherent prefixes, one per frequency offset.</summary>
        public static Coherent Build(double[] yr, double[] yi, double[] s2, double[] a2,
            double fr, double[] offs, double snrMax)
        {
            int n = yr.Length;
            var yRe = new double[offs.Length][];
            var yIm = new double[offs.Length][];
            // Frame i is rotated by −2π·offs[r]·i·fr before summing, so a residual offset matching
            // offs[r] becomes a steady phasor that adds coherently. For offs 10 and fr 0.004, the
            // rotation is 0.251 rad per frame.
            for (int r = 0; r < offs.Length; r++)
            {
                var re = yRe[r] = new double[n + 1]; var im = yIm[r] = new double[n + 1];
                for (int i = 0; i < n; i++)
                {
                    double theta = -2 * Math.PI * offs[r] * i * fr, c = Math.Cos(theta), s = Math.Sin(theta);
                    re[i + 1] = re[i] + (yr[i] * c - yi[i] * s);
                    im[i + 1] = im[i] + (yr[i] * s + yi[i] * c);
                }
            }
            var A = new double[n + 1]; var S = new double[n + 1];
            // A and S are running totals of the expected level a2 and the floor s2.
            for (int i = 0; i < n; i++) { A[i + 1] = A[i] + a2[i]; S[i + 1] = S[i] + s2[i]; }
            return new Coherent { YRe = yRe, YIm = yIm, A = A, S = S, LogNf = Math.Log(offs.Length), SnrMax = snrMax };
        }

        /// <summary>Presence LLR at (t, d) — port of ClassicCw._llr_coherent.</summary>
        public double Llr(int t, int d)
        {
            // gc is the largest coherent magnitude over the offsets for frames t−d..t−1. The call
            // needs 1 ≤ d ≤ t.
            double gc = 0;
            for (int r = 0; r < YRe.Length; r++)
            {
                double re = YRe[r][t] - YRe[r][t - d], im = YIm[r][t] - YIm[r][t - d];
                gc = Math.Max(gc, Math.Sqrt(re * re + im * im));
            }
            // Ps and Ns are the mean level and mean floor over the window, with Ns kept positive.
            double Ps = (A[t] - A[t - d]) / d, Ns = Math.Max((S[t] - S[t - d]) / d, 1e-30);
            double arg = 2 * Math.Sqrt(Math.Max(Ps, 0)) * gc / Ns;
            // Log I0 of the matched statistic, minus the expected signal energy d·Ps/Ns, minus log
            // of the offset count as the cost of picking the best of many offsets.
            double l = LogI0e(arg) + arg - d * Ps / Ns - LogNf;
            // Windows whose mean SNR exceeds SnrMax get −1e18, which rules them out.
            return Ps / Ns <= SnrMax ? l : -1e18;
        }

        /// <summary>Cache the whole N×dMax LLR table once.</summary>
        public void Prepare(int dMax)
        {
            int nT = A.Length - 1;
            // An existing table at least dMax wide is reused; otherwise the whole table is
            // rebuilt.
            if (_cache != null && _cacheD >= dMax) return;
            // Row f stores d=1..min(dMax,f) at f·dMax+d−1. Row 0 and entries with d>f stay 0.
            _cache = new double[(nT + 1) * dMax];
            _cacheD = dMax;
            _cacheT = nT;
            for (int f = 1; f <= nT; f++)
                for (int d = 1; d <= Math.Min(dMax, f); d++)
                    _cache[f * dMax + d - 1] = Llr(f, d);
        }

        /// <summary>
        /// Falls back to direct evaluation when there is no table or d exceeds its width. Otherwise
        /// t must lie within the cached rows.
        /// </summary>
        public double Get(int t, int d) => _cache != null && d <= _cacheD
            ? _cache[t * _cacheD + d - 1] : Llr(t, d);
    }
}
