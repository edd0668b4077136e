namespace CwDecoder.Tests;

public class CliTests
{
    [Fact]
    public void HelpVersionAndUsageErrorsAnswerWithTheirExitCodes()
    {
        var help = Cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("--live", help.Out);
        var ver = Cli.Run("--version");
        Assert.Equal(0, ver.Code);
        Assert.StartsWith("CW Decoder ", ver.Out);
        var bad = Cli.Run("--file", "x.wav", "--no-such-option");
        Assert.Equal(2, bad.Code);
        var both = Cli.Run("--live", "--file", "x.wav");
        Assert.Equal(2, both.Code);
        Assert.Contains("either --live or --file", both.Err);
    }
}
