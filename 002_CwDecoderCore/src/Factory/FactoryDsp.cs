/*
 * Signal helpers of the factory and the classic decoder. Everything runs at 8 kHz with 16-sample
 * (2 ms) frames unless a rate is passed. AudioHeader and ReadAudio open WAV/RF64 through IqFile and
 * FLAC through FlacReader as mono. To8k resamples; CwFilter finds the keyed tone with KeyedTone and
 * band-passes around it; ShiftDown moves the spectrum down through the analytic signal.
 * ButterBandpass designs Butterworth sections laid out like ClassicDsp.ButterLow, which SosFilt runs
 * causally and SosFiltFilt forward and backward as scipy does. GatedTone and TonePowers measure a
 * tone under a per-frame key, where key above 0.5 is on, below 0.5 off, and exactly 0.5 neither.
 * Envelopes and BestAlignment line a copy's per-tone envelopes up with a reference key.
 * PercentileSorted and MedianInPlace are NumPy's order statistics.
 */
using System.Numerics;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Scan;

namespace CwDecoder.Core.Factory;

/// <summary>DSP fabryki: wczytanie, filtry, przesunięcie tonu, pomiary pod kluczem, wyrównanie kopii.</summary>
public static class FactoryDsp
{
    private const int Fs = 8000, Frame = 16;

    /// <summary>Largest lag BestAlignment tries, in frames either way; position MaxLag is lag 0.</summary>
    private const int MaxLag = 8;

    /// <summary>Sample rate and length in frames of a WAV/RF64 or FLAC file, without reading the audio.</summary>
    public static (int Fs, long Frames) AudioHeader(string path)
    {
        if (FlacReader.IsFlac(path))
        {
            var info = FlacReader.ReadInfo(path);
            // A stream description without a sample count leaves only decoding to count them.
            return (info.Rate, info.Frames > 0 ? info.Frames : FlacReader.ReadMono(path).Item1.Length);
        }

        using var f = IqFile.Open(path, sdr: false);
        return (f.Info.SampleRate, f.Info.Frames);
    }

    /// <summary>
    /// Mono audio in ±1 (channels averaged) and its rate; <paramref name="from"/> and
    /// <paramref name="count"/> are frames at the file's rate, count −1 reads to the end, and a
    /// range past the end comes back shorter.
    /// </summary>
    public static (double[] Audio, int Fs) ReadAudio(string path, long from = 0, long count = -1)
    {
        from = Math.Max(0, from);
        if (FlacReader.IsFlac(path))
        {
            // FLAC has no seek here, so the whole file is decoded and the range cut from it.
            var (all, rate) = FlacReader.ReadMono(path);
            var a = (int)Math.Min(from, all.Length);
            var b = (int)(count < 0 ? all.Length : Math.Min(all.Length, a + count));
            return (all[a..b], rate);
        }

        using var f = IqFile.Open(path, sdr: false);
        var end = count < 0 ? f.Info.Frames : Math.Min(f.Info.Frames, from + count);
        var o = new double[Math.Max(0, end - from)];
        var buf = new float[1 << 16];
        var done = 0;
        // Block reads keep IqFile's byte buffer small; a file cut short ends the loop early.
        while (done < o.Length)
        {
            var n = f.Read(from + done, buf.AsSpan(0, Math.Min(buf.Length, o.Length - done)), Span<float>.Empty);
            if (n <= 0)
            {
                break;
            }

            for (var k = 0; k < n; k++)
            {
                o[done + k] = buf[k];
            }

            done += n;
        }

        return (done < o.Length ? o[..done] : o, f.Info.SampleRate);
    }

    /// <summary>
    /// Resamples to 8 kHz and band-passes around the strongest keyed tone between
    /// <paramref name="lo"/> and <paramref name="hi"/> (KeyedTone): a zero-phase 4th-order
    /// Butterworth <paramref name="width"/> Hz wide, or as wide as lo–hi when width is not positive,
    /// kept within 80–3900 Hz. With no keyed tone found the audio comes back only resampled, with
    /// tone 0. The default band is the one Read searches envelopes in when no tone is given.
    /// </summary>
    public static (float[] X8, double Tone) CwFilter(double[] audio, int fs, double lo = 300, double hi = 2700,
        double width = 240)
    {
        var x8 = To8k(audio, fs);
        if (KeyedTone.Find(x8, Fs, lo, hi) is not { } found)
        {
            return (x8, 0);
        }

        var half = (width > 0 ? width : hi - lo) / 2;
        var sos = ButterBandpass(Math.Max(found.Hz - half, 80), Math.Min(found.Hz + half, 3900), Fs, 4);
        var x = new double[x8.Length];
        for (var i = 0; i < x.Length; i++)
        {
            x[i] = x8[i];
        }

        return (ToFloat(SosFiltFilt(sos, x)), found.Hz);
    }

