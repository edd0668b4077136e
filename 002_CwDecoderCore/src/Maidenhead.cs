/*
 * Checks and normalizes Maidenhead locators, turns them into the coordinates of a square's centre,
 * and measures the great-circle distance and initial bearing between two such centres. Distance
 * validates both locators before calling Center, which does no checking of its own.
 */
namespace CwDecoder.Core;

/// <summary>Maidenhead locator arithmetic (4 or 6 characters).</summary>
public static class Maidenhead
{
    /// <summary>True for a well-formed 4- or 6-character QTH locator.</summary>
    public static bool IsGrid(string g)
    {
        // Case and surrounding spaces are ignored, so « jo31 » counts as a grid.
        g = g.Trim().ToUpperInvariant();
        if (g.Length is not (4 or 6)) return false;
        if (g[0] < 'A' || g[0] > 'R' || g[1] < 'A' || g[1] > 'R' || !char.IsDigit(g[2]) || !char.IsDigit(g[3])) return false;
        return g.Length == 4 || g[4] is >= 'A' and <= 'X' && g[5] is >= 'A' and <= 'X';
    }

    /// <summary>Canonical form: upper-case A–R pair and digits, lower-case A–X remainder («qe34wj»). Empty string when invalid.</summary>
    public static string Normalize(string g)
    {
        g = (g ?? "").Trim();
        if (!IsGrid(g)) return "";
        g = g.ToUpperInvariant();
        return g.Length == 6 ? g[..4] + g[4..].ToLowerInvariant() : g;
    }

    /// <summary>Center point (latitude, longitude) of a grid square.</summary>
    public static (double Lat, double Lon) Center(string g)
    {
        g = g.Trim().ToUpperInvariant();
        // Worked example «JO31»: J is 9 and O is 14, so lon = 9·20 − 180 + 3·2 = 6 and lat = 14·10
        // − 90 + 1 = 51. The offsets of 1 and 0.5 then move to the square's centre, giving (51.5,
        // 7).
        double lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
        double lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        if (g.Length == 6)
        {
            // A subsquare is 2/24° of longitude by 1/24° of latitude, and the extra half step
            // moves the point to its centre.
            lon += (g[4] - 'A') * (2.0 / 24) + (1.0 / 24);
            lat += (g[5] - 'A') * (1.0 / 24) + (0.5 / 24);
        }
        else
        {
            lon += 1;
            lat += 0.5;
        }
        return (lat, lon);
    }

    /// <summary>Great-circle distance in km and bearing in degrees (spherical, good enough for logs).</summary>
    public static (double Km, double Bearing)? Distance(string a, string b)
    {
        if (!IsGrid(a) || !IsGrid(b)) return null;
        var (lat1, lon1) = Center(a);
        var (lat2, lon2) = Center(b);
        const double r = Math.PI / 180;
        var p1 = lat1 * r; var p2 = lat2 * r;
        var dLat = (lat2 - lat1) * r; var dLon = (lon2 - lon1) * r;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Haversine formula with 12742 km as Earth's diameter. Min(1, …) stops rounding from
        // pushing the Asin argument above 1, which would give NaN.
        var distance = 12742 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        var y = Math.Sin(dLon) * Math.Cos(p2);
        var x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dLon);
        // Atan2 yields −180…180°. Adding 360 and taking the remainder maps that to 0…360, the
        // bearing from a towards b.
        var bearing = ((Math.Atan2(y, x) / r) + 360) % 360;
        return (distance, bearing);
    }
}
