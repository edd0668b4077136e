/*
 * Coordinates uploads to the collection server. It holds the shared HttpClient, an on-disk
 * SampleQueue created on first use, and a cached collector configuration that every send path gets
 * first through CollectorAsync. The configuration is kept for 30 minutes, or 2 minutes while the
 * network fails, with up to OfflineRetries retries on a timer. A network answer updates the stored
 * tester and closed/hidden flags and raises change events. Background sending (RetryAsync,
 * scheduled by WakeAt) gives way to SendNowAsync through a counter and a cancellation source.
 * Settings saves that fail are ignored throughout.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;

namespace CwDecoder.App.Engine;

/// <summary>
/// Wysyłanie nagrań próbek do bazy na serwerze (konfiguracja pobierana ze
/// strony). Kolejka na dysku, wysyłanie w tle albo na żądanie.
/// Limity (rozmiar, czas nagrania, godziny) wymuszane po zbieraczu.
/// </summary>
public static class HelpSender
{
    /// <summary>
    /// One client for the whole program, also used by the helpers list. The 15 min timeout leaves
    /// room for large uploads; short calls pass their own tokens (6 s, 8 s).
    /// </summary>
    public static readonly HttpClient Http = NewClient();

    /// <summary>Jak często ponawiać pobranie konfiguracji, gdy sieć chwilowo padła.</summary>
    public static readonly TimeSpan OfflineRetryAfter = TimeSpan.FromMinutes(2);

    private static HttpClient NewClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        return client;
    }
    /// <summary>
    /// _queue is rebuilt when the folder changes. _foreground counts running on-demand sends, and
    /// _bg cancels the background send. _collector and _collectorAt form the config cache.
    /// _offlineTries and _retryPending drive the offline retry timer.
    /// </summary>
    private static SampleQueue? _queue;
    private static int _foreground;
    private static CancellationTokenSource? _bg;
    private static Collector? _collector;
    private static DateTime _collectorAt;
    private static int _offlineTries;
    private static bool _retryPending;

    /// <summary>Ile razy z rzędu ponawiać pobranie konfiguracji, zanim odpuścimy do 30 min.</summary>
    public const int OfflineRetries = 3;

    /// <summary>Adres e-mail do prośby o status testera.</summary>
    public const string RequestMail = "ralmemex@valdatia.pl";

    /// <summary>Identyfikator wysyłany w nagłówkach User-Agent i widoczny na serwerze.</summary>
    public static string UserAgent => "CwDecoder/" + AppInfo.Version;

    /// <summary>Folder kolejki i dziennika wysyłki.</summary>
    public static string Folder => Path.Combine(AppSettings.Resolve(App.DataDir, App.Settings.RecordingsFolder), "pomoc");

    /// <summary>Stały identyfikator tej instalacji (losowy) — dla zbieracza przy limitach.</summary>
    public static string InstallId
    {
        get
        {
            var s = App.Settings;
            // Created once and saved. If saving fails, the ID still holds for this run but a new
            // one is made on the next run.
            if (s.HelpInstall.Length == 0)
            {
                var b = new byte[10];
                RandomNumberGenerator.Fill(b);
                const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                var chars = new char[10];
                for (int i = 0; i < 10; i++)
                    chars[i] = alpha[b[i] % alpha.Length];
                s.HelpInstall = "I-" + new string(chars);
                try
                {
                    s.Save();
                }
                catch
                {
                }
            }

            return s.HelpInstall;
        }
    }

    /// <summary>Czas życia pobranej konfiguracji; krótszy, gdy sieć padła i ponawiamy.</summary>
    private static TimeSpan CacheFor =>
        _collector is { FromNetwork: false } && _offlineTries <= OfflineRetries ? OfflineRetryAfter : TimeSpan.FromMinutes(30);

    /// <summary>Konfiguracja bieżąca. Gdy sieć padła, ponawiana po 2 min (do <see cref="OfflineRetries"/> razy).</summary>
    public static async Task<Collector> CollectorAsync(CancellationToken ct = default)
    {
        if (_collector is not null && DateTime.UtcNow - _collectorAt < CacheFor)
            return _collector;
        try
        {
            // Deletes the file DATA/zbieracz.json in the data folder before each resolve; failures
            // are ignored.
            File.Delete(Path.Combine(App.DataDir, "DATA", "zbieracz.json"));
        }
        catch
        {
        }

        var c = await SampleQueue.ResolveCollectorAsync(Http, InstallId, ct);
        // An offline answer never replaces a config from the network. The older one is returned
        // with its timestamp unchanged, so the next call tries the network again.
        if (!c.FromNetwork && _collector is { FromNetwork: true })
            return _collector;
        _collector = c;
        _collectorAt = DateTime.UtcNow;
        if (c.FromNetwork)
            _offlineTries = 0;
        else if (++_offlineTries <= OfflineRetries && !_retryPending)
        {
            _retryPending = true;
            AppLog.Add("pomoc", $"zbieracz nie odpowiada — ponowię za 2 min ({_offlineTries}/{OfflineRetries})");
            DispatcherTimer.RunOnce(async () =>
            {
                _retryPending = false;
                try
                {
                    await CollectorAsync();
                }
                catch (Exception e)
                {
                    App.LogError("pomoc", e);
                }
            }, OfflineRetryAfter);
        }
        // Both updates act only on network configs, so an offline fallback leaves the stored
        // tester and closed flags as they were.
        UpdateTester(_collector!);
        UpdateClosed(_collector!);
        if (c.FromNetwork)
            TxTestChanged?.Invoke();
        return _collector!;
    }

    /// <summary>
    /// Czy sieć działa (strona odpowiada) — odróżnia brak sieci od awarii serwera
    /// przy „Nie mogę się połączyć".
    /// </summary>
    public static async Task<bool> SiteReachableAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var req = new HttpRequestMessage(HttpMethod.Head, App.Settings.HelpContactUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Any status below 500, including 404, means the site answered, so the network is up.
            return (int)resp.StatusCode < 500;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Wysyła czekające raporty o awariach, jeśli jakieś są.</summary>
    public static async Task RetryCrashReportsAsync()
    {
        try
        {
            // If no crash reports remain after pruning, no config request is made.
            if (CrashReport.PrunePending(App.DataDir, DateTime.UtcNow).Count == 0)
                return;
            var c = await CollectorAsync();
            var (sent, left) = await CrashReport.SendPendingAsync(Http, c, App.DataDir, UserAgent);
            AppLog.Add("awaria", $"czekające raporty: wysłane {sent}, zostało {left}" + (c.CrashForm ? " (serwer: tylko formularz)" : ""));
        }
        catch (Exception e)
        {
            App.LogError("awaria", e);
        }
    }

    /// <summary>Zmiana konfiguracji testu transmisji (pobrana z sieci).</summary>
    public static event Action? TxTestChanged;

    /// <summary>Aktualna konfiguracja testu transmisji (ze zbieracza).</summary>
    public static TxTestConfig TxTest => _collector is { FromNetwork: true } c ? c.TxTest : TxTestConfig.Off;

    /// <summary>Ile testów transmisji wysłano dziś (UTC).</summary>
    public static int TxTestToday
    {
        get
        {
            var s = App.Settings;
            // The count belongs to the stored UTC day, so on a new day it reads 0 even before a
            // test is counted.
            return s.TxTestDay == DateTime.UtcNow.ToString("yyyy-MM-dd") ? s.TxTestCount : 0;
        }
    }

    /// <summary>Policza nowy test dzisiejszy (doba UTC; zmiana doby zeruje licznik).</summary>
    public static void TxTestCountUp()
    {
        var s = App.Settings;
        string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (s.TxTestDay != day)
        {
            s.TxTestDay = day;
            s.TxTestCount = 0;
        }

        s.TxTestCount++;
        try
        {
            s.Save();
        }
        catch
        {
        }
    }

    /// <summary>Wysyła raport testu transmisji (z opcjonalnymi plikami) na zasadach zbieracza.</summary>
    public static async Task<string?> SendTxTestReportAsync(object report, CancellationToken ct = default,
        IReadOnlyList<(string, byte[])>? files = null)
    {
        var c = await CollectorAsync(ct);
        return await SampleQueue.SendTxTestReportAsync(Http, c, InstallId, report, UserAgent, ct, files);
    }

    /// <summary>Decyzja miejscowa bez strzału: czy nagranie mieści się w limitach tej próbki (po zbieraczu).</summary>
    public static GateResult Gate(Collector c, int corrections, double audioS, int words) =>
        SampleGate.Check(c.LimitsFor(InstallId), corrections, audioS, words, Queue.SendTimes(), DateTime.UtcNow);

    /// <summary>Wersja Gate dla próbek bez korekty.</summary>
    public static GateResult GateNoFix(Collector c, double audioS, int words, bool tagsOrNote) =>
        SampleGate.CheckNoFix(c.LimitsFor(InstallId), audioS, words, tagsOrNote, Queue.SendTimes(), Queue.NoFixSendTimes(), DateTime.UtcNow);

    /// <summary>Ostatnia znana konfiguracja (albo "brak zbieracza") bez sieci.</summary>
    public static Collector KnownCollector => _collector ?? Collector.Offline;

    /// <summary>Zmiana statusu oficjalnego testera (z sieci).</summary>
    public static event Action? TesterChanged;

    /// <summary>Utrwalona zmiana statusu zbierania (zakończone / ukryte / otwarte).</summary>
    public static event Action? ClosedChanged;
    private static void UpdateClosed(Collector c)
    {
        // For a Blocked or offline config, the stored status is not touched.
        if (!c.FromNetwork || c.State == CollectorState.Blocked)
            return; // bez zbieracza lub z wyłączonym zbieraniem — status nietknięty
        bool closed = c.State == CollectorState.Closed;
        if (closed)
        {
            // Every Closed config that arrives empties the pending queue; the dropped counts add
            // up in DroppedOnClose.
            int dropped = Queue.DropPending();
            if (dropped > 0)
            {
                DroppedOnClose += dropped;
                AppLog.Add("pomoc", $"zbieranie zakończone — usunięte czekające paczki: {dropped}");
            }
        }

        var s = App.Settings;
        bool hidden = c.State == CollectorState.Hidden;
        // Saving, logging and ClosedChanged happen only when either flag actually changes.
        if (closed == s.HelpClosed && hidden == s.HelpHidden)
            return;
        s.HelpClosed = closed;
        s.HelpHidden = hidden;
        try
        {
            s.Save();
        }
        catch
        {
        }

        AppLog.Add("pomoc", closed ? "zbieranie nagrań zakończone (zbieracz)" : hidden ? "przycisk nagrań ukryty (zbieracz)" : "zbieranie nagrań znów otwarte");
        ClosedChanged?.Invoke();
    }

    /// <summary>Ile czekających paczek usunięto z kolejki w tej sesji (zbieranie zakończone w odpowiedzi zbieracza).</summary>
    public static int DroppedOnClose { get; set; }
    private static void UpdateTester(Collector c)
    {
        // Tester status is checked only against an enabled network config, and it is saved and
        // announced only when it changes.
        if (!c.FromNetwork || !c.Enabled)
            return;
        var s = App.Settings;
        bool tester = c.IsTester(InstallId);
        if (tester == s.HelpTester)
            return;
        s.HelpTester = tester;
        try
        {
            s.Save();
        }
        catch
        {
        }

        AppLog.Add("pomoc", tester ? "oficjalny tester — większy limit" : "już nie na liście testerów");
        TesterChanged?.Invoke();
    }

    /// <summary>True, gdy od ostatniej prośby o tester minęła doba (albo nikt jej nie składał na tym komputerze).</summary>
    public static bool CanRequest =>
        !DateTime.TryParse(App.Settings.HelpRequestUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var last)
        || DateTime.UtcNow - last > TimeSpan.FromDays(1);

    /// <summary>Prośba o status oficjalnego testera. Zwraca null przy wysłaniu, inaczej powód.</summary>
    public static async Task<string?> RequestTesterAsync(string call, string email, string message, bool consent, CancellationToken ct = default)
    {
        var c = await CollectorAsync(ct);
        string? err = await SampleQueue.SendRequestAsync(Http, c, InstallId, call, email, message, consent, "CwDecoder " + AppInfo.Version, UserAgent, ct);
        if (err is null)
        {
            // Stored only on success, so a failed request does not start the 24 h wait.
            App.Settings.HelpRequestUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                App.Settings.Save();
            }
            catch
            {
            }
        }

        AppLog.Add("pomoc", err is null ? "prośba o status testera wysłana (" + InstallId + ")" : "prośba o status testera: " + err);
        return err;
    }

    /// <summary>Kolejka nagrań (tworzona na nowo, gdy zmieni się folder w ustawieniach).</summary>
    public static SampleQueue Queue => _queue is { } q && q.Folder == Folder
        ? q
        : _queue = new SampleQueue(Folder);

    /// <summary>„Wyślij teraz” na stronie ustawień: czekające paczki od razu.</summary>
    public static void Flush() => _ = SendNowAsync(null, CancellationToken.None);

    /// <summary>Wysłane paczki, najnowsze pierwsze: numer, data, rozmiar.</summary>
    public static string SentText()
    {
        var c = CultureInfo.CurrentUICulture;
        var rows = Queue.Sent().OrderByDescending(x => x.SentUtc).ToList();
        return rows.Count == 0
            ? App.Lang.Get("SettingsWindow", "helpSentNone", "Jeszcze nic nie wysłano.")
            : string.Join("\n", rows.Take(30).Select(r => $"{r.Id}  ·  {r.SentUtc.ToLocalTime().ToString("g", c)}  ·  {SampleQueue.Mb(r.Bytes, c)}"));
    }

    public static int PendingCount() => Queue.Pending().Count;

    /// <summary>Wysyła czekające paczki w tle, gdy nikt nie wysyła na żądanie.</summary>
    public static async Task RetryAsync()
    {
        // Skipped while any on-demand send runs or when nothing in the queue is due yet.
        if (_foreground > 0 || !Queue.AnyDue(DateTime.UtcNow))
            return;
        // The source is published in _bg so SendNowAsync can cancel it. The finally block clears
        // _bg only if no newer source has replaced it.
        using var cts = _bg = new CancellationTokenSource();
        try
        {
            await SendCoreAsync(null, cts.Token, wait: false);
        }
        catch (OperationCanceledException)
        {
            // „Wyślij teraz" przejął wysyłkę w trakcie paczek w tle
        }
        catch (Exception e)
        {
            Core.Settings.AppLog.AddException(e, "pomoc");
        }
        finally
        {
            if (ReferenceEquals(_bg, cts))
                _bg = null;
        }
    }

    /// <summary>
    /// Budzi wysyłkę w tle o terminie <paramref name="dueUtc"/> (z 3 s zapasu), potem planuje
    /// następny termin z kolejki; zbyt daleki termin jest pomijany.
    /// </summary>
    public static void WakeAt(DateTime dueUtc)
    {
        // Something due in 10 s gives a 13 s wait and an overdue time gives 0. A wait longer than
        // MaxDefer plus 1 h is not scheduled.
        var wait = dueUtc - DateTime.UtcNow + TimeSpan.FromSeconds(3);
        if (wait < TimeSpan.Zero)
            wait = TimeSpan.Zero;
        if (wait > SampleGate.MaxDefer + TimeSpan.FromHours(1))
            return; // błędny zegar komputera — nie chcę czekać godzinami; start ogarnie
        // After the delay the work runs on the UI thread, then reschedules itself for the next due
        // item, so one chain keeps the queue moving.
        Task.Delay(wait).ContinueWith(_ => Dispatcher.UIThread.Post(async () =>
        {
            await RetryAsync();
            if (Queue.NextDue(DateTime.UtcNow) is { } next)
                WakeAt(next);
        }));
    }

    /// <summary>Natychmiastowe wysłanie (przycisk w ustawieniach) — przerywa wysyłkę w tle.</summary>
    public static async Task<SendResult> SendNowAsync(IProgress<SendProgress>? progress, CancellationToken ct)
    {
        // While the counter is above zero, RetryAsync does not start; any background send already
        // running is cancelled first.
        _foreground++;
        try
        {
            _bg?.Cancel();
            return await SendCoreAsync(progress, ct, wait: true);
        }
        finally
        {
            _foreground--;
        }
    }

    private static async Task<SendResult> SendCoreAsync(IProgress<SendProgress>? progress, CancellationToken ct, bool wait)
    {
        // An empty queue returns without fetching the config.
        if (Queue.Pending().Count == 0)
            return new SendResult(0, 0, null);
        var c = await CollectorAsync(ct);
        var result = await Queue.SendAsync(Http, c, UserAgent, ct, progress, wait);
        // A log line is written only when something was sent or an error came back.
        if (result.Sent > 0 || result.Error is not null)
            AppLog.Add("pomoc", $"wysłane {result.Sent}, czeka {result.Waiting}" + (result.Error is null ? "" : " · " + result.Error));
        return result;
    }
}
