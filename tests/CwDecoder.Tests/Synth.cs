using CwDecoder.Core;
using CwDecoder.Core.Kiwi;

namespace CwDecoder.Tests;

/// <summary>Known Morse texts turned into what the decoder reads: per-frame rows or audio.</summary>
static class Synth
{
    /// <summary>The repository's models folder (stand-in network, vocab, char LM).</summary>
    public static string ModelDir
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "models", "cwnet.onnx"))) return Path.Combine(d.FullName, "models");
            throw new DirectoryNotFoundException("models");
        }
    }

    /// <summary>Key-down intervals (s) of a text at a speed, starting after a lead-in.</summary>
    public static List<(double On, double Off)> Marks(string text, double wpm, double lead = 1.0)
    {
        double dot = 1.2 / wpm, t = lead;
        var marks = new List<(double, double)>();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var ch in word)
            {
                foreach (var e in Morse.Table[ch])
                {
                    double len = e == '-' ? 3 * dot : dot;
                    marks.Add((t, t + len));
                    t += len + dot;
                }
                t += 2 * dot;
            }
            t += 4 * dot;
        }
        return marks;
    }

    /// <summary>Per-2 ms-frame key, confidence (dB) and tone rows for a text.</summary>
    public static (double[] Key, double[] Conf, double[] Freq) Rows(string text, double wpm)
    {
        var marks = Marks(text, wpm);
        int n = (int)((marks[^1].Off + 1.0) / 0.002);
        var key = new double[n];
        var rnd = new Random(1);
        for (int i = 0; i < n; i++) key[i] = 0.04 + 0.02 * rnd.NextDouble();
        foreach (var (on, off) in marks)
            for (int i = (int)(on / 0.002); i < Math.Min(n, (int)(off / 0.002)); i++) key[i] = 0.94 + 0.04 * rnd.NextDouble();
        return (key, Enumerable.Repeat(15.0, n).ToArray(), Enumerable.Repeat(600.0, n).ToArray());
    }

    /// <summary>A keyed tone with 5 ms edges.</summary>
    public static float[] Tone(string text, double wpm, int fs = 8000, double hz = 600, double amp = 0.5)
    {
        var marks = Marks(text, wpm);
        var x = new float[(int)((marks[^1].Off + 1.0) * fs)];
        foreach (var (on, off) in marks)
            for (int i = (int)(on * fs); i < Math.Min(x.Length, (int)(off * fs)); i++)
            {
                double t = (double)i / fs, edge = Math.Min(1, Math.Min(t - on, off - t) / 0.005);
                x[i] = (float)(amp * edge * Math.Sin(2 * Math.PI * hz * t));
            }
        return x;
    }

    /// <summary>8 kHz mono 16-bit WAV: each over (text, speed, tone, start s) keyed with 5 ms edges, a little noise,
    /// <paramref name="tail"/> seconds after the last mark.</summary>
    public static string Overs(string path, double tail, params (string Text, double Wpm, double Hz, double At)[] overs)
    {
        var marks = overs.Select(o => (o.Hz, M: Marks(o.Text, o.Wpm, o.At))).ToList();
        var x = new double[(int)((marks.Max(m => m.M[^1].Off) + tail) * 8000)];
        foreach (var (hz, m) in marks)
            foreach (var (on, off) in m)
                for (int i = (int)(on * 8000); i < (int)(off * 8000); i++)
                    x[i] += 0.3 * Math.Min(1, Math.Min(i / 8000.0 - on, off - i / 8000.0) / 0.005) * Math.Sin(2 * Math.PI * hz * i / 8000);
        var rnd = new Random(5);
        KiwiRecorder.WriteWav(path, x.Select(v => (short)((v + 0.01 * (rnd.NextDouble() - 0.5)) * 32767)).ToArray(), 8000);
        return path;
    }
}
