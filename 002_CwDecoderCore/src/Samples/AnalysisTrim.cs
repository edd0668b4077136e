/*
 * Plans and produces the trimmed upload for one auto-analysis. BandFor narrows an IQ capture to
 * the span around the found conversations, using a whole-number decimation factor.
 * MeasureBytesPerS encodes a short test piece through that band to get a byte rate. Choose then
 * uses that rate and the per-minute scores from MinuteScores to pick the time window that fits the
 * size cap. Reader supplies the samples for both measuring and sending, shifted to baseband,
 * low-pass filtered, decimated and quantized to 16 bits.
 */
using CwDecoder.Core.Scan;

namespace CwDecoder.Core.Samples;

/// <summary>Limits and planning for trimming a recording before auto-analysis.</summary>
public static class AnalysisTrim
{
    /// <summary>
    /// Padding added below the lowest and above the highest conversation frequency before the band
    /// is clipped to the capture's edges.
    /// </summary>
    public const double MarginHz = 3000;
    /// <summary>
    /// Lowest output sample rate allowed, which also caps the decimation factor at SampleRate /
    /// MinRate.
    /// </summary>
    public const int MinRate = 24000;

    /// <summary>Words with a hand edit count this many times, so a quiet answering
    /// station somewhere beats a loud CQ loop at a different frequency.</summary>
    public const double EditedWeight = 5;

    /// <summary>Size cap for one upload, in MB.</summary>
    public const int HardLimitMb = 95;

    /// <summary>What to hand over for one auto-analysis.</summary>
    /// <remarks>
    /// If the file is small enough as-is, <see cref="Band"/> is the whole capture and
    /// <see cref="T1"/> the whole recording. Otherwise the time range is narrowed to the
    /// best-scoring stretch that fits the size cap. Either way the numbers describe what
    /// will be sent, not the file on disk.
    /// </remarks>
    public sealed record Plan(Band Band, double T0, double T1, double TotalS,
        long EstBytes, double BytesPerS, double Score, double ScoreAll)
    {
        public double Seconds => T1 - T0;
        /// <summary>
        /// The half-second tolerance stops rounding at either end from counting as a time trim.
        /// </summary>
        public bool TimeTrimmed => T0 > 0.5 || T1 < TotalS - 0.5;
    }

    /// <summary>The frequency part of an analysis trim.</summary>
    public sealed record Band(double CenterHz, int SampleRate, int Decim, double LoHz, double HiHz)
    {
        public bool Trimmed => Decim > 1;
    }

    /// <summary>The narrow band to send instead of the whole capture, or the whole
    /// capture when the scan found nothing anywhere in it.</summary>
    public static Band BandFor(FileScan.Result res)
    {
        var info = res.Info;
        int sr = info.SampleRate;
        if (!info.IsIq || res.Conversations.Count == 0)
            return WholeBand(info);
        double lo = Math.Max(info.CenterHz - sr / 2.0, res.Conversations.Min(c => c.Hz) - MarginHz);
        double hi = Math.Min(info.CenterHz + sr / 2.0, res.Conversations.Max(c => c.Hz) + MarginHz);

        // At least MinRate, and 25% above the span.
        double want = Math.Max(MinRate, 1.25 * (hi - lo));
        int d = 1;
        // Later candidates overwrite earlier ones, so d ends as the largest exact divisor whose
        // output rate still covers want.
        for (int cand = 2; cand <= sr / MinRate; cand++)
            if (sr % cand == 0 && sr / cand >= want) d = cand;
        if (d == 1) // no exact divisor this wide: send it all rather than widen the band
            return WholeBand(info);

        double center = Math.Round((lo + hi) / 2);
        return new(center, sr / d, d, lo, hi);
    }

    /// <summary>The whole capture, undecimated.</summary>
    public static Band WholeBand(IqInfo info) =>
        new(info.CenterHz, info.SampleRate, 1, info.CenterHz - info.SampleRate / 2.0, info.CenterHz + info.SampleRate / 2.0);

