/*
 * Selects remote receivers for a frequency by first classing the time at the locator's centre as
 * day, twilight or night, then mapping frequency and that class to a distance window in km. Pick
 * gates the candidates and measures each one's distance and bearing from the locator. It then
 * spreads its picks across log-distance slices and compass directions. The other methods are pure
 * helpers, and no state is shared, so calls may come in any order.
 */
using static System.Math;

namespace CwDecoder.Core.Kiwi;

/// <summary>
/// Picks the best KiwiSDRs for a given frequency and UTC date/time.
///
/// Selection logic:
///
///   1. Hard gates: the receiver must cover the frequency, be free, not be in
///      the skip set and not be marked bad by the ranking.
///   2. SNR quality gate: drop receivers with reported snr >= 0 and snr &lt; MinSnr.
///      Only fall back to the unfiltered pool if it leaves fewer than 'count'.
///   3. Distance window [mn,mx] by band and day part; if it holds fewer than
///      'count' receivers, the wider window [0.5*mn, 1.5*mx] is used.
///   4. Log-distance slices over the window, each sorted best-first by
///      ranking score, then by distance. Slices are visited near, far, next
///      near, next far, ... in rounds, picking the first unused receiver that
///      is at least minSepDeg away in bearing from every pick so far.
///   5. Any slice with no pick afterwards gets its best unused receiver
///      inserted near the front of the list.
///   6. Remaining in-window receivers are appended in distance order.
///
/// Returned as (receiver, km) in pick order, truncated to 'count'.
/// </summary>
public static class KiwiPicker
{
    /// <summary>Minimum acceptable reported snr: reported snr >= 0 and snr &lt; MinSnr is "weak".</summary>
    public const int MinSnr = 25;

    /// <summary>
    /// Window uses these values to choose distances, and Pick passes their string form to the
    /// ranking's Score.
    /// </summary>
    public enum DayPart { Day, Twilight, Night }

    /// <summary>
    /// Day/twilight/night part. With a latitude the sun's elevation decides;
    /// without one, the approximate local solar time from the longitude.
    /// </summary>
    public static DayPart PartOf(DateTime utc, double lon, double lat = double.NaN)
    {
        // NaN means "no latitude"; any real latitude, even 0, takes the sun-elevation path.
        if (!double.IsNaN(lat))
        {
            var elev = SunElevation(utc, lat, lon);
            // The sun at least 5 degrees up counts as day, down to 10 degrees below the horizon as
            // twilight, and lower as night.
            if (elev >= 5) return DayPart.Day;
            if (elev >= -10) return DayPart.Twilight;
            return DayPart.Night;
        }
        var tt = utc.TimeOfDay;
        // Each 15 degrees east adds one hour. The double modulo keeps negative results inside
        // [0,24): 02:00 UTC at lon -60 gives -2, then 22, which is night.
        double localSolar = (((tt.TotalHours + lon / 15.0) % 24) + 24) % 24;
        if (localSolar is >= 8 and < 16) return DayPart.Day;
        if (localSolar is >= 5 and < 8 or >= 16 and < 19) return DayPart.Twilight;
        return DayPart.Night;
    }

    /// <summary>Day part at the centre of a Maidenhead locator; an invalid
    /// locator falls back to local solar time at longitude 0.</summary>
    public static DayPart PartAt(DateTime utc, string locator)
    {
        // An invalid locator passes no latitude, so the clock-based path runs at longitude 0.
        if (!Maidenhead.IsGrid(locator)) return PartOf(utc, 0);
        var (mlat, mlon) = Maidenhead.Center(locator);
        return PartOf(utc, mlon, mlat);
    }

