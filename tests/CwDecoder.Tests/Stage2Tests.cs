using CwDecoder.Core;

namespace CwDecoder.Tests;

public class Stage2Tests
{
    static Stage2 Decoder(Stage2.Config? cfg = null) => new(
        CharLm.Load(Path.Combine(Synth.ModelDir, "char_lm.json")),
        Vocab.Load(Path.Combine(Synth.ModelDir, "vocab.json")), cfg ?? new Stage2.Config());

    [Theory]
    [InlineData("CQ CQ DE SP5XYZ SP5XYZ K", 20)]
    [InlineData("R TNX FER CALL UR RST 599 599 = NAME JAN QTH WARSZAWA = 73 K", 28)]
    public void KeyRowsOfAKnownTextDecodeBackToIt(string text, double wpm)
    {
        var (key, conf, freq) = Synth.Rows(text, wpm);
        Assert.Equal(text, Decoder().Decode(key, conf, freq).Text);
    }
}
