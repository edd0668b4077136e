/*
 * Decodes FLAC audio held entirely in memory. Header walks the metadata blocks to get the stream
 * description and the offset of the first audio frame. ReadMono or ReadChannels then call Frame in
 * a loop over the remaining bytes, sharing one Bits cursor. Frame reads a frame header, decodes
 * each channel with Subframe, undoes stereo decorrelation and skips the CRC, leaving samples in a
 * list of per-channel buffers that is reused from frame to frame. Subframe rebuilds samples in
 * place: warm-up values first, then Residual writes coded differences after them, and Predict adds
 * the prediction to each. ReadInfo reads only the metadata and decodes no samples.
 */
using System.Numerics;

namespace CwDecoder.Core.Factory;

/// <summary>
/// Decoder of FLAC format.
/// </summary>
public static class FlacReader
{
    /// <summary>
    /// Reads only the first four bytes, so a file shorter than that gives false rather than
    /// throwing; a missing file still throws from File.OpenRead.
    /// </summary>
    public static bool IsFlac(string path)
    {
        using var f = File.OpenRead(path);
        Span<byte> m = stackalloc byte[4];
        return f.Read(m) == 4 && m[0] == 'f' && m[1] == 'L' && m[2] == 'a' && m[3] == 'C';
    }

    /// <summary>
    /// Frames is the total sample count per channel from the stream description, or 0 when it is
    /// unknown. FirstFramePos is the byte offset just past the last metadata block, where audio
    /// frames begin.
    /// </summary>
    public sealed record Info(int Rate, int Channels, int Bits, long Frames, long FirstFramePos);

