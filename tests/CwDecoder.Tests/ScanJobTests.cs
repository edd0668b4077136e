using CwDecoder.Core.Scan;

namespace CwDecoder.Tests;

/// <summary>--scan through the built program on recordings with several stations.</summary>
public class ScanJobTests
{
    const string Sp = "CQ CQ DE SP5XYZ SP5XYZ K", Dl = "CQ TEST DE DL2ABC DL2ABC TEST";
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>16-bit WAV; with iq the stations are complex tones at their offsets (I left, Q right).</summary>
    string Wav(string name, int fs, int channels, bool iq, params (string Text, double Wpm, double Hz)[] st)
    {
        var tracks = st.Select(s => (s.Hz, Env: Synth.Marks(s.Text, s.Wpm))).ToList();
        int n = (int)((tracks.Max(t => t.Env[^1].Off) + 1) * fs);
        var rnd = new Random(3);
        using var w = new BinaryWriter(File.Create(Path.Combine(_dir, name)));
        w.Write("RIFF"u8); w.Write(36 + n * channels * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1);
        w.Write((short)channels); w.Write(fs); w.Write(fs * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(n * channels * 2);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / fs, a = 0, b = 0;
            foreach (var (hz, env) in tracks)
                if (env.Any(m => t >= m.On && t < m.Off)) { a += 0.3 * Math.Cos(2 * Math.PI * hz * t); b += 0.3 * Math.Sin(2 * Math.PI * hz * t); }
            for (int c = 0; c < channels; c++)
                w.Write((short)(((iq && c == 1 ? b : a) + 0.01 * (rnd.NextDouble() - 0.5)) * 32767));
        }
        return Path.Combine(_dir, name);
    }

    [Fact]
    public void EveryStationOfAudioAndSdrRecordingsBecomesAConversation()
    {
        string a = Wav("a.wav", 8000, 1, false, (Sp, 18, 550), (Dl, 25, 900));
        var r = Cli.Run("--scan", a);
        Assert.Equal(0, r.Code);
        Assert.Contains("conversations: 2", r.Out);
        string json = File.ReadAllText(Path.Combine(_dir, "a_scan", "conversations.json"));
        Assert.Contains("\"SP5XYZ\"", json);
        Assert.Contains("\"DL2ABC\"", json);

        string iq = Wav("iq_7030kHz.wav", 48000, 2, true, (Sp, 20, -5000), (Dl, 25, 2000));
        string outDir = Path.Combine(_dir, "R");
        Assert.Equal(0, Cli.Run("--scan", a, iq, "--out", outDir, "--conversations", "txt", "--threads", "3").Code);
        Assert.True(File.Exists(Path.Combine(outDir, "a", "conversations.json")));
        var talks = Directory.GetFiles(Path.Combine(outDir, "iq_7030kHz", "conversations")).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, talks.Count);
        Assert.StartsWith("iq_7030kHz_7025.00kHz", talks[0]);
        // each station's whole text, with the signals read on three threads
        Assert.Contains(Sp, File.ReadAllText(Path.Combine(outDir, "iq_7030kHz", "conversations", talks[0]!)));
        Assert.StartsWith("iq_7030kHz_7032.00kHz", talks[1]);
        Assert.Contains(Dl, File.ReadAllText(Path.Combine(outDir, "iq_7030kHz", "conversations", talks[1]!)));
    }

    [Fact]
    public void StereoIsSdrOnlyWithACentreOrAWideRateAndTheRangeMustMeetIt()
    {
        using (var f = IqFile.Open(Wav("plain.wav", 8000, 2, false, ("E", 20, 600)))) Assert.False(f.Info.IsIq);
        string named = Wav("sdr_7030kHz.wav", 48000, 2, true, ("E", 20, 1000));
        using (var f = IqFile.Open(named)) { Assert.True(f.Info.IsIq); Assert.Equal(7_030_000, f.Info.CenterHz); }
        Assert.Throws<InvalidDataException>(() => IqFile.Open(Wav("wide.wav", 96000, 2, true, ("E", 20, 1000))).Dispose());
        Assert.Throws<InvalidDataException>(() => IqFile.Open(Wav("mono.wav", 8000, 1, false, ("E", 20, 600)), sdr: true).Dispose());
        var r = Cli.Run("--scan", named, "--range", "7100-7200");
        Assert.Equal(2, r.Code);
        Assert.Contains("outside the recording (7006.0-7054.0 kHz)", r.Err);
        File.Copy(named, Path.ChangeExtension(named, ".mp3"));
        Assert.Contains("--scan reads .wav files only", Cli.Run("--scan", Path.ChangeExtension(named, ".mp3")).Err);
    }
}
