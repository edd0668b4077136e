/*
 * Encodes 16-bit PCM as a FLAC stream: a fLaC marker and one STREAMINFO block, then one frame per
 * 4096 samples, with the last frame shorter. Encode takes one mono span and writes every frame in
 * turn into a single BitWriter. EncodeTo takes one or two channels through a read callback, writes
 * the header straight to the stream, then encodes batches of frames in parallel, each into its own
 * BitWriter, and writes them out in frame order. Every frame carries its own header, CRC-8 and
 * CRC-16. Inside a frame, Subframe codes each channel with whichever of constant, verbatim, fixed
 * or LPC prediction plus Rice-coded residuals costs the fewest bits.
 */
namespace CwDecoder.Core.Samples;

/// <summary>Minimal FLAC encoder: lossless, 16-bit. Verbatim + fixed-order + LPC order 2–12,
/// Rice partitioning, per-subframe method choice. See the spec at
/// https://xiph.org/flac/format.html.</summary>
public static class Flac
{
    /// <summary>
    /// Every frame but the last holds exactly this many samples per channel; the STREAMINFO min/max
    /// block size and the frame header block-size code 12 both rely on it.
    /// </summary>
    public const int BlockSize = 4096;
    /// <summary>
    /// Largest value the 20-bit STREAMINFO sample-rate field can hold; EncodeTo rejects rates above
    /// it.
    /// </summary>
    public const int MaxRate = 0xFFFFF;
    /// <summary>
    /// Bits per quantized LPC coefficient, signed, so Quantize keeps each one within −8192..8191;
    /// RiceChoice also uses it as the highest Rice parameter it tries.
    /// </summary>
    const int LpcPrecision = 14;

    /// <summary>LPC orders considered per frame (also their Rice residual costs are compared
    /// against verbatim and fixed, so LPC only wins where it actually compresses).</summary>
    static readonly int[] LpcOrders = [2, 4, 6, 8, 12];

    static readonly byte[] Crc8Table = BuildCrc8();
    static readonly ushort[] Crc16Table = BuildCrc16();

