/*
 * Holds one reading of the rig and derives from it what the program shows and logs: the amateur
 * band from the frequency, a one-letter VFO name, the ADIF mode and a short display string. Band,
 * AdifMode and ToString are computed on every call from FreqHz and Mode, so they never go stale
 * against the stored values. Rig and Vfo are set by init by whoever builds the status, and stay
 * empty otherwise.
 */
namespace CwDecoder.Core;

/// <summary>
/// What the rig is now doing: frequency in Hz, mode and receive passband in Hz.
/// </summary>
public sealed record RigStatus(double FreqHz, string Mode, int PassbandHz = 0)
{
    /// <summary>
    /// The label often names the radio ("IC-7300"); empty when it doesn't
    /// say, or said nothing at all.
    /// </summary>
    public string Rig    { get; init; } = "";

    /// <summary>
    /// Which VFO the rig is on, empty when the rig doesn't say.
    /// </summary>
    public string Vfo { get; init; } = "";
    /// <summary>The band the frequency is in, or "" outside a ham band.</summary>
    public string Band
    {
        get
        {
            // Each band's lower edge is included and its upper edge is excluded: 7.0e6 gives
            // "40m", while 7.3e6 gives "" and 14.35e6 falls just outside 20m.
            var hz = FreqHz;
            if (hz >= 1.8e6    && hz < 2.0e6)    return "160m";
            if (hz >= 3.5e6    && hz < 4.0e6)    return "80m";
            if (hz >= 5.3e6    && hz < 5.45e6)   return "60m";
            if (hz >= 7.0e6    && hz < 7.3e6)    return "40m";
            if (hz >= 10.1e6   && hz < 10.15e6)  return "30m";
            if (hz >= 14.0e6   && hz < 14.35e6)  return "20m";
            if (hz >= 18.068e6 && hz < 18.168e6) return "17m";
            if (hz >= 21.0e6   && hz < 21.45e6)  return "15m";
            if (hz >= 24.89e6  && hz < 24.99e6)  return "12m";
            if (hz >= 28.0e6   && hz < 29.7e6)   return "10m";
            if (hz >= 50.0e6   && hz < 54.0e6)   return "6m";
            if (hz >= 70.0e6   && hz < 71.0e6)   return "4m";
            if (hz >= 144.0e6  && hz < 148.0e6)  return "2m";
            if (hz >= 222.0e6  && hz < 225.0e6)  return "1.25m";
            if (hz >= 420.0e6  && hz < 450.0e6)  return "70cm";
            if (hz >= 902.0e6  && hz < 928.0e6)  return "33cm";
            if (hz >= 1240.0e6 && hz < 1300.0e6) return "23cm";
            // Gaps between bands, zero, negative values and NaN all end here, since NaN fails
            // every comparison above.
            return "";
        }
    }

    /// <summary>
    /// Shared VFO names: rigs say VFOA/VFOB, MAIN/SUB, MAINA/MAINB.
    /// </summary>
    public static string VfoName(string s) => (s ?? "").Trim().ToUpperInvariant() switch
    { "VFOA" or "MAIN" or "MAINA" or "A" => "A", "VFOB" or "SUBA" or "MAINB" or "SUB" or "B" => "B", _ => "" };

    /// <summary>The mode as an ADIF MODE.</summary>
    /// <remarks>
    /// Every mode starting with "CW" (CW, CWR) is CW; the rest pass through.
    /// </remarks>
    public string AdifMode => Mode.StartsWith("CW", StringComparison.OrdinalIgnoreCase) ? "CW" : Mode;

    /// <summary>
    /// Prints the frequency in MHz to four decimals in the current culture, with CWR shown as CW-L
    /// and CW as CW-U, so 14030000 Hz in CW reads as 14.0300 MHz CW-U; other modes print as they
    /// are.
    /// </summary>
    public override string ToString() =>
        $"{FreqHz / 1e6:0.0000} MHz {(Mode == "CWR" ? "CW-L" : Mode == "CW" ? "CW-U" : Mode)}";
}
