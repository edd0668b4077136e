/*
 * Sends one crash report to the collector's share: a WebDAV PUT of the text, named by the report's
 * id, to the Nextcloud public share that the collector handed out.
 */
using System.Net.Http;
using System.Text;

namespace CwDecoder.Core.Samples;

public static partial class CrashReport
{
    /// <summary>Wysyła raport; null = dotarł, inaczej opis błędu.</summary>
    public static async Task<string?> SendAsync(HttpClient http, Collector c, string id, string text,
        string userAgent, CancellationToken ct = default)
    {
        if (c.Url.Length == 0 || c.Token.Length == 0) return "serwer nie odpowiada";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, c.DavUrl("awaria_" + id + ".txt"))
            {
                Content = new StringContent(text, new UTF8Encoding(false), "text/plain")
            };
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode ? null : $"serwer odpowiedział {(int)resp.StatusCode}";
        }
        catch (HttpRequestException e) { return e.Message; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return "serwer nie odpowiada"; }
    }
}
