using CwDecoder.Core.Kiwi;

namespace CwDecoder.Tests;

/// <summary>--file through the built program, on Morse recordings the tests make.</summary>
public class FileJobTests
{
    const string Cq = "CQ CQ DE SP5XYZ SP5XYZ K", Reply = "R TNX FER CALL UR RST 599 599 = NAME JAN QTH WARSZAWA = 73 K";
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    string Wav(string name, string text, double wpm, double padS = 0)
    {
        var x = Synth.Tone(text, wpm);
        var pcm = new short[x.Length + (int)(padS * 8000)];
        for (int i = 0; i < x.Length; i++) pcm[pcm.Length - x.Length + i] = (short)(x[i] * 32767);
        string path = Path.Combine(_dir, name);
        KiwiRecorder.WriteWav(path, pcm, 8000);
        return path;
    }

    [Fact]
    public void TwoFilesDecodeToOneTextFileEachAndStartSetsTheTimes()
    {
        string a = Wav("a.wav", Cq, 20), b = Wav("b.wav", Reply, 28), outDir = Path.Combine(_dir, "out");
        var r = Cli.Run("--file", a, b, "--out", outDir);
        Assert.Equal(0, r.Code);
        Assert.Contains(Cq, File.ReadAllText(Path.Combine(outDir, "a.txt")));
        Assert.Contains(Reply, File.ReadAllText(Path.Combine(outDir, "b.txt")));
        var one = Cli.Run("--file", a, "--start", "2026-11-09T19:25:00Z", "--tone", "600", "--width", "200");
        Assert.StartsWith("2026-11-09 19:25:0", one.Out);
        Assert.Contains(Cq, one.Out);
    }

    [Fact]
    public void BadPathsStopAtOnceAndAFailingFileLeavesTheOthers()
    {
        string a = Wav("a.wav", Cq, 20), bad = Path.Combine(_dir, "bad.wav"), ogg = Path.Combine(_dir, "x.ogg");
        File.WriteAllText(bad, "not audio");
        File.WriteAllText(ogg, "");
        var missing = Cli.Run("--file", a, Path.Combine(_dir, "none.wav"));
        Assert.Equal(2, missing.Code);
        Assert.Contains("file not found", missing.Err);
        Assert.Equal("", missing.Out);
        Assert.Equal(2, Cli.Run("--file", ogg).Code);
        Assert.Equal(2, Cli.Run("--file", a, a, "--out", Path.Combine(_dir, "x.txt")).Code);
        var mixed = Cli.Run("--file", bad, a);
        Assert.Equal(1, mixed.Code);
        Assert.Contains("bad.wav: ", mixed.Err);
        Assert.Contains(Cq, mixed.Out);
    }

    [Fact]
    public void AnExchangeBecomesOneAdifCandidateForMyCall()
    {
        string a = Wav("qso.wav", "SP9ABC DE SP5XYZ UR RST 579 579 NAME JAN K", 20), adi = Path.Combine(_dir, "log.adi");
        var r = Cli.Run("--file", a, "--adif", adi, "--mycall", "sp9abc", "--freq", "7025");
        Assert.Equal(0, r.Code);
        Assert.Contains("ADIF: 1 QSO candidates", r.Err);
        string log = File.ReadAllText(adi);
        Assert.Contains("<CALL:6>SP5XYZ", log);
        Assert.Contains("<BAND:3>40m", log);
        Assert.Contains("<RST_RCVD:3>579", log);
    }

    [Fact]
    public void AFileOverTenMinutesGoesThroughTheLivePipeline()
    {
        string a = Wav("long.wav", Cq, 20, 600);
        var r = Cli.Run("--file", a);
        Assert.Equal(0, r.Code);
        Assert.Contains("100%", r.Err);      // progress is shown only by the long path
        Assert.Contains("SP5XYZ SP5XYZ K", r.Out);
    }
}