    /// <summary>Resampled to 8 kHz and cut to whole 16-sample frames, like Pipeline.To8k.</summary>
    public static float[] To8k(double[] audio, int fs)
    {
        return Pipeline.To8k(Array.ConvertAll(audio, v => (float)v), fs);
    }

    /// <summary>
    /// 8 kHz audio with every frequency f moved to f − <paramref name="shiftHz"/> (shiftHz ≥ 0):
    /// the analytic signal is mixed down and its real part kept, so no mirror image appears. Content
    /// below shiftHz, which would land below 0 Hz, is dropped.
    /// </summary>
    public static float[] ShiftDown(float[] x8, double shiftHz)
    {
        var n = x8.Length;
        if (n == 0)
        {
            return [];
        }

        // Zero padding up to a length of small prime factors keeps FftD off its slow path; the
        // padding also keeps the two ends of the signal apart.
        var m = SmoothSize(n);
        var a = new double[2 * m];
        var s = new double[2 * m];
        for (var i = 0; i < n; i++)
        {
            a[2 * i] = x8[i];
        }

        var plan = FftD.For(m);
        plan.Forward(a, s);
        // Analytic signal: positive bins doubled, negative ones cleared, DC and Nyquist once; bins
        // below the shift are cleared as well.
        var cut = (int)Math.Ceiling(shiftHz * m / Fs);
        for (var k = 0; k < m; k++)
        {
            double g = k < cut || 2 * k > m ? 0 : k == 0 || 2 * k == m ? 1 : 2;
            s[2 * k] *= g;
            s[2 * k + 1] *= g;
        }

        plan.Inverse(s, a);
        var y = new float[n];
        for (var i = 0; i < n; i++)
        {
            // Re(z·e^(−jθ)); the phase is taken modulo one turn so it stays exact on long inputs.
            var th = 2 * Math.PI * (shiftHz * i / Fs % 1.0);
            y[i] = (float)(a[2 * i] * Math.Cos(th) + a[2 * i + 1] * Math.Sin(th));
        }

        return y;
    }

    /// <summary>Causal second-order sections from rest, as scipy's sosfilt; computed in double.</summary>
    public static float[] SosFilt(double[][] sos, double[] x)
    {
        var y = (double[])x.Clone();
        foreach (var s in sos)
        {
            Section(s, y, 0, 0);
        }

        return ToFloat(y);
    }

    /// <summary>
    /// Tone in Hz of the audio under the key: the mean power spectrum of 32 ms windows lying wholly
    /// in key-on frames minus that of windows wholly in key-off frames, peak between 100 and
    /// 3900 Hz, refined between bins. 0 when no window is wholly on or no bin is stronger on than off.
    /// </summary>
    public static double GatedTone(ReadOnlySpan<float> x8, ReadOnlySpan<double> key)
    {
        const int n = 256, nfft = 512, span = n / Frame, hop = 2;
        var nf = Math.Min(key.Length, x8.Length / Frame);
        // Running counts of on and off frames tell in O(1) whether a window is wholly one or the other.
        var ups = new int[nf + 1];
        var downs = new int[nf + 1];
        for (var j = 0; j < nf; j++)
        {
            ups[j + 1] = ups[j] + (key[j] > 0.5 ? 1 : 0);
            downs[j + 1] = downs[j] + (key[j] < 0.5 ? 1 : 0);
        }

        var win = Hann(n);
        var on = new double[nfft / 2];
        var off = new double[nfft / 2];
        int nOn = 0, nOff = 0;
        var buf = new double[nfft];
        var spec = new double[nfft + 2];
        var z = new double[nfft];
        var w = new double[nfft];
        for (var f = 0; f + span <= nf; f += hop)
        {
            var up = ups[f + span] - ups[f] == span;
            if (!up && downs[f + span] - downs[f] != span)
            {
                continue;
            }

            // Half of buf stays zero, which interpolates the spectrum to 15.625 Hz bins.
            var seg = x8.Slice(f * Frame, n);
            double mean = 0;
            for (var i = 0; i < n; i++)
            {
                mean += seg[i];
            }

            mean /= n;
            for (var i = 0; i < n; i++)
            {
                buf[i] = (seg[i] - mean) * win[i];
            }

            FftD.RealForward(buf, spec, z, w);
            var acc = up ? on : off;
            for (var k = 0; k < nfft / 2; k++)
            {
                acc[k] += spec[2 * k] * spec[2 * k] + spec[2 * k + 1] * spec[2 * k + 1];
            }

            if (up)
            {
                nOn++;
            }
            else
            {
                nOff++;
            }
        }

        if (nOn == 0)
        {
            return 0;
        }

        const double df = (double)Fs / nfft;
        var d = new double[nfft / 2];
        for (var k = 0; k < d.Length; k++)
        {
            d[k] = on[k] / nOn - (nOff > 0 ? off[k] / nOff : 0);
        }

        // A steady carrier is as strong on as off and cancels; only the keyed tone stays positive.
        var best = -1;
        double bestV = 0;
        for (var k = (int)Math.Ceiling(100 / df); k <= (int)(3900 / df); k++)
        {
            if (d[k] > bestV)
            {
                bestV = d[k];
                best = k;
            }
        }

        return best < 0 ? 0 : (best + ListenTone.Parabola(d[best - 1], d[best], d[best + 1])) * df;
    }

