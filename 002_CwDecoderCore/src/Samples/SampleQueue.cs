/*
 * The on-disk queue of help-sample packages (RECORDINGS/pomoc). Enqueue stores a package as
 * {id}.zip with {id}.json beside it (when it is due and what the limits need); SendAsync uploads
 * the due packages one at a time by WebDAV PUT to the collector's Nextcloud share, writes each
 * accepted one to the sent log (wyslane.txt) and deletes it, and moves the rest 15 minutes on when
 * the collector is down or not taking samples. The spacing and daily limits come from SampleGate.
 * The static helpers fetch the signed collector configuration and put the other uploads on the
 * same share: transmit-test reports, tester requests and analysis packages.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CwDecoder.Core.Samples;

/// <summary>Kolejka paczek na dysku: czekają, aż zbieracz je przyjmie; wysłane trafiają do dziennika.</summary>
public sealed class SampleQueue
{
    /// <summary>Co tyle ponawiać, gdy zbieracz nie odpowiada albo nie przyjmuje paczek.</summary>
    static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);
    /// <summary>Pobranie konfiguracji zbieracza nie czeka dłużej.</summary>
    static readonly TimeSpan ConfigTimeout = TimeSpan.FromSeconds(8);
    const string SentLog = "wyslane.txt";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>What {id}.json holds beside a queued package.</summary>
    sealed record Item(string Id, DateTime DueUtc, long Bytes, double AudioS, int Corrections, bool NoFix,
        string Install, string? Thanks);

    // One upload batch at a time; the file lock keeps the folder and the log consistent.
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly object _files = new();

    public SampleQueue(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>Rozmiar do pokazania: "0.42 MB", "12.3 MB".</summary>
    public static string Mb(long bytes, IFormatProvider fp) =>
        (bytes / 1048576.0).ToString(bytes < 1048576 ? "0.00" : "0.0", fp) + " MB";

    /// <summary>
    /// Pobiera podpisaną konfigurację zbieracza (FromNetwork = true); gdy serwer nie odpowiada
    /// albo odpowiedź jest nieczytelna — <see cref="Collector.Offline"/>.
    /// </summary>
    public static async Task<Collector> ResolveCollectorAsync(HttpClient http, string installId, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConfigTimeout);
        try
        {
            var json = await http.GetStringAsync(
                Collector.SignedUrl(installId, DateTimeOffset.UtcNow.ToUnixTimeSeconds()), cts.Token);
            return Collector.Parse(json) is { } c ? c with { FromNetwork = true } : Collector.Offline;
        }
        catch (HttpRequestException) { return Collector.Offline; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Collector.Offline; }
    }

    /// <summary>
    /// Raport testu nadajnika: najpierw pliki (nazwa raportu + przyrostek z listy), na końcu
    /// test_…json. Null = dotarł, inaczej opis błędu.
    /// </summary>
    public static async Task<string?> SendTxTestReportAsync(HttpClient http, Collector c, string installId,
        object report, string ua, CancellationToken ct, IReadOnlyList<(string, byte[])>? files = null)
    {
        if (Unusable(c) is { } why) return why;
        if (!c.TxTest.Allowed) return "test nadajnika jest teraz wyłączony na serwerze";
        var name = $"test_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{installId}";
        // The report goes last, so whoever picks it up finds its recordings already in place.
        foreach (var (suffix, data) in files ?? [])
            if (await PutAsync(http, c.DavUrl(name + suffix), Body(data, "application/octet-stream", null), ua, ct) is { } err)
                return err;
        var json = JsonSerializer.Serialize(report, report.GetType(), Json);
        return await PutAsync(http, c.DavUrl(name + ".json"), JsonBody(json), ua, ct);
    }

    /// <summary>Prośba o status testera (znak i e-mail tylko za zgodą). Null = dotarła.</summary>
    public static async Task<string?> SendRequestAsync(HttpClient http, Collector c, string installId, string call,
        string email, string msg, bool consent, string app, string ua, CancellationToken ct)
    {
        if (Unusable(c) is { } why) return why;
        var now = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(new
        {
            format = "cwdecoder-tester/1",
            created_utc = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            install = installId,
            app,
            call = consent ? call.Trim() : "",
            email = consent ? email.Trim() : "",
            message = msg.Trim(),
            consent
        }, Json);
        return await PutAsync(http, c.DavUrl($"tester_{now:yyyyMMdd_HHmmss}_{installId}.json"), JsonBody(json), ua, ct);
    }

    /// <summary>Czasy wszystkich wysyłek (próbki i analizy) — do limitów.</summary>
    public IReadOnlyList<DateTime> SendTimes() => ReadLog().Select(l => l.Sample.SentUtc).ToList();

    /// <summary>Czasy wysyłek próbek bez poprawek.</summary>
    public IReadOnlyList<DateTime> NoFixSendTimes() => ReadLog().Where(l => l.NoFix).Select(l => l.Sample.SentUtc).ToList();

    /// <summary>Wysłane paczki z dziennika, od najstarszej.</summary>
    public IReadOnlyList<SentSample> Sent() => ReadLog().Select(l => l.Sample).ToList();

    /// <summary>Czekające paczki; SentUtc to termin, od którego paczka może wyjść.</summary>
    public IReadOnlyList<SentSample> Pending() =>
        Items().Select(i => new SentSample(i.Id, i.DueUtc, i.Bytes, i.AudioS, i.Corrections)).ToList();

    /// <summary>Najbliższy termin czekającej paczki później niż <paramref name="nowUtc"/>.</summary>
    public DateTime? NextDue(DateTime nowUtc) =>
        Items().Where(i => i.DueUtc > nowUtc).Select(i => (DateTime?)i.DueUtc).Min();

    /// <summary>Czy któraś paczka już może wyjść.</summary>
    public bool AnyDue(DateTime nowUtc) => Items().Any(i => i.DueUtc <= nowUtc);

    /// <summary>Usuwa wszystkie czekające paczki (zbieranie zakończone); zwraca ich liczbę.</summary>
    public int DropPending()
    {
        var items = Items();
        foreach (var i in items) Remove(i.Id);
        return items.Count;
    }

    /// <summary>Odkłada paczkę na dysk; wyjdzie od <paramref name="at"/> (domyślnie od razu).</summary>
    public void Enqueue(byte[] zip, SampleInfo info, DateTime? at = null)
    {
        var item = new Item(info.Id, at ?? DateTime.UtcNow, zip.Length, info.AudioS, info.Corrections, info.NoFix,
            info.Install, info.Thanks);
        lock (_files)
        {
            Directory.CreateDirectory(Folder);
            // The zip lands under its name only after the note beside it, so a package never
            // waits without its due time.
            File.WriteAllBytes(ZipPath(info.Id) + ".tmp", zip);
            WriteItem(item);
            File.Move(ZipPath(info.Id) + ".tmp", ZipPath(info.Id), true);
        }
    }

    /// <summary>Usuwa czekającą paczkę (jeśli jest).</summary>
    public void Remove(string id)
    {
        lock (_files)
            foreach (var p in new[] { ZipPath(id), ZipPath(id) + ".tmp", ItemPath(id) })
                try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Wysyła czekające paczki po kolei. <paramref name="wait"/> = na żądanie: czeka, aż skończy
    /// wysyłka w tle, i bierze też paczki odłożone po nieudanej próbie; w tle (false) — tylko
    /// te, których termin minął, i nic, gdy inna wysyłka trwa. Limity odstępu i doby odsuwają
    /// paczkę na wolny termin; zbieracz niedostępny lub nieprzyjmujący — paczki czekają 15 min.
    /// </summary>
    public async Task<SendResult> SendAsync(HttpClient http, Collector c, string ua, CancellationToken ct,
        IProgress<SendProgress>? progress, bool wait)
    {
        if (wait) await _sending.WaitAsync(ct);
        else if (!_sending.Wait(0)) return new SendResult(0, Items().Count, null!);
        try
        {
            var start = DateTime.UtcNow;
            var todo = Items().Where(i => wait || i.DueUtc <= start).ToList();
            string? error = Unusable(c)
                ?? (c.Enabled && c.State == CollectorState.Open ? null
                    : c.Message.Length > 0 ? c.Message : "zbieranie próbek wstrzymane");
            if (error is not null)
            {
                Postpone(todo, start + RetryAfter);
                return new SendResult(0, Items().Count, error);
            }
            int sent = 0;
            for (int n = 0; n < todo.Count; n++)
            {
                var it = todo[n];
                var now = DateTime.UtcNow;
                // Only the time limits apply here: the sample passed the rest when it was built.
                var lim = c.LimitsFor(it.Install);
                var gate = it.NoFix
                    ? SampleGate.CheckNoFix(lim with { MinAudioS = 0, MinWords = 0 }, 0, 0, true,
                        SendTimes(), NoFixSendTimes(), now)
                    : SampleGate.Check(lim with { MinCorrections = 0, MinAudioS = 0, MinWords = 0 }, 0, 0, 0,
                        SendTimes(), now);
                if (!gate.Ok)
                {
                    SetDue(it, now + gate.Wait);
                    continue;
                }
                if (it.Bytes > c.MaxMb * 1048576L)
                {
                    Remove(it.Id);
                    error = $"paczka {it.Id} większa niż {c.MaxMb} MB — usunięta";
                    continue;
                }
                // A blocked sender's packages sink here: they count as sent but never leave.
                if (!c.IsBlocked(it.Install, it.Thanks ?? ""))
                {
                    byte[] data;
                    try { data = File.ReadAllBytes(ZipPath(it.Id)); }
                    catch (IOException) { continue; }   // removed meanwhile
                    // A dropped package's notice stays unless this upload fails.
                    if (await PutAsync(http, c.DavUrl(it.Id + ".zip"),
                        Body(data, "application/zip", p => progress?.Report(new SendProgress(it.Id, p, data.Length))), ua, ct) is { } err)
                    {
                        error = err;
                        Postpone(todo.Skip(n), DateTime.UtcNow + RetryAfter);
                        break;
                    }
                }
                Log(new SentSample(it.Id, DateTime.UtcNow, it.Bytes, it.AudioS, it.Corrections), it.NoFix);
                Remove(it.Id);
                sent++;
            }
            return new SendResult(sent, Items().Count, error!);
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>
    /// Wysyła gotową paczkę analizy (plik zip, strumieniowo z postępem) i zapisuje ją w dzienniku
    /// wysłanych. Null = dotarła, inaczej opis błędu.
    /// </summary>
    public async Task<string?> SendAnalysisAsync(HttpClient http, Collector c, string zipPath, string id,
        double seconds, string ua, IProgress<SendProgress>? progress, CancellationToken ct)
    {
        if (Unusable(c) is { } why) return why;
        await using var fs = File.OpenRead(zipPath);
        long total = fs.Length;
        var body = new ProgressStreamContent(fs, total, p => progress?.Report(new SendProgress(id, p, total)));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        var err = await PutAsync(http, c.DavUrl(id + ".zip"), body, ua, ct);
        if (err is null) Log(new SentSample(id, DateTime.UtcNow, total, seconds, 0), false);
        return err;
    }

    /// <summary>Why uploads cannot go to this collector's share, or null when they can.</summary>
    static string? Unusable(Collector c) =>
        c.Url.Length == 0 || c.Token.Length == 0
            ? (c.FromNetwork && c.Message.Length > 0 ? c.Message : "serwer nie odpowiada")
            : !c.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "zbieracz bez szyfrowania (https) — nic nie wysyłam"
                : null;

    /// <summary>One WebDAV PUT, done like <see cref="CrashReport.SendAsync"/>.</summary>
    static async Task<string?> PutAsync(HttpClient http, string url, HttpContent body, string ua, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = body };
            req.Headers.TryAddWithoutValidation("User-Agent", ua);
            using var resp = await http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode ? null : $"serwer odpowiedział {(int)resp.StatusCode}";
        }
        catch (HttpRequestException e) { return e.Message; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return "serwer nie odpowiada"; }
    }

    static HttpContent Body(byte[] data, string type, Action<long>? progress)
    {
        var body = new ProgressContent(data, progress);
        body.Headers.ContentType = new MediaTypeHeaderValue(type);
        return body;
    }

    static HttpContent JsonBody(string json) => new StringContent(json, new UTF8Encoding(false), "application/json");

    string ZipPath(string id) => Path.Combine(Folder, id + ".zip");
    string ItemPath(string id) => Path.Combine(Folder, id + ".json");

    void WriteItem(Item item)
    {
        lock (_files) File.WriteAllText(ItemPath(item.Id), JsonSerializer.Serialize(item, Json), new UTF8Encoding(false));
    }

    /// <summary>Pushes the due time of these packages to at least <paramref name="at"/>.</summary>
    void Postpone(IEnumerable<Item> items, DateTime at)
    {
        foreach (var i in items.Where(i => i.DueUtc < at)) SetDue(i, at);
    }

    /// <summary>New due time for a package still queued (one removed meanwhile stays gone).</summary>
    void SetDue(Item i, DateTime due)
    {
        lock (_files)
            if (File.Exists(ZipPath(i.Id))) WriteItem(i with { DueUtc = due });
    }

    /// <summary>Queued packages: a note whose zip is in place; unreadable notes are skipped.</summary>
    List<Item> Items()
    {
        var list = new List<Item>();
        lock (_files)
        {
            if (!Directory.Exists(Folder)) return list;
            foreach (var f in Directory.GetFiles(Folder, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize<Item>(File.ReadAllText(f), Json) is { Id.Length: > 0 } i
                        && File.Exists(ZipPath(i.Id)))
                        list.Add(i);
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            }
        }
        return list.OrderBy(i => i.DueUtc).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Appends one line to the sent log: id, time, bytes, audio s, corrections, no-fix flag.</summary>
    void Log(SentSample s, bool noFix)
    {
        var line = string.Join('\t', s.Id, s.SentUtc.ToString("o", CultureInfo.InvariantCulture),
            s.Bytes.ToString(CultureInfo.InvariantCulture), s.AudioS.ToString("R", CultureInfo.InvariantCulture),
            s.Corrections.ToString(CultureInfo.InvariantCulture), noFix ? "1" : "0");
        lock (_files)
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, SentLog), line + "\n", new UTF8Encoding(false));
        }
    }

    List<(SentSample Sample, bool NoFix)> ReadLog()
    {
        var list = new List<(SentSample, bool)>();
        string[] lines;
        lock (_files)
        {
            try { lines = File.ReadAllLines(Path.Combine(Folder, SentLog), Encoding.UTF8); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return list; }
        }
        var inv = CultureInfo.InvariantCulture;
        foreach (var l in lines)
        {
            // A damaged line is skipped rather than losing the whole history.
            var p = l.Split('\t');
            if (p.Length >= 6
                && DateTime.TryParse(p[1], inv, DateTimeStyles.RoundtripKind, out var t)
                && long.TryParse(p[2], NumberStyles.Integer, inv, out var bytes)
                && double.TryParse(p[3], NumberStyles.Float, inv, out var audio)
                && int.TryParse(p[4], NumberStyles.Integer, inv, out var corr))
                list.Add((new SentSample(p[0], t.ToUniversalTime(), bytes, audio, corr), p[5] == "1"));
        }
        return list;
    }
}
