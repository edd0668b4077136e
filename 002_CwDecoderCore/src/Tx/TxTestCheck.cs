/*
 * Prepares the on-air CW test against the Sydanix station. Rig compares the rig's reported
 * frequency and mode with the wanted frequency and returns the first problem it finds. Suggest
 * picks a band from the grid distance and from whether the sun is below the horizon at the
 * midpoint. SuggestKhz gives a frequency on that band, and BandOfRig matches a rig frequency to a
 * test band.
 */
namespace CwDecoder.Core.Tx;

/// <summary>
/// Pre-check of the TX CW test: before the start it checks whether the rig is on the
/// wanted frequency and in CW.
/// </summary>
public static class TxTestCheck
{
    public enum Problem { None, Unknown, OtherBand, Away, NotCw }

    /// <summary>More than 1 kHz from the wanted frequency = away from it.</summary>
    public const double ToleranceKhz = 1.0;
    /// <summary>More than 300 kHz from the wanted frequency = on another band.</summary>
    public const double OtherBandKhz = 300.0;

    /// <summary>Sydanix station's QTH locator.</summary>
    public const string SydanixGrid = "KO13ae";

    /// <summary>
    /// Checks the rig's frequency and mode against the wanted frequency.
    /// No or a non-positive frequency gives Unknown; an empty mode is not checked.
    /// </summary>
    public static Problem Rig(double? rigKhz, string? rigMode, double wantKhz)
    {
        // A missing, zero or negative frequency is Unknown before any other check.
        if (rigKhz is not { } khz || khz <= 0) return Problem.Unknown;
        double diff = Math.Abs(khz - wantKhz);
        // Distance is checked before mode, so a rig 300 kHz or more away reports OtherBand even
        // when it is not in CW; with a wanted 7030 kHz, 7031.5 gives Away and 14030 gives
        // OtherBand.
        if (diff > OtherBandKhz) return Problem.OtherBand;
        if (diff > ToleranceKhz) return Problem.Away;
        // Any mode starting with "CW", such as "CW-R", passes.
        if (!string.IsNullOrEmpty(rigMode) && !rigMode.StartsWith("CW", StringComparison.OrdinalIgnoreCase))
            return Problem.NotCw;
        return Problem.None;
    }

    /// <summary>
    /// Suggests a band from the distance to the Sydanix station and daylight at the midpoint:
    /// at night 80 m below 800 km, else 40 m; by day 40 m below 1500 km, else 20 m.
    /// Null if the locator is invalid or no distance is known.
    /// </summary>
    public static (double Km, bool Night, string Band)? Suggest(string myGrid, DateTime utc)
    {
        if (!Maidenhead.IsGrid(myGrid.Trim())) return null;
        if (Maidenhead.Distance(myGrid.Trim(), SydanixGrid) is not { } d) return null;
        var mine = Maidenhead.Center(myGrid.Trim());
        var sydanix = Maidenhead.Center(SydanixGrid);
        // The midpoint is the plain average of the two locator centres' latitudes and longitudes,
        // and night means the sun's elevation there is negative.
        bool night = SunElevationDeg((mine.Lat + sydanix.Lat) / 2, (mine.Lon + sydanix.Lon) / 2, utc) < 0;
        // For example, 600 km at night gives "80 m", and 1200 km by day gives "40 m".
        string band = night ? (d.Km < 800 ? "80 m" : "40 m") : (d.Km < 1500 ? "40 m" : "20 m");
        return (d.Km, night, band);
    }

    /// <summary>Suggested CW frequency [kHz] on a band; 7035 for any other band.</summary>
    public static double SuggestKhz(string band) => band switch
    {
        "160 m" => 1825, "80 m" => 3555, "30 m" => 10125,
        "20 m" => 14055, "17 m" => 18080, "15 m" => 21050,
        "12 m" => 24900, "10 m" => 28050, _ => 7035,
    };

    /// <summary>Test band of a rig frequency (matched by RigStatus.Band, e.g. "20m").</summary>
    public static SydanixBand? BandOfRig(double khz)
    {
        // Kilohertz are turned into Hz for RigStatus, and spaces are removed from the band name so
        // that "20 m" matches "20m"; a frequency that matches no band gives null.
        return TxTestTexts.Bands.FirstOrDefault(b => new RigStatus(khz * 1000, "CW", 0).Band == b.Name.Replace(" ", ""));
    }

    /// <summary>Sun elevation [°] at a place and time, from an approximate solar position since J2000.</summary>
    public static double SunElevationDeg(double latDeg, double lonDeg, DateTime utc)
    {
        // d is the number of days since noon UTC on 1 January 2000, and it is negative for earlier
        // times.
        double d = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double rad = Math.PI / 180;
        double m = (357.529 + 0.98560028 * d) * rad;                       // mean anomaly
        double l = (280.459 + 0.98564736 * d + 1.915 * Math.Sin(m) + 0.020 * Math.Sin(2 * m)) * rad; // ecliptic longitude
        double eps = (23.439 - 0.00000036 * d) * rad;                      // obliquity of the ecliptic
        double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(l), Math.Cos(l));  // right ascension
        double dec = Math.Asin(Math.Sin(eps) * Math.Sin(l));               // declination

        // The hour angle is not wrapped into one turn, but the cosine below makes a full turn
        // either way give the same result.
        double gmst = (18.697374558 + 24.06570982441908 * d) % 24;  // sidereal time [h]
        double hour = gmst * 15 * rad + lonDeg * rad - ra;          // hour angle
        double lat = latDeg * rad;
        // The result is the standard altitude formula, in degrees from -90 to 90.
        return Math.Asin(Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(hour)) / rad;
    }
}

/// <summary>Band of the TX test with its frequency range [kHz].</summary>
public sealed record SydanixBand(string Name, double FromKhz, double ToKhz)
{
    /// <summary>
    /// Both range ends are inclusive.
    /// </summary>
    public bool Contains(double khz) => khz >= FromKhz && khz <= ToKhz;
}