    /// <summary>Simplified solar elevation (NOAA low-precision) in degrees at the
    /// given UTC instant and earth coords, enough for a day/twilight/night bucket.</summary>
    public static double SunElevation(DateTime utc, double lat, double lon)
    {
        double hour = utc.TimeOfDay.TotalHours;
        // This is the fractional year in radians, offset so that noon UTC falls on the whole day
        // number.
        double gamma = 2 * PI / 365 * (utc.DayOfYear - 1 + (hour - 12) / 24);
        // decl is the solar declination in radians; eqt below is the equation of time in minutes.
        double decl = 0.006918 - 0.399912 * Cos(gamma) + 0.070257 * Sin(gamma)
                    - 0.006758 * Cos(2 * gamma) + 0.000907 * Sin(2 * gamma)
                    - 0.002697 * Cos(3 * gamma) + 0.00148 * Sin(3 * gamma);
        double eqt = 229.18 * (0.000075 + 0.001868 * Cos(gamma) - 0.032077 * Sin(gamma)
                   - 0.014615 * Cos(2 * gamma) - 0.040849 * Sin(2 * gamma));
        // hour angle: (true solar time in minutes) / 4 - 180 degrees, in radians.
        double t = (hour * 60 + eqt + 4 * lon) / 4;
        double ha = (t - 180) * PI / 180;
        double latR = lat * PI / 180;
        // Clamp keeps rounding just beyond ±1 from making Asin return NaN.
        double elev = Asin(Clamp(Sin(latR) * Sin(decl) + Cos(latR) * Cos(decl) * Cos(ha), -1, 1));
        return elev * 180 / PI;
    }

    /// <summary>
    /// Useful distance window (km, [mn,mx]) for a frequency and day part.
    /// </summary>
    public static (double mn, double mx) Window(double hz, DayPart part)
    {
        double f = hz / 1e6;
        (int, int) w;
        // Band edges are 4.5, 8, 12 and 16 MHz. For example, 7.0 MHz at night gives (400, 2000)
        // km, while below 4.5 MHz by day the lower bound is 0.
        if (f < 4.5) w = part == DayPart.Day ? (0, 400) : part == DayPart.Twilight ? (50, 900) : (150, 1800);
        else if (f < 8) w = part == DayPart.Day ? (50, 900) : part == DayPart.Twilight ? (200, 1300) : (400, 2000);
        else if (f < 12) w = part == DayPart.Day ? (300, 1500) : part == DayPart.Twilight ? (400, 2000) : (500, 2500);
        else if (f < 16) w = part == DayPart.Day ? (1000, 3500) : part == DayPart.Twilight ? (1000, 4000) : (1000, 5000);
        else w = (800, 5000);   // 16 MHz and above
        return (w.Item1, w.Item2);
    }

    /// <summary>Great-circle bearing from local (la1,lo1) to remote (la2,lo2), 0-360 degrees.</summary>
    public static double Bearing(double la1, double lo1, double la2, double lo2)
    {
        const double d = PI / 180;
        double a1 = la1 * d, a2 = la2 * d, dl = (lo2 - lo1) * d;
        double x = Sin(dl) * Cos(a2);
        double y = Cos(a1) * Sin(a2) - Sin(a1) * Cos(a2) * Cos(dl);
        // Atan2 yields -180..180 degrees; adding 360 and taking the modulo maps this to [0,360),
        // so -90 becomes 270.
        return (Atan2(x, y) / d + 360) % 360;
    }

    private static double AngleDiff(double a, double b)
    {
        // This is the smallest angle between two bearings, in [0,180]: 350 and 10 give 340, which
        // becomes 20.
        double d = Abs(a - b) % 360;
        return d > 180 ? 360 - d : d;
    }