    /// <summary>
    /// Edit-weighted word confidence per minute of the recording, <c>seconds/60</c>
    /// buckets.
    /// </summary>
    public static double[] MinuteScores(FileScan.Result res, Func<ScanWord, bool> edited)
    {
        // At least one bucket, so a zero-length recording still yields an array.
        int n = Math.Max(1, (int)Math.Ceiling(res.Info.Seconds / 60.0));
        var scores = new double[n];
        foreach (var cv in res.Conversations)
        foreach (var ln in cv.Lines)
        foreach (var w in ln.Words)
        {
            // A word is placed by its midpoint, and the clamp puts words past the end into the
            // last bucket.
            int m = Math.Clamp((int)((w.T0 + w.T1) / 2 / 60), 0, n - 1);
            scores[m] += w.Conf * (edited(w) ? EditedWeight : 1.0);
        }
        return scores;
    }

    /// <summary>
    /// The single best-scoring contiguous window that fits in the size cap, or the whole
    /// recording when it fits. The window is <c>floor(fit/60)</c> whole minutes and its
    /// start is the one with the most score under it (ties go to the earliest); the
    /// remaining part of a minute is added on the side whose neighbouring minute scores
    /// higher, after it by default.
    /// </summary>
    public static Plan Choose(FileScan.Result res, Band band, double bytesPerS, long limitBytes,
        Func<ScanWord, bool> edited)
    {
        double S = res.Info.Seconds;
        var scores = MinuteScores(res, edited);
        double scoreAll = scores.Sum();
        // Keeps 3% of the limit and a fixed 65536 bytes as headroom. Example: limit 10000000 at
        // 50000 B/s gives fit = (9700000 - 65536) / 50000 ≈ 192.7 s.
        double fit = Math.Max(0, (limitBytes * 0.97 - 65536) / Math.Max(1, bytesPerS));
        if (fit >= S)
            return new(band, 0, S, S, (long)(S * bytesPerS + 65536), bytesPerS, scoreAll, scoreAll);

        // Always at least one minute, even when fit is shorter, in which case w is below win*60
        // and no extra part is added.
        int win = Math.Max(1, (int)Math.Floor(fit / 60));
        double w = Math.Min(fit, S);
        int bestI = 0;
        double best = -1, run = 0;
        // Sliding sum of win consecutive buckets. The strict > keeps the earliest start on ties.
        for (int i = 0; i < scores.Length; i++)
        {
            run += scores[i];
            if (i >= win) run -= scores[i - win];
            if (i >= win - 1 && run > best) { best = run; bestI = i - win + 1; }
        }
        if (best < 0) best = run; // clip shorter than one window: send what there is
        double t0 = bestI * 60.0;
        // Example: w 192.7, win 3, bestI 2 gives t0 120. If scores[1] > scores[5], t0 moves back
        // to about 107.3. A missing neighbour counts as -1, so an edge side never wins against a
        // real minute.
        if (w > win * 60.0) // put the extra part of a minute on the heavier side
        {
            double before = bestI > 0 ? scores[bestI - 1] : -1;
            double after = bestI + win < scores.Length ? scores[bestI + win] : -1;
            if (before > after) t0 -= w - win * 60.0;
        }
        // Keeps the window inside the recording when it was moved before zero or runs past the
        // end.
        t0 = Math.Clamp(t0, 0, Math.Max(0, S - w));
        double t1 = Math.Min(S, t0 + w);
        return new(band, t0, t1, S, (long)((t1 - t0) * bytesPerS + 65536), bytesPerS,
            best, scoreAll);
    }

