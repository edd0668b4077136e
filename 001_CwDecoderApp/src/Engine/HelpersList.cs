/*
 * Supplies the helpers list shown in the program: the copy cached in settings if it parses,
 * otherwise the built-in list. FetchAsync downloads the JSON through the shared HttpClient with an
 * 8 s limit, then parses and cleans it. The result is stored in settings as compact cache text,
 * saved only when it changed. Clean removes '|' and ';' from every value, so ToCache output always
 * splits back correctly in FromCache without escaping.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CwDecoder.Core.Settings;

namespace CwDecoder.App.Engine;

/// <summary>
/// Lista „Pomogli DalvoBex" — plik aktualizowany na stronie, pobierany
/// z sieci. Bez pliku (offline, jeszcze nie pobrany) pokazywana jest
/// wbudowana lista. Pobrana lista trafia do cache'u w ustawieniach. Format pliku:
/// <code>{ "helpers": [{ "name": "…", "call": "…" }] }</code>
/// </summary>
public static class HelpersList
{
    /// <summary>Adres pliku na stronie.</summary>
    public static string Url => App.Settings.HelpersUrl;

    /// <summary>Limit zapasowy liczby nicków — normalnie plik nie jest większy niż kilka KB.</summary>
    private const int MaxCount = 2000;

    /// <summary>
    /// Character limits Clean applies to names and calls read from the file.
    /// </summary>
    private const int MaxName = 30, MaxCall = 16;

    /// <summary>
    /// Shared download task, kept while it runs or after it succeeds, so later callers get the same
    /// result.
    /// </summary>
    private static Task<IReadOnlyList<(string Name, string Call)>?>? _task;

    /// <summary>Wbudowana lista — to samo co na ekranie o programie.</summary>
    public static IReadOnlyList<(string Name, string Call)> BuiltIn => AboutWindow.Helpers;

    /// <summary>Lista do wyświetlenia: plik ze strony albo wbudowana lista.</summary>
    public static IReadOnlyList<(string Name, string Call)> Current() =>
        FromCache(App.Settings.HelpersCache) ?? BuiltIn;

    /// <summary>Pobiera listę ze strony (raz na uruchomienie, pytania kolejnych okien oddają to samo zadanie; po nieudanym pobraniu następne pytanie próbuje znowu). Null przy błędzie sieci lub braku poprawnego pliku.</summary>
    public static Task<IReadOnlyList<(string Name, string Call)>?> FetchAsync()
    {
        var task = _task ??= Fetch();
        // A finished task with a null result is dropped so the next call starts a new download. A
        // task still running is handed out unchanged.
        if (task.IsCompleted && task.Result == null)
            _task = null;
        return task;
    }

    private static async Task<IReadOnlyList<(string Name, string Call)>?> Fetch()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            string json = await HelpSender.Http.GetStringAsync(Url, cts.Token);
            var list = Parse(json);
            AppLog.Add("pomogli", list == null ? "plik ze strony nieczytelny" : $"ze strony: {list.Count}");
            if (list != null)
            {
                string cache = ToCache(list);
                // Settings are written only when the cache text differs, so fetching the same file
                // again causes no save.
                if (cache != App.Settings.HelpersCache)
                {
                    App.Settings.HelpersCache = cache;
                    App.Settings.Save();
                }
            }

            return list;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Add("pomogli", "nie udało się pobrać: " + ex.Message);
            return null;
        }
    }

    /// <summary>Zawartość pliku → lista (name, call); puste znaki usuwane, duble odrzucane, bez listy "helpers" null.</summary>
    public static IReadOnlyList<(string Name, string Call)>? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("helpers", out var helpers)
                || helpers.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<(string Name, string Call)>();
            foreach (var item in helpers.EnumerateArray())
            {
                // Items that are not objects are skipped, and once MaxCount entries are collected
                // the rest of the array is ignored.
                if (item.ValueKind != JsonValueKind.Object || list.Count >= MaxCount)
                    continue;
                string call = Clean(item.TryGetProperty("call", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString() : null, MaxCall);
                string name = Clean(item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() : null, MaxName);
                // Entries without a call are dropped, and for calls that match ignoring letter
                // case only the first entry stays. A missing name becomes an empty string.
                if (call.Length > 0 && !list.Any(x => string.Equals(x.Call, call, StringComparison.OrdinalIgnoreCase)))
                    list.Add((name, call));
            }

            return list.Count > 0 ? list : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Czyści wartość z pliku: bez znaków sterujących, | i ; (separator cache'u), skrócona do max znaków.</summary>
    internal static string Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        var sb = new StringBuilder();
        foreach (char ch in s.Trim())
        {
            if (!char.IsControl(ch) && ch != '|' && ch != ';')
                sb.Append(ch);
        }

        string t = sb.ToString().Trim();
        // Cutting happens after stripping: "  AB|C;D  " with max 3 becomes "ABC".
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>Lista → tekst cache'u "name|call;name|call".</summary>
    internal static string ToCache(IEnumerable<(string Name, string Call)> list) =>
        string.Join(';', list.Select(x => x.Name + "|" + x.Call));

    /// <summary>Tekst cache'u z powrotem na listę; puste lub zniszczone dane → null.</summary>
    internal static IReadOnlyList<(string Name, string Call)>? FromCache(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        // Each entry must split into exactly two parts with a non-empty call. "A|X1;|X2;bad" gives
        // ("A","X1") and ("","X2"), and "bad" is discarded.
        var list = s.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('|'))
            .Where(p => p.Length == 2 && p[1].Length > 0)
            .Select(p => (p[0], p[1]))
            .ToList();
        return list.Count > 0 ? list : null;
    }
}