    /// <summary>
    /// Round-robin over log-distance slices with a minimum bearing separation,
    /// then slice filling and an in-window append.
    /// Returns (receiver, km) in pick order.
    /// </summary>
    public static List<(KiwiReceiver r, double km)> Pick(IEnumerable<KiwiReceiver> all,
        string locator, double hz, int count,
        ISet<string>? skip = null, DateTime? utc = null, double minSepDeg = 50, KiwiRanking? ranking = null,
        double farScale = 1.0)
    {
        // An invalid locator yields an empty list rather than an error.
        if (!Maidenhead.IsGrid(locator)) return [];
        var (la, lo) = Maidenhead.Center(locator);
        // The same instant drives both the day part and ranking.IsBad.
        var now = utc ?? DateTime.UtcNow;
        var part = PartOf(now, lo, la);
        var (mn, mx) = Window(hz, part);
        // stretch the whole distance window.
        mn *= farScale; mx *= farScale;

        // The skip set is matched against r.ToString(). Comparing with true means a null skip set
        // excludes nothing.
        var cand = all.Where(r => r.Covers(hz) && r.Free && !(skip?.Contains(r.ToString()) == true))
                      .Where(r => ranking == null || !ranking.IsBad(r, now))
                      .ToList();
        // snr quality gate: a receiver that reports an snr below MinSnr is
        // dropped. Unknown snr (negative) is never dropped. Only fall back to
        // the unfiltered pool if the gate leaves fewer than 'count' candidates.
        var strong = cand.Where(r => r.Snr < 0 || r.Snr >= MinSnr).ToList();
        // With count 5 and only 3 strong out of 10, all 10 are kept, weak ones included.
        if (strong.Count >= count) cand = strong;
        // The list is sorted by ascending km, so the in-window lists and the final append come out
        // nearest first.
        var exact = cand.Select(r => (r, km: KiwiList.Km(la, lo, r.Lat, r.Lon),
                                         brg: Bearing(la, lo, r.Lat, r.Lon)))
                        .OrderBy(x => x.km).ToList();

        var band = KiwiRanking.BandOf(hz);
        var inWin = exact.Where(x => x.km >= mn && x.km <= mx)
                         .ToList();
        var inWinB = exact.Where(x => x.km >= mn / 2 && x.km <= mx * 1.5)
                          .ToList();
        // too few in the window: widen it to [0.5*mn, 1.5*mx].
        if (inWin.Count < count) inWin = inWinB;

        // log-distance slices ("rings"), ascending by km.
        int slices = Clamp(count > 8 ? count - 8 : count, 2, 6);
        // The 30 km floor keeps Log finite when mn is 0, and lo1 stays at least 1 km above it so
        // the divisor is never zero. With count 4, there are 4 slices. For 400–2000 km, a receiver
        // at 900 km maps to (6.80-5.99)/(7.60-5.99)*4 ≈ 2.01, so it lands in slice 2.
        double lo0 = Log(Max(mn, 30));
        double lo1 = Log(Max(mx, Max(mn, 30) + 1));
        // Clamp puts widened-window receivers below mn into slice 0 and those beyond mx into the
        // last slice.
        int BucketOf(double km) => Clamp((int)((Log(Max(km, 1)) - lo0) / (lo1 - lo0) * slices), 0, slices - 1);
        // Without a ranking every score is 0, so each slice is ordered purely by distance.
        var rings = Enumerable.Range(0, slices)
            .Select(i => inWin.Where(x => BucketOf(x.km) == i)
                .OrderByDescending(x => ranking?.Score(x.r, band, part.ToString()) ?? 0)
                .ThenBy(x => x.km).ToList())
            .ToList();

        // slice order: 0,slices-1,1,slices-2,... (near,far,near,far)
        var order = new List<int>();
        // With 5 slices the order is 0,4,1,3,2; the middle slice is added once, when i equals j.
        for (int i = 0, j = slices - 1; i <= j; i++, j--)
        { order.Add(i); if (j != i) order.Add(j); }

        // Bearings are kept for the separation test. Contains compares whole tuples by value.
        var pick = new List<(KiwiReceiver r, double km, double brg)>();

        // round-robin over the slices; each slice contributes its first unused
        // receiver that keeps at least minSepDeg from every pick so far.
        for (int c = 0; c < 4 * inWin.Count + 4 && pick.Count < inWin.Count; c++)
        {
            // The loop ends when a full round adds nothing, and the 4*n+4 cap bounds it in any
            // case.
            bool progressed = false;
            foreach (int s in order)
            {
                var thisCycle = rings[s].FirstOrDefault(x => !pick.Contains(x) &&
                                                             pick.All(p => AngleDiff(p.brg, x.brg) >= minSepDeg));
                // FirstOrDefault on a value tuple returns a default whose r is null when nothing
                // matches.
                if (thisCycle.r != null) { pick.Add(thisCycle); progressed = true; }
            }
            if (!progressed) break;
        }

        // a slice that has no pick yet gets its best unused receiver.
        foreach (int s in order)
        {
            // Filling ignores bearing separation, so a slice emptied by the separation rule still
            // gets a receiver.
            if (pick.Any(p => BucketOf(p.km) == s)) continue;
            var fill = rings[s].FirstOrDefault(x => !pick.Contains(x));
            // Inserting at no later than index slices-1 keeps fills near the front, where
            // Take(count) is likely to keep them.
            if (fill.r != null) pick.Insert(Min(pick.Count, slices - 1), fill);
        }

        // fallback: append remaining in-window receivers in distance order.
        foreach (var x in inWin)
            if (!pick.Contains(x)) pick.Add(x);
        // The result can be shorter than count. Receivers outside the window in use, or outside
        // the widened one when it applies, are never returned.
        return pick.Take(count).Select(p => (p.r, p.km)).ToList();
    }
}
