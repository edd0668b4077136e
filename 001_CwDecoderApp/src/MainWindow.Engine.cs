/*
 * Handles the window's decoding engine: choosing and showing the decoding model, stepping down to
 * lighter decoding when the engine can't keep up, and starting or stopping live listening. A
 * Task<ModelChoice> held in _modelTask is the shared source of truth. ShowModel and PreloadLive
 * act only while their task is still the current one, and ResetModel or a step-down replaces it.
 * OnStart waits for the background-loaded live pipeline or builds one, then StartLive creates a
 * DecoderEngine and hangs every sample consumer on its RawSamples event. Engine events are posted
 * to the UI thread and dropped when _engine has since been replaced.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Audio;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using static CwDecoder.Core.Stage2;
using CwDecoder.Core.Audio;

namespace CwDecoder.App;

public partial class MainWindow
{
    // ====== model (menu on the status-bar indicator) ==================================
    void InitModelMenu() {
        // The flyout is rebuilt on every press, so the check mark and the allowed tiers always
        // reflect the current settings, hardware profile and acceleration.
        spModel.Cursor = new Cursor(StandardCursorType.Hand);
        spModel.PointerPressed += (_, e) => {
            if (!e.GetCurrentPoint(spModel).Properties.IsLeftButtonPressed) return;
            var s = App.Settings;
            var menu = new MenuFlyout();
            // Only the tiers ModelText.Allowed returns for this hardware profile and acceleration
            // setting are offered, so the menu can be shorter than the full tier list.
            foreach (var t in ModelText.Allowed(HardwareProfile.Parse(s.HwProfile), s.Accel)) {
                // Any tier other than Auto, Max or Classic falls to the Eko label.
                string name = t switch {
                    ModelTier.Auto => T("mAuto", "Automatycznie (zalecane)"),
                    ModelTier.Max => T("mMax", "Max — najdokładniejszy"),
                    ModelTier.Classic => T("mClassic", "Klasyczny — bez sieci, na bardzo słabe komputery"),
                    _ => T("mEko", "Eko — lżejszy"),
                };
                // Four spaces stand in for the check mark so the unchecked names line up with the
                // checked one.
                var item = new MenuItem { Header = (s.Model == t ? "✓ " : "    ") + name };
                item.Click += (_, _) => SetModel(t);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var measure = new MenuItem { Header = T("mMeasure", "Zmierz wydajność sprzętu…") };
            // Opens the settings dialog directly at its model section.
            measure.Click += async (_, _) => await OpenSettings(SettingsWindow.PageDecoder);
            menu.Items.Add(measure);
            menu.ShowAt(spModel);
        };
    }

    void SetModel(ModelTier t) {
        // Picking the tier already in use does nothing, so no pipeline is torn down for nothing.
        if (App.Settings.Model == t) return;
        // Only live radio listening counts as running; a file replay is stopped by ResetModel and
        // not restarted afterwards.
        bool wasRunning = _engine?.Running == true && _replay is null;
        App.Settings.Model = t;
        // A failed save is ignored: the new tier still applies for this run.
        try { App.Settings.Save(); } catch { }
        AppLog.Add("model", $"wybór z paska stanu: {t}");
        ResetModel();
        // ResetModel leaves _livePipe null, so this restart goes through OnStart's loading path
        // and picks up the new model.
        if (wasRunning) OnStart(null, new Avalonia.Interactivity.RoutedEventArgs());
    }

    /// <summary>
    /// True for a manual Classic choice or the automatic fallback, which stays set until ResetModel
    /// clears it.
    /// </summary>
    bool ClassicNow => App.Settings.Model == ModelTier.Classic || _classicAuto;

    // Sprzęt za słaby nawet na najlżejszą sieć: silnik nie nadąża dłużej niż minutę.
    // Najpierw Max→Eko (model zostaje, tylko sieć jest lżejsza), dopiero gdy i Eko nie
    // daje — bez sieci. Na żywo działa to w najbliższej ciszy, bez rwania; nasłuch się nie
    // wyłącza, treść wcześniejszych bloków zostaje.
    void StepDownModel() {
        // Acts only once a model choice has completed successfully; before that there are no
        // numbers to step down from.
        if (_engine == null || _modelTask?.IsCompletedSuccessfully != true) return;
        var m = _modelTask.Result;
        // Second stage, Auto only: the running tier is already Eko, so listening moves to the
        // classic decoder. This flag is what makes ClassicNow, and so ShowModelLabel below, report
        // Classic.
        if (App.Settings.Model == ModelTier.Auto && m.Tier == ModelTier.Eko && !ClassicNow) {
            _classicAuto = true;
            _engine.SwitchToClassic();
            ShowModelLabel(m);
            ApplyMultiMode();
            AppLog.Add("model", "silnik nie nadąża od 2 min nawet z Eko — dekoder klasyczny (w najbliższej ciszy, do następnego uruchomienia)");
            return;
        }
        // Only Auto running Max has somewhere lighter to go. Manual choices, Eko and classic all
        // yield null and just get logged.
        string? eko = App.Settings.Model == ModelTier.Auto && m.Tier == ModelTier.Max
            ? ModelSelector.PathFor(ModelDir(), ModelTier.Eko) : null;
        if (eko == null) {
            AppLog.Add("model", "silnik nie nadąża od 2 min — model zostaje (wybór ręczny albo już najlżejszy)");
            return;
        }
        var engine = _engine;
        // Thread count: a positive setting wins, else the model choice's count, else NetThreads().
        // For example, setting 0 and choice 4 gives 4.
        int threads = App.Settings.NetThreads > 0 ? App.Settings.NetThreads
                      : m.Threads > 0 ? m.Threads : NetThreads();
        // The pipeline is built on the thread pool; the swap and all label updates are posted back
        // to the UI thread.
        _ = Task.Run(() => {
            var p = new Pipeline(ModelDir(), LiveDecoder.Config, threads, eko, m.Gpu) {
                DisplayOpsFromGaps = true,
            };
            Dispatcher.UIThread.Post(() => {
                if (!ReferenceEquals(_engine, engine)) { p.Dispose(); return; }  // model changed meanwhile
                engine.SwapPipeline(p);
                // The replaced pipeline goes into _oldPipes instead of being disposed here.
                _oldPipes.Add(_livePipe);
                _livePipe = p;
                // The current choice becomes a finished Eko copy, so the next TooSlow call takes
                // the classic branch and StartLive reads Eko's interval.
                var ekoChoice = m with { OnnxPath = eko, Tier = ModelTier.Eko, Why = "" };
                _modelTask = Task.FromResult(ekoChoice);
                tbModel.Text = "Eko";
                ToolTip.SetTip(spModel, T("tierEko", "Eko — model lżejszy, na słabszy sprzęt") + "\n"
                    + T("stepDown", "komputer nie nadążał z Max — do następnego uruchomienia Eko"));
                AppLog.Add("model", "silnik nie nadąża od 2 min — Max → Eko (w najbliższej ciszy, do następnego uruchomienia)");
            });
        });
    }

    // Model choice changed: stop listening, free the session pipelines and re-run the
    // selection (and the speed benchmark) fresh — same flow as the first start.
    void ResetModel() {
        // The engine is stopped before its pipelines are disposed.
        StopEngine(false);
        _livePipe?.Dispose();
        _filePipe?.Dispose();
        _livePipe = _filePipe = null;
        ResetEkoRoot();
        // Clearing _modelTask makes any ShowModel or PreloadLive still running for the old task
        // fail its ReferenceEquals check and back off.
        _modelTask = null;
        // Leaving the fallback behind means a new choice starts from the network models again.
        _classicAuto = false;
        tbModel.Text = "…";
        ModelTask();
    }

    // Once the model is chosen, bring up the ONE live pipeline (ONNX session + the JIT
    // warm-up run) in the background, so the first "Nasłuch" click doesn't wait for it.
    void PreloadLive(Task<ModelChoice> t) {
        // Skips the work when a live pipeline already exists, a preload is still running, or
        // ShotOnly is set.
        if (_livePipe != null || _preload is { IsCompleted: false } || ShotOnly) return;
        _preload = Task.Run(() => {
            Pipeline p;
            try { p = NewPipe(LiveDecoder.Config, false); }
            catch (Exception ex) { AppLog.Add("model", "wczytanie w tle: " + ex.Message); return; }
            // Invoke, not Post: _preload completes only after _livePipe has been assigned, so
            // OnStart can await _preload and then trust the _livePipe check.
            Dispatcher.UIThread.Invoke(() => {
                // The pipeline is kept only if the model it was built for is still current and
                // nothing else has filled the slot.
                if (ReferenceEquals(_modelTask, t) && _livePipe == null) {
                    _livePipe = p;
                    AppLog.Add("model", "sieć na żywo wczytana w tle");
                } else p.Dispose();     // model changed while it was loading
            });
        });
    }

    void ShowModel(Task<ModelChoice> t) {
        if (!ReferenceEquals(t, _modelTask)) return;              // model choice changed meanwhile
        // On failure the indicator shows a dash, and its tooltip carries the inner exception's
        // message.
        if (t.IsFaulted) { tbModel.Text = "—"; ToolTip.SetTip(spModel, t.Exception?.InnerException?.Message); return; }
        PreloadLive(t);
        var m = t.Result;
        AppLog.Add("model", $"{m.Short} — {m.Device} — analiza na żywo {m.LiveMs:0} ms, co {m.IntervalS:0} s, wątki {m.Threads} — {m.Why}");
        // Słaby komputer: w trybie Auto nasłuch od razu przechodzi na dekoder klasyczny
        // i zostaje na nim do następnego uruchomienia. Start nie jest blokowany: dymek tylko informuje.
        if (App.Settings.Model == ModelTier.Auto && TooSlowForNet(m)) _classicAuto = true;
        tbModel.Text = m.Tier.ToString();
        ApplyMultiMode();                               // tryb klasyczny mógł się zmienić
        ShowMultiLabel();
        // A GPU choice gets the Bolt icon, a CPU choice the Chip icon.
        icModel.Data = Geometry.Parse(m.Gpu ? Bolt : Chip);
        ShowSlowHw(m);
        ShowModelLabel(m);
    }

    // Najlżejsza sieć i tak nie mieści się w oknie na żywo — słaby sprzęt, czyta tylko
    // najsilniejsze sygnały.
    static bool TooSlowForNet(ModelChoice m) =>
        m.Tier == ModelTier.Eko && m.IntervalS >= 3 && m.LiveMs > 1200;

    void ShowModelLabel(ModelChoice m) {
        // In classic mode the tooltip describes the classic decoder and ignores the network
        // numbers in m.
        if (ClassicNow) {
            tbModel.Text = T("classicShort", "Klasyczny");
            icModel.Data = Geometry.Parse(Chip);
            ToolTip.SetTip(spModel, T("tierClassic", "Klasyczny — dekoder bez sieci: działa na bardzo słabych komputerach, czyta mniej niż Eko, jedna stacja naraz") + "\n"
                + (App.Settings.Model == ModelTier.Classic ? T("manualModel", "wybór ręczny") : T("classicAuto", "komputer nie nadąża z siecią na żywo — do następnego uruchomienia")) + "\n"
                + T("fileMax", "„Dekoduj plik” — zawsze Max (dokładność)") + "\n"
                + T("modelHint", "zmiana: Ustawienia → Model / Przyspieszenie"));
            return;
        }
        tbModel.Text = m.Tier.ToString();
        // Any tier other than Max gets the Eko description.
        string desc = m.Tier == ModelTier.Max
            ? T("tierMax", "Max — model główny, najdokładniejszy")
            : T("tierEko", "Eko — model lżejszy, na słabszy sprzęt");
        ToolTip.SetTip(spModel, desc + "\n"
            + (m.Gpu ? T("onGpu", "liczy karta graficzna") : T("onCpu", "liczy procesor")) + ": " + m.Device.Replace("wątków procesora", T("cpuThreads", "wątków procesora")) + "\n"
            + T("liveCost", "analiza na żywo") + $" {m.LiveMs:0} ms · " + T("everyS", "co") + $" {m.IntervalS:0} s · "
            + (App.Settings.Model != ModelTier.Auto ? T("manualModel", "wybór ręczny")
               : m.IntervalS >= 3 && m.LiveMs > 1200 ? T("weakHw", "słaby sprzęt — najszybszy dostępny")
               : T("autoModel", "dobrane automatycznie")) + "\n"
            + (m.Tier == ModelTier.Eko ? T("fileMax", "„Dekoduj plik” — zawsze Max (dokładność)") + Environment.NewLine : "")
            + T("modelHint", "zmiana: Ustawienia → Model / Przyspieszenie"));
    }

    // Komputer za wolny na sieć NA ŻYWO: dymek pokazuje się raz na sesję, chyba że
    // użytkownik wyłączył go na stałe.
    void ShowSlowHw(ModelChoice m) {
        // 1200 ms is the analysis budget that fits the 3 s live window.
        const double budgetMs = 1200;               // limit analizy mieszczący się w 3 s oknie
        // Warns in Auto whatever the tier, or under a manually chosen Eko, never under manual
        // Classic. Manual Max at 3 s and 1500 ms gets no balloon.
        bool net = m.IntervalS >= 3 && m.LiveMs > budgetMs
                   && (App.Settings.Model == ModelTier.Auto || m.Tier == ModelTier.Eko)
                   && App.Settings.Model != ModelTier.Classic;
        // Shown at most once per window lifetime, never after "Never", and not with ShotOnly.
        if (!net || _slowHwShown || App.Settings.HintSlowHwNever || ShotOnly) return;
        _slowHwShown = true;
        // A LiveMs of 99000 or more gets the text saying the measurement did not complete, instead
        // of the timing figures.
        tbSlowHw.Text = m.LiveMs >= 99000
            ? T("slowHwHeld", "Pomiar wydajności kilka razy się nie dokończył, więc program liczy najlżejszym modelem co 3 s i może nie nadążać. Pomiar uruchomisz w Ustawieniach: „Zmierz wydajność sprzętu”.")
            : _classicAuto
                ? string.Format(T("slowHwClassic", "Ten komputer jest za wolny na sieć na żywo: najlżejsza sieć liczy jedną analizę {0} s, a na żywo mieści się najwyżej {1} s. Nasłuch czyta więc dekoderem klasycznym (bez sieci): nadąża, ale czyta mniej. „Dekoduj plik” działa siecią, tylko wolniej."), (m.LiveMs / 1000).ToString("0.0"), (budgetMs / 1000).ToString("0.0"))
                : string.Format(T("slowHw", "Ten komputer jest za wolny do dekodowania na żywo: najlżejszy model liczy jedną analizę {0} s, a na żywo mieści się najwyżej {1} s. Tekst będzie się spóźniał. „Dekoduj plik” działa, tylko wolniej."), (m.LiveMs / 1000).ToString("0.0"), (budgetMs / 1000).ToString("0.0"));
        bdSlowHw.IsVisible = true;
        AppLog.Add("model", $"dymek: komputer za wolny na żywo ({m.LiveMs:0} ms, granica {budgetMs:0} ms)");
    }

    void InitSlowHwHint() {
        // OK hides the balloon for now only; Never also persists the opt-out.
        btnSlowHwOk.Click += (_, _) => bdSlowHw.IsVisible = false;
        btnSlowHwNever.Click += (_, _) => {
            bdSlowHw.IsVisible = false;
            App.Settings.HintSlowHwNever = true;
            try { App.Settings.Save(); } catch { }
        };
    }

    // ====== engine / listening ===========================================================
    async void OnStart(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        // The same button stops live listening; during a file replay it starts listening instead.
        if (_engine?.Running == true && _replay is null) {       // listening → stop
            StopEngine(false); SessionEnded(); return;
        }
        // Repeated clicks while the pipeline loads are ignored, so only one load runs.
        if (_starting) return;                 // pipeline still loading — the click does nothing
        // No input chosen: with no devices at all it reports that, otherwise it opens the list for
        // the user.
        if (cbDevice.SelectedIndex < 0) {
            if (_devices.Count == 0) { tbHealth.Text = T("noDevice", "brak urządzenia nagrywania"); return; }
            tbHealth.Text = T("pickDevice", "najpierw wybierz wejście dźwięku z listy");
            cbDevice.IsDropDownOpen = true;
            return;
        }
        if (_livePipe is null) {                               // first use of this model: load it first
            _starting = true;
            var t = _modelTask;                                // are the numbers ready yet?
            // The message depends on whether the model choice has finished; if not, loading also
            // waits for the hardware measurement.
            ShowLoading(t is { IsCompletedSuccessfully: true } ? T("loadingModel", "Wczytuję model…") : T("loadingWaitHw2", "Najpierw kończę pomiar wydajności komputera (raz, ok. 20–60 s)…"));
            try {
                var pre = _preload;                            // may still be loading in the background
                // PreloadLive assigns _livePipe before its task completes, so after this await the
                // null check below is accurate.
                if (pre is { IsCompleted: false }) await pre;
                // Builds the pipeline here on the thread pool when no preload ran or its result
                // was discarded.
                if (_livePipe is null)                         // start without the background preload
                    await Task.Run(LivePipe);
            } catch (Exception ex) { tbHealth.Text = App.Tc(ex.Message); return; }
            finally { _starting = false; ShowLoading(null); }
        }
        try {
            string dev = _devices[cbDevice.SelectedIndex].Id;
            var chMode = App.Settings.AudioChannel;
            // The device key is written and saved only when it changed.
            if (App.Settings.AudioDevice != DevKey(cbDevice.SelectedIndex)) {
                App.Settings.AudioDevice = DevKey(cbDevice.SelectedIndex);  // remember the picked input device
                try { App.Settings.Save(); } catch { }
            }
            // The "none:" device id starts the test mode without any audio input.
            if (dev == "none:") { StartLive(new NoInputSource(_devices[cbDevice.SelectedIndex].Name)); return; }  // test mode
            // On Windows WASAPI is used unless Pa.Use is set; other systems always use PortAudio.
            IAudioSource src = !Pa.Use && OperatingSystem.IsWindows() ? new WasapiSource(dev, chMode)
                                                                      : new PortAudioSource(dev, chMode);
            StartLive(src);
        }
        catch (Exception ex) { tbHealth.Text = App.Tc(ex.Message); }
    }

    // The user picks a channel: stored in the settings and applied to the running input.
    void PickChannel(AudioChannel ch) {
        var s = App.Settings;
        // Saved and logged only on a real change, but the running picker and labels are updated
        // either way.
        if (s.AudioChannel != ch) { s.AudioChannel = ch; try { s.Save(); } catch { }
            AppLog.Add("nasłuch", $"kanał dźwięku: {ch}");
        }
        if (_picker != null) _picker.Mode = ch;
        ShowChannel();
        ShowSource();
    }

    void ShowChannel() {
        var ch = App.Settings.AudioChannel;
        // Exactly one of the four channel chips gets the "current" class.
        chChAuto.Classes.Set("current", ch == AudioChannel.Auto);
        chChL.Classes.Set("current", ch == AudioChannel.Left);
        chChR.Classes.Set("current", ch == AudioChannel.Right);
        chChMix.Classes.Set("current", ch == AudioChannel.Mix);
    }

    void ShowRecState() {
        // Recording is offered only during live listening: no engine, a replay or _fsn all disable
        // it.
        bool avail = _engine is not null && _replay is null && _fsn is null;
        tgRec.IsEnabled = avail;
        ToolTip.SetTip(tgRec, !avail ? (_replay is not null || _fsn is not null ? T("recOnFile", "Nagrywanie działa tylko przy nasłuchu radia — teraz słuchasz pliku.") : T("recIdle", "Nagrywanie — najpierw włącz „Nasłuch”."))
                                     : _rec is not null ? T("recStopTip", "Zakończ nagrywanie (nasłuch trwa dalej)")
                                     : T("tgRec_tip", "Nagrywaj dźwięk z wejścia (WAV) — do sesji z tekstem i poprawkami"));
    }

    void ShowSource() {
        // The channel suffix and tooltip appear only for sources with two or more channels; any
        // value other than "right" or "mix" reads as left.
        string info = _picker is { Channels: >=2 } pk ? " · " + pk.Current switch {
            "right" => T("chRight", "prawy kanał"), "mix" => T("chMix", "oba kanały"), _ => T("chLeft", "lewy kanał") } : "";
        tbSource.Text = _srcLabel + info;
        ToolTip.SetTip(tbSource, _picker is { Channels: >=2 } ? T("chTip", "Kanał dźwięku: Ustawienia → Audio i odsłuch. Radia z dwoma odbiornikami dają przez USB odbiornik główny (MAIN) w lewym kanale, a drugi (SUB) w prawym.") : null);
    }

    /// <summary>
    /// Negative input is clamped to zero. For example, 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    static string Mmss(double s) {
        var t = TimeSpan.FromSeconds(Math.Max(0, s));
        return s >= 3600 ? ((int)t.TotalHours).ToString() + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
                         : t.Minutes + ":" + t.Seconds.ToString("00");
    }

    void StartLive(IAudioSource src, bool keepText = false) {
        // keepText restarts the engine without closing the file, transcript or log; used when
        // swapping the source mid-session.
        if (!keepText) CloseFile();                            // never leave a file handle open while listening
        StopEngine(keepText);
        var s = App.Settings;
        var pipe = LivePipe();
        // The slower of the user's interval and the model's measured one wins. A setting of 1 s
        // and a model interval of 3 s gives 3 s.
        double interval = Math.Max(s.UpdateIntervalS,
                                   _modelTask is { IsCompletedSuccessfully: true } ? _modelTask.Result.IntervalS : 0);
        _engine = new DecoderEngine(pipe, s.WindowS, s.CommitDelayS, interval) { Mute = _txMuted, Classic = ClassicNow };
        // A non-null _replay marks file playback; the live-only parts below check it.
        _replay = src as FileReplaySource;                     // null → live
        // A fresh start opens a new transcript, session and log, and clears the displayed lines.
        if (!keepText) { _fileLines = null; _sessionStartUtc = DateTime.UtcNow; _tr = new Transcript(LivePipe().Vocabulary, _sessionStartUtc); NewSession();
                        _sessionSource = src.Name; _sessionAudio = null; _lastRecBase = null;
                        _tr.LineFinished += WriteLog; _renderedLines = 0; ClearLines(); OpenLog(); }
        // Reset with Interlocked, matching how the RawSamples handler below adds to it.
        Interlocked.Exchange(ref _samplesIn, 0);
        _srcFs = src.SampleRate;
        // The sample buffer is started for live input only, after NewSession has dropped the
        // previous one.
        if (_replay is null) StartSampleBuffer(src.SampleRate, 0);
        var updatedBy = _engine;
        // updatedBy is captured so that updates posted by an engine that has since been replaced
        // are dropped.
        _engine.Updated += (st, stats) => Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_engine, updatedBy)) OnUpdate(st, stats); });
        WireMulti(_engine);
        _engine.RepeatsFound += (cands, _) => Dispatcher.UIThread.Post(() => AddRepeats(cands));
        _engine.MachineMode = s.MachineButton && s.MachineMode;
        _engine.MachineRead += lk => Dispatcher.UIThread.Post(() => ShowMachineRead(lk));
        // Falling behind triggers the two-stage step-down on the UI thread.
        _engine.TooSlow += () => Dispatcher.UIThread.Post(StepDownModel);
        var thisEngine = _engine;
        // A stop during a file replay with _fsn set finishes the file; any other stop shows its
        // reason, or "stop".
        _engine.SourceStopped += why => Dispatcher.UIThread.Post(() => {
            if (!ReferenceEquals(_engine, thisEngine)) return;
            if (_replay is not null && _fsn is not null) FinishFile();
            else tbHealth.Text = why is not null ? App.Tc(why) : T("stopped", "stop");
        });
        _srcLabel = src.Name + $" · {src.SampleRate} Hz";
        _picker = (src as IChannelSource)?.Picker;
        if (_picker is { Channels: >=2 } pk) {
            pk.Measured += m => AppLog.Add("nasłuch", m);
            // Label updates are applied only if this picker is still current, so a replaced source
            // can't rewrite the label.
            pk.Switched += m => Dispatcher.UIThread.Post(() => { AppLog.Add("nasłuch", m); if (_picker == pk) ShowSource(); });
        }
        ShowSource();
        var spec = NewSpectrum(src.SampleRate);
        // Samples reach the spectrum only while the waterfall is enabled.
        _engine.RawSamples += (x, _) => { if (wf.Enabled) spec.Push(x); };
        if (_replay is null) {                                 // ring for the signal strip and signal toggle
            // The ring holds six seconds of audio at the source rate, for example 288000 samples
            // at 48000 Hz.
            var ring = _ring = new AudioRing(src.SampleRate * 6); _ringFs = src.SampleRate;
            _engine.RawSamples += (x, _) => ring.Add(x);
        }
        _bp = new ProgramFilter(src.SampleRate, s.WideToneHz, s.WideFilterHz);
        // Two filters with the same passband: _bp for the program and mbp only for the GUI
        // monitor.
        var mbp = new CwBandpass(src.SampleRate, s.WideToneHz, s.WideFilterHz);   // same passband, smooth GUI listening
        _monBp = mbp;
        var rigLine = _rig;
        // WASAPI loopback captures the computer's own output, so the monitor stays silent to avoid
        // feedback.
        bool loopback = src is Audio.WasapiSource wv && wv.Loopback;
        if (loopback) AppLog.Add("nasłuch", "dźwięk z komputera — odsłuch programu wyłączony (bez sprzężenia)");
        int monFs = src.SampleRate;
        // The monitor is read once into m. Nothing is pushed when it is absent, muted, during
        // transmit muting, while a sidetone is active, or with loopback.
        _engine.RawSamples += (x, _) => { var m = _monitor; if (m == null || s.MonitorMuted || _txMuted || _sidetone != null || loopback) return;
            // Filtered audio is sent only when the program filter is on and monitor filtering is
            // enabled.
            m.Push(_softOn && s.MonitorFiltered ? mbp.Process(x) : x, monFs); };   // GUI listening
        // Dropped waterfall rows from before this start become the baseline, so old drops aren't
        // counted.
        _droppedSeen = wf.DroppedRows;
        ApplySoftParams();
        EnsureMonitor();                                       // single owner of monitor/sidetone start
        // The recorder and sample buffer fields are read on every call, so starting or stopping a
        // recording takes effect without rewiring.
        _engine.RawSamples += (x, _) => { Interlocked.Add(ref _samplesIn, x.Length); _rec?.Push(x);
                                          _sampleBuf?.Push(x); };
        _silent = false;                                       // the note is new: no silence balloon yet
        // Input-level warnings exist only for live input; replay leaves _inLevel null.
        _inLevel = (_replay is null) ? new InputLevel(src.SampleRate) : null;   // input-level warning — live only
        var lvl = _inLevel;
        if (lvl != null) _engine.RawSamples += (x, _) => lvl.Feed(x);
        ShowRecState();
        AppLog.Add("nasłuch", $"START {(src is FileReplaySource ? "odtwarzanie pliku" : "wejście")}: {src.Name} · {src.SampleRate} Hz · "
            + (_softOn ? $"filtr programu {s.WideToneHz:0} Hz ± {s.WideFilterHz / 2:0} Hz" : "bez filtra programu")
            + (rigLine is { } rl ? $" · {rl}" + (rl.PassbandHz > 0 ? $", filtr radia {rl.PassbandHz} Hz" : "") : ""));
        // The engine starts only after every handler is attached, so consumers miss no early
        // samples.
        _engine.Start(src);
        MultiEngineStarted();
        ShowMachineStrip();
        SetStartButton(_replay is null);
        // A recording that stopped with the previous input resumes into a new file;
        // _recResumeStart is true only while tgRec.IsChecked is being set.
        if (_recResume && LiveRunning) {                        // the input switch stopped the recording along with the engine
            _recResume = false;
            _recResumeStart = true;
            tgRec.IsChecked = true;
            _recResumeStart = false;
            if (_rec is { } nr) {
                SetHealth(Health.Ok, T("recNewInput", "Nagrywanie trwa — nowe wejście, nowy plik:") + " " + Path.GetFileName(nr.Path));
                ShowSavedLink(nr.Path);
            }
        }
        else _recResume = false;                                // an expired resume doesn't wait for the next start
        ShowTune();
        ShowRig();
        SetHealth(Health.Ok, _replay is null ? T("listening", "nasłuch") : T("replaying", "odtwarzam"));
    }

    // One button for both ways; the gloss control's LED shows the state.
    void SetStartButton(bool running) {
        // Whether running or not, the label stays "Nasłuch"; only the LED and tooltip change.
        ShowEmptyHint();
        lbStart.Text = T("btnStart", "Nasłuch");
        _startRunning = running;
        var g = _startGloss;
        if (g != null) { g.Led = true; g.Checked = running; }      // Checked drives the LED, raises nothing
        ToolTip.SetTip(btnStart, running ? T("liveOffTip", "Wyłącz nasłuch (dioda zgaśnie; trwające nagrywanie się zakończy)") : T("liveOnTip", "Włącz nasłuch radia na żywo — dioda zaświeci"));
    }

    // ====== TUNE / rig =================================================================
    // TUNE: only with rig control on and during live listening.
    bool TuneAvailable => App.Settings.TuneEnabled && App.Settings.RigEnabled
                          && _rig is not null && LiveRunning;

    /// <summary>
    /// Live listening means an engine exists, no file replay, and no _fsn.
    /// </summary>
    bool LiveRunning => _engine is { } && _replay is null && _fsn is null;

    // New cycle (radio/input switch or new session): session-specific state is dropped.
    // Pitch, step and profile REMAIN — they are the user's radio preferences.
    void NewSession(bool keepChannels = false) {
        // Runs before StartLive creates its per-session consumers, so anything left from the old
        // band is gone first.
        ClearRepeats();
        tbMachine.Text = "";                               // a tempo believed on the old rig does not carry over
        wf.Clear();                                        // a new start always begins with an empty waterfall
        ks.SetKey([]);                                     // Synchro: the band is new, lock on it again
        ShowSnr(0, "SNR —");
        // keepChannels is passed through to ResetFilters.
        ResetFilters(keepChannels);                       // ignore / listen / miss lists — a new band, empty them too
        NewQso();                                          // a QSO does not span two sessions
        ShowTune();
        _helpAsked = false;                                // new session, the balloon may ask again
        // Session flags reset, so the balloons and counters behave as they do on a first start.
        _sessionCounted = false;
        bdCoffee.IsVisible = false;
        // Dropped here; StartLive starts a new buffer for live input.
        _sampleBuf = null;
        HideHelpAsk();
    }

    // A cached OmniRig link belongs to one session only: the next one may be OmniRig again,
    // but with a different rig — reusing the old instance would quietly keep every QSY on the
    // wrong rig, and reconnecting in place is unsafe (the link dies on a background thread,
    // under the object's feet).
    public static void ForgetRigSource() {
        // A COM link is released only on Windows and only when the cached key is an OmniRig one.
        if (OperatingSystem.IsWindows() && _rigSrcKey.StartsWith("omni", StringComparison.Ordinal))
            Audio.OmniRigCom.Release();
        // The cache is cleared on every platform, so the next session builds its rig source
        // afresh.
        _rigSrc = null;
        _rigSrcKey = "";
    }
}
