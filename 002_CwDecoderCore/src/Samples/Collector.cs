using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CwDecoder.Core.Samples;

/// <summary>Skąd taśmociąg bierze miejsce, login i hasło.</summary>
public sealed record Collector(
    string Type, string Url, string Token, int MaxMb, bool Enabled, string Message)
{
    public static string ConfigUrl =>
        Environment.GetEnvironmentVariable("CWDECODER_COLLECTOR_URL") ?? "https://collector.example/cw/zbieracz.php";

    internal const string AppKey = "APP_KEY_PLACEHOLDER";

    public static readonly Collector Offline = new("nextcloud", "", "", 25, false,
        "serwer nie odpowiada — paczki czekają, program spróbuje później");

    public SampleLimits Limits { get; init; } = SampleLimits.Default;
    public bool Tester { get; init; }
    public bool Sink { get; init; }
    public bool FromNetwork { get; init; }
    public CollectorState State { get; init; }
    public string Note { get; init; } = "";
    /// <summary>Test nadajnika z planu zbierania.</summary>
    public TxTestConfig TxTest { get; init; } = TxTestConfig.Off;
    public AnalysisUploadConfig Analysis { get; init; } = AnalysisUploadConfig.Default;
    /// <summary>Formularz awarii: serwer podaje crash = "form".</summary>
    public bool CrashForm { get; init; }

    public bool IsTester(string install) => Tester;
    public bool IsBlocked(string install, string name) => Sink;
    public SampleLimits LimitsFor(string install) => Limits;

    /// <summary>Podpis HMAC-SHA256 (hex) pary instalacja|czas.</summary>
    public static string Sign(string install, long unix)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AppKey));
        return Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{install}|{unix}")));
    }

    public static string SignedUrl(string install, long unix)
        => $"{ConfigUrl}?i={Uri.EscapeDataString(install)}&t={unix}&s={Sign(install, unix)}";

    public string DavUrl(params string[] parts)
        => Url.TrimEnd('/') + "/public.php/dav/files/" + Uri.EscapeDataString(Token) + "/"
           + string.Join("/", parts.Select(Uri.EscapeDataString));

    /// <summary>Czyta odpowiedź serwera; null przy niepoprawnym JSON-ie albo gdy
    /// przy otwartym zbieraniu brak poprawnego miejsca na paczki.</summary>
    public static Collector? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            bool Flag(string key) =>
                root.TryGetProperty(key, out var f) && f.ValueKind == JsonValueKind.True;
            var enabled = !root.TryGetProperty("enabled", out var e) || e.ValueKind != JsonValueKind.False;
            var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            var note = root.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? ""
                : "";
            var crash = root.TryGetProperty("crash", out var cr)
                && cr.ValueKind == JsonValueKind.String
                && cr.GetString() == "form";
            var state = (root.TryGetProperty("state", out var s)
                         && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null) switch
            {
                "closed" => CollectorState.Closed,
                "halted" => CollectorState.Halted,
                "hidden" => CollectorState.Hidden,
                "busy" => CollectorState.Busy,
                "open" => CollectorState.Open,
                _ when enabled => CollectorState.Open,
                _ => CollectorState.Blocked
            };
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            var token = root.TryGetProperty("token", out var tk) ? tk.GetString() ?? "" : "";
            var proto = type == "nextcloud" && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && token.Length > 0;
            var max = (root.TryGetProperty("max_mb", out var mb) && mb.TryGetInt32(out var mbv))
                ? Math.Clamp(mbv, 1, 100) : 25;
            if (!enabled || state != CollectorState.Open)
            {
                var work = Offline with
                {
                    Message = message.Length > 0 ? message : "zbieranie próbek wstrzymane", Note = note,
                    CrashForm = crash,
                    State = state == CollectorState.Open ? CollectorState.Busy : state
                };
                return proto && work.State is CollectorState.Blocked or CollectorState.Busy or CollectorState.Hidden
                    ? work with
                    {
                        Type = type, Url = url, Token = token, MaxMb = max,
                        TxTest = TxTestConfig.Parse(root)
                    } : work;
            }
            if (!proto) return null;
            return new Collector(type, url, token, max, true, message)
            {
                Note = note,
                Limits = SampleLimits.Parse(root, "limits",
                    Flag("tester") ? SampleLimits.Tester : SampleLimits.Default),
                Tester = Flag("tester"),
                Sink = Flag("sink"),
                TxTest = TxTestConfig.Parse(root),
                Analysis = AnalysisUploadConfig.Parse(root, max),
                CrashForm = crash
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