    /// <summary>
    /// Butterworth band-pass <paramref name="lo"/>–<paramref name="hi"/> Hz as in scipy's
    /// butter(order, [lo, hi], 'band', fs, output='sos'): pre-warped edges, low-pass to band-pass
    /// pole mapping, bilinear transform, one section [b0,b1,b2,a1,a2] per conjugate pole pair with
    /// zeros at ±1, sections ordered towards the unit circle, gain on section 0 for unity at the
    /// geometric centre. Order sections, so twice the order in poles.
    /// </summary>
    public static double[][] ButterBandpass(double lo, double hi, double fs, int order)
    {
        // Analog edges in rad/s; wo² is the squared geometric centre and bw the width.
        double w1 = 2 * fs * Math.Tan(Math.PI * lo / fs), w2 = 2 * fs * Math.Tan(Math.PI * hi / fs);
        double bw = w2 - w1, wo2 = w1 * w2;
        var sos = new List<double[]>();
        for (var k = 0; k < order; k++)
        {
            // Each prototype pole, scaled by bw/2, splits into the two roots of s² − 2p·s + wo²;
            // their product is wo², so one lies above the real axis and the other is its partner's
            // conjugate. Only the upper roots are kept.
            var p = Complex.FromPolarCoordinates(1, Math.PI * (2 * k + order + 1) / (2 * order)) * (bw / 2);
            var d = Complex.Sqrt(p * p - wo2);
            foreach (var sp in new[] { p + d, p - d })
            {
                if (sp.Imaginary > 0)
                {
                    var r = (2 * fs + sp) / (2 * fs - sp);
                    sos.Add([1, 0, -1, -2 * r.Real, r.Real * r.Real + r.Imaginary * r.Imaginary]);
                }
            }
        }

        sos.Sort((x, y) => x[4].CompareTo(y[4]));
        // The bilinear transform maps the analog centre to this digital frequency, where the
        // Butterworth band-pass has unit gain.
        var zc = Complex.FromPolarCoordinates(1, -2 * Math.Atan(Math.Sqrt(wo2) / (2 * fs)));
        var h = Complex.One;
        foreach (var s in sos)
        {
            h *= (1 - zc * zc) / (1 + s[3] * zc + s[4] * zc * zc);
        }

        for (var c = 0; c < 3; c++)
        {
            sos[0][c] /= h.Magnitude;
        }

        return sos.ToArray();
    }

    /// <summary>
    /// Zero-phase filtering as scipy's sosfiltfilt with default padding: odd extension of
    /// 3·(2·sections+1) samples (at most length−1), sections started in their steady state for the
    /// first sample, forward then backward, padding removed.
    /// </summary>
    public static double[] SosFiltFilt(double[][] sos, double[] x)
    {
        var n = x.Length;
        if (n == 0)
        {
            return [];
        }

        var pad = Math.Min(3 * (2 * sos.Length + 1), n - 1);
        var e = new double[n + 2 * pad];
        for (var i = 0; i < pad; i++)
        {
            e[i] = 2 * x[0] - x[pad - i];
            e[pad + n + i] = 2 * x[n - 1] - x[n - 2 - i];
        }

        x.CopyTo(e, pad);
        // Steady state of each section for a unit step, scaled by the DC gain of those before it,
        // as scipy's sosfilt_zi.
        var zi = new double[sos.Length][];
        double scale = 1;
        for (var i = 0; i < sos.Length; i++)
        {
            var s = sos[i];
            var y = (s[0] + s[1] + s[2]) / (1 + s[3] + s[4]);
            zi[i] = [scale * (s[1] + s[2] - (s[3] + s[4]) * y), scale * (s[2] - s[4] * y)];
            scale *= y;
        }

        for (var pass = 0; pass < 2; pass++)
        {
            var x0 = e[0];
            for (var i = 0; i < sos.Length; i++)
            {
                Section(sos[i], e, zi[i][0] * x0, zi[i][1] * x0);
            }

            Array.Reverse(e);
        }

        return e[pad..(pad + n)];
    }

