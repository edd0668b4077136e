/*
 * Measures once how far the computer's clock is from the collector server's clock, so the
 * transmit-test report carries true UTC. The server's HTTP Date header has whole seconds, so the
 * offset is good to about half a second. Until a measurement succeeds the offset is 0 and Source
 * says "local"; a failed attempt lets the next MeasureAsync try again.
 */
using System.Globalization;
using System.Net.Http;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Odchyłka zegara komputera od czasu serwera — do czasów UTC w raporcie testu.</summary>
public static class NetClock
{
    static Task? _measure;

    /// <summary>Czas serwera minus czas komputera [ms]; 0, dopóki nie zmierzono.</summary>
    public static double OffsetMs { get; private set; }

    /// <summary>Skąd odchyłka: „http host” albo „local” (niezmierzona).</summary>
    public static string Source { get; private set; } = "local";

    /// <summary>Czas komputera (UTC) poprawiony o zmierzoną odchyłkę.</summary>
    public static DateTime Fix(DateTime utc)
        => (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).AddMilliseconds(OffsetMs);

    /// <summary>Poprawiony czas jako ISO 8601 z milisekundami, np. 2025-03-01T12:00:05.250Z.</summary>
    public static string Iso(DateTime utc) => Fix(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Mierzy odchyłkę w tle z nagłówka Date serwera zbieracza; trwający pomiar jest współdzielony.</summary>
    public static Task MeasureAsync(HttpClient http)
    {
        if (Source != "local" || _measure is { IsCompleted: false }) return _measure ?? Task.CompletedTask;
        return _measure = Run();

        async Task Run()
        {
            var url = new Uri(Collector.ConfigUrl);
            if (await HttpOffsetMs(http, url, TimeSpan.FromSeconds(6)) is not { } ms) return;
            OffsetMs = Math.Round(ms, 1);
            Source = "http " + url.Host;
            AppLog.Add("zegar", $"odchyłka zegara {OffsetMs:+0;-0} ms ({Source})");
        }
    }

    /// <summary>
    /// Odchyłka z nagłówka Date odpowiedzi na HEAD do korzenia serwera. Date ma pełne sekundy,
    /// więc prawdziwy czas wypada średnio pół sekundy później; porównanie ze środkiem wymiany.
    /// </summary>
    internal static async Task<double?> HttpOffsetMs(HttpClient http, Uri server, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var req = new HttpRequestMessage(HttpMethod.Head, new Uri(server, "/"));
            var t1 = DateTime.UtcNow;
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var t4 = DateTime.UtcNow;
            if (resp.Headers.Date is not { } d) return null;
            return (d.UtcDateTime.AddMilliseconds(500) - (t1 + (t4 - t1) / 2)).TotalMilliseconds;
        }
        catch (Exception) { return null; }
    }
}
