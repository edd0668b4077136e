/*
 * Looks up call-sign records through a session-keyed XML service and turns them into decoding
 * hints. LookupAsync checks the memory cache first. Then, one caller at a time, it enforces the
 * daily cap and minimum gap, logs in when no key is held, queries, and parses the Callsign
 * element. Hits and misses are cached with a UTC time and written to a JSON file, which the
 * constructor reloads. Lookup2Async retries portable calls on their base call.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace CwDecoder.Core;

/// <summary>
/// Records built from a service reply always set Card to true; unset init fields stay empty or
/// zero.
/// </summary>
public sealed record QrzRecord(string Call, string Name, string Qth, string Country, string Grid)
{
    public string Email { get; init; } = "";
    public int Dxcc { get; init; }
    public string Surname { get; init; } = "";
    public string Image { get; init; } = "";
    public string Iso { get; init; } = "";
    public bool Card { get; init; }
    public string FullName => (Name + " " + Surname).Trim();

    /// <summary>
    /// Splits the Ascii form of name and place on spaces and punctuation and keeps tokens of two or
    /// more characters. It then adds the locator and its four-character square. Distinct keeps
    /// first occurrences in order.
    /// </summary>
    public List<string> HintWords()
    {
        var w = new List<string>();
        foreach (var s in new[] { Name, Qth })
            foreach (var p in Ascii(s).Split(new[] { ' ', ',', '-', '/', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.Length >= 2) w.Add(p);
        // lokator przycinany do 6 znaków; do podpowiedzi także 4-znakowy prefiks
        var g = Grid.Trim();
        // For example JO90ab12 is cut to JO90ab before normalizing. If IsGrid accepts JO90AB, both
        // JO90AB and JO90 are added.
        g = Maidenhead.Normalize(g.Length > 6 ? g[..6] : g).ToUpperInvariant();
        if (Maidenhead.IsGrid(g))
        {
            w.Add(g);
            if (g.Length > 4) w.Add(g[..4]);
        }
        return w.Distinct().ToList();
    }

    /// <summary>
    /// FormD splits accented letters into a base letter and a combining mark. The filter keeps only
    /// spaces and keys of Morse.Table, so it can retain the base letter.
    /// </summary>
    public static string Ascii(string s) =>
        new(s.ToUpperInvariant().Replace("Ł", "L").Replace("Ø", "O").Replace("Đ", "D")
              .Replace("ß", "SS").Replace("Æ", "AE")
              .Normalize(System.Text.NormalizationForm.FormD)
              .Where(c => c == ' ' || Morse.Table.ContainsKey(c)).ToArray());
}

// QRZ XML API: login username/password daje klucz sesji, potem zapytanie
// callsign= zwraca pola karty. Dzienny limit zapytań i odstęp między nimi;
// cache w pamięci + w pliku (ograniczony TTL i rozmiar)
public sealed class QrzClient
{
    // CWDECODER_QRZ_URL: inny adres usługi (np. lokalny serwer zastępczy)
    public static string Url => Environment.GetEnvironmentVariable("CWDECODER_QRZ_URL") ?? "https://xmldata.qrz.com/xml/current/";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public TimeSpan MinGap { get; set; } = TimeSpan.FromSeconds(5);
    public int DailyMax { get; set; } = 200;
    /// <summary>
    /// Reads zero once the UTC date has moved on, even before the next query resets the counter.
    /// </summary>
    public int QueriesToday => _today.Item1 == DateTime.UtcNow.ToString("yyyy-MM-dd") ? _today.Item2 : 0;
    public TimeSpan CacheAge { get; set; } = TimeSpan.FromDays(30);
    public int CacheMax { get; set; } = 3000;
    /// <summary>
    /// The post delegate takes the URL and form fields and returns the reply body, and defaults to
    /// a real HTTP POST.
    /// </summary>
    public QrzClient(string cachePath, Func<string, IReadOnlyDictionary<string, string>, Task<string>>? post = null)
    {
        _cachePath = cachePath;
        _post = post ?? HttpPost;
        LoadCache();
    }
    static async Task<string> HttpPost(string url, IReadOnlyDictionary<string, string> form)
    {
        using var r = await Http.PostAsync(url, new FormUrlEncodedContent(form));
        return await r.Content.ReadAsStringAsync();
    }

    // prefiksy/sufiksy które swojego callsigna nie identyfikują (OH7A/P → OH7A;
    // JA1/AA1AA → AA1AA); z pozostałych — dłuższy token to właściwy znak
    private static readonly HashSet<string> Suffix = new() { "P", "M", "MM", "AM", "QRP", "A", "R", "B", "LH", "PM" };
    /// <summary>
    /// Drops empty, listed-suffix and all-digit parts, then takes the longest remaining part.
    /// OH7A/P gives OH7A and JA1/AA1AA gives AA1AA. 1/P leaves nothing, so the whole call is
    /// returned uppercased.
    /// </summary>
    public static string BaseCall(string call)
    {
        var parts = call.ToUpperInvariant().Split('/')
                        .Where(p => p.Length > 0 && !Suffix.Contains(p) && !p.All(char.IsDigit)).ToList();
        return parts.Count == 0 ? call.ToUpperInvariant() : parts.OrderByDescending(p => p.Length).First();
    }
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    readonly Func<string, IReadOnlyDictionary<string, string>, Task<string>> _post;
    readonly string _cachePath;
    readonly Dictionary<string, (QrzRecord Rec, DateTime Utc)> _cache = new();
    /// <summary>
    /// Serializes network lookups, so the counter, gap time and session key have one writer at a
    /// time.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    (string Date, int N) _today = ("", 0);
    string? _key;
    DateTime _last = DateTime.MinValue;

    // ustawiane po udanym logowaniu na podstawie pola SubExp
    public bool? Subscriber { get; private set; }

    /// <summary>Czyści pamięć odpowiedzi (także plik).</summary>
    public void Clear()
    {
        lock (_cache) _cache.Clear();
        try { File.Delete(_cachePath); } catch { }
    }

    /// <summary>
    /// Returns null on success, otherwise an error text. A failed login leaves the key null, and
    /// Subscriber changes only when a key arrives.
    /// </summary>
    public async Task<string?> LoginAsync()
    {
        if (User.Length == 0 || Password.Length == 0) return "brak loginu lub hasła";
        var x = XDocument.Parse(await _post(Url,
            new Dictionary<string, string> { ["username"] = User, ["password"] = Password, ["agent"] = "CwDecoder" }));
        var s = El(x.Root, "Session");
        _key = El(s, "Key")?.Value;
        var sub = El(s, "SubExp")?.Value ?? "";
        if (_key != null) Subscriber = sub.Length > 0 && !sub.Contains("non-subscriber", StringComparison.OrdinalIgnoreCase);
        return _key == null ? El(s, "Error")?.Value ?? "logowanie nieudane" : null;
    }

    /// <summary>
    /// The returned string is the call whose record was found, or the original call when neither
    /// matched.
    /// </summary>
    public async Task<(QrzRecord? Rec, string Source)> Lookup2Async(string call)
    {
        call = call.Trim().ToUpperInvariant();
        var rec = await LookupAsync(call);
        if (rec == null && call.Contains('/'))
        {
            var baza = BaseCall(call);
            if (baza != call && (rec = await LookupAsync(baza)) != null) return (rec, baza);
        }
        return (rec, call);  // source = znak, dla którego zwrócono kartę (portable→baza)
    }

    public async Task<QrzRecord?> LookupAsync(string call, bool full = false)
    {
        call = call.Trim().ToUpperInvariant();
        lock (_cache)
            if (_cache.TryGetValue(call, out var c) && DateTime.UtcNow - c.Utc < CacheAge && (!full || c.Rec is not { Card: false }))
                return c.Rec;
        await _gate.WaitAsync();
        try
        {
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (_today.Item1 != day) _today = (day, 0);
            if (_today.N >= DailyMax) throw new InvalidOperationException($"dzienny limit zapytań QRZ ({DailyMax}) — dalej jutro");
            // With a five-second MinGap and a query two seconds ago, this waits three seconds. The
            // initial MinValue makes the gap negative.
            var gap = MinGap - (DateTime.UtcNow - _last);
            if (gap > TimeSpan.Zero) await Task.Delay(gap);
            if (_key == null && await LoginAsync() is string lerr) throw new InvalidOperationException("QRZ: " + lerr);
            _last = DateTime.UtcNow;
            // The query is counted before it is sent, so failed replies still use up the
            // allowance. Logins and the single retry after a session error are not counted.
            _today = (day, _today.N + 1);
            var x = await Query(call);
            var err = El(El(x.Root, "Session"), "Error")?.Value ?? "";
            // wygasła lub nieważna sesja: ponowne logowanie i jedno powtórzenie zapytania
            if (err.Contains("Session Timeout") || err.Contains("Invalid session"))
            {
                if (await LoginAsync() is string e2) throw new InvalidOperationException("QRZ: " + e2);
                x = await Query(call);
                err = El(El(x.Root, "Session"), "Error")?.Value ?? "";
            }
            var cs = El(x.Root, "Callsign");
            QrzRecord? rec = null;
            if (cs != null)
            {
                string f(string n) => El(cs, n)?.Value?.Trim() ?? "";
                // When fname is present it becomes Name and name becomes Surname. Qth comes from
                // addr2, and an unparseable or non-positive dxcc becomes zero. Iso is the first
                // two-letter field among iso, ccode and country_code.
                rec = new(f("call").ToUpperInvariant(), f("fname").Length > 0 ? f("fname") : f("name"),
                    f("addr2"), f("country"), Maidenhead.Normalize(f("grid")))
                    { Email = f("email"), Dxcc = int.TryParse(f("dxcc"), out var dx) && dx > 0 ? dx : 0,
                      Surname = f("fname").Length > 0 ? f("name") : "", Image = f("image"), Card = true,
                      Iso = new[] { f("iso"), f("ccode"), f("country_code") }
                            .FirstOrDefault(v => v.Length == 2 && v.All(char.IsAsciiLetter))?.ToUpperInvariant() ?? "" };
            }
            else if (!err.Contains("Not found", StringComparison.OrdinalIgnoreCase) && err.Length > 0)
                throw new InvalidOperationException("QRZ: " + err);
            lock (_cache) _cache[call] = (rec, DateTime.UtcNow);   // miss też cache'ujemy (oszczędza dzienny limit)
            SaveCache();
            return rec;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Needs the session key that LookupAsync obtains first.
    /// </summary>
    async Task<XDocument> Query(string call) => XDocument.Parse(
        await _post(Url, new Dictionary<string, string> { ["s"] = _key!, ["callsign"] = call }));

    // porównanie po LocalName, niezależnie od przestrzeni nazw XML
    static XElement? El(XElement? p, string name) =>
        p?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    void LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return;
            // Entries older than CacheAge are skipped.
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(_cachePath)) ?? new())
                if (DateTime.UtcNow - kv.Value.Utc < CacheAge) _cache[kv.Key] = (kv.Value.Rec, kv.Value.Utc);
        }
        catch { }   // uszkodzony/nieczytelny cache nie zabrania pracy QRZ
    }

    void SaveCache()
    {
        try
        {
            Dictionary<string, CacheEntry> snap;
            lock (_cache)
                snap = _cache.OrderByDescending(kv => kv.Value.Utc).Take(CacheMax)
                             .ToDictionary(kv => kv.Key, kv => new CacheEntry(kv.Value.Rec, kv.Value.Utc));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cachePath))!);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(snap));
        }
        catch { }       // cache jest tylko optymalizacją; błąd dysku nie przerywa lookupu
    }
    /// <summary>
    /// Keeps the nullable record, so cached misses survive restarts.
    /// </summary>
    sealed record CacheEntry(QrzRecord? Rec, DateTime Utc);
}