    /// <summary>
    /// Tone power, noise power in 500 Hz and tone in Hz. ToneHz is the median of
    /// <paramref name="freq"/> over key-on frames (0 without any). Each frame's 16 samples are mixed
    /// down by its tone (its own freq when on, ToneHz when off) and averaged; twice the squared mean
    /// is the power within ±250 Hz of the tone, since a 16-sample mean passes 500 Hz of noise.
    /// NoisePower500 is its mean over off frames, TonePower its mean over on frames less that noise,
    /// not below 0.
    /// </summary>
    public static (double TonePower, double NoisePower500, double ToneHz) TonePowers(float[] x8, double[] key, double[] freq)
    {
        var nf = Math.Min(Math.Min(key.Length, freq.Length), x8.Length / Frame);
        var keyed = new List<double>();
        for (var j = 0; j < nf; j++)
        {
            if (key[j] > 0.5)
            {
                keyed.Add(freq[j]);
            }
        }

        var tone = keyed.Count > 0 ? Stats.Median(keyed.ToArray()) : 0;
        double on = 0, off = 0;
        int nOn = 0, nOff = 0;
        for (var j = 0; j < nf; j++)
        {
            var up = key[j] > 0.5;
            if (!up && !(key[j] < 0.5))
            {
                continue;
            }

            var dp = 2 * Math.PI * (up ? freq[j] : tone) / Fs;
            double re = 0, im = 0;
            for (var k = 0; k < Frame; k++)
            {
                double v = x8[j * Frame + k];
                re += v * Math.Cos(dp * k);
                im -= v * Math.Sin(dp * k);
            }

            var p = 2 * (re * re + im * im) / (Frame * Frame);
            if (up)
            {
                on += p;
                nOn++;
            }
            else
            {
                off += p;
                nOff++;
            }
        }

        var pn = nOff > 0 ? off / nOff : 0;
        var ps = nOn > 0 ? Math.Max(on / nOn - pn, 0) : 0;
        return (ps, pn, tone);
    }

    /// <summary>
    /// Per-frame level in dB at each 62.5 Hz bin from <paramref name="lo"/> to <paramref name="hi"/>
    /// (the nearest bin when none lies between): a 128-sample Hann window centred on every 2 ms frame
    /// of 8 kHz audio. tones holds each row's frequency in Hz, which Pair takes as the tone.
    /// </summary>
    public static (double[][] env, double[] tones) Envelopes(double[] raw8, double lo, double hi)
    {
        const int n = 128;
        const double df = (double)Fs / n;
        var k0 = Math.Max(1, (int)Math.Ceiling(lo / df));
        var k1 = Math.Min(n / 2 - 1, (int)Math.Floor(hi / df));
        if (k1 < k0)
        {
            k0 = k1 = Math.Clamp((int)Math.Round((lo + hi) / 2 / df), 1, n / 2 - 1);
        }

        var nf = raw8.Length / Frame;
        var env = new double[k1 - k0 + 1][];
        var tones = new double[env.Length];
        for (var r = 0; r < env.Length; r++)
        {
            env[r] = new double[nf];
            tones[r] = (k0 + r) * df;
        }

        var win = Hann(n);
        var buf = new double[n];
        var spec = new double[n + 2];
        var z = new double[n];
        var w = new double[n];
        double total = 0;
        for (var j = 0; j < nf; j++)
        {
            // Window samples c−64 … c+63 around the frame centre c; outside the audio they are 0.
            var at = j * Frame + Frame / 2 - n / 2;
            double mean = 0;
            for (var i = 0; i < n; i++)
            {
                buf[i] = at + i >= 0 && at + i < raw8.Length ? raw8[at + i] : 0;
                mean += buf[i];
            }

            mean /= n;
            for (var i = 0; i < n; i++)
            {
                buf[i] = (buf[i] - mean) * win[i];
            }

            FftD.RealForward(buf, spec, z, w);
            for (var r = 0; r < env.Length; r++)
            {
                var k = k0 + r;
                total += env[r][j] = spec[2 * k] * spec[2 * k] + spec[2 * k + 1] * spec[2 * k + 1];
            }
        }

        // A floor far below the mean level keeps silent frames finite.
        var floor = 1e-12 * total / Math.Max(1, nf * env.Length) + 1e-300;
        foreach (var row in env)
        {
            for (var j = 0; j < nf; j++)
            {
                row[j] = 10 * Math.Log10(row[j] + floor);
            }
        }

        return (env, tones);
    }