    /// <summary>
    /// Reads <c>[s0, s0+n)</c> output samples of the trimmed capture as quantized PCM,
    /// where sample <c>s0</c> of the result is input frame <c>startFrame + s0*Decim</c>
    /// of <paramref name="f"/>. Whole band and rate this is nothing but the raw read,
    /// quantized. Otherwise the band is moved to baseband and low-pass filtered before
    /// one in <c>Decim</c> of the samples is taken, so what is returned is the band
    /// and nothing else; the outer samples the filter still needs are read too but never
    /// returned.
    /// </summary>
    public static Func<long, int, short[][]> Reader(IqFile f, Band b, long startFrame)
    {
        var info = f.Info;
        int sr = info.SampleRate, d = b.Decim;
        // No decimation and no frequency shift, so samples pass straight through apart from
        // quantizing.
        if (d <= 1 && Math.Abs(b.CenterHz - info.CenterHz) < 0.5)
            return (s0, n) =>
            {
                var iS = new float[n]; var qS = new float[n];
                f.Read(startFrame + s0, iS, qS);
                return [Pcm(iS), Pcm(qS)];
            };
        // Cut halfway between the band's half-width and the new Nyquist frequency.
        double cutHz = 0.5 * (0.5 * (b.HiHz - b.LoHz) + 0.5 * b.SampleRate);
        // 16*d+1 taps is always odd, so the filter is centred on one input sample with half taps
        // on each side. The cutoff is normalised to the input rate.
        double[] h = Channelizer.LowPass(16 * d + 1, cutHz / sr);
        int half = (h.Length - 1) / 2;
        // Negative angular step per input sample, which moves the band centre down to 0 Hz.
        double w = -2 * Math.PI * (b.CenterHz - info.CenterHz) / sr;
        return (s0, n) =>
        {
            // Output j uses inputs j*d to j*d+2*half of this buffer, centred on input frame
            // startFrame+(s0+j)*d. That is why the range reaches half taps past both ends.
            long iS = startFrame + s0 * d - half, iE = startFrame + (s0 + n - 1L) * d + half + 1;
            int cnt = (int)(iE - iS);
            var ri = new float[cnt]; var rq = new float[cnt];
            // Frames before the start or past the end of the file are not read and stay zero.
            long fr = Math.Max(0, iS), to = Math.Min(info.Frames, iE);
            if (to > fr) f.Read(fr, ri.AsSpan((int)(fr - iS), (int)(to - fr)), rq.AsSpan((int)(fr - iS), (int)(to - fr)));
            var bi = new double[cnt];
            var bq = new double[cnt];
            double c = 1.0, s = 0.0;
            var (ss, cc) = Math.SinCos(w); // rotation step per input sample
            for (int k = 0; k < cnt; k++)
            {
                if ((k & 4095) == 0) // re-anchor against drift
                {
                    // The phase comes from the absolute frame index, so separate calls agree at
                    // the same frame and the recurrence's rounding error is reset.
                    var (s1, c1) = Math.SinCos(w * ((iS + k) % 1099511627776.0));
                    s = s1; c = c1;
                }
                // (ri+i rq) * (c - i s): cancels the carrier's own offset from centre
                bi[k] = ri[k] * c - rq[k] * s;
                bq[k] = ri[k] * s + rq[k] * c;
                // Angle addition: (c, s) advances by one step of w per sample.
                double nc = c * cc - s * ss;
                s = c * ss + s * cc; c = nc;
            }
            var o = new short[n]; var q = new short[n];
            for (int j = 0; j < n; j++)
            {
                int q0 = j * d;
                double io = 0, qo = 0;
                for (int k = 0; k < h.Length; k++) { io += h[k] * bi[q0 + k]; qo += h[k] * bq[q0 + k]; }
                o[j] = Q(io); q[j] = Q(qo);
            }
            return [o, q];
        };
    }

    /// <summary>
    /// Maps a nominal [-1, 1] float to 16-bit. For example, 1.0 gives 32768, which the clamp turns
    /// into 32767.
    /// </summary>
    static short Q(double v) => (short)Math.Clamp(Math.Round(v * 32768), -32768, 32767);
    static short[] Pcm(float[] x)
    {
        var o = new short[x.Length];
        for (int i = 0; i < x.Length; i++) o[i] = Q(x[i]);
        return o;
    }

    /// <summary>
    /// Encoded FLAC bytes per second of recording for a piece of up to
    /// <paramref name="sampleS"/> seconds centred on <paramref name="atS"/>, read
    /// through the given band.
    /// </summary>
    public static double MeasureBytesPerS(IqFile f, Band b, double atS, double sampleS,
        CancellationToken ct)
    {
        var info = f.Info;
        double len = Math.Min(sampleS, info.Seconds);
        double t0 = Math.Clamp(atS - len / 2, 0, Math.Max(0, info.Seconds - len));
        // start is counted in input frames, while frames is counted at the band's output rate,
        // matching what Reader returns.
        long start = (long)(t0 * info.SampleRate);
        int ch = info.IsIq ? 2 : 1;
        long frames = (long)(len * b.SampleRate);
        Func<long, int, short[][]> read = info.IsIq ? Reader(f, b, start)
            : (long s0, int n) => { var x = new float[n]; var y = new float[n]; f.Read(start + s0, x, y); return [Pcm(x)]; };
        using var ms = new MemoryStream();
        Flac.EncodeTo(ms, ch, b.SampleRate, frames, read, null, ct);
        // Dividing by at least 0.1 s keeps an empty piece from dividing by zero.
        return ms.Length / Math.Max(0.1, len);
    }
}
