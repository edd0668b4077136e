/*
 * Carries station and contact data for macro fields as an immutable record. Text fields left unset
 * stay empty strings, not null.
 */
namespace CwDecoder.Core.Tx;

/// <summary>Dane stacji i łączności podstawiane do makr.</summary>
public sealed record MacroContext
{
    public string HisCall { get; init; } = "";
    public string HisName { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public string MyCall { get; init; } = "";
    public string MyName { get; init; } = "";
    public string MyQth { get; init; } = "";
    public string MyGrid { get; init; } = "";
    public string MyRig { get; init; } = "";
    public string MyAntenna { get; init; } = "";
    public string MyPower { get; init; } = "";
    public string MyCountry { get; init; } = "";
    public string MyAddInfo { get; init; } = "";
    public string StxString { get; init; } = "";
    public string SrxString { get; init; } = "";
    public int Cut { get; init; }
    public double FreqHz { get; init; }
    /// <summary>
    /// Read from the clock when an instance is created; a copy made with "with" keeps the
    /// original's time.
    /// </summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;
}
