/*
 * Holds the collection server's size caps for analysis uploads and checks a file size against them
 * before it is saved or zipped. Parse reads the "analysis" object from the shared settings
 * document and keeps every cap within 95 MB, using the collector maximum when a value is absent.
 * LimitMb and Check then choose the tester cap, the regular maximum, or the smaller free cap for
 * non-tester SDR uploads.
 */
namespace CwDecoder.Core.Samples;

using System;
using System.Text.Json;

/// <summary>
/// What the analysis server currently accepts, from its settings page. One
/// record per coverage upload, fetched when the SDR page opens so a full or
/// closed server is reported before a long recording instead of after.
/// </summary>
public sealed record AnalysisUploadConfig(bool Sdr, int FreeMb, int MaxMb, int TesterMaxMb)
{
    /// <summary>Used against hosts that predate this endpoint: the old limits.</summary>
    public static readonly AnalysisUploadConfig Default = new(false, 15, 25, 25);

    /// <summary>
    /// Reads the collector-shared document. A missing or partial "analysis"
    /// object keeps the old behaviour rather than turning every upload off
    /// at once.
    /// </summary>
    public static AnalysisUploadConfig Parse(JsonElement r, int collectorMax)
    {
        // With no usable "analysis" object, SDR stays off and both caps follow the collector
        // maximum, held to 95: a collectorMax of 200 gives 95, and 20 gives 20.
        if (!r.TryGetProperty("analysis", out var a) || a.ValueKind != JsonValueKind.Object)
            return Default with { MaxMb = Math.Min(collectorMax, AnalysisTrim.HardLimitMb), TesterMaxMb = Math.Min(collectorMax, AnalysisTrim.HardLimitMb) };
        const int Cap = 95;   // the collector's hard ceiling; a dump over this is unserveable at any setting
        // A present integer is clamped to 1..95, while an absent or non-integer field takes its
        // default held only to 95, so a collectorMax of 0 yields a zero cap.
        int I(string k, int d) => a.TryGetProperty(k, out var v) && v.TryGetInt32(out var n)
            ? Math.Clamp(n, 1, Cap)
            : Math.Min(d, Cap);
        int max = I("max_mb", collectorMax);
        // The tester cap never falls below the regular one: max_mb 40 with tester_max_mb 30 gives
        // a tester cap of 40, and a missing tester_max_mb gives 95.
        return new(
            a.TryGetProperty("sdr", out var s) && s.ValueKind == JsonValueKind.True,
            I("free_mb", 15), max,
            Math.Max(max, I("tester_max_mb", Cap)));
    }

    /// <summary>The cap this client is held to right now.</summary>
    public int LimitMb(bool tester, bool sdr) => tester ? TesterMaxMb : (sdr ? Math.Min(FreeMb, MaxMb) : MaxMb);
}

/// <summary>
/// Runs <b>before</b> the file is saved or zipped, so refusing one costs a
/// second of work rather than a 25 MB roundtrip.
/// </summary>
public static class AnalysisUploadRules
{
    public static AnalysisGate Check(AnalysisUploadConfig c, bool tester, bool sdr, long bytes)
    {
        // Sizes are in mebibytes, so 16,777,216 bytes is exactly 16.0.
        double mb = bytes / 1048576.0;
        // The SDR switch is checked first and applies to testers too.
        if (sdr && !c.Sdr)
            return AnalysisGate.SdrOff;
        // For a non-tester SDR upload the limit is the smaller of the free and regular caps: with
        // FreeMb 15, a 16 MB file is refused here even under a 25 MB MaxMb.
        if (sdr && !tester && mb > Math.Min(c.FreeMb, c.MaxMb))
            return AnalysisGate.SdrTestersOnly;
        if (mb > (tester ? c.TesterMaxMb : c.MaxMb))
            return AnalysisGate.TooBig;
        return AnalysisGate.Ok;
    }
}
