/*
 * Measures once how far the computer's clock is from network time, so the transmit-test report
 * carries true UTC. An SNTP query to the public pool comes first; where UDP is blocked, the Date
 * header of the collector's web server stands in (whole seconds, so good to about half a second).
 * Until a measurement succeeds the offset is 0 and Source says "local"; a failed attempt lets the
 * next MeasureAsync try again.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Odchyłka zegara komputera od czasu z sieci — do czasów UTC w raporcie testu.</summary>
public static class NetClock
{
    const string NtpHost = "pool.ntp.org";
    static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static Task? _measure;

    /// <summary>Czas sieci minus czas komputera [ms]; 0, dopóki nie zmierzono.</summary>
    public static double OffsetMs { get; private set; }

    /// <summary>Skąd odchyłka: „ntp pool.ntp.org”, „http host” albo „local” (niezmierzona).</summary>
    public static string Source { get; private set; } = "local";

    /// <summary>Czas komputera (UTC) poprawiony o zmierzoną odchyłkę.</summary>
    public static DateTime Fix(DateTime utc)
        => (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).AddMilliseconds(OffsetMs);

    /// <summary>Poprawiony czas jako ISO 8601 z milisekundami, np. 2025-03-01T12:00:05.250Z.</summary>
    public static string Iso(DateTime utc) => Fix(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Mierzy odchyłkę w tle (NTP, potem nagłówek Date serwera zbieracza). Po udanym pomiarze
    /// zwraca gotowe zadanie; trwający pomiar jest współdzielony.
    /// </summary>
    public static Task MeasureAsync(HttpClient http)
    {
        if (Source != "local" || _measure is { IsCompleted: false }) return _measure ?? Task.CompletedTask;
        return _measure = Run();

        async Task Run()
        {
            if (await SntpOffsetMs(NtpHost, 123, TimeSpan.FromSeconds(3)) is { } n) { Set(n, "ntp " + NtpHost); return; }
            var url = new Uri(Collector.ConfigUrl);
            if (await HttpOffsetMs(http, url, TimeSpan.FromSeconds(6)) is { } h) Set(h, "http " + url.Host);
        }
    }

    static void Set(double ms, string source)
    {
        OffsetMs = Math.Round(ms, 1);
        Source = source;
        AppLog.Add("zegar", $"odchyłka zegara {OffsetMs:+0;-0} ms ({source})");
    }

    /// <summary>
    /// Jedno zapytanie SNTP (RFC 4330): ((T2 − T1) + (T3 − T4)) / 2. Null bez odpowiedzi, przy
    /// odpowiedzi nie na nasze zapytanie albo od serwera bez czasu (stratum 0).
    /// </summary>
    internal static async Task<double?> SntpOffsetMs(string host, int port, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            var ip = (await Dns.GetHostAddressesAsync(host, cts.Token))
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
            using var udp = new UdpClient(ip.AddressFamily);
            var q = new byte[48];
            q[0] = 0x23; // LI 0, wersja 4, tryb 3 (klient)
            // Random transmit stamp: the server echoes it as the originate stamp, which ties the
            // answer to this query without sending the local time.
            Random.Shared.NextBytes(q.AsSpan(40, 8));
            var t1 = DateTime.UtcNow;
            await udp.SendAsync(q, new IPEndPoint(ip, port), cts.Token);
            var r = (await udp.ReceiveAsync(cts.Token)).Buffer;
            var t4 = DateTime.UtcNow;
            if (r.Length < 48 || (r[0] & 7) != 4 || r[1] == 0 || !r.AsSpan(24, 8).SequenceEqual(q.AsSpan(40, 8))) return null;
            return ((Stamp(r, 32) - t1) + (Stamp(r, 40) - t4)).TotalMilliseconds / 2;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Znacznik NTP (sekundy od 1900 + ułamek /2³²) jako UTC; sekundy poniżej 2³¹ należą do ery
    /// po 2036 roku.
    /// </summary>
    static DateTime Stamp(byte[] b, int at)
    {
        long sec = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
        ulong frac = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at + 4));
        if (sec < 0x80000000L) sec += 0x100000000L;
        return NtpEpoch.AddTicks(sec * TimeSpan.TicksPerSecond + (long)(frac * TimeSpan.TicksPerSecond >> 32));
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
