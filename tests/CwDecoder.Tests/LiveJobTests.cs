using CwDecoder.App;
using CwDecoder.App.Engine;
using CwDecoder.Core.Kiwi;

namespace CwDecoder.Tests;

/// <summary>--live: the replayed recording through the engine, the device choice, the stop and the split files.</summary>
public class LiveJobTests
{
    const string Cq = "CQ CQ DE SP5XYZ SP5XYZ K";
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    string Wav(string text)
    {
        var pcm = Synth.Tone(text, 20).Select(v => (short)(v * 32767)).ToArray();
        string path = Path.Combine(_dir, "rec.wav");
        KiwiRecorder.WriteWav(path, pcm, 8000);
        return path;
    }

    [Fact]
    public void AReplayedRecordingPrintsItsTextAndEndsWithTheFile()
    {
        var r = Cli.Run("--live", "--replay", Wav(Cq), "--speed", "8");
        Assert.Equal(0, r.Code);
        Assert.Contains(Cq, r.Out);
        Assert.Contains("End of file.", r.Err);
    }

    [Fact]
    public void StopAfterEndsTheRunBeforeTheRecordingDoes()
    {
        var r = Cli.Run("--live", "--replay", Wav(Cq + " " + Cq + " " + Cq), "--stop-after", "0.05");
        Assert.Equal(0, r.Code);
        Assert.DoesNotContain("End of file.", r.Err);
        Assert.Contains("Done: ", r.Err);
    }

    [Fact]
    public void DevicesAreFoundByNumberThenByWholeNameThenByPartOfIt()
    {
        var devs = new List<(string Id, string Name)> { ("ALSA/tonefile", "tonefile"), ("ALSA/file", "file"), ("ALSA/default", "default") };
        Assert.Equal("", Headless.ResolveDevice(null, devs));
        Assert.Equal("ALSA/default", Headless.ResolveDevice("3", devs));
        Assert.Equal("ALSA/file", Headless.ResolveDevice("FILE", devs));
        Assert.Equal("ALSA/default", Headless.ResolveDevice("faul", devs));
        Assert.Throws<Headless.UsageException>(() => Headless.ResolveDevice("4", devs));
        Assert.Throws<Headless.UsageException>(() => Headless.ResolveDevice("mic", devs));
    }

    [Fact]
    public void SplitClosesTheFileOnTimeAndTheNextWordsOpenANewOne()
    {
        var now = new DateTime(2026, 11, 9, 19, 25, 0, DateTimeKind.Utc);
        var line = new TLine { StartUtc = now };
        var outp = new Headless.TextOut(null, _dir, 1, 0.5, 0, () => now);
        line.Words.Add(new TWord { Text = "CQ", Conf = 1 });
        outp.Push([line]);
        now = now.AddSeconds(61);
        outp.Rotate();
        line.Words.Add(new TWord { Text = "DE", Conf = 1, T0 = 61 });
        outp.Push([line]);
        outp.Dispose();
        var files = Directory.GetFiles(_dir, "cw_*.txt").Order().Select(File.ReadAllText).ToList();
        Assert.Equal(2, files.Count);
        Assert.EndsWith("CQ\n", files[0].ReplaceLineEndings("\n"));
        Assert.Contains("19:26:01Z  A  DE", files[1]);
    }
}
