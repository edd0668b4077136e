/*
 * Reads a whole audio file as mono floats in ±1: WAV (and RF64) through IqFile, FLAC through the
 * project's own FlacReader, MP3 through NLayer. Channels are averaged.
 */
using CwDecoder.Core.Factory;
using CwDecoder.Core.Scan;

namespace CwDecoder.Core;

/// <summary>Plik dźwiękowy jako mono.</summary>
public static class AudioFile
{
    /// <summary>Rozszerzenia, które program czyta.</summary>
    public static readonly string[] Extensions = [".wav", ".mp3", ".flac"];

    public static (float[] Samples, int Rate) ReadMono(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".flac" || FlacReader.IsFlac(path))
        {
            var (d, fs) = FlacReader.ReadMono(path);
            return (Array.ConvertAll(d, v => (float)v), fs);
        }
        if (ext == ".mp3") return ReadMp3(path);
        using var f = IqFile.Open(path, sdr: false);
        if (f.Info.Frames > int.MaxValue) throw new InvalidDataException("plik za długi");
        var x = new float[f.Info.Frames];
        int n = f.Read(0, x, Span<float>.Empty);
        return (n < x.Length ? x[..n] : x, f.Info.SampleRate);
    }

    static (float[], int) ReadMp3(string path)
    {
        using var mp3 = new NLayer.MpegFile(path);
        int ch = Math.Max(1, mp3.Channels);
        var o = new List<float>();
        var buf = new float[8192 * ch];
        int n;
        while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0)
            for (int k = 0; k + ch <= n; k += ch)
            {
                float s = 0;
                for (int c = 0; c < ch; c++) s += buf[k + c];
                o.Add(s / ch);
            }
        return (o.ToArray(), mp3.SampleRate);
    }
}
