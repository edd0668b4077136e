/*
 * Handles two jobs: the contest side of the main window and opening audio files. For contests, a
 * finished QSO is checked for a received number, filled with contest fields and added to a queue,
 * and its call and band go into the worked set that drives the dupe label. PumpQueue then delivers
 * the queue in order, head first. Only the last queued QSO may first wait up to 30 s for a QRZ
 * lookup. Each delivery stamps _deliveredUtc, which the serial-number macro code compares with
 * _sentUtc. On the file side, OpenFile sends SDR recordings to analysis, loads other audio in the
 * background, drops stale loads by generation number, and then resets the session through
 * FreshFileText before playback starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using static CwDecoder.Core.Morse;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    // ====== powiązanie z oknem Zawody: podgląd zanim kliknie Zapisz ======

    /// <summary>Pokazuje albo chowa pole „Dubla” dla znaku wpisanego w polu stacji.</summary>
    void ShowDupe()
    {
        // The call is trimmed and upper-cased, null-safe, so "sp5abc " and "SP5ABC" compare equal
        // both to _dupeCall and to the worked keys.
        string c = (txCall.Text ?? "").Trim().ToUpperInvariant();
        // jeszcze zanim odbior cie zapisze: ta stacja w trasie juz jest w logu zawodow
        // z DalvoBex — to ten sam log, co kolejka wyzej.
        bool dup = ContestOn && c.Length >= 3 &&
            (c == _dupeCall || _worked.Contains(ContestLog.Key(c, OnFile ? "" : _rig?.Band ?? "")));
        // Visibility is recomputed on every call, so a shorter or changed call hides the label
        // again at once.
        tbDupe.IsVisible = dup;
        tbDupe.Text = T("dupeLabel", "DUBEL");
        // The tooltip names the source: equality with _dupeCall means the DalvoBex answer;
        // otherwise the match came from the decoder's own worked set.
        ToolTip.SetTip(tbDupe, c == _dupeCall
            ? T("dupeRal", "Dublet: ta stacja jest już w logu zawodów w DalvoBex (to pasmo, ta emisja).")
            : T("dupeOwn", "Dublet: ta stacja jest już w logu dekodera w tych zawodach, na tym paśmie."));
    }

    /// <summary>Nowe QSO (po zapisie / Esc): stary wynik serwera o poprzedniej stacji znika,
    /// pole „Dubla” chowa się do czasu nowego pytania.</summary>
    void ContestNewQso()
    {
        // With _dupeCall cleared, ShowDupe can only report matches from _worked until a new answer
        // sets it again.
        _dupeCall = "";
        tbDupe.IsVisible = false;
    }

    /// <summary>Zamknięte QSO z okna Zawody → kolejka. Braki blokują zapis do potwierdzenia.</summary>
    void EnqueueContestQso(Qso q)
    {
        // Only the received number is required here; empty RST fields are filled with 599 further
        // down, not reported as missing.
        var missing = new List<string>();
        if ((txSrx.Text ?? "").Trim().Length == 0) missing.Add(T("missSrx", "brak numeru odebranego"));
        // Unless _saveAnyway is set, an incomplete QSO is not queued at all: the panel explains
        // why, and the method returns after moving focus.
        if (missing.Count > 0 && !_saveAnyway)
        {
            tbIncomplete.Text = T("incomplete", "Dane są niepełne:") + " " + string.Join(", ", missing);
            spIncomplete.IsVisible = true;
            AppLog.Add("zawody", $"QSO {q.Call} nie zapisane — {string.Join(", ", missing)} " +
                "(czeka na „Zapisz mimo to” albo uzupełnienie)");
            // Enter zapisuje — focus na pole wymagające poprawy
            if ((txSrx.Text ?? "").Trim().Length == 0) txSrx.Focus();
            else txRstRcvd.Focus();
            return;
        }
        // Reached only when the QSO will be queued, so an earlier incomplete warning is hidden.
        spIncomplete.IsVisible = false;
        if (missing.Count > 0)
            AppLog.Add("zawody", $"QSO {q.Call} zapisane mimo braków: {string.Join(", ", missing)}");

        // Contest fields are read from the form now, because NewQso below starts a new QSO and the
        // queued object must keep these values.
        q.ContestId = App.Settings.ContestName;
        q.StxString = (txStx.Text ?? "").Trim().ToUpperInvariant();
        q.SrxString = QsoExtractor.UncutNumber(txSrx.Text);
        // FromSpot is true only when a spot call is set and equals the QSO call ignoring case;
        // such QSOs skip the QRZ wait in PumpQueue.
        q.FromSpot = _spotCall.Length > 0 && q.Call.Equals(_spotCall, StringComparison.OrdinalIgnoreCase);
        // Empty or blank RST values default to 599 in both directions.
        if (q.RstRcvd.Trim().Length == 0) q.RstRcvd = "599";
        if (q.RstSent.Trim().Length == 0) q.RstSent = "599";

        // The queue is created lazily on the first enqueue, at the path from QueuePath().
        _qsoQueue ??= new QsoQueue(QueuePath());
        _qsoQueue.Enqueue(q);
        // The worked key uses the QSO's own band, so the next ShowDupe on that band flags this
        // station.
        _worked.Add(ContestLog.Key(q.Call, q.Band));
        AppLog.Add("zawody", $"QSO do kolejki: {q.Call} {q.Band} wysł. „{q.StxString}” odebr. „{q.SrxString}”" +
            (q.FromSpot ? " (ze spotu)" : "") + $" · w kolejce {_qsoQueue.Count}");

        tbQsoStatus.Text = q.Call + " → " + T("queued", "zapisywanie…");
        // The spot call is cleared so that the next QSO does not inherit FromSpot.
        _spotCall = "";
        NewQso();
        // A QRZ wait for an older head is cancelled, so that QSO goes out without QRZ data and the
        // queue keeps moving. The pump is not awaited; if it is already running, the running loop
        // picks up this QSO.
        _queueQrzCts?.Cancel();
        PumpQueue(flush: false);
    }

    /// <summary>Zapisuje po kolei wszystko, co w kolejce. Przy flush bez czekania na QRZ
    /// (zamknięcie okna); zwykle — ostatnie QSO ze stanu dokłada najpierw wynik QRZ.</summary>
    async Task PumpQueue(bool flush)
    {
        // Only one pump loop runs at a time. A second call returns at once, because the running
        // loop rereads Head and also drains QSOs added meanwhile. A flush call additionally
        // cancels that loop's QRZ wait.
        if (_queueBusy || _qsoQueue == null) { if (flush) _queueQrzCts?.Cancel(); return; }
        _queueBusy = true;
        try
        {
            // The head is removed only after delivery, so a QSO waiting for QRZ still counts in
            // Count and in NeedSentBeforeMacro.
            while (_qsoQueue.Head is { } q)
            {
                // Only the sole remaining QSO waits for QRZ. For example, with two queued, the
                // first is delivered at once; the second waits, unless a new enqueue cancels it.
                if (!flush && !q.FromSpot && !App.Settings.ContestNoQrz && App.Settings.AdifQrz
                    && _qrz != null && _qsoQueue.Count == 1)
                {
                    // The 30 s timeout, a new enqueue and a flush all end in
                    // OperationCanceledException; the QSO is then delivered without QRZ data.
                    _queueQrzCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    try { await FillFromQrzQueued(q, _queueQrzCts.Token); }
                    catch (OperationCanceledException)
                    { AppLog.Add("zawody", $"QRZ {q.Call}: przerwane (kolejka rośnie / makro z numerem) — bez danych QRZ"); }
                    finally { _queueQrzCts = null; }
                }
                // DeliverContestQso catches errors per target, so one failing log does not stop
                // the loop or leave the head in place.
                DeliverContestQso(q);
                _qsoQueue.RemoveHead();
            }
        }
        finally { _queueBusy = false; }
    }

    /// <summary>To samo QRZ co przed wysyłką w pojedynczym QSO: logowanie, wyszukanie,
    /// dane z QRZ dopisywane do QSO.</summary>
    async Task FillFromQrzQueued(Qso q, CancellationToken ct)
    {
        // A local copy keeps the lookup on one client even if _qrz changes during the awaits.
        var qrz = _qrz;
        if (qrz == null) return;
        // Login, only when there is no subscriber yet, and lookup run on the thread pool so the UI
        // stays responsive.
        Task<(QrzRecord? Full, string ApiMsg)> job = Task.Run(async () =>
        {
            if (qrz.Subscriber is null) await qrz.LoginAsync();
            return await qrz.Lookup2Async(q.Call);
        });
        // The infinite delay ends only through ct, so WhenAny returns it first only on
        // cancellation. The lookup job itself keeps running, and its result is ignored.
        if (await Task.WhenAny(job, Task.Delay(Timeout.Infinite, ct)) != job)
            throw new OperationCanceledException();
        // The API message is discarded; with no record, the QSO stays as it was.
        var (data, _) = await job;
        if (data != null) QrzFill(q, data, IsFullCallRecord(q.Call, data.Call));
    }

    /// <summary>Właściwe dostarczenie: ADIF plus to, co zaznaczone. Wynik w polu stanu QSO
    /// i w logu programu.</summary>
    void DeliverContestQso(Qso q)
    {
        // Names of successful and failed destinations, used for both the program log and the
        // status line.
        var done = new List<string>();
        var failed = new List<string>();
        // ADIF is written only when ticked, to the configured file resolved against App.DataDir.
        if (chAdif.IsChecked == true)
        {
            try { q.AppendToAdif(AppSettings.Resolve(App.DataDir, App.Settings.AdifFile)); done.Add("ADIF"); }
            catch (Exception ex) { failed.Add("ADIF: " + ex.Message); }
        }
        // Every enabled target with a name is sent separately, and a failure is recorded without
        // skipping the rest.
        if (chUdp.IsChecked == true)
            foreach (var target in App.Settings.LogTargets.Where(t => t.Enabled && t.Name.Length > 0))
            {
                try { target.Send(q); done.Add(target.Name); }
                catch (Exception ex) { failed.Add(target.Name + ": " + ex.Message); }
            }
        // Stamped after every delivery, even one that reached nothing, since NeedSentBeforeMacro
        // and SentThenMacro compare it with _sentUtc.
        _deliveredUtc = DateTime.UtcNow;
        // Frequency in kHz to one decimal, e.g. FreqHz 7012345 gives "7012.3 kHz".
        AppLog.Add("QSO", $"{q.Call} {q.Band} {q.FreqHz / 1000d:0.0} kHz zawody „{q.ContestId}” " +
            $"wysł. „{q.StxString}” odebr. „{q.SrxString}”" +
            $" · zapisane: {string.Join(", ", done)}" + (failed.Count > 0 ? " · BŁĘDY: " + string.Join("; ", failed) : ""));
        // The status shows successes, then failures (on a new line only when both exist). With
        // both lists empty, because nothing is ticked or no target is enabled, it shows the hint
        // instead.
        tbQsoStatus.Text = (done.Count > 0 ? $"{q.Call} {T("logged", "zapisane")}: {string.Join(", ", done)}" : "") +
            (failed.Count > 0 ? (done.Count > 0 ? "\n" : "") + T("logFailed", "nie udało się") + ": " + string.Join("; ", failed) : "") +
            (done.Count == 0 && failed.Count == 0 ? T("noLogTarget", "zaznacz ADIF albo wysyłkę do programu logującego") : "");
    }

    /// <summary>Zamknięcie okna: wszystko, co w kolejce, doręczane od razu, bez czekania na QRZ.</summary>
    void FlushQueueNow()
    {
        // The QRZ wait is cancelled first so a pump that is already running stops waiting and
        // delivers.
        _queueQrzCts?.Cancel();
        // While a pump runs, this returns without delivering anything itself; after the cancel
        // above, that loop drains the queue.
        if (_qsoQueue == null || _queueBusy) return;
        // The count is taken before draining, because afterwards it is zero.
        int n = _qsoQueue.Count;
        while (_qsoQueue.Head is { } q) { DeliverContestQso(q); _qsoQueue.RemoveHead(); }
        if (n > 0) AppLog.Add("zawody", $"zamknięcie: kolejka wysłana ({n} QSO)");
    }

    /// <summary>Makro z numerem w zawodach z DalvoBex: czy najpierw trzeba poczekać na nowy
    /// numer (QSO w kolejce albo dopiero co doręczone).</summary>
    bool NeedSentBeforeMacro(string macro)
        => ContestOn && App.Settings.ContestRal
           && macro.Contains("<STX_STRING>", StringComparison.OrdinalIgnoreCase)
           && (_serialSeen || ContestMsg.LooksSerial(App.Settings.ContestSent))
           && ((_qsoQueue?.Count ?? 0) > 0
               || (_deliveredUtc > _sentUtc && (DateTime.UtcNow - _deliveredUtc).TotalSeconds < 10));

    /// <summary>Makra z numerem: najpierw kolejka do DalvoBex, potem do 1 s czekania na nowy
    /// numer; dopiero potem nadawanie.</summary>
    async void SentThenMacro(Action go)
    {
        // The QRZ wait is cancelled and the flush pump delivers without QRZ, so the number-bearing
        // QSO reaches the logs before transmitting.
        _queueQrzCts?.Cancel();
        await PumpQueue(true);
        // A pump already running keeps the queue; wait until it has delivered, cancelling any QRZ wait.
        while (_queueBusy) { _queueQrzCts?.Cancel(); await Task.Delay(25); }
        // Polls every 25 ms for up to 1 s until _sentUtc moves past _deliveredUtc. For example, if
        // a new number arrives 300 ms after delivery, sending starts after about 300 ms.
        var until = DateTime.UtcNow.AddSeconds(1.0);
        while (_deliveredUtc > _sentUtc && DateTime.UtcNow < until) await Task.Delay(25);
        // Still no newer number after the second: both the program log and the TX info warn, and
        // the current sent value goes out.
        if (_deliveredUtc > _sentUtc)
        {
            AppLog.Add("zawody", "makro z numerem: DalvoBex nie podał nowego numeru w 1 s — nadaję obecny");
            TxInfo(T("sentLate", "DalvoBex nie podał nowego numeru — poszedł obecny") + " (" + App.Settings.ContestSent + ")", error: true);
        }
        // The macro always runs, whether or not a new number arrived.
        go();
    }

    // ====== odtwarzanie pliku audio ======

    void InitFilePlayer()
    {
        btnRestart.Click += (_, _) => RestartFile();
        btnPlay.Click += (_, _) => SwitchFile(FMode.Play);
        btnFast.Click += (_, _) => SwitchFile(FMode.Fast);
        btnStopFile.Click += (_, _) => StopFile();
        btnCloseFile.Click += (_, _) => CloseFile();
        btnFileErrorClose.Click += (_, _) => bdFileError.IsVisible = false;
        // Clicks on the envelope seek through SeekFile.
        env.Seek += SeekFile;
        // The tip turns the pointer fraction into a time, e.g. 0.25 of a 120 s file gives
        // Mmss(30); it is empty when no file is open.
        env.TipText = frac =>
        {
            if (_fsn == null) return "";
            return Mmss(frac * _fsn.Dur) + " — " + T("envSeek", "kliknij, aby przewinąć tutaj");
        };
        tgPause.IsCheckedChanged += (_, _) =>
        {
            // Pause covers both the replay and the decode job; the stopwatch stops with the job,
            // so pauses are not counted in decode time.
            bool p = tgPause.IsChecked == true;
            if (_replay != null) _replay.Paused = p;
            if (_job is { } job)
            {
                job.Paused = p;
                if (p) _decodeSw.Stop(); else _decodeSw.Start();
            }
            // When paused, the icon shows a triangle to resume; otherwise it shows two bars.
            icPause.Data = Geometry.Parse(p ? "M4,2 L14,8 L4,14 Z" : "M5,3 V13 M11,3 V13");
            if (p) tbProgress.Text = T("paused", "pauza");
        };
        _progressTimer.Tick += OnFileTick;
    }


    // ====== szczegółowa analiza pliku (AnalysisWindow) ======

    void OpenAnalysis()
    {
        // Transmission is stopped before the analysis window opens, here with no file.
        TxStop();
        new Analysis.AnalysisWindow(ModelDir(), null).Show(this);
    }

    /// <summary>Nagranie I/Q ze SDR — szybki dekoder audio tego nie przełknie.</summary>
    static bool LooksLikeSdr(string path)
    {
        // Only .wav files are examined; every other extension counts as not SDR without opening
        // the file.
        if (!Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)) return false;
        // IsIq decides. An InvalidDataException whose message mentions SDR also counts as SDR; any
        // other error means not SDR, so the normal loader reports the problem.
        try
        {
            using var file = Core.Scan.IqFile.Open(path);
            return file.Info.IsIq;
        }
        catch (InvalidDataException e) when (e.Message.Contains("SDR")) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// The flyout is rebuilt on every opening, so the recent list, file existence and check states
    /// are current.
    /// </summary>
    void ShowFileMenu()
    {
        var menu = new MenuFlyout();
        // Each item gets a translated header and tooltip and runs its action on click.
        void add(string key, string fb, string tip, Action action)
        {
            var mi = new MenuItem();
            ToolTip.SetTip(mi, T(key + "_tip", tip));
            mi.Header = T(key, fb);
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
        add("mFileDecode", "Dekoduj plik audio…", "Cały plik WAV/MP3/FLAC tak szybko, jak pozwala komputer — tekst na bieżąco, na końcu dopracowany", async () =>
        {
            if (await PickAudioFile() is { } path) await OpenFile(path, FMode.Fast);
        });
        add("mFileReplay", "Odtwórz plik audio…", "Plik WAV/MP3/FLAC w czasie rzeczywistym — z dźwiękiem w głośniku, jak z radia", async () =>
        {
            if (await PickAudioFile() is { } path) await OpenFile(path, FMode.Play);
        });
        menu.Items.Add(new Separator());
        add("mFileAnalysis", "Szczegółowa analiza (audio i SDR)…", "Wszystkie stacje z nagrania audio albo SDR: mapa rozmów, treść każdej rozmowy, wersje niepewnych słów — w osobnym oknie", OpenAnalysis);
        add("mLastConv", "Szczegółowa analiza ostatniej rozmowy…", "To, co przed chwilą szło na żywo (ostatnia rozmowa z ostatnich 30 minut), jeszcze raz przeczytane szczegółową analizą; nasze nadawanie pominięte", OpenLastConversation);
        // If LastConvWhyNot returns a reason, the item just added is disabled and the reason is
        // shown as a tooltip, even while disabled.
        if (LastConvWhyNot() is { } why && menu.Items[^1] is MenuItem lastMi)
        {
            lastMi.IsEnabled = false;
            ToolTip.SetTip(lastMi, why);
            ToolTip.SetShowOnDisabled(lastMi, true);
        }
        add("mRecFolder", "Otwórz folder nagrań i sesji", "Tu są nagrania „Nagrywaj” i to, co zapisuje „Zapisz…” — folder ustawisz w Ustawienia → Nagrania i sesje", () =>
        {
            // Opens the recordings folder through the shell; any failure is ignored.
            try { Process.Start(new ProcessStartInfo(RecFolder()) { UseShellExecute = true }); }
            catch { }
        });
        var recent = RecentFiles.List();
        var recentItem = new MenuItem
        {
            Header = T("mRecent", "Ostatnie pliki"),
            IsEnabled = recent.Count > 0,
        };
        if (recent.Count == 0)
        {
            ToolTip.SetTip(recentItem, T("mRecentNone", "Jeszcze nic nie otwierano."));
            ToolTip.SetShowOnDisabled(recentItem, true);
        }
        foreach (var (key, path) in recent)
        {
            // The key letter matches what OpenFile stores: 'A' analysis, 'R' replay, and anything
            // else decode.
            string what = key switch { 'A' => T("mRecentAnalysis", "szczegółowa analiza"),
                                       'R' => T("mRecentPlay", "odtwarzanie"), _ => T("mRecentDecode", "dekodowanie") };
            // Existence is checked when the menu is built; missing files stay listed but disabled,
            // with the path in the tooltip.
            bool exists = File.Exists(path);
            var mi = new MenuItem
            {
                Header = Path.GetFileName(path) + "   ·  " + what,
                IsEnabled = exists,
            };
            ToolTip.SetTip(mi, exists ? path : T("mRecentMissing", "Nie ma już tego pliku:") + " " + path);
            ToolTip.SetShowOnDisabled(mi, true);
            mi.Click += async (_, _) =>
            {
                switch (key)
                {
                    case 'A': OpenAudioFromUri(new Uri(path)); break;
                    case 'R': await OpenFile(path, FMode.Play); break;
                    default: await OpenFile(path, FMode.Fast); break;
                }
            };
            recentItem.Items.Add(mi);
        }
        if (recent.Count > 0)
        {
            recentItem.Items.Add(new Separator());
            var clear = new MenuItem { Header = T("mRecentClear", "Wyczyść listę") };
            clear.Click += (_, _) => RecentFiles.Clear();
            recentItem.Items.Add(clear);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(recentItem);
        menu.Items.Add(new Separator());
        // These check items write to App.Settings on click, reading IsChecked after the toggle.
        var macroOnTx = new MenuItem { Header = T("mMacroAuto", "Okno makr otwierane samo"),
            ToggleType = MenuItemToggleType.CheckBox, IsChecked = App.Settings.TxMacroListOnTx };
        ToolTip.SetTip(macroOnTx, T("txOptMacroOnTx", "Otwieraj okno makr przy starcie i przy włączeniu nadawania"));
        macroOnTx.Click += async (_, _) =>
        {
            App.Settings.TxMacroListOnTx = macroOnTx.IsChecked;
            if (macroOnTx.IsChecked == true) await Dispatcher.UIThread.InvokeAsync(ShowMacroList);
        };
        var txFKeysItem = new MenuItem { Header = T("txOptFKeys", "Pokazuj przyciski F1–F12 w głównym oknie"),
            ToggleType = MenuItemToggleType.CheckBox, IsChecked = App.Settings.TxShowFKeys };
        txFKeysItem.Click += (_, _) =>
        {
            App.Settings.TxShowFKeys = txFKeysItem.IsChecked;
            ApplyTxSettings();
        };
        // Zawody w samej głównej: raz = włączone, drugi = wyłączone — bez Ustawień.
        var contestItem = new MenuItem { Header = T("mContest", "Zawody"),
            ToggleType = MenuItemToggleType.CheckBox, IsChecked = App.Settings.ContestOn };
        ToolTip.SetTip(contestItem, T("mContest_tip", "Pola „Wysł.” i „Odebr.”, makra zawodów, kolejka QSO — szczegóły w Ustawienia → Zawody"));
        contestItem.Click += (_, _) => SetContestMode(!ContestOn, null);
        var macroList = new MenuItem { Header = T("txMacroListTitle", "Makra F1-F12") + "…" };
        macroList.Click += async (_, _) => await Dispatcher.UIThread.InvokeAsync(ShowMacroList);
        menu.Items.Add(contestItem);
        menu.Items.Add(macroList);
        menu.Items.Add(macroOnTx); menu.Items.Add(txFKeysItem);
        menu.Items.Add(new Separator());
        add("mPhrases", "Skróty i kody Q…", "Co znaczą skróty słyszane w łącznościach CW (QSO, QSL, SRI, 73…), pogrupowane", ShowPhrases);
        add("mHelp", "Pomoc", "Jak działa program, pytania i odpowiedzi, lista zmian — działa bez internetu", ShowHelp);
        var about = new MenuItem { Header = T("lbAbout", "O programie") };
        ToolTip.SetTip(about, T("btnAbout_tip", "O programie, autorzy, wsparcie"));
        about.Click += async (_, _) => await ShowAbout();
        menu.Items.Add(about);
        // The menu opens anchored to the File button.
        menu.ShowAt(btnFile);
    }

    async void OnOpen(object? sender, RoutedEventArgs e)
    { if (await PickAudioFile() is { } path) await OpenFile(path, FMode.Fast); }

    async void OnReplay(object? sender, RoutedEventArgs e)
    { if (await PickAudioFile() is { } path) await OpenFile(path, FMode.Play); }

    /// <summary>
    /// SDR recordings go straight to analysis and are stored in the recent list as 'A'.
    /// </summary>
    async Task OpenFile(string path, FMode mode, double speed = 1.0)
    {
        // nagranie SDR (I/Q) idzie od razu do szczegółowej analizy
        if (File.Exists(path) && await Task.Run(() => LooksLikeSdr(path)))
        {
            RecentFiles.Add('A', path);
            TxStop();
            new Analysis.AnalysisWindow(ModelDir(), path).Show(this);
            return;
        }
        // Only existing files enter the recent list, with 'R' for replay and 'D' for decode.
        if (File.Exists(path)) RecentFiles.Add(mode == FMode.Play ? 'R' : 'D', path);
        // Each open gets a new generation. After every await, an older open sees a mismatch and
        // gives up, so opening B while A is loading drops A.
        int gen = ++_openGen;
        // The health lamp is saved so that a failed load can restore it.
        var health = (tbHealth.Text, elHealth.Color, elHealth.On);
        SetHealth(Health.Busy, T("loadingFile", "wczytuję plik…"));
        string name2 = Path.GetFileName(path);
        ShowLoading((_modelTask?.IsCompletedSuccessfully == true)
            ? Tn("loadingFile2", "Wczytuję plik #…", name2)
            : Tn("loadingWaitHw", "Wczytuję plik #… Najpierw kończę pomiar wydajności komputera (raz, ok. 20–60 s).", name2));
        float[] x;
        int fs;
        Core.Dsp.RecordingFilter.Result? band;
        try
        {
            // A second SDR check inside the try; here an SDR file becomes an error with a hint to
            // use analysis.
            if (await Task.Run(() => LooksLikeSdr(path)))
                throw new InvalidDataException(T("sdrUseAnalysis", "to nagranie z SDR (I/Q) — otwórz je przez Menu → Szczegółowa analiza"));
            (x, fs) = await Task.Run(() => AudioFile.ReadMono(path));
            // The file must hold at least one second of samples, e.g. 44100 at 44100 Hz.
            if (x.Length < fs) throw new InvalidDataException(T("fileTooShort", "nagranie krótsze niż 1 s"));
            _ = await Task.Run(LivePipe); // gotowe, zanim będzie potrzebne
            band = await Task.Run(() => Core.Dsp.RecordingFilter.Detect(x, fs, TuneBigHz));
        }
        catch (Exception e)
        {
            // A failure of a superseded open changes nothing on screen.
            if (gen != _openGen) return; // nowsze otwarcie już trwa
            ShowLoading(null);
            App.LogError("plik", e);
            // FileNotFound and DirectoryNotFound derive from IOException, so their arm must stay
            // before the general IOException arm.
            string why = e switch
            {
                FileNotFoundException or DirectoryNotFoundException => T("fileNotFound", "nie ma takiego pliku"),
                UnauthorizedAccessException => T("fileNoAccess", "brak dostępu do pliku"),
                InvalidDataException or NotSupportedException or FormatException => e.Message,
                IOException => T("fileBusy", "plik jest zajęty przez inny program albo uszkodzony"),
                _ => e.Message
            };
            ShowFileError(path, why);
            // lampka wraca do stanu sprzed wczytywania
            tbHealth.Text = health.Item1;
            elHealth.Color = health.Item2;
            elHealth.On = health.Item3;
            return;
        }
        // A load that succeeded but was overtaken is only logged.
        if (gen != _openGen) { AppLog.Add("plik", "pominięty (w międzyczasie nowszy): " + name2); return; }
        ShowLoading(null);
        bdFileError.IsVisible = false;
        // Sameness is checked before CloseFile clears the session, so reopening the same path
        // keeps channel numbers.
        bool same = string.Equals(_fsn?.Path, path, StringComparison.OrdinalIgnoreCase);
        CloseFile();
        StopEngine(false);
        // Duration in seconds is samples divided by rate, e.g. 2,646,000 samples at 44100 Hz is 60
        // s.
        _fsn = new FileSess { Path = path, X = x, Fs = fs, Dur = x.Length / (double)fs, Speed = speed, Band = band };
        _fileMachine = default;
        // A fresh completion source for this file, replacing the previous file's.
        _fileDone = new TaskCompletionSource();
        AppLog.Add("plik", $"OTWÓRZ: {path} · {Mmss(_fsn.Dur)}" +
            $"{(band is { } b ? $" · filtr w nagraniu: {(b.Narrow ? "wąski" : "szeroki")} {b.LoHz:0}–{b.HiHz:0} Hz (kontrast {b.ContrastDb:0} dB)" : "")}");
        FreshFileText(true, keepChannels: same);
        _fileBand = band;
        ShowMarks();
        // The envelope is computed with 1200 as its resolution argument.
        env.SetEnvelope(AudioEnvelope.Compute(x, 1200));
        _progressTimer.Start();
        // Playback or decoding starts from position 0 in the chosen mode.
        StartSeg(mode, 0);
    }

    /// <summary>Nowy tekst na bieżącej linii. <paramref name="keepChannels"/>: to samo nagranie
    /// jeszcze raz (zmiana prędkości/trybu) — numery kanałów zostają, żeby odczyt był ciągły.</summary>
    void FreshFileText(bool newSource, bool keepChannels = false)
    {
        // Requires _fsn, which OpenFile sets just before calling this.
        var path = _fsn!.Path;
        // The old transcript is closed before a new one replaces it.
        _tr.Close();
        _sessionStartUtc = DateTime.UtcNow; // czas rozmowy „teraz” = początek nagrania, nie start programu
        // The new transcript starts at the current time and writes each finished line through
        // WriteLog.
        _tr = new Transcript(LivePipe().Vocabulary, _sessionStartUtc);
        _tr.LineFinished += WriteLog;
        // A new source starts a new session; re-reading the same source only clears repeats,
        // transcript memory and channel state while keeping channels.
        if (newSource) NewSession(keepChannels);
        else { ClearRepeats(); _tr.Memory?.Clear(); ClearMultiKeepChannels(); }
        // Linie nagrania z poprzednio otwartego pliku nie wsmarują się w to nowe nagranie
        // (kliknięcie na mapie rozmów dostałoby zły fragment audio i zapisało zły plik).
        _fileLines = null;
        // Predykcje z poprzedniego nagrania nie dotyczą nowego.
        _filePred = null;
        // Counters and shown lines are reset so the new text starts on an empty panel.
        _renderedLines = 0;
        _qsoLine = 0;
        spLines.Children.Clear();
        _sessionSource = Path.GetFileName(path);
        _sessionAudio = path;   // odsłuch z nagrania zamiast wycinka eteru
        _lastRecBase = null;
        _picker = null;
        _srcLabel = $"{Path.GetFileName(path)} · {_fsn.Fs} Hz";
        ShowSource();
        // The log is closed and reopened only for a new source; a re-read keeps writing to the
        // same log.
        if (newSource)
        {
            _log?.Dispose();
            _log = null;
            OpenLog();
        }
    }

}
