using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Samples;

namespace CwDecoder.Tests;

public class CoreRulesTests
{
    static double Hz(float[] x, int fs)
    {
        int z = 0;
        for (int i = 1; i < x.Length; i++) if ((x[i - 1] < 0) != (x[i] < 0)) z++;
        return z * fs / 2.0 / x.Length;
    }

    [Fact]
    public void ResamplingKeepsTheToneAndTheStreamMatchesTheWholeBuffer()
    {
        var x = new float[48000];
        for (int i = 0; i < x.Length; i++) x[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 600 * i / 48000.0) + 0.3 * Math.Sin(2 * Math.PI * 7000 * i / 48000.0));
        var y = Resampler.Resample(x, 48000, 8000);
        Assert.Equal(8000, y.Length);
        Assert.InRange(Hz(y[200..^200], 8000), 599, 601);      // 7 kHz is above 4 kHz and must not fold back
        var rs = new StreamResampler(48000, 8000);
        var parts = Enumerable.Range(0, 48).SelectMany(k => rs.Feed(x.AsSpan(k * 1000, 1000))).ToArray();
        for (int i = 200; i < parts.Length - 200; i++) Assert.Equal(y[i], parts[i], 4);
    }

    [Theory]
    [InlineData("SP5XYZ", true, false)]
    [InlineData("DL1ABC/P", true, false)]
    [InlineData("TU5NN", true, true)]
    [InlineData("UR5NN", true, true)]
    [InlineData("599", false, false)]
    [InlineData("QRZ", false, false)]
    public void CallShapeAndGluedAbbreviations(string w, bool call, bool glued)
    {
        Assert.Equal(call, Calls.IsCall(w));
        Assert.Equal(glued, Calls.GluedAbbrev(w));
    }

    [Fact]
    public void AudioFilesReadAsMonoFromWavAndFlac()
    {
        var pcm = new short[8000];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(16000 * Math.Sin(2 * Math.PI * 700 * i / 8000.0));
        var dir = Directory.CreateTempSubdirectory().FullName;
        KiwiRecorder.WriteWav(Path.Combine(dir, "a.wav"), pcm, 8000);
        File.WriteAllBytes(Path.Combine(dir, "a.flac"), Flac.Encode(pcm, 8000));
        foreach (var f in new[] { "a.wav", "a.flac" })
        {
            var (x, fs) = AudioFile.ReadMono(Path.Combine(dir, f));
            Assert.Equal(8000, fs);
            Assert.Equal(pcm.Length, x.Length);
            Assert.Equal(pcm[123] / 32768.0, x[123], 3);
        }
        Assert.ThrowsAny<Exception>(() => AudioFile.ReadMono(Path.Combine(dir, "missing.wav")));
    }
}
