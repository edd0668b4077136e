/*
 * Downloads the public receiver list as a JS file, cuts the JSON array out of it and turns each
 * active, online entry into a KiwiReceiver with position, band edges, load and SNR. FetchOrCache
 * wraps the download with an on-disk copy of the last non-empty raw response, which is used only
 * while it is younger than CacheMaxAge. Get adds a second fallback to the ranking's known
 * receivers and feeds only fresh lists to that ranking. Nearest keeps receivers that cover a
 * frequency and have a free slot, measures great-circle distance from the locator's centre and
 * returns the closest ones.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CwDecoder.Core.Kiwi;

/// <summary>Kanał odbiornika Kiwi z publicznej listy.</summary>
public sealed record KiwiReceiver(
    string Name, string Host, int Port, double Lat, double Lon,
    double LoHz, double HiHz, int Users, int UsersMax, int Snr = -1, int ExtApi = -1)
{
    /// <summary>
    /// Both band edges are inclusive, so with LoHz 0 and HiHz 30e6 exactly 30 MHz is still covered.
    /// </summary>
    public bool Covers(double hz) => hz >= LoHz && hz <= HiHz;
    /// <summary>
    /// A missing ext_api parses to -1, so only an explicit 0 marks the receiver unusable; Users 3
    /// with UsersMax 4 still counts as free.
    /// </summary>
    public bool Free => Users < UsersMax && ExtApi != 0;
    public override string ToString() => $"{Host}:{Port}";
}

/// <summary>
/// Pobieranie publicznej listy odbiorników KiwiSDR (kontrybucja community,
/// nie powstała w tym projekcie). `kiwisdr.com/public` nie daje się zeskrobać
/// z zewnątrz (za iframem jest bot-detection, same-origin), więc używamy mirrora
/// wnętrza — ta sama kontrybucja, czytelny plik JS.
/// </summary>
public static class KiwiList
{
    // CWDECODER_KIWILIST_URL: inny adres listy (np. lokalny serwer zastępczy)
    public static string Url => Environment.GetEnvironmentVariable("CWDECODER_KIWILIST_URL") ?? "http://rx.linkfanel.net/kiwisdr_com.js";
    public const string UserAgent = "cw-decoder";

    /// <summary>
    /// Lista odbiorników w kolejności serwera (bez Leafletu i bez filtrów,
    /// które liczy wyłącznie UI). Wyjątek HTTP/parsowania puszczany wyżej.
    /// </summary>
    public static async Task<List<KiwiReceiver>> Fetch(
        HttpClient http, CancellationToken ct = default)
    {
        // Transport errors and non-success status codes are thrown to the caller, and nothing is
        // written to disk here, unlike FetchOrCache.
        using var req = new HttpRequestMessage(HttpMethod.Get, Url);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Lista z fallbackiem: serwer listy albo kopia z ostatniego udanego pobrania,
    /// a gdy i tej brak — odbiorniki znane z rankingu. Świeża lista zasila ranking
    /// i zostaje w nim zapisana.
    /// </summary>
    public static async Task<(List<KiwiReceiver> List, string? StaleNote)> Get(
        HttpClient http, string cachePath, KiwiRanking? ranking, CancellationToken ct = default)
    {
        try
        {
            var (l, staleAt) = await FetchOrCache(http, cachePath, ct);
            if (staleAt is null)
            {
                // Only a freshly downloaded list reaches the ranking, so an old disk copy is never
                // learned or saved.
                ranking?.Learn(l);
                ranking?.Save();
                return (l, null);
            }
            // Kopia: wolne/zajęte ze stycznia to bzdura — liczy się serwer i zasięg.
            return (l.Select(r => r with { Users = 0 }).ToList(), $"z kopii z {staleAt:dd.MM HH:mm} UTC");
        }
        catch (Exception) when (!ct.IsCancellationRequested && ranking != null)
        {
            // This runs only when both the server and a usable copy have failed and a ranking
            // exists; with no ranking, or on cancellation, the exception propagates.
            var l = ranking.Known(DateTime.UtcNow);
            // An empty ranking yields an empty list with the note "brak".
            return (l, l.Count > 0 ? $"serwer listy nie odpowiada, kopii nie ma — {l.Count} znanych Kiwi z rankingu" : "brak");
        }
    }

    /// <summary>
    /// Jak fetch, ale z kopią na dysku — gdy źródło listy nie odpowiada.
    /// Kopia stanowi tylko warstwę przejściową.
    /// Drugi element krotki niesie datę kopii (UTC), gdy wynik pochodzi z niej —
    /// baner musi to przyznać: kopia ma kilka dni i nie odróżnia np. zajętości.
    /// </summary>
    public static async Task<(List<KiwiReceiver> List, DateTime? StaleAt)> FetchOrCache(
        HttpClient http, string cachePath, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            using var resp = await http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            var js = await resp.Content.ReadAsStringAsync(ct);
            var list = Parse(js);
            // The raw JS is saved, not the parsed list, so the copy later goes through the same
            // Parse; an empty parse leaves the previous copy untouched, and a failed write is
            // ignored.
            if (list.Count > 0)
                try { await File.WriteAllTextAsync(cachePath, js, ct); } catch { }
            return (list, null);
        }
        catch (Exception) when (!ct.IsCancellationRequested &&
                                File.Exists(cachePath) &&
                                DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < CacheMaxAge)
        {
            // The filter above admits only a copy younger than CacheMaxAge; an older or missing
            // copy lets the original exception escape. The returned date is the file's write time
            // in UTC.
            var js = await File.ReadAllTextAsync(cachePath, ct);
            return (Parse(js), File.GetLastWriteTimeUtc(cachePath));
        }
    }

    public static readonly TimeSpan CacheMaxAge = TimeSpan.FromDays(3);

    /// <summary>
    /// Plik JS listy → odbiorniki aktywne i nie-offline. Wpis, którego nie da
    /// się odczytać, jest pomijany.
    /// </summary>
    public static List<KiwiReceiver> Parse(string js)
    {
        // A missing key reads as an empty string and a non-string value as its raw JSON text, so
        // numeric fields can still be split or compared.
        string Str(JsonElement e, string k)
            => !e.TryGetProperty(k, out var v) ? "" :
               v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
        // JSON listy ma przecinek zawieszony przed końcem tablicy/obiektu — .NET
        // nie traktuje go już jako tolerowanej wady i wywalał parsowanie całości.
        int Int(JsonElement e, string k, int def)
            => e.TryGetProperty(k, out var v) &&
               int.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString(), out var n)
               ? n : def;

        // The file is JS wrapped around a JSON array, so the text from the first '[' to the last
        // ']' is taken; with no such pair the result is empty.
        int i = js.IndexOf('['), j = js.LastIndexOf(']');
        var outList = new List<KiwiReceiver>();
        if (i < 0 || j <= i) return outList;
        // The regex drops a comma followed only by whitespace and a closing bracket or brace, for
        // example "1, ]" becomes "1]".
        using var doc = JsonDocument.Parse(
            Regex.Replace(js[i..(j + 1)], @",\s*([\]}])", "$1"),
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        foreach (var r in doc.RootElement.EnumerateArray())
        {
            try
            {
                if (Str(r, "status") != "active" || Str(r, "offline") != "no") continue;
                // A gps value such as "(52.2, 21.0)" loses the brackets and spaces at its ends and
                // splits into latitude and longitude.
                var g = Str(r, "gps").Trim('(', ')', ' ').Split(',');
                double lat = double.Parse(g[0], CultureInfo.InvariantCulture);
                double lon = double.Parse(g[1], CultureInfo.InvariantCulture);
                // bands holds the SDR's own edges in hertz; "0-30000000" gives 0 and 30 MHz.
                var b = Str(r, "bands").Split('-');
                var lo = double.Parse(b[0], CultureInfo.InvariantCulture);
                var hi = double.Parse(b[1], CultureInfo.InvariantCulture);
                // Opis operatora wygrywa z SDR-ową nastawą: ta potrafi mieć
                // lower_limit poniżej zakresu transwertora (RX-888 → DC),
                // podczas gdy właściciel pisze prawdę w opisie.
                if (DescRange(Str(r, "name") + " | " + Str(r, "antenna"))
                        is var (dLo, dHi))
                {
                    // The two ranges are intersected: an SDR range of 0–30 MHz and a description
                    // reading 24kHz-1800MHz give 24 kHz–30 MHz.
                    lo = Math.Max(lo, dLo);
                    hi = Math.Min(hi, dHi);
                }
                // When snr has two comma-separated values, the second is used, so "12,25" gives
                // 25; a single number is used as is, and anything else gives -1.
                var m = Str(r, "snr").Split(',');
                int users = Int(r, "users", 0);
                // Without users_max the receiver is assumed to have 4 slots.
                int usersMax = Int(r, "users_max", 4);
                int snr = m.Length > 1 && int.TryParse(m[1], out var v) ? v
                        : m.Length == 1 && int.TryParse(m[0], out v) ? v : -1;
                var url = Str(r, "url");
                url = url.Contains("//") ? url[(url.IndexOf("//") + 2)..] : url; // bez schematu (http://, ws://)
                url = url.TrimEnd('/');
                string host = url; int port = 8073;
                if (url.Contains(':'))
                {
                    host = url[..url.LastIndexOf(':')];
                    port = int.Parse(url[(url.LastIndexOf(':') + 1)..].Split('/')[0]);
                }
                // Limit 80: stan bywa doczepiany do nazwy ("00:24:29 -117 dBm - STALL")
                // i rozrzuca listę wszerz.
                outList.Add(new KiwiReceiver(
                    Str(r, "name") is var nm && nm.Length > 80 ? nm[..80] : Str(r, "name"),
                    host, port, lat, lon, lo, hi, users, usersMax, snr, Int(r, "ext_api", -1)));
            }
            catch (Exception) { } // pojedynczy zły wpis (NaN, itd.) nie kładzie parsowania całości
        }
        return outList;
    }

    /// <summary>
    /// Matches a number with an optional decimal point or comma and an optional k or m before hz,
    /// then a hyphen, en dash, "to" or "..", then a second number whose k or m unit is required.
    /// </summary>
    private static readonly Regex RangeRx = new(
        @"(\d+(?:[.,]\d+)?)\s*(k|m)?hz\s*(?:-|–|to|\.\.)\s*(\d+(?:[.,]\d+)?)\s*(k|m)hz",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Pasmo zadeklarowane przez operatora wprost: "24kHz-1800MHz".
    /// Bez jednostki na końcu ("150kHz-50") nie zgadujemy — tego formatu
    /// operator <i>nie</i> deklaruje poprawnie i zgadywanie = nowe wybory z kapelusza.
    /// </summary>
    public static (double Lo, double Hi)? DescRange(string text)
    {
        // Any unit other than k scales by one million.
        static double Mul(string u) => u.Equals("k", StringComparison.OrdinalIgnoreCase) ? 1e3 : 1e6;
        var m = RangeRx.Match(text);
        if (!m.Success) return null;
        // For "24kHz-1800MHz" the upper edge is 1800 × 1e6 = 1.8e9 Hz.
        double hi = double.Parse(m.Groups[3].Value.Replace(',', '.'), CultureInfo.InvariantCulture)
                    * Mul(m.Groups[4].Value);
        // The lower edge uses its own unit when present and otherwise borrows the upper one, so
        // "24kHz" gives 24 000 Hz.
        double lo = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)
                    * Mul(m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[4].Value);
        // Only the first match in the text counts, and a reversed range such as "30MHz-5kHz"
        // returns null, which leaves the SDR edges unchanged.
        return lo < hi ? (lo, hi) : null;
    }

    /// <summary>Haversine po odległościach (km), sfera.</summary>
    public static double Km(double la1, double lo1, double la2, double lo2)
    {
        // Earth radius is 6371 km, so a difference of one degree of latitude gives about 111.2 km.
        const double R = 6371.0, d2r = Math.PI / 180;
        double dla = (la2 - la1) * d2r, dlo = (lo2 - lo1) * d2r;
        double a = Math.Pow(Math.Sin(dla / 2), 2) + Math.Cos(la1 * d2r) * Math.Cos(la2 * d2r) * Math.Pow(Math.Sin(dlo / 2), 2);
        // Clamping to 1 keeps Asin defined when rounding pushes the root just above 1, as happens
        // near antipodal points.
        return R * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// Kiwi najbliżej podanego lokatora spośród tych, których odbiornik
    /// obejmuje tę częstotliwość.
    /// </summary>
    public static List<(KiwiReceiver R, double Km)> Nearest(
        IEnumerable<KiwiReceiver> all, string locator, double hz,
        int count = 4, double maxKm = 1500)
    {
        // An invalid locator returns an empty list instead of throwing.
        if (!Maidenhead.IsGrid(locator)) return new();
        var (la, lo) = Maidenhead.Center(locator);
        // Coverage and a free slot are checked before distance; only receivers within maxKm are
        // then sorted nearest first and cut to count, which is 4 by default.
        return all.Where(r => r.Covers(hz) && r.Free)
            .Select(r => (R: r, Km: Km(la, lo, r.Lat, r.Lon)))
            .Where(x => x.Km <= maxKm)
            .OrderBy(x => x.Km)
            .Take(count)
            .ToList();
    }

}
