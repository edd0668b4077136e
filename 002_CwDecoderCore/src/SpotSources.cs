/*
 * Downloads spot lists from the named public spotting services, turns each JSON array element into
 * a Spot with a per-source field mapping, and returns only spots that fall inside a CW segment and
 * have a call of at least three characters. Parse wraps each element's conversion so a malformed
 * entry is skipped. FetchAsync catches each source's failure separately, so one broken source
 * leaves the others intact, while cancellation still propagates.
 */
using System.Globalization;
using System.Text.Json;

namespace CwDecoder.Core;

/// <summary>
/// Spoty z publicznych sieci (darmowe, bez klucza), zbierane do bazy spotów.
/// Filtr: mode=CW + zakresy CW (+ odrzucanie spotów cyfrowych/SSB wg komentarza).
/// </summary>
public static class SpotSources
{
    /// <summary>
    /// These are the names FetchAsync accepts; any other name throws ArgumentException inside the
    /// loop, and that is caught and recorded in errors.
    /// </summary>
    public static readonly string[] All = { "POTA", "SOTA", "DXSummit", "DXHeat" };

    /// <summary>Segmenty CW pasm amatorskich (kHz).</summary>
    public static readonly (double Lo, double Hi)[] CwSegments =
    {
        (1810, 1850), (3500, 3600), (5351, 5354), (7000, 7050),
        (10100, 10140), (14000, 14080), (18068, 18100), (21000, 21080),
        (24890, 24920), (28000, 28080), (50000, 50100)
    };

    /// <summary>
    /// Matched as substrings against the upper-cased DXSummit info text, so "ft8 cq" or "PSK31"
    /// both reject the spot.
    /// </summary>
    static readonly string[] NotCw = { "FT8", "FT4", "RTTY", "PSK", "SSB", "JS8", "OLIVIA", "WSPR" };
    /// <summary>
    /// Both bounds are inclusive: 14080 kHz is in, 14080.1 kHz is out.
    /// </summary>
    public static bool InCw(double khz) => CwSegments.Any(s => khz >= s.Lo && khz <= s.Hi);

    static HttpClient Http()
    {
        // A fresh client is built for each FetchAsync call, and every request gets a 20-second
        // timeout.
        var c = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
            { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.Add("User-Agent", "CwDecoder (DORRARO)");
        return c;
    }

    /// <summary>Pobiera wszystkie wybrane źródła; nieudane raportuje do <paramref name="errors"/>.</summary>
    public static async Task<List<Spot>> FetchAsync(IEnumerable<string> sources, List<string>? errors = null,
        CancellationToken ct = default)
    {
        // The client is disposed when FetchAsync returns, after all sources have been tried.
        using var http = Http();
        var all = new List<Spot>();
        foreach (var src in sources)
        {
            try
            {
                var url = src switch
                {
                    "POTA" => "https://api.pota.app/spot/activator",
                    // SOTA API v2: spoty z ostatnich 12 h
                    "SOTA" => "https://api-db2.sota.org.uk/api/spots/-12/all/all",
                    "DXSummit" => "https://www.dxsummit.fi/api/v1/spots?limit=500",
                    "DXHeat" => "https://dxheat.com/source/spots/?a=100&b=10&b=12&b=15&b=17"
                        + "&b=20&b=30&b=40&b=80&b=160&m=CW&valid=1&spam=1",
                    _ => throw new ArgumentException(src)
                };
                // CWDECODER_SPOTS_URL: inny serwer (schemat i host) dla tych samych ścieżek
                if (Environment.GetEnvironmentVariable("CWDECODER_SPOTS_URL") is { Length: > 0 } host)
                    url = host.TrimEnd('/') + new Uri(url).PathAndQuery;
                // AddRange fully enumerates the lazy Parse inside the try, so a response that is
                // not valid JSON is reported as that source's error.
                all.AddRange(Parse(src, await http.GetStringAsync(url, ct)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { errors?.Add(src + ": " + ex.Message); }
        }
        // tylko zakresy CW w dowolnym paśmie
        return all.Where(s => InCw(s.FreqKhz) && s.Call.Length >= 3).ToList();
    }

    /// <summary>
    /// A missing or null property yields an empty string, and non-string values such as JSON
    /// numbers are rendered with ToString so Num can parse them too.
    /// </summary>
    static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    /// <summary>
    /// An empty or non-numeric value throws FormatException; Parse catches it and skips the entry.
    /// Invariant culture keeps "7025.5" readable on any locale.
    /// </summary>
    static double Num(JsonElement e, string k) =>
        double.Parse(Str(e, k), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// A timestamp with no trailing Z is given one, so it is read as UTC rather than local time.
    /// </summary>
    static DateTime Utc(string s) =>
        DateTime.Parse(s.EndsWith('Z') ? s : s + "Z", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Returns null for POTA and SOTA entries whose mode is not CW, for DXSummit entries whose info
    /// names a non-CW mode, and for unknown sources; DXHeat entries get no mode check here. The
    /// SOTA frequency is multiplied by 1000, so 7.032 becomes 7032 kHz. Calls are upper-cased so
    /// SpotStore comparisons match.
    /// </summary>
    static Spot? One(string source, JsonElement e) => source switch
    {
        "POTA" => Str(e, "mode").Equals("CW", StringComparison.OrdinalIgnoreCase)
            ? new Spot(Str(e, "activator").ToUpperInvariant(), Num(e, "frequency"),
                Utc(Str(e, "spotTime")), source, "POTA " + Str(e, "reference")) : null,
        "SOTA" => Str(e, "mode").Equals("CW", StringComparison.OrdinalIgnoreCase)
            ? new Spot(Str(e, "activatorCallsign").ToUpperInvariant(), Num(e, "frequency") * 1000,
                Utc(Str(e, "timeStamp")), source, "SOTA " + Str(e, "summitCode")) : null,
        // DXSummit: wykluczamy spoty z emisji cyfrowych/SSB wg komentarza
        "DXSummit" => NotCw.Any(Str(e, "info").ToUpperInvariant().Contains) ? null :
            new Spot(Str(e, "dx_call").ToUpperInvariant(), Num(e, "frequency"), Utc(Str(e, "time")),
                source, Str(e, "info")),
        // DXHeat: data i czas UTC w polach Date/Time (dd/MM/yy HH:mm)
        "DXHeat" => new Spot(Str(e, "DXCall").ToUpperInvariant(), Num(e, "Frequency"),
            DateTime.ParseExact(Str(e, "Date") + " " + Str(e, "Time"), "dd/MM/yy HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            source, Str(e, "Comment").Trim()),
        _ => null
    };

    /// <summary>Parsuje odpowiedź JSON (tablicę spotów) danego źródła; błędne wpisy pomija.</summary>
    public static IEnumerable<Spot> Parse(string source, string json)
    {
        // Because the method is an iterator, the document stays alive until enumeration ends. A
        // root that is not an array makes EnumerateArray throw, and that is not caught here.
        using var doc = JsonDocument.Parse(json);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            Spot? s;
            // A missing field, bad number or bad date in one entry drops only that entry.
            try { s = One(source, e); } catch { continue; }
            if (s != null) yield return s;
        }
    }
}