    /// <summary>
    /// Returns the whole mono stream as one array, and unlike EncodeTo it fills the STREAMINFO MD5
    /// from the samples.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<short> pcm, int sampleRate, Action<double>? progress = null,
        CancellationToken ct = default)
    {
        var w = new BitWriter();
        w.Bytes("fLaC"u8);

        // STREAMINFO, last metadata block
        w.Bits(1, 1); w.Bits(0, 7); w.Bits(34, 24);
        w.Bits(BlockSize, 16); w.Bits(BlockSize, 16);   // min/max block size
        w.Bits(0, 24); w.Bits(0, 24);                    // frame sizes unknown
        w.Bits((uint)sampleRate, 20);
        w.Bits(0, 3);                                    // mono
        w.Bits(15, 5);                                   // 16 bits
        // Total sample count in the 36-bit field; this is pcm.Length because the stream is mono.
        w.Bits((ulong)pcm.Length, 36);
        w.Bytes(Md5(pcm));

        long frame = 0;
        var pos = 0;
        while (pos < pcm.Length)
        {
            // Cancellation and progress are checked once every 32 frames, i.e. every 131072
            // samples, which keeps the per-frame overhead low.
            if ((frame & 31) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(pos / (double)Math.Max(1, pcm.Length));
            }
            // The last slice may be shorter than BlockSize, and WriteFrame then writes an explicit
            // length in the header; pos may overshoot pcm.Length afterwards, which only ends the
            // loop.
            WriteFrame(w, pcm.Slice(pos, Math.Min(BlockSize, pcm.Length - pos)), sampleRate, frame);
            pos += BlockSize;
            frame++;
        }
        progress?.Invoke(1);
        return w.ToArray();
    }

    /// <summary>Streaming variant for callers that can't produce all samples at once.
    /// Writes directly to the output stream.</summary>
    public static void EncodeTo(Stream output, int channels, int sampleRate, long frames,
        Func<long, int, short[][]> read, Action<double>? progress = null, CancellationToken ct = default,
        int threads = 0)
    {
        // The channel count must fit the mono or two-independent-channel assignment written in
        // each frame, and the rate must fit the 20-bit STREAMINFO field.
        if (channels is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(channels));
        if (sampleRate is < 1 or > MaxRate) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        var hdr = new BitWriter();
        hdr.Bytes("fLaC"u8);
        hdr.Bits(1, 1); hdr.Bits(0, 7); hdr.Bits(34, 24);   // last block, STREAMINFO, 34 bytes
        hdr.Bits(BlockSize, 16); hdr.Bits(BlockSize, 16);   // min/max block
        hdr.Bits(0, 24); hdr.Bits(0, 24);                   // frame sizes unknown
        hdr.Bits((uint)sampleRate, 20);
        hdr.Bits((uint)(channels - 1), 3);
        hdr.Bits(15, 5);                                    // 16 bits
        hdr.Bits((ulong)frames, 36);
        hdr.Bytes(new byte[16]);                // MD5: zeros = unset
        output.Write(hdr.ToArray());

        // Frames are independent → encode finite-length batches in parallel, keep order.
        // Each frame header carries its number, so plain concatenation is decodable.
        int j = threads > 0 ? threads : Math.Clamp(Environment.ProcessorCount - 1, 1, 16);
        int batch = 32 * j;
        // Ceiling division: frames = 10000 gives 3 frames, and the last one holds 10000 − 8192 =
        // 1808 samples.
        long totalFrames = (frames + BlockSize - 1) / BlockSize;

        for (long fr0 = 0; fr0 < totalFrames;)
        {
            ct.ThrowIfCancellationRequested();
            // These are the number of frames in this batch and the samples they span; only the
            // final batch can be short, e.g. with 3 frames in total and a batch of 64, n = 3 and
            // len = 10000.
            int n = (int)Math.Min(batch, totalFrames - fr0);
            long at = fr0 * BlockSize;
            int len = (int)Math.Min((long)n * BlockSize, frames - at);
            // read must return one array per channel, each holding at least len samples starting
            // at source sample at; frame k reads them from offset k * BlockSize.
            var x = read(at, len);                                // channels[ch][len], direct from source
            var blocks = new byte[n][];
            // Each frame gets its own BitWriter and its own blocks[k] slot, so workers share only
            // the input arrays; writing blocks in index order keeps the frames in sequence.
            Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = j, CancellationToken = ct },
                k =>
                {
                    int o = k * BlockSize, nn = Math.Min(BlockSize, len - o);
                    var bw = new BitWriter();
                    // The absolute frame number fr0 + k goes into the header, so numbering
                    // continues correctly across batches.
                    WriteFrameMulti(bw, x, o, nn, sampleRate, fr0 + k);
                    blocks[k] = bw.ToArray();
                });
            foreach (var b in blocks) output.Write(b);

            progress?.Invoke((at + len) / (double)Math.Max(1, frames));
            fr0 += n;
        }
        progress?.Invoke(1);
    }

    /// <summary>
    /// Uses the same frame layout as WriteFrame, but writes one subframe per channel taken from
    /// c[at..at+n]; the channel assignment ch.Length − 1 gives 0 for mono and 1 for two independent
    /// channels.
    /// </summary>
    static void WriteFrameMulti(BitWriter w, short[][] ch, int at, int n, int fs, long frame)
    {
        // start is a byte index; the previous frame ended byte-aligned after its CRC-16, so both
        // CRCs cover only this frame's bytes.
        int start = w.Position;
        // Block-size code 12 stands for 4096 samples, while code 7 means a 16-bit n − 1 follows
        // the frame number.
        int bs = n == BlockSize ? 12 : 7;
        var (rateCode, rateBits, rateExtra) = RateCode(fs);
        w.Bits(0x3FFE, 14); w.Bits(0, 1); w.Bits(0, 1);
        w.Bits((uint)bs, 4); w.Bits((uint)rateCode, 4);
        w.Bits((uint)(ch.Length - 1), 4);               // channel assignment: independent
        w.Bits(4, 3); w.Bits(0, 1);
        Utf8Number(w, frame);
        if (bs == 7) w.Bits((uint)(n - 1), 16);
        if (rateBits > 0) w.Bits((uint)rateExtra, rateBits);
        // The header is a whole number of bytes at this point (32 bits, the number bytes, then an
        // optional 8 or 16 bits), so Position includes every header bit for the CRC-8.
        w.Bits(Crc8(w.Data, start, w.Position), 8);
        foreach (var c in ch)
            Subframe(w, c.AsSpan(at, n));
        // Pads the last subframe to a byte boundary before the CRC-16, which covers the header and
        // all subframes.
        w.Align();
        w.Bits(Crc16(w.Data, start, w.Position), 16);
    }

    /// <summary>
    /// Hashes the samples as 16-bit little-endian bytes, low byte first.
    /// </summary>
    static byte[] Md5(ReadOnlySpan<short> pcm)
    {
        var bytes = new byte[pcm.Length * 2];
        for (var i = 0; i < pcm.Length; i++)
        {
            bytes[2 * i] = (byte)pcm[i];
            bytes[2 * i + 1] = (byte)(pcm[i] >> 8);
        }
        return System.Security.Cryptography.MD5.HashData(bytes);
    }

    /// <summary>
    /// Writes a mono frame: the header with sync, block size, rate codes, channel code 0 and frame
    /// number, then its CRC-8, one subframe, alignment and the CRC-16.
    /// </summary>
    static void WriteFrame(BitWriter w, ReadOnlySpan<short> x, int fs, long frame)
    {
        int start = w.Position;
        int bs = x.Length == BlockSize ? 12 : 7;
        var (rateCode, rateBits, rateExtra) = RateCode(fs);
        w.Bits(0x3FFE, 14);     // sync (14 bits)
        w.Bits(0, 1);           // reserved
        w.Bits(0, 1);           // fixed block size
        w.Bits((uint)bs, 4);
        w.Bits((uint)rateCode, 4);
        w.Bits(0, 4);           // mono channel assignment
        w.Bits(4, 3);           // 16 bits/sample
        w.Bits(0, 1);
        Utf8Number(w, frame);
        if (bs == 7) w.Bits((uint)(x.Length - 1), 16);
        if (rateBits > 0) w.Bits((uint)rateExtra, rateBits);
        w.Bits(Crc8(w.Data, start, w.Position), 8);
        Subframe(w, x);
        w.Align();
        w.Bits(Crc16(w.Data, start, w.Position), 16);
    }

    /// <summary>
    /// Maps a rate to the 4-bit header code plus an optional extra field. Listed rates have their
    /// own code. Other whole-kHz rates below 256 kHz write the kHz value in 8 bits (12000 gives
    /// code 12, extra 12). Other rates below 65536 write Hz in 16 bits. Anything else gets code 0
    /// and no extra field, which leaves the rate to STREAMINFO.
    /// </summary>
    static (int code, int bits, int extra) RateCode(int fs) => fs switch
    {
        8000 => (4, 0, 0), 16000 => (5, 0, 0), 22050 => (6, 0, 0), 24000 => (7, 0, 0),
        32000 => (8, 0, 0), 44100 => (9, 0, 0), 48000 => (10, 0, 0), 96000 => (11, 0, 0),
        _ when fs % 1000 == 0 && fs / 1000 < 256 => (12, 8, fs / 1000),
        _ when fs < 65536 => (13, 16, fs),
        _ => (0, 0, 0),
    };

    /// <summary>
    /// Writes v in the UTF-8-style variable-length form used for frame numbers: one byte below 128,
    /// otherwise a lead byte with n leading ones plus the top bits, followed by n − 1 continuation
    /// bytes of 6 bits each. For example, v = 200 gives n = 2, a lead byte 0xC0 | 3 = 0xC3, then
    /// 0x80 | 8 = 0x88.
    /// </summary>
    static void Utf8Number(BitWriter w, long v)
    {
        if (v < 128) { w.Bits((uint)v, 8); return; }
        int n = v < 2048 ? 2 : v < 65536 ? 3 : v < 2097152 ? 4 : v < 67108864 ? 5 : 6;
        // (0xFF00 >> n) & 0xFF yields n one bits followed by a zero, e.g. 0xE0 for n = 3.
        w.Bits((uint)(0b1111_1111_0000_0000 >> n & 0xFF) | (uint)(v >> 6 * (n - 1)), 8);
        for (int i = n - 2; i >= 0; i--)
            w.Bits(0x80u | (uint)(v >> 6 * i & 0x3F), 8);
    }

    /// <summary>Try CONSTANT, VERBATIM, FIXED 0–4, LPC 2/4/6/8/12 and keep whichever codes
    /// smallest. All candidates code the same n samples, so costs in bits are directly
    /// comparable.</summary>
    static void Subframe(BitWriter w, ReadOnlySpan<short> x)
    {
        int n = x.Length;
        bool constant = true;
        // A single sample, or a block where all samples are equal, becomes a CONSTANT subframe: 8
        // header bits plus one 16-bit value.
        for (int i = 1; i < n && constant; i++) constant = x[i] == x[0];
        if (constant)
        {
            w.Bits(0, 1); w.Bits(0, 6); w.Bits(0, 1);   // type 0 CONSTANT
            w.Bits((ushort)x[0], 16);
            return;
        }

        // Costs count the bits after the 8-bit subframe header, which every type shares; bestOrder
        // −1 keeps VERBATIM unless some prediction beats 16 bits per sample.
        long bestCost = 16L * n;           // VERBATIM at order 0
        int bestOrder = -1, bestPartOrder = 0;
        int[]? bestRes = null;
        int[]? bestRiceK = null;
        int[]? bestLpc = null;
        int bestShift = 0;

        // Fixed predictors of order 0–4 need more than order samples; the cost adds order 16-bit
        // warmup samples plus 6 bits for the residual method and partition order.
        for (int order = 0; order <= 4 && order < n; order++)
        {
            var res = Residual(x, order);
            var (cost, po, ks) = RiceChoice(res, n, order);
            cost += 16L * order + 6;               // warmup + partition header
            if (cost < bestCost)
            {
                bestCost = cost;
                bestOrder = order;
                bestPartOrder = po;
                bestRes = res;
                bestRiceK = ks;
                bestLpc = null;
            }
        }

        // LPC sets are scored the same way, adding 4 precision bits, 5 shift bits and 14 bits per
        // coefficient; a set whose residual overflowed is skipped.
        foreach (var (q, shift) in LpcCandidates(x))
        {
            int order = q.Length;
            var res = LpcResidual(x, q, shift);
            if (res == null) continue;
            var (cost, po, ks) = RiceChoice(res, n, order);
            cost += 16L * order + 4 + 5 + LpcPrecision * order + 6;   // warmup + qlp + shift/coefs + header
            if (cost < bestCost)
            {
                bestCost = cost;
                bestOrder = order;
                bestPartOrder = po;
                bestRes = res;
                bestRiceK = ks;
                bestLpc = q;
                bestShift = shift;
            }
        }

        if (bestOrder < 0)
        {
            w.Bits(0, 1); w.Bits(1, 6); w.Bits(0, 1);   // VERBATIM
            foreach (var s in x) w.Bits((ushort)s, 16);
            return;
        }

        int order2 = bestOrder;
        w.Bits(0, 1);
        // Type code 8 + order selects FIXED and 32 + order − 1 selects LPC, so LPC order 8 writes
        // 39.
        w.Bits((uint)(bestLpc == null ? 8 | order2 : 32 | (order2 - 1)), 6);  // FIXED or LPC
        w.Bits(0, 1);                               // no wasted bits
        for (var i = 0; i < order2; i++) w.Bits((ushort)x[i], 16);   // warmup
        if (bestLpc != null)
        {
            w.Bits(LpcPrecision - 1, 4);            // qlp coeff precision - 1 = 13
            w.Bits((uint)bestShift, 5);
            // Each coefficient keeps its low 14 bits, which is the two's-complement form of a
            // value in −8192..8191.
            foreach (var c in bestLpc) w.Bits((uint)(c & 0x3FFF), LpcPrecision);
        }

        int partOrder = bestPartOrder;
        w.Bits(0, 2);                               // RICE
        w.Bits((uint)partOrder, 4);
        int parts = 1 << partOrder;
        int samples = n >> partOrder;
        int idx = 0;
        for (var p = 0; p < parts; p++)
        {
            // The first partition holds samples − order residuals because the warmup samples
            // already sit in the header, so idx walks bestRes straight through.
            int count = p == 0 ? samples - order2 : samples;
            int k = bestRiceK![p];
            w.Bits((uint)k, 4);
            for (var i = 0; i < count; i++)
            {
                int s = bestRes![idx++];
                // Maps signed values to unsigned (0, −1, 1, −2 become 0, 1, 2, 3); each value is
                // then written as its quotient u >> k in unary followed by its low k bits.
                uint u = s >= 0 ? (uint)(s << 1) : (uint)((-s << 1) - 1);
                w.Unary(u >> k);
                if (k > 0) w.Bits(u & ((1u << k) - 1), k);
            }
        }
    }

    // ---------------- LPC ----------------

    /// <summary>Tukey-windowed autocorrelation → Levinson-Durbin (all orders in one pass) →
    /// quantised coefficient sets for <see cref="LpcOrders"/>; caller scores each by actual
    /// Rice cost and keeps the best, so no separate model selection is needed.</summary>
    static List<(int[] q, int shift)> LpcCandidates(ReadOnlySpan<short> x)
    {
        var result = new List<(int[] q, int shift)>();
        int n = x.Length;
        int maxOrder = LpcOrders[^1];
        // Blocks under 48 samples (4 × order 12) get no LPC candidates, which leaves only fixed
        // and verbatim coding.
        if (n < 4 * maxOrder) return result;        // too short for stable windowed estimates

        // Tukey window: flat middle, cosine taper over alpha/2 at each end (alpha = 0.5)
        var wv = new double[n];
        // For a 4096-sample block edge is 1023.75, so roughly the first and last quarters are
        // tapered and the middle half keeps weight 1.
        double edge = 0.5 * (n - 1) / 2;            // taper half-width = alpha*(N-1)/2
        for (var i = 0; i < n; i++)
        {
            double w = i < edge ? 0.5 * (1 - Math.Cos(Math.PI * i / edge))
                     : i > n - 1 - edge ? 0.5 * (1 - Math.Cos(Math.PI * (n - 1 - i) / edge))
                     : 1.0;
            wv[i] = x[i] * w;
        }

        // Computes the autocorrelation of the windowed signal for lags 0 through 12; R[0] is its
        // energy, so a silent window yields no candidates.
        var R = new double[maxOrder + 1];
        for (var k = 0; k <= maxOrder; k++)
        {
            double s = 0;
            for (var i = k; i < n; i++) s += wv[i] * wv[i - k];
            R[k] = s;
        }
        if (R[0] <= 0) return result;

        var a = new double[maxOrder + 1];
        double err = R[0];
        // Levinson-Durbin: step i turns the order-(i−1) predictor a[1..i−1] into order i using the
        // reflection coefficient k, and err tracks the remaining prediction error. The copy prev
        // is needed because the update reads old values at mirrored indices.
        for (var i = 1; i <= maxOrder; i++)
        {
            double acc = R[i];
            for (var j = 1; j < i; j++) acc -= a[j] * R[i - j];
            double k = acc / err;
            var prev = (double[])a.Clone();
            a[i] = k;
            for (var j = 1; j < i; j++) a[j] = prev[j] - k * prev[i - j];
            err *= 1 - k * k;

            // Only orders listed in LpcOrders are quantized and kept, so one pass up to order 12
            // yields sets of order 2, 4, 6, 8 and 12, unless Quantize rejects one.
            if (Array.IndexOf(LpcOrders, i) >= 0 &&
                Quantize(a.AsSpan(1, i)) is { } q)
                result.Add(q);

            // Once the error reaches zero or below, the recursion stops and no higher orders are
            // produced.
            if (err <= 0) break;
        }
        return result;
    }

    /// <summary>LPC coefficients with a power-of-two prediction shift and
    /// <see cref="LpcPrecision"/>-bit signed quantisation. The shift is chosen so the
    /// largest coefficient uses the available headroom without overflow.</summary>
    static (int[] q, int shift)? Quantize(ReadOnlySpan<double> c)
    {
        double m = 0; foreach (var v in c) m = Math.Max(m, Math.Abs(v));
        if (m <= 0 || double.IsNaN(m)) return null;
        // Example: a largest magnitude of 1.9 gives msb 1 and shift 12, and 1.9 × 4096 ≈ 7782
        // stays under 8191; a largest magnitude of 0.9 gives msb 0 and shift 13.
        int msb = (int)Math.Floor(Math.Log2(m)) + 1;      // |coef| < 2^msb
        int shift = Math.Min(15, 13 - msb);
        // Coefficients of magnitude 8192 or more give a negative shift, so the set is dropped.
        if (shift < 0) return null;
        const int qmax = (1 << (LpcPrecision - 1)) - 1;
        const int qmin = -(1 << (LpcPrecision - 1));
        var q = new int[c.Length];
        // err carries each rounding error into the next coefficient, so the quantized set tracks
        // the sum of the real coefficients more closely.
        double err = 0;                                   // first-order error feedback
        for (var i = 0; i < c.Length; i++)
        {
            double e = c[i] * (1 << shift) + err;
            int r = (int)Math.Clamp(Math.Round(e), qmin, qmax);
            err = e - r;
            q[i] = r;
        }
        return (q, shift);
    }

    /// <summary>e(i) = x(i) − (Σ q(j)·x(i−1−j)) ≫ shift; null if it overflows 29 bits.</summary>
    static int[]? LpcResidual(ReadOnlySpan<short> x, int[] q, int shift)
    {
        int order = q.Length;
        var res = new int[x.Length - order];
        for (var i = order; i < x.Length; i++)
        {
            long pred = 0;
            // The sum is taken in long, where 12 coefficients up to 2^13 times 16-bit samples
            // cannot overflow; q[j] multiplies the sample j + 1 steps back.
            for (var j = 0; j < order; j++) pred += (long)q[j] * x[i - 1 - j];
            long e = x[i] - (pred >> shift);
            if (e > (1 << 29) || e < -(1 << 29)) return null;
            res[i - order] = (int)e;
        }
        return res;
    }

    /// <summary>
    /// Fixed-predictor residuals: order k is the k-th difference of the signal, using binomial
    /// weights. The result is computed in int from shorts, so even order 4 (at most 16 × 32768)
    /// cannot overflow.
    /// </summary>
    static int[] Residual(ReadOnlySpan<short> x, int order)
    {
        var res = new int[x.Length - order];
        for (var i = order; i < x.Length; i++)
        {
            res[i - order] = order switch
            {
                0 => x[i],
                1 => x[i] - x[i - 1],
                2 => x[i] - 2 * x[i - 1] + x[i - 2],
                3 => x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3],
                _ => x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4],
            };
        }
        return res;
    }

    /// <summary>Pick the Rice partition order (0…8) and per-partition parameters
    /// (estimated from the mean magnitude) minimising total bits; every partition must hold
    /// at least one residual, so the order is capped.</summary>
    static (long bits, int order, int[] k) RiceChoice(int[] e, int n, int order)
    {
        // Prefix sums of the zigzag-mapped values (2e for e ≥ 0, −2e − 1 otherwise), so the total
        // for any partition takes one subtraction.
        var absSum = new long[e.Length + 1];
        for (var i = 0; i < e.Length; i++) absSum[i + 1] = absSum[i] + (e[i] >= 0 ? 2L * e[i] : -2L * e[i] - 1);

        long best = long.MaxValue;
        int bestOrder = 0;
        int[] bestK = [];
        for (var po = 0; po <= 8; po++)
        {
            int parts = 1 << po;
            // The loop stops at the first partition order that does not split n evenly or would
            // leave the first partition with no residual; with n = 4096 it reaches order 8, with
            // 16 samples per partition.
            if (n % parts != 0 || n / parts <= order) break;
            int samples = n / parts;
            int idx = 0;
            // Each partition costs 4 bits for its Rice parameter.
            long bits = 4L * parts;
            var ks = new int[parts];
            for (var p = 0; p < parts; p++)
            {
                int count = p == 0 ? samples - order : samples;
                long sum = absSum[idx + count] - absSum[idx];
                // estimate from the mean magnitude, then take the cheapest of k-1 … k+2
                int k0 = count > 0 && sum > count ? (int)Math.Floor(Math.Log2(sum / (double)count)) : 0;
                int k = LpcPrecision;
                long kb = long.MaxValue;
                for (var kk = Math.Clamp(k0 - 1, 0, LpcPrecision); kk <= Math.Clamp(k0 + 2, 0, LpcPrecision); kk++)
                {
                    // Each value costs k low bits plus a stop bit, and the unary quotients total
                    // about sum >> k bits. Example: 100 values summing to 1600 give k0 = 4; k = 3
                    // costs 400 + 200 = 600, k = 4 also costs 600, and k = 5 costs 650, so the
                    // first tie, k = 3, is kept. kk stays within 0..14, which fits the 4-bit
                    // parameter field.
                    long b = (long)count * (kk + 1) + (sum >> kk);
                    if (b < kb) { kb = b; k = kk; }
                }
                ks[p] = k;
                bits += kb;
                idx += count;
            }
            // Only strictly smaller totals win, so ties keep the lower partition order.
            if (bits < best) { best = bits; bestOrder = po; bestK = ks; }
        }
        return (best, bestOrder, bestK);
    }

    /// <summary>
    /// Builds a lookup table for an MSB-first CRC-8, with one entry per byte value, from the
    /// polynomial in the inner loop.
    /// </summary>
    static byte[] BuildCrc8()
    {
        var t = new byte[256];
        for (var b = 0; b < 256; b++)
        {
            int crc = b;
            for (var i = 0; i < 8; i++) crc = (crc & 0x80) != 0 ? crc << 1 ^ 0x07 : crc << 1;
            t[b] = (byte)crc;
        }
        return t;
    }

    static ushort[] BuildCrc16()
    {
        var t = new ushort[256];
        for (var b = 0; b < 256; b++)
        {
            int crc = b << 8;
            for (var i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? crc << 1 ^ 0x8005 : crc << 1;
            t[b] = (ushort)crc;
        }
        return t;
    }

    /// <summary>
    /// Computes a CRC-8 over Data[from..to) starting from zero; Crc16 does the same with its 16-bit
    /// table, combining each byte with the high byte of the running value.
    /// </summary>
    internal static uint Crc8(List<byte> d, int from, int to)
    {
        byte c = 0;
        for (var i = from; i < to; i++) c = Crc8Table[c ^ d[i]];
        return c;
    }

    internal static uint Crc16(List<byte> d, int from, int to)
    {
        ushort c = 0;
        for (var i = from; i < to; i++) c = (ushort)(c << 8 ^ Crc16Table[(c >> 8 ^ d[i]) & 0xFF]);
        return c;
    }

    /// <summary>
    /// Packs bits MSB-first into a byte list: Data holds only completed bytes, while up to 7
    /// pending bits wait in _acc with their count in _n.
    /// </summary>
    sealed class BitWriter
    {
        public readonly List<byte> Data = new();
        uint _acc;
        int _n;

        public int Position => Data.Count;

        public void Bits(ulong v, int count)
        {
            // Bits of v are taken from bit count − 1 down to 0, so only the low count bits of v
            // are written.
            for (var i = count - 1; i >= 0; i--)
            {
                _acc = _acc << 1 | (uint)(v >> i & 1);
                if (++_n == 8)
                {
                    Data.Add((byte)_acc);
                    _acc = 0;
                    _n = 0;
                }
            }
        }

        public void Bits(uint v, int count) => Bits((ulong)v, count);

        /// <summary>
        /// Writes the given number of zero bits and then a one bit, one bit at a time; Rice
        /// quotients are written this way.
        /// </summary>
        public void Unary(ulong zeros)
        {
            for (ulong i = 0; i < zeros; i++) Bits(0, 1);
            Bits(1, 1);
        }

        public void Bytes(ReadOnlySpan<byte> b)
        {
            foreach (var x in b) Bits(x, 8);
        }

        /// <summary>
        /// Pads with zero bits up to the next byte boundary, and does nothing when already aligned.
        /// </summary>
        public void Align()
        {
            if (_n > 0) Bits(0, 8 - _n);
        }

        public byte[] ToArray()
        {
            Align();
            return Data.ToArray();
        }
    }
}
