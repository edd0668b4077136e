/*
 * Cuts the audio of a time range for saving next to the text: from the samples of an open file or
 * from a 16-bit WAV recording whose first sample lies at a known session time (it may still be
 * being written, so the file is opened shared and a stale data size is read up to the file's end).
 * Range gives the span of a transcript's words with a little margin, and Write stores a fragment
 * as 16-bit mono WAV, or as FLAC when the path ends in .flac.
 */
using System.Text;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Samples;

namespace CwDecoder.App.Engine;

/// <summary>Wycinanie i zapis dźwięku zakresu czasu sesji.</summary>
public static class SaveAudio
{
    /// <summary>Zapas przed pierwszym słowem: czas słowa liczy się od końca jego pierwszego znaku.</summary>
    private const double LeadS = 3;
    /// <summary>Zapas po ostatnim słowie.</summary>
    private const double TailS = 1;

    /// <summary>Dźwięk 16 bit mono: próbki, częstotliwość, czas sesji pierwszej próbki i skąd pochodzi.</summary>
    public sealed record Fragment(short[] Pcm, int Fs, double T0, string From);

    /// <summary>Zakres rozmowy w czasie sesji: od pierwszego do ostatniego słowa, z zapasem
    /// (początek nie wcześniej niż 0). Bez słów (0, 0).</summary>
    public static (double T0, double T1) Range(IReadOnlyList<TLine> lines)
    {
        var words = lines.SelectMany(l => l.Words).ToList();
        if (words.Count == 0) return (0, 0);
        return (Math.Max(0, words.Min(w => w.T0) - LeadS), words.Max(w => w.T1) + TailS);
    }

    /// <summary>Zapis wycinka: FLAC, gdy ścieżka kończy się na .flac, inaczej WAV 16 bit mono.</summary>
    public static void Write(string path, Fragment f)
    {
        if (!path.EndsWith(".flac", StringComparison.OrdinalIgnoreCase))
        {
            KiwiRecorder.WriteWav(path, f.Pcm, f.Fs);
            return;
        }
        using var o = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Flac.EncodeTo(o, 1, f.Fs, f.Pcm.Length, (s, n) => [f.Pcm.AsSpan((int)s, n).ToArray()]);
    }

    /// <summary>Wycinek [t0, t1] z próbek otwartego pliku (czas 0 = początek pliku), przycięty do
    /// pliku; null, gdy zakres go omija.</summary>
    public static Fragment? FromFile(float[] x, int fs, double t0, double t1, string name)
    {
        var (i0, i1) = Span(x.Length, fs, t0, t1);
        if (i1 <= i0) return null;
        var pcm = new short[i1 - i0];
        for (long i = i0; i < i1; i++)
            pcm[i - i0] = (short)Math.Clamp(Math.Round(x[i] * 32767.0), short.MinValue, short.MaxValue);
        return new Fragment(pcm, fs, (double)i0 / fs, name);
    }

    /// <summary>Wycinek [t0, t1] czasu sesji z nagrania WAV 16 bit, którego pierwsza próbka leży
    /// w czasie sesji offsetS (z wielu kanałów bierze pierwszy); null, gdy pliku nie da się czytać
    /// albo zakres go omija.</summary>
    public static Fragment? FromWav(string path, double offsetS, double t0, double t1)
    {
        try
        {
            // The recorder may still be writing this file.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new BinaryReader(f, Encoding.ASCII, leaveOpen: true);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return null;
            r.ReadUInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return null;
            int fmt = 0, channels = 0, fs = 0, bits = 0;
            while (f.Position + 8 <= f.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                long size = r.ReadUInt32();
                long next = f.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    fmt = r.ReadUInt16(); channels = r.ReadUInt16(); fs = r.ReadInt32();
                    r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                }
                else if (id == "data")
                {
                    if (fmt != 1 || bits != 16 || channels < 1 || fs <= 0) return null;
                    // A data size of 0 or one past the end (a recording still open, or cut short)
                    // means: up to the end of the file.
                    long avail = f.Length - f.Position;
                    long bytes = size == 0 || size > avail ? avail : size;
                    int frame = 2 * channels;
                    var (i0, i1) = Span(bytes / frame, fs, t0 - offsetS, t1 - offsetS);
                    if (i1 <= i0) return null;
                    f.Position += i0 * frame;
                    byte[] raw = r.ReadBytes((int)((i1 - i0) * frame));
                    var pcm = new short[raw.Length / frame];
                    for (int i = 0; i < pcm.Length; i++) pcm[i] = BitConverter.ToInt16(raw, i * frame);
                    return pcm.Length == 0 ? null : new Fragment(pcm, fs, offsetS + (double)i0 / fs, Path.GetFileName(path));
                }
                f.Position = next;
            }
            return null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Indeksy próbek [i0, i1) zakresu [t0, t1] s w nagraniu o n próbkach.</summary>
    private static (long I0, long I1) Span(long n, int fs, double t0, double t1) =>
        ((long)Math.Clamp(Math.Floor(t0 * fs), 0, n), (long)Math.Clamp(Math.Ceiling(t1 * fs), 0, n));
}
