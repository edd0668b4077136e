/*
 * Opens a WAV or RF64 recording by walking its RIFF chunks up to the data chunk. Along the way it
 * takes the sample layout from fmt, the 64-bit data length from ds64, and a centre frequency and
 * start time from an auxi chunk. Open fills any remaining gaps through Describe, which reads side
 * files named like the recording and then the file name itself. It then decides whether the file
 * is a two-channel IQ capture or plain audio. The IqFile keeps the resulting IqInfo, the data
 * offset and the open stream, which it owns and closes in Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CwDecoder.Core.Scan;

/// <summary>Opis nagrania: środek pasma, częstotliwość próbkowania, liczba ramek, czas startu
///          i źródło informacji o środku pasma.</summary>
public sealed record IqInfo(double CenterHz, int SampleRate, long Frames, DateTime? StartUtc, string CenterFrom, bool IsIq)
{
    /// <summary>
    /// Duration from frame count, e.g. 9600000 frames at 48000 Hz give 200 s; Open never builds an
    /// IqInfo with a rate of 0.
    /// </summary>
    public double Seconds => (double)Frames / SampleRate;
}

/// <summary>Plik WAV / RF64 z audio albo z próbkami I/Q z odbiornika SDR.</summary>
public sealed class IqFile : IDisposable
{
    /// <summary>
    /// Opened with read sharing and a 1 MiB buffer; closed only through Dispose.
    /// </summary>
    private readonly FileStream _fs;
    /// <summary>
    /// Byte offset of the first sample, just past the data chunk header.
    /// </summary>
    private readonly long _dataPos;
    private readonly int _format;
    private readonly int _channels;
    private readonly int _bits;
    private readonly int _bytesPerFrame;
    private readonly bool _iq;
    private readonly bool _swap;

    public IqInfo Info { get; }
    public string Path { get; }
    public int Bits => _bits;
    public bool IsFloat => _format == 3;
    public int Channels => _channels;

    private IqFile(string path, FileStream fs, long dataPos, int format, int channels, int bits, bool iq, bool swap, IqInfo info)
    {
        Path = path;
        _fs = fs;
        _dataPos = dataPos;
        _format = format;
        _channels = channels;
        _bits = bits;
        // Bytes in one interleaved frame, e.g. 16-bit stereo gives 2 * 2 = 4 and 24-bit mono gives
        // 3.
        _bytesPerFrame = bits / 8 * channels;
        _iq = iq;
        _swap = swap;
        Info = info;
    }

    /// <summary>
    /// The centre comes from centerHz, then auxi, then Describe. When sdr is null, the file counts
    /// as IQ if it has two channels and either a known centre or a rate of at least 64000. Any
    /// exception closes the stream and rethrows, so the caller owns a stream only on success.
    /// </summary>
    public static IqFile Open(string path, bool? sdr = null, double? centerHz = null, bool swapIq = false)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        try
        {
            // The reader leaves the stream open, so the stream's lifetime stays with the returned
            // IqFile.
            var br = new BinaryReader(fs, Encoding.ASCII, true);
            string riff = new string(br.ReadChars(4));
            if (riff != "RIFF" && riff != "RF64")
                throw new InvalidDataException("to nie jest plik WAV (RIFF / RF64)");
            // Skips the RIFF size, which RF64 files leave as a placeholder; the real data size
            // comes from ds64.
            br.ReadUInt32();
            if (new string(br.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("to nie jest plik WAVE");

            int format = 0, channels = 0, rate = 0, bits = 0;
            long dataPos = -1, dataLen = 0, ds64Data = -1;
            double? auxiCenter = null;
            DateTime? auxiStart = null;

            while (fs.Position + 8 <= fs.Length)
            {
                string id = new string(br.ReadChars(4));
                long size = br.ReadUInt32();
                // Skips the payload plus a pad byte when the size is odd, e.g. size 37 advances 38
                // bytes past the 8-byte header.
                long next = fs.Position + size + (size & 1);
                if (id == "ds64" && size >= 16)
                {
                    br.ReadInt64();
                    // The first 64-bit field is skipped and the second is the data size, used when
                    // the data header holds 0xFFFFFFFF.
                    ds64Data = br.ReadInt64();
                }
                else if (id == "fmt ")
                {
                    format = br.ReadUInt16();
                    channels = br.ReadUInt16();
                    rate = br.ReadInt32();
                    // Skips byte rate and block align, which are not needed because the frame size
                    // is derived from bits and channels.
                    br.ReadInt32();
                    br.ReadUInt16();
                    bits = br.ReadUInt16();
                    // For the extensible format tag, skips cbSize, valid bits and channel mask,
                    // then takes the first two bytes of the subformat GUID as the real tag.
                    if (format == 0xFFFE && size >= 40)
                    {
                        br.ReadBytes(8);
                        format = br.ReadUInt16();
                    }
                }
                else if (id == "auxi" && size >= 36)
                {
                    // Eight 16-bit time fields; index 2 is never used and the millisecond field is
                    // capped at 999.
                    var st = new ushort[8];
                    for (int k = 0; k < 8; k++)
                        st[k] = br.ReadUInt16();
                    br.ReadBytes(16);
                    uint freq = br.ReadUInt32();
                    if (freq > 0)
                        auxiCenter = freq;
                    // The start is kept only when its fields fall in these ranges; otherwise it
                    // stays null and the name or side file may supply it.
                    if (st[0] >= 1990 && st[0] <= 2100 && st[1] >= 1 && st[1] <= 12 && st[3] >= 1 && st[3] <= 31
                        && st[4] < 24 && st[5] < 60 && st[6] < 60)
                        auxiStart = new DateTime(st[0], st[1], st[3], st[4], st[5], st[6], Math.Min((int)st[7], 999), DateTimeKind.Utc);
                }
                else if (id == "data")
                {
                    dataPos = fs.Position;
                    // A 0xFFFFFFFF size uses the ds64 value, and a zero or overlong length is
                    // clipped to what remains of the file, so truncated recordings still open.
                    dataLen = size == 0xFFFFFFFFL && ds64Data > 0 ? ds64Data : size;
                    if (dataLen <= 0 || dataPos + dataLen > fs.Length)
                        dataLen = fs.Length - dataPos;
                    // Chunks after data are never read.
                    break;
                }
                // A chunk claiming more bytes than the file holds ends the walk.
                if (next > fs.Length)
                    break;
                fs.Position = next;
            }

            if (dataPos < 0 || channels == 0 || rate == 0)
                throw new InvalidDataException("brak danych audio w pliku WAV");
            bool supported = (format == 3 && bits == 32)
                || (format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32));
            if (!supported)
                throw new NotSupportedException($"format próbek nieobsługiwany (format {format}, {bits} bit)");

            // Integer division drops a trailing partial frame, e.g. 1001 bytes of 16-bit stereo
            // give 250 frames.
            long frames = dataLen / (bits / 8 * channels);
            var (nameCenter, nameStart, nameFrom) = Describe(path);
            double? center = centerHz ?? auxiCenter ?? nameCenter;
            // The source label follows the same precedence as center, naming whichever source
            // supplied it.
            string from = centerHz.HasValue ? "podany" : auxiCenter.HasValue ? "auxi" : nameCenter.HasValue ? nameFrom : "";
            bool iq = sdr ?? (channels == 2 && (center.HasValue || rate >= 64000));
            if (iq && channels != 2)
                throw new InvalidDataException("plik SDR musi mieć dwa kanały (I i Q)");
            if (iq && !center.HasValue)
                throw new InvalidDataException("plik SDR bez opisu środka pasma (nagłówek auxi, SigMF, plik .txt/.json obok ani nazwa pliku) — podaj środek pasma");

            // Audio files get centre 0 and source "audio"; the start prefers auxi over what
            // Describe found.
            var info = new IqInfo(iq ? center!.Value : 0, rate, frames, auxiStart ?? nameStart, iq ? from : "audio", iq);
            return new IqFile(path, fs, dataPos, format, channels, bits, iq, swapIq, info);
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    public void Dispose() => _fs.Dispose();

    /// <summary>
    /// Czyta ramki od <paramref name="frame"/> jako liczby ±1: dla IQ kanał I do i, Q do q (zamienione
    /// przy swapIq); dla audio średnia kanałów do i, q zostaje nietknięte. Zwraca liczbę ramek (mniej
    /// na końcu pliku).
    /// </summary>
    public int Read(long frame, Span<float> i, Span<float> q)
    {
        long left = Math.Max(0, Info.Frames - frame);
        int n = (int)Math.Min(i.Length, left);
        if (n <= 0) return 0;
        var buf = new byte[n * _bytesPerFrame];
        long pos = _dataPos + frame * _bytesPerFrame;
        int got = 0;
        while (got < buf.Length)
        {
            // Własny offset, bez wspólnej pozycji strumienia: Read woła kilka wątków naraz.
            int r = RandomAccess.Read(_fs.SafeFileHandle, buf.AsSpan(got), pos + got);
            if (r <= 0) break;
            got += r;
        }
        n = got / _bytesPerFrame;
        int bps = _bits / 8;
        for (int k = 0; k < n; k++)
        {
            int at = k * _bytesPerFrame;
            if (_iq)
            {
                float a = Sample(buf, at), b = Sample(buf, at + bps);
                (i[k], q[k]) = _swap ? (b, a) : (a, b);
            }
            else
            {
                float sum = 0;
                for (int c = 0; c < _channels; c++) sum += Sample(buf, at + c * bps);
                i[k] = sum / _channels;
            }
        }
        return n;
    }

    private float Sample(byte[] b, int at) => (_format, _bits) switch
    {
        (3, _) => BitConverter.ToSingle(b, at),
        (_, 8) => (b[at] - 128) / 128f,
        (_, 16) => BitConverter.ToInt16(b, at) / 32768f,
        (_, 24) => ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608f,
        _ => BitConverter.ToInt32(b, at) / 2147483648f,
    };

    /// <summary>Środek pasma i czas startu z plików opisu obok nagrania (SigMF, .json, .txt)
    ///          albo z nazwy pliku.</summary>
    public static (double? CenterHz, DateTime? StartUtc, string From) Describe(string path)
    {
        // The name time needs eight digits starting with 20, an optional separator, six digits and
        // an optional Z, and is read as UTC.
        string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".";
        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        DateTime? start = null;
        Match mt = RxNameTime.Match(stem);
        if (mt.Success && DateTime.TryParseExact(mt.Groups[1].Value + mt.Groups[2].Value, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime nameTime))
            start = nameTime;

        // Side files are tried in this order; the first one yielding a centre returns, and files
        // over 1 MiB or failing to read are skipped.
        foreach (string ext in new[] { ".sigmf-meta", ".json", ".txt" })
        {
            string side = System.IO.Path.Combine(dir, stem + ext);
            if (!File.Exists(side) || new FileInfo(side).Length > 1 << 20)
                continue;
            string text;
            try
            {
                text = File.ReadAllText(side);
            }
            catch (IOException)
            {
                continue;
            }
            if (ext != ".txt")
            {
                // In the JSON-style files, a frequency or core:frequency number is taken as Hz,
                // and only then is a datetime read, overriding the name time.
                Match mf = Regex.Match(text, "\"(?:core:)?frequency\"\\s*:\\s*([0-9.eE+]+)");
                if (mf.Success && double.TryParse(mf.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz) && hz > 0)
                {
                    Match md = Regex.Match(text, "\"(?:core:)?datetime\"\\s*:\\s*\"([^\"]+)\"");
                    if (md.Success && DateTime.TryParse(md.Groups[1].Value, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
                        start = dt;
                    return (hz, start, ext == ".sigmf-meta" ? "sigmf" : "opis");
                }
            }
            // For .txt files, and for JSON-style files without a frequency, a center or centre
            // label within 24 non-digit characters of a 4 to 11 digit number is used, e.g. "Center
            // freq 7030 kHz" gives 7030000 Hz.
            Match mc = RxCenter.Match(text);
            if (mc.Success && Hz(mc.Groups[1].Value, mc.Groups[2].Value) is double c)
                return (c, start, "opis");
        }

        double? fromName = null;
        foreach (Match m in RxNameHz.Matches(stem))
        {
            // The last match of at least 100000 Hz wins, e.g. "14070kHz" gives 14070000.
            if (Hz(m.Groups[1].Value, m.Groups[2].Value) is double v && v >= 100000)
                fromName = v;
        }
        return (fromName, start, fromName.HasValue ? "nazwa" : "");
    }

    private static double? Hz(string num, string unit)
    {
        // A comma counts as a decimal point; zero, negative or unparsable input gives null, and a
        // missing unit means Hz.
        if (!double.TryParse(num.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0)
            return null;
        return unit.ToLowerInvariant() switch
        {
            "khz" => v * 1000,
            "mhz" => v * 1e6,
            _ => v,
        };
    }

    private static readonly Regex RxCenter = new Regex("cent(?:er|re)[^0-9\\r\\n]{0,24}?(\\d{4,11}(?:[.,]\\d+)?)\\s*(k?Hz|MHz)?", RegexOptions.IgnoreCase);
    private static readonly Regex RxNameHz = new Regex("(?<![0-9])(\\d{3,11})\\s*(Hz|kHz)(?![a-z])", RegexOptions.IgnoreCase);
    private static readonly Regex RxNameTime = new Regex("(?<![0-9])(20\\d{6})[_T\\-]?(\\d{6})Z?(?![0-9])");
}