    /// <summary>
    /// The envelope row and lag that best follow <paramref name="key"/>: Pearson correlation of
    /// key[i] with env[row][i − lag] over their overlap, for lags −8 … 8 frames. Returns (row,
    /// lag + 8, correlation); the first best wins ties, and the correlation is NaN when nothing varies.
    /// </summary>
    public static (int, int, double) BestAlignment(double[] key, double[][] env)
    {
        int bestR = 0, bestB = MaxLag;
        var bestC = double.NaN;
        for (var r = 0; r < env.Length; r++)
        {
            var e = env[r];
            for (var b = 0; b <= 2 * MaxLag; b++)
            {
                var lag = b - MaxLag;
                int i0 = Math.Max(0, lag), i1 = Math.Min(key.Length, e.Length + lag);
                var m = i1 - i0;
                if (m < 2)
                {
                    continue;
                }

                double sk = 0, se = 0, skk = 0, see = 0, ske = 0;
                for (var i = i0; i < i1; i++)
                {
                    double k = key[i], v = e[i - lag];
                    sk += k;
                    se += v;
                    skk += k * k;
                    see += v * v;
                    ske += k * v;
                }

                var c = (ske - sk * se / m) / Math.Sqrt((skk - sk * sk / m) * (see - se * se / m));
                // Written so that a NaN from a flat row never replaces a number.
                if (!double.IsNaN(c) && !(c <= bestC))
                {
                    (bestR, bestB, bestC) = (r, b, c);
                }
            }
        }

        return (bestR, bestB, bestC);
    }

    /// <summary>
    /// np.percentile(sorted[..n], q) with 'linear' interpolation, q on a 0–100 scale;
    /// <paramref name="sorted"/> must be ascending over its first n values. NaN when n is 0.
    /// </summary>
    public static double PercentileSorted(double[] sorted, int n, double q)
    {
        if (n <= 0)
        {
            return double.NaN;
        }

        var idx = Math.Clamp(q, 0, 100) / 100.0 * (n - 1);
        var lo = (int)Math.Floor(idx);
        var hi = Math.Min(lo + 1, n - 1);
        double fr = idx - lo, diff = sorted[hi] - sorted[lo];
        // NumPy's own expression, from whichever neighbour is nearer.
        return fr >= 0.5 ? sorted[hi] - diff * (1 - fr) : sorted[lo] + diff * fr;
    }

    /// <summary>np.median of a[..n]: sorts those values in place; mean of the two middle ones for even n, NaN for n 0.</summary>
    public static double MedianInPlace(double[] a, int n)
    {
        if (n <= 0)
        {
            return double.NaN;
        }

        Array.Sort(a, 0, n);
        return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2;
    }

    /// <summary>One section in transposed direct form II, in place, from state z1, z2.</summary>
    private static void Section(double[] s, double[] y, double z1, double z2)
    {
        double b0 = s[0], b1 = s[1], b2 = s[2], a1 = s[3], a2 = s[4];
        for (var i = 0; i < y.Length; i++)
        {
            var x = y[i];
            var o = b0 * x + z1;
            z1 = b1 * x - a1 * o + z2;
            z2 = b2 * x - a2 * o;
            y[i] = o;
        }
    }

    /// <summary>Periodic Hann window of length n.</summary>
    private static double[] Hann(int n)
    {
        var w = new double[n];
        for (var i = 0; i < n; i++)
        {
            w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
        }

        return w;
    }

    /// <summary>Smallest length of at least n whose only prime factors are 2, 3 and 5.</summary>
    private static int SmoothSize(int n)
    {
        var best = int.MaxValue;
        for (long p2 = 1; p2 < 2L * n; p2 *= 2)
        {
            for (var p3 = p2; p3 < 2L * n; p3 *= 3)
            {
                var p5 = p3;
                while (p5 < n)
                {
                    p5 *= 5;
                }

                best = (int)Math.Min(best, p5);
            }
        }

        return best;
    }

    private static float[] ToFloat(double[] x)
    {
        return Array.ConvertAll(x, v => (float)v);
    }
}