    /// <summary>
    /// Parse header.
    /// </summary>
    /// <param name="b">Header.</param>
    /// <returns>Info.</returns>
    /// <exception cref="InvalidDataException">Not FLAC file.</exception>
    private static Info Header(byte[] b)
    {
        // 42 bytes is the smallest possible file start: 4 for the marker, 4 for a block header and
        // 34 for the stream description block.
        if (b.Length < 42 || b[0] != 'f' || b[1] != 'L' || b[2] != 'a' || b[3] != 'C')
        {
            throw new InvalidDataException("to nie jest plik FLAC");
        }

        var p = 4L;
        Info? s = null;
        bool last;

        do
        {
            if (p + 4 > b.Length)
            {
                throw new InvalidDataException("FLAC: urwany nagłówek");
            }

            // Each metadata block header is one byte holding a last-block flag and a 7-bit type,
            // followed by a 24-bit big-endian body length.
            last = (b[p] & 0x80) != 0;
            var type = b[p] & 0x7f;
            var len = (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
            p += 4;
            if (type == 0)
            {
                // Type 0 is the stream description. The first four reads skip the minimum and
                // maximum block size and frame size; the rest read the rate, channels minus one,
                // bits minus one and the 36-bit sample count, which is split into 4 + 32 bits
                // because Read returns at most 32.
                var k = new Bits(b, p);
                k.Read(16);
                k.Read(16);
                k.Read(24);
                k.Read(24);
                var rate = k.Read(20);
                var ch = (int)k.Read(3) + 1;
                var bits = (int)k.Read(5) + 1;
                var frames = ((long)k.Read(4) << 32) | k.Read(32);
                s = new Info((int)rate, ch, bits, frames, 0);
            }

            // After the last block, p sits just past that block's body, which is where frame
            // decoding starts.
            p += len;
        }
        while (!last);

        if (s == null)
        {
            throw new InvalidDataException("FLAC: brak opisu strumienia");
        }

        return s with { FirstFramePos = p };
    }

    public static Info ReadInfo(string path)
    {
        // FileShare.ReadWrite lets the file be opened while another process still has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16384);
        var sig = new byte[4];
        if (fs.Read(sig) < 4 || sig[0] != 'f' || sig[1] != 'L' || sig[2] != 'a' || sig[3] != 'C')
        {
            throw new InvalidDataException("to nie jest plik FLAC");
        }

        // The marker and every block are copied into a buffer that starts at file offset 0, so the
        // FirstFramePos that Header computes is also a file offset.
        var ms = new MemoryStream();
        ms.Write(sig);
        byte[] head;

        do
        {
            head = new byte[4];
            if (fs.Read(head) < 4)
            {
                throw new InvalidDataException("FLAC: urwany nagłówek");
            }

            // The last three header bytes give the body length; ReadExactly throws if the file
            // ends inside a block.
            var blk = new byte[(head[1] << 16) | (head[2] << 8) | head[3]];
            fs.ReadExactly(blk);
            ms.Write(head);
            ms.Write(blk);
        }
        while ((head[0] & 0x80) == 0);

        // Zero padding up to 42 bytes only satisfies Header's minimum-length check when the
        // metadata is shorter; it lies after the last block, so block parsing never reads it.
        ms.Write(new byte[Math.Max(0, 42 - (int)ms.Length)]);

        return Header(ms.ToArray());
    }

    // kolejny kształt tej rodziny kodowania (warianty stałe):
    private static readonly int[][] Fixed = { [], [ 1 ], [ 2, -1 ], [ 3, -3, 1 ], [ 4, -6, 4, -1 ] };

    /// <summary>
    /// Decodes and sums channels to a single one in range ±1.
    /// </summary>
    /// <param name="path">Path of file.</param>
    public static (double[], int) ReadMono(string path)
    {
        // The whole file is loaded, and Bits reads from this array.
        var b = File.ReadAllBytes(path);

        // header:
        var info = Header(b);

        // Per-channel buffers are filled by Frame and reused across frames; they may be longer
        // than the frame, so only the first n entries are read.
        var ch = new List<long[]>();
        // The initial capacity is the declared sample count capped by the file size, or 1 Mi
        // entries when the count is unknown.
        var o = new List<double>(
            info.Frames > 0 ? (int)Math.Min(info.Frames, b.Length) : 1 << 20);
        var r = new Bits(b, info.FirstFramePos);
        // Scales samples to the ±1 range: for 16-bit audio bs is 1/32768, so -32768 becomes -1.0
        // and 16384 becomes 0.5.
        double bs = 1d / (1L << (info.Bits - 1));
        // Decoding stops at the end of the data, once the declared sample count is reached, or
        // when fewer than 6 bytes remain, which is too few for a frame header.
        while (!r.End && (info.Frames == 0 || o.Count < info.Frames))
        {
            if (b.Length - r.BytePos < 6)
            {
                break;
            }

            var n = Frame(r, info, ch);
            for (var i = 0; i < n; i++)
            {
                if (info.Channels == 1)
                {
                    o.Add(ch[0][i] * bs);
                }
                else
                {
                    // Channels are averaged, so two full-scale channels in opposite phase give 0.
                    double v = 0;
                    for (var c = 0; c < info.Channels; c++)
                    {
                        v += ch[c][i] * bs;
                    }

                    o.Add(v / info.Channels);
                }
            }
        }

        // The last frame can hold more samples than the declared total; the surplus is dropped.
        if (info.Frames > 0 && o.Count > info.Frames)
        {
            o.RemoveRange((int)info.Frames, o.Count - (int)info.Frames);
        }

        return (o.ToArray(), info.Rate);
    }

    /// <summary>
    /// As-is channels (full bits of each sample) — for recording with channel separation.
    /// </summary>
    public static (List<long>[], Info) ReadChannels(string path)
    {
        var b = File.ReadAllBytes(path);

        var info = Header(b);

        // The block buffers are reused as in ReadMono, and only the first n values per channel are
        // copied into the growing output lists.
        var block = new List<long[]>();
        var o = Enumerable.Range(0, info.Channels).Select(_ => new List<long>()).ToArray();
        var r = new Bits(b, info.FirstFramePos);
        // Samples stay as unscaled integers; unlike ReadMono, the output is not cut back to the
        // declared sample count.
        while (!r.End && (info.Frames == 0 || o[0].Count < info.Frames))
        {
            if (b.Length - r.BytePos < 6)
            {
                break;
            }

            var n = Frame(r, info, block); // Parse one block.
            for (var c = 0; c < info.Channels; c++)
            {
                for (var i = 0; i < n; i++)
                {
                    o[c].Add(block[c][i]);
                }
            }
        }

        return (o, info);
    }

    /// <summary>
    /// Decodes one frame at the cursor, leaves its samples in the first entries of ch and returns
    /// the per-channel sample count. The cursor ends on the byte after the frame's CRC.
    /// </summary>
    private static int Frame(Bits r, Info info, List<long[]> ch)
    {
        // header:
        if (r.Read(15) != 0x7FFC)
        {
            throw new InvalidDataException("FLAC: zgubiony początek ramki");
        }

        // The frame must begin with the 14-bit sync code plus a zero reserved bit, as checked
        // above. Here the blocking-strategy bit is skipped; 4-bit block size, sample rate and
        // channel codes follow, then a 3-bit sample size and a reserved bit.
        r.Read(1);
        var bk = (int)r.Read(4);
        var sr = (int)r.Read(4);
        var cha = (int)r.Read(4);
        var smp = (int)r.Read(3);
        r.Read(1);
        var rawUtf = r.Read(8);
        // The frame or sample number is coded like UTF-8. A first byte below 128 stands alone;
        // otherwise the count of its leading one bits minus one gives the continuation bytes. For
        // example, 0xE2 (1110 0010) has three leading ones, so two more bytes are skipped.
        var n = rawUtf < 128 ? 0 : BitOperations.LeadingZeroCount(~(rawUtf << 24)) - 1; // Skip sequence number.
        for (var i = 0; i < n; i++)
        {
            r.Read(8);
        }

        int count;
        // Block size code 1 gives 192, and 2 to 5 give 576, 1152, 2304 or 4608. Codes 6 and 7 read
        // an 8- or 16-bit value, plus one, from after the coded number, and 8 to 15 give 256 up to
        // 32768; code 0 is rejected.
        if (bk == 1)
        {
            count = 192;
        }
        else if (bk is >= 2 and <= 5)
        {
            count = 576 << (bk - 2);
        }
        else
        {
            count = bk switch
            {
                6 => (int)r.Read(8) + 1,
                7 => (int)r.Read(16) + 1,
                >= 8 and <= 15 => 256 << (bk - 8),
                _ => throw new InvalidDataException("FLAC: zły rozmiar bloku"),
            };
        }

        // Sample rate codes 12 to 14 carry the rate in extra bytes after the header; these are
        // skipped because the stream description's rate is used.
        if (sr == 12)
        {
            r.Read(8);
        }
        else if (sr is 13 or 14)
        {
            r.Read(16);
        }

        r.Read(8); // skip CRC
        // Sample size code 0 means the stream's bit depth, and code 3 is rejected.
        var bits = smp switch
        {
            0 => info.Bits,
            1 => 8,
            2 => 12,
            4 => 16,
            5 => 20,
            6 => 24,
            7 => 32,
            _ => throw new InvalidDataException("FLAC: zła długość próbki"),
        };

        // Codes 0 to 7 mean 1 to 8 independent channels; 8, 9 and 10 mean two channels coded as
        // left/side, side/right and mid/side.
        var channels = cha <= 7 ? cha + 1 : cha is >= 8 and <= 10 ? 2 : throw new InvalidDataException("FLAC: zły układ kanałów");
        // A frame may carry more channels than the stream description but not fewer, because
        // callers index up to info.Channels.
        if (channels < info.Channels)
        {
            throw new InvalidDataException("FLAC: zły układ kanałów");
        }

        while (ch.Count < channels)
        {
            ch.Add(Array.Empty<long>());
        }

        for (var c = 0; c < channels; c++)
        {
            if (ch[c].Length < count)
            {
                // Buffers only grow, to at least 4608 samples, so the common block sizes reuse one
                // allocation per channel.
                ch[c] = new long[Math.Max(count, 4608)];
            }

            // The side channel is a difference of two channels and so needs one bit more than the
            // sample size.
            bool side = cha == 8 && c == 1 || cha == 9 && c == 0 || cha == 10 && c == 1;
            Subframe(r, ch[c], count, bits + (side ? 1 : 0)); // side się przyda w stereo
        }

        // stereo-decorrelation:
        if (cha == 8)
        {
            for (var i = 0; i < count; i++)
            {
                // For left/side, right is left minus side; the side/right case below rebuilds left
                // as side plus right.
                ch[1][i] = ch[0][i] - ch[1][i];
            }
        }
        else if (cha == 9)
        {
            for (var i = 0; i < count; i++)
            {
                ch[0][i] += ch[1][i];
            }
        }
        else if (cha == 10)
        {
            // Mid was stored halved, losing its low bit, and the low bit of side restores it.
            // Example: left 5 and right 2 give mid 3 and side 3; here mid becomes 7, left (7+3)>>1
            // = 5 and right (7-3)>>1 = 2.
            for (var i = 0; i < count; i++)
            {
                var side = ch[1][i];
                var mid = (ch[0][i] << 1) | (side & 1);
                ch[0][i] = (mid + side) >> 1;
                ch[1][i] = (mid - side) >> 1;
            }
        }

        // Frames end on a byte boundary before the 16-bit CRC, so padding bits after the last
        // subframe are skipped.
        r.Align();
        r.Read(16); // skip CRC
        return count;
    }

    /// <summary>
    /// Decodes one channel's subframe into o[0..n), using bits as the sample width, which already
    /// includes the side channel's extra bit.
    /// </summary>
    private static void Subframe(Bits r, long[] o, int n, int bits)
    {
        if (r.Read(1) != 0)
        {
            throw new InvalidDataException("FLAC: zły początek podramki");
        }

        var type = (int)r.Read(6);
        var wasted = 0;
        // A set flag means the sample's low bits were all zero and were dropped. Their count is a
        // unary number plus one; it is removed from the width here and shifted back in at the end.
        if (r.Read(1) == 1)
        {
            wasted = r.Unary() + 1;
        }

        bits -= wasted;
        if (bits <= 0)
        {
            throw new InvalidDataException("FLAC: zła długość próbki");
        }

        // Subframe types are 0 constant, 1 verbatim, 8 to 12 fixed predictors of order 0 to 4, and
        // 32 and above linear prediction of order 1 to 32; any other type is rejected.
        switch (type)
        {
            // constant:
            case 0:
                var constant = r.ReadSigned(bits);
                for (var i = 0; i < n; i++)
                {
                    o[i] = constant;
                }

                break;

            case 1: // uncompressed (the chain is verbatim):
                for (var i = 0; i < n; i++)
                {
                    o[i] = r.ReadSigned(bits);
                }

                break;

            case >= 8 and <= 12:
                // The first order samples are stored as they are, as warm-up values. Residual then
                // fills the rest of o with differences and Predict turns each into a sample, so
                // Residual must run first.
                var order8 = type - 8;
                for (var i = 0; i < order8; i++)
                {
                    o[i] = r.ReadSigned(bits);
                }

                Residual(r, o, n, order8);
                // The Fixed entry for an order is its coefficient list. For example, order 3
                // predicts 3·x[i-1] - 3·x[i-2] + x[i-3], and order 0 adds nothing.
                Predict(o, n, Fixed[order8], 0);
                break;

            case >= 32: // LPC
                var order = (type & 31) + 1;
                for (var i = 0; i < order; i++)
                {
                    o[i] = r.ReadSigned(bits);
                }

                // Coefficient precision is a 4-bit value plus one; the all-ones code (16 after
                // adding one) is rejected, and the 5-bit signed shift must not be negative.
                var prec = (int)r.Read(4) + 1;
                var shift = (int)r.ReadSigned(5);
                if (prec == 16 || shift < 0)
                {
                    throw new InvalidDataException("FLAC: zła dokładność przewidywania");
                }

                var coef = new int[order];
                for (var i = 0; i < order; i++)
                {
                    coef[i] = (int)r.ReadSigned(prec);
                }

                Residual(r, o, n, order);
                Predict(o, n, coef, shift);
                break;

            default:
                throw new InvalidDataException("FLAC: nieznany rodzaj podramki");
        }

        // Restores the dropped low zero bits; for example, wasted 2 turns 5 into 20.
        if (wasted > 0)
        {
            for (var i = 0; i < n; i++)
            {
                o[i] <<= wasted;
            }
        }
    }

    /// <summary>
    /// Works in place in ascending order, so the earlier samples it reads are already rebuilt: o[i]
    /// += (sum of coef[t]·o[i-1-t]) &gt;&gt; shift. With coefficients [2, -1] and shift 0, samples
    /// 10 and 12 followed by residual 1 give 2·12 - 10 + 1 = 15.
    /// </summary>
    private static void Predict(long[] o, int n, int[] coef, int shift)
    {
        var order = coef.Length;
        for (var i = order; i < n; i++)
        {
            long sum = 0;
            for (var t = 0; t < order; t++)
            {
                sum += coef[t] * o[i - 1 - t];
            }

            o[i] += sum >> shift;
        }
    }

    /// <summary>
    /// Writes n - order residuals into o, starting at index order.
    /// </summary>
    private static void Residual(Bits r, long[] o, int n, int order)
    {
        var method = r.Read(2);
        if (method > 1)
        {
            throw new InvalidDataException("FLAC: nieznane kodowanie reszt");
        }

        // Method 0 uses 4-bit Rice parameters with escape 15; method 1 uses 5-bit parameters with
        // escape 31.
        var pbits = method == 0 ? 4 : 5;
        var esc = method == 0 ? 15 : 31;
        var part = (int)r.Read(4);
        var parts = 1 << part;
        int ix = order;
        for (var k = 0; k < parts; k++)
        {
            // Each of the 2^part partitions holds n >> part values, and the first holds that many
            // less the warm-up samples. For example, n 4096, part 2 and order 8 give 1016, 1024,
            // 1024 and 1024.
            var count = (n >> part) - (k == 0 ? order : 0);
            var rice = (int)r.Read(pbits);
            if (count < 0)
            {
                throw new InvalidDataException("FLAC: zły podział reszt");
            }

            // An escaped partition stores raw signed values of a 5-bit width instead of Rice
            // codes.
            if (rice == esc)
            {
                var bits = (int)r.Read(5);
                for (var i = 0; i < count; i++)
                {
                    o[ix++] = r.ReadSigned(bits);
                }

                continue;
            }

            for (var i = 0; i < count; i++)
            {
                // A Rice code is a unary quotient followed by rice low bits; for example, quotient
                // 2 with rice 3 and low bits 101 gives 16 | 5 = 21.
                var u = (uint)(r.Unary() << rice) | r.Read(rice);
                // Maps the unsigned values 0, 1, 2, 3 to 0, -1, 1, -2.
                o[ix++] = (u >> 1) ^ -(u & 1); // zigzag
            }
        }
    }

    /// <summary>
    /// Big-endian bit cursor over the byte array, most significant bit first; _pos counts bits, so
    /// the starting byte offset is multiplied by 8.
    /// </summary>
    private sealed class Bits(byte[] b, long bytePos)
    {
        private readonly byte[] _b = b;
        private long _pos = bytePos * 8;

        /// <summary>
        /// Rounds up, so a partly read byte counts as consumed.
        /// </summary>
        public long BytePos => (_pos + 7) / 8;

        public bool End => _pos >= _b.Length * 8L;

        public void Align() => _pos = (_pos + 7) / 8 * 8;

        /// <summary>
        /// Returns the next n bits as an unsigned value, taking at most the rest of the current
        /// byte per step, and throws before moving if fewer than n bits remain. ReadSigned splits
        /// fields wider than 32 bits into two calls.
        /// </summary>
        public uint Read(int n)
        {
            if (n == 0)
            {
                return 0;
            }

            if (_pos + n > _b.Length * 8L)
            {
                throw new EndOfStreamException("FLAC: plik urwany");
            }

            ulong v = 0;
            var left = n;
            while (left > 0)
            {
                var shift = (int)(_pos & 7);
                var take = Math.Min(8 - shift, left);
                // Example: at bit 5 of a byte with 5 bits wanted, the first step takes the byte's
                // last three bits and the next step takes two from the following byte.
                v = (v << take) | (uint)((_b[_pos >> 3] >> (8 - shift - take)) & ((1 << take) - 1));
                _pos += take;
                left -= take;
            }

            return (uint)v;
        }

        public long ReadSigned(int n)
        {
            if (n == 0)
            {
                return 0;
            }

            if (n <= 32)
            {
                // Sign-extends by flipping the top bit and then subtracting it: n 4 and raw 1110
                // give (14 ^ 8) - 8 = -2.
                return ((long)Read(n) ^ (1L << (n - 1))) - (1L << (n - 1));
            }

            var hi = Read(n - 32);
            var lo = Read(32);
            var u = ((long)hi << 32) | lo;
            return (u ^ (1L << (n - 1))) - (1L << (n - 1));
        }

        /// <summary>
        /// Counts zero bits up to the next 1 bit and also consumes that 1, scanning a byte at a
        /// time.
        /// </summary>
        public int Unary()
        {
            var zeros = 0;
            while (true)
            {
                if (_pos >= _b.Length * 8L)
                {
                    throw new EndOfStreamException("FLAC: plik urwany");
                }

                var shift = (int)(_pos & 7);
                var v = (_b[_pos >> 3] << shift) & 0xFF;
                if (v != 0)
                {
                    // The byte was shifted so the unread bits sit at the top, and leading zeros of
                    // the 32-bit value minus 24 are the zeros within the byte. For example, 0x20
                    // gives 2 and advances 3 bits.
                    var lead = BitOperations.LeadingZeroCount((uint)v) - 24;
                    zeros += lead;
                    _pos += lead + 1;
                    return zeros;
                }

                zeros += 8 - shift;
                _pos += 8 - shift;
            }
        }
    }
}
