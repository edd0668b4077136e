namespace CwDecoder.Core;

/// <summary>Spot z klastra/sieci.</summary>
public sealed record Spot(string Call, double FreqKhz, DateTime TimeUtc, string Source, string Info = "");
