/*
 * The on-air transmit test from the button to the report. TxTestFlow refreshes the collector's
 * test settings, opens TxTestWindow (band, frequency, confirmations, Kiwi choice) with the day's
 * count and limit, then TxTestPreviewWindow with the exact text. Meanwhile the clock offset is
 * measured and the Kiwi list fetched. When the user sends, the chosen Kiwi receivers are connected
 * first, so they already record when keying starts; a key tap notes every key-down span (the
 * rhythm), and RunTxTestAsync keys the text, collects the recordings and sends the report, which
 * also counts the test for the day. KiwiRank and KiwiSkipAdd keep what was learnt about remote
 * receivers between tests.
 */
using Avalonia.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    /// <summary>Ranking odbiorników Kiwi, wspólny dla wszystkich okien (plik wczytany przy pierwszym użyciu).</summary>
    internal static KiwiRanking KiwiRank => _kiwiRank.Value;

    /// <summary>
    /// Odbiornik (host:port), który zawiódł w teście: odtąd pomijany przy wyborze automatycznym.
    /// Lista w ustawieniach trzyma 100 ostatnich; czyści ją okno „Konfiguruj…”.
    /// </summary>
    static void KiwiSkipAdd(string receiver)
    {
        var s = App.Settings;
        var skip = TxTestKiwiWindow.Hosts(s.TxTestKiwiSkip);
        if (skip.Contains(receiver, StringComparer.OrdinalIgnoreCase)) return;
        skip.Add(receiver);
        s.TxTestKiwiSkip = string.Join(";", skip.TakeLast(100));
        try { s.Save(); } catch { }
    }

    /// <summary>
    /// „Nadaj test do nauki”: bez nadajnika tylko podpowiedź; inaczej jeden test naraz, przycisk
    /// nieczynny do końca, a błąd trafia do dziennika i do linii nadawania.
    /// </summary>
    async Task TxTestFlow()
    {
        if (_txTestRunning) return;
        if (App.Settings.TxBackend == TxBackend.None)
        {
            TxInfo(T("txTestNoTx", "Najpierw włącz nadawanie przez radio: Ustawienia → Nadawanie (DTR/RTS albo Hamlib)."), true);
            return;
        }
        _txTestRunning = true;
        ShowTxTest();
        try { await TxTestSteps(); }
        catch (Exception ex)
        {
            App.LogError("test do nauki", ex);
            TxInfo(App.Tc(ex.Message), true);
        }
        finally
        {
            _txTestRunning = false;
            ShowTxTest();
        }
    }

    /// <summary>Wybór → podgląd → nadanie z nagraniami Kiwi i raportem.</summary>
    async Task TxTestSteps()
    {
        var s = App.Settings;
        const string la = "test do nauki";
        // Both run in the background: the report reads the offset only at the end, and the window
        // reads the limit once, so a fresh config from the server is awaited first.
        _ = NetClock.MeasureAsync(HelpSender.Http);
        try { await HelpSender.CollectorAsync(); }
        catch (Exception ex) { AppLog.Add(la, "nie udało się zapytać serwera: " + ex.Message); }
        var cfg = HelpSender.TxTest;
        int wpm = TxTestTexts.Wpm(s.TxWpm);

        // Odczyt radia dla okna: nic przy słuchaniu pliku albo bez odpowiedzi CAT.
        (double? Khz, string? Mode) RigNow() => _rig is { } r && !OnFile ? (r.FreqHz / 1000, r.Mode) : (null, null);
        var pick = new TxTestWindow(RigNow().Khz, s.MyCall, wpm, HelpSender.TxTestToday, cfg.Limit, RigNow,
            s.TuneEnabled && s.RigEnabled ? TxTestTune : null, s.MyGrid, s.RigEnabled);
        await pick.ShowDialog(this);
        if (pick.HideButton)
        {
            s.TxTestShow = false;
            try { s.Save(); } catch { }
            AppLog.Add(la, "przycisk schowany (wróci: Ustawienia → Nagrania do nauki)");
            ShowTxTest();
            return;
        }
        if (pick.Result is not { } choice) return;

        var used = new HashSet<string>(s.TxTestUsed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var w = new TxTestPreviewWindow(choice, s.MyCall, wpm, cfg.Languages, used);
        using var cts = new CancellationTokenSource();
        // The list is fetched while the user reads the text; the receivers themselves are
        // connected only on send, so their recordings don't grow while the preview waits.
        bool useKiwi = s.TxTestKiwi && (TxTestKiwiWindow.Hosts(s.TxTestKiwiHosts).Count > 0 || Maidenhead.IsGrid(s.MyGrid));
        var list = useKiwi ? TxTestKiwiWindow.ListAsync(cts.Token) : null;
        List<(KiwiRecorder, double)>? kiwi = null;
        var rytm = new List<(DateTime, DateTime)>();
        bool aborted = false;
        Task? run = null;

        // Przerwanie z okna: klucz stop, połączenia Kiwi i wysyłka raportu anulowane.
        w.AbortRequested += () => { aborted = true; TxStop(); cts.Cancel(); };
        w.SendRequested += text => run = Send(text);
        try
        {
            await w.ShowDialog(this);
            // The window can close while the run still ends (an abort during the upload).
            if (run != null) await run;
        }
        finally
        {
            _txKeyTap = null;
            cts.Cancel();
            // Recorders stopped by the run stop again harmlessly; ones left by a failed start are
            // disconnected here.
            foreach (var (rec, _) in kiwi ?? [])
                try { await rec.DisposeAsync(); } catch { }
        }

        async Task Send(string text)
        {
            try
            {
                // A retry after a repair in the preview keeps the receivers already recording.
                if (kiwi == null && list != null)
                {
                    w.ShowNote(T("txTestKiwiWait", "Łączę z odbiornikami Kiwi, żeby nagrywały od początku (do ok. 15 s)…"));
                    kiwi = await TxTestKiwiStart(list, choice.FreqKhz * 1000, cts.Token);
                }
                if (aborted) return;
                // Key-down spans in local UTC, noted on the keyer's thread; the report turns them
                // into offsets from the first one.
                DateTime? down = null;
                lock (rytm) rytm.Clear();
                _txKeyTap = on =>
                {
                    var t = DateTime.UtcNow;
                    lock (rytm)
                    {
                        if (on) down ??= t;
                        else if (down is { } d) { rytm.Add((d, t)); down = null; }
                    }
                };
                await RunTxTestAsync(w, choice, text, wpm, TxTestTexts.DurationS(text, wpm), cfg,
                    kiwi ?? [], rytm, used, () => aborted, cts.Token);
            }
            catch (OperationCanceledException) when (aborted) { }
            catch (Exception ex)
            {
                App.LogError(la, ex);
                if (!aborted) await w.ShowDone(T("txTestError", "Test przerwany przez błąd:") + " " + App.Tc(ex.Message), true, null);
            }
            finally { _txKeyTap = null; }
        }
    }

    /// <summary>
    /// Łączy odbiorniki Kiwi do testu na hz: własne z ustawień (wszystkie) albo TxTestKiwiCount
    /// wybranych od lokatora, z zapasem na te, które nie odpowiedzą. Zwraca już nagrywające;
    /// kłopot z listą to test bez Kiwi, anulowanie idzie wyżej.
    /// </summary>
    async Task<List<(KiwiRecorder, double)>> TxTestKiwiStart(Task<(List<KiwiReceiver> List, string? StaleNote)> list,
        double hz, CancellationToken ct)
    {
        var s = App.Settings;
        const string la = "test do nauki";
        try
        {
            var (all, stale) = await list;
            if (stale != null) AppLog.Add(la, "lista Kiwi " + stale);
            var own = TxTestKiwiWindow.Hosts(s.TxTestKiwiHosts);
            var cands = TxTestKiwiWindow.Candidates(all, s.MyGrid, hz, own, s.TxTestKiwiCount, TxTestKiwiWindow.Skipped());
            int want = Math.Min(own.Count > 0 ? own.Count : s.TxTestKiwiCount, cands.Count);
            // Own receivers stay out of the ranking, like in the report.
            var ok = await KiwiConnect.ConnectAsync(cands, hz, want, m => AppLog.Add(la, m),
                (r, why) => { if (own.Count == 0) KiwiRank.Fail(r, why); }, ct);
            KiwiRank.Save();
            AppLog.Add(la, $"Kiwi: nagrywa {ok.Count} z {want} (kandydatów {cands.Count})");
            return ok.Select(x => (x.Rec, x.Km)).ToList();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Add(la, "Kiwi pominięte: " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Strojenie z okna testu: skok na częstotliwość (także do innego pasma), a gdy radio nie jest
    /// w CW — tryb CW. Null, gdy się udało; inaczej powód.
    /// </summary>
    async Task<string?> TxTestTune(double khz)
    {
        if (!CanControl) return T("txTestNoControl", "sterowanie radiem niedostępne (brak odczytu radia albo słuchasz pliku)");
        if (_cmdBusy || TxBlocksRig()) return T("txTestRigBusy", "radio jest zajęte — spróbuj za chwilę");
        _cmdBusy = true;
        TuneResult r;
        try
        {
            var src = RigSource();
            r = await Task.Run(() =>
            {
                var t = src.TuneTo(khz * 1000, bandJump: true);
                if (t.Ok && src.TryRead()?.Mode is { } m && !m.StartsWith("CW", StringComparison.OrdinalIgnoreCase))
                    t = src.SetMode("CW");
                return t;
            });
            AppLog.Add("radio", $"test do nauki {khz:0.0} kHz CW: {(r.Ok ? "OK" : "odmowa")} — {r.Message} · {src.Name}");
        }
        finally { _cmdBusy = false; }
        _ = RigTick();
        return r.Ok ? null : r.Message;
    }
}
