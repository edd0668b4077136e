/*
 * Part of the main window. It fills the audio input list, starts listening at launch, switches
 * devices while listening and shows the empty-state hint. It also runs the monitor speaker
 * controls, translates the interface and builds decoding pipelines from a model choice that is
 * worked out once in the background. ModelTask runs on a worker thread and may measure the
 * hardware through MeasureChecked, MeasureCounted and MeasureOnce; it stores the result in
 * settings. LivePipe and FilePipe both block on that task before creating a Pipeline. The
 * _devLoading flag keeps a selection made by code from restarting listening.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Settings = CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow : Window {
  /// <summary>
  /// The dialog is skipped, with only a log entry, when the user opted out, in screenshot mode, or
  /// when the command line has more than the executable; up to three entries are allowed when a
  /// language override is active.
  /// </summary>
  public async Task ShowHwCrash(string report, Window? owner = null) {
    if (!HwCrashWindow.Wanted || ShotOnly || Environment.GetCommandLineArgs().Length > (App.LangOverride != null ? 3 : 1)) {
      Settings.AppLog.Add("awaria", "błąd testu wydajności — okno pominięte („Nie pokazuj ponownie” albo przebieg automatyczny)");
      return;
    }
    // Before the window opens there is no owner to show over, so the report is parked in
    // App.PendingHwCrash. _hwCrashShowing stops a second report from opening another dialog while
    // one is up.
    if (!_windowOpened) { App.PendingHwCrash = report; return; }
    if (_hwCrashShowing) return;
    _hwCrashShowing = true;
    try {
      Settings.AppLog.Add("awaria", "błąd testu wydajności — okno z pytaniem o raport");
      // The owner is the last active visible application window, or this window if there is none;
      // the finally clears the flag even if the dialog throws.
      owner ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
        .LastOrDefault(w => w.IsActive && w.IsVisible) ?? this;
      await new HwCrashWindow(report).ShowDialog(owner);
    } catch (Exception ex) { App.LogError("awaria", ex); }
    finally { _hwCrashShowing = false; }
  }

  private void ShowMeasuring(bool on) {
    if (on) tbMeasure.Text = T("hwToast", "Mierzę wydajność Twojego komputera (ok. 30–60 s) — program może na chwilę zwolnić. Wynik zapamiętam i kolejne uruchomienia ruszą od razu.");
    bdMeasure.IsVisible = on;
  }

  /// <summary>
  /// Each named control's current text is passed as the default to App.Lang.Get under Sect, with
  /// the control name as key, so unnamed controls are skipped. TextBlocks are translated only when
  /// the name starts with tbLegend or lb or ends in Title, so status text written at runtime is
  /// left alone. Tooltips use the name plus "_tip".
  /// </summary>
  private void ApplyLanguage() {
    ShowTitle();
    ApplyLanguage(this, Sect);
  }
  /// <summary>The same pass over any window's view (Lang.Apply), with its own section; menu items by their header.</summary>
  internal static void ApplyLanguage(Control root, string Sect) {
    var L = App.Lang;
    foreach (var c in root.GetLogicalDescendants().OfType<Control>()) {
      if (string.IsNullOrEmpty(c.Name)) continue;
      if (c is ContentControl cc && cc.Content is string s) cc.Content = L.Get(Sect, c.Name!, s);
      else if (c is MenuItem mi && mi.Header is string mh) mi.Header = L.Get(Sect, c.Name!, mh);
      else if (c is Expander ex && ex.Header is string h) ex.Header = L.Get(Sect, c.Name!, h);
      else if (c is TextBlock tb && !string.IsNullOrEmpty(tb.Text) && (c.Name!.StartsWith("tbLegend") || c.Name.StartsWith("lb") || c.Name.EndsWith("Title"))) tb.Text = L.Get(Sect, c.Name!, tb.Text);
      if (ToolTip.GetTip(c) is string tip) ToolTip.SetTip(c, L.Get(Sect, c.Name + "_tip", tip));
    }
    // Runs after all lookups, so the language store is written at most once per pass.
    L.SaveIfChanged();
  }
  private string T(string key, string def) => App.Lang.Get(Sect, key, def);
  private void ShowTitle() => Title = App.Lang.Get(Sect, nameof(Sect), "CW Dekoder") + " " + AppInfo.Short + (App.Settings.HelpTester ? " · " + T("testerBadge", "wersja dla oficjalnych testerów") : "");

  private void LoadDevices() {
    // PortAudio is used when Audio.Pa.Use is set or the system is not Windows, otherwise WASAPI. A
    // "none:" entry is always appended last for running with only transmit monitoring.
    _devices = Audio.Pa.Use || !OperatingSystem.IsWindows() ? Audio.Pa.InputDevices() : Audio.WasapiSource.Devices();
    _devices.Add(("none:", T("noInput", "BRAK: tylko podsłuch nadawania")));
    cbDevice.ItemsSource = _devices.Select(d => d.Name).ToList();
    // The saved value is matched by Id or by Name, because DevKey stores "none:" for the pseudo
    // entry and the name for real devices.
    int idx = _devices.FindIndex(d => d.Id == App.Settings.AudioDevice || d.Name == App.Settings.AudioDevice);
    if (idx < 0) idx = InputChoice.Default(_devices.Where(d => !d.Id.StartsWith("loopback:", StringComparison.Ordinal) && d.Id != "none:").Select(d => d.Name).ToList());
    cbDevice.PlaceholderText = T("pickDeviceShort", "Wybierz wejście…");
    // Setting _devLoading around the selection made by code makes SwitchDeviceLive ignore it; the
    // finally clears the flag even if setting the index throws.
    _devLoading = true;
    try { cbDevice.SelectedIndex = idx; } finally { _devLoading = false; }
    // _devWired attaches the handler only once although LoadDevices can run again, so one change
    // never triggers several restarts.
    if (!_devWired) { _devWired = true; cbDevice.SelectionChanged += (_, _) => SwitchDeviceLive(); }
  }

  private void AutoStartLive() {
    var s = App.Settings;
    // Runs only when auto-start is enabled, not in screenshot mode, and App.PlainStart() allows
    // it; the next line also requires no engine, no file session and no start in progress.
    if (!s.AutoStartLive || ShotOnly || !App.PlainStart()) return;
    if (_engine != null || _fsn != null || _starting) return;
    var idx = InputChoice.Saved(_devices, s.AudioDevice);
    if (idx < 0) {
      Settings.AppLog.Add("nasłuch", "nasłuch przy starcie: brak wejścia „" + s.AudioDevice + "”");
      // The message depends on the cause: an empty saved value means no saved input, otherwise the
      // missing device name is filled into the format string.
      tbHealth.Text = string.IsNullOrWhiteSpace(s.AudioDevice) ? T("autoStartNoSaved", "Nasłuch przy starcie: brak zapamiętanego wejścia. Wybierz je na górnym pasku i kliknij „Nasłuch”.") : string.Format(T("autoStartNoDevice", "Nasłuch przy starcie: nie ma wejścia „{0}”. Wybierz je na górnym pasku."), s.AudioDevice);
      return;
    }
    Settings.AppLog.Add("nasłuch", "nasłuch przy starcie: " + _devices[idx].Name);
    _devLoading = true;
    try { cbDevice.SelectedIndex = idx; } finally { _devLoading = false; }
    // Goes through the same OnStart handler as the listen button, with a null sender.
    OnStart(null, new RoutedEventArgs());
  }

  private void SwitchDeviceLive() {
    // Only a user change made while not starting counts; _devLoading filters out selections made
    // by code.
    if (_devLoading || _starting || cbDevice.SelectedIndex < 0) return;
    // Dekodowanie pliku nie ma funkcji nasłuchu — zmiana wejścia nie rusza pracy nad nagraniem.
    if (_engine?.Running != true || _replay != null || _fsn != null) return;
    Settings.AppLog.Add("nasłuch", "zmiana karty w czasie nasłuchu: " + _devices[cbDevice.SelectedIndex].Name);
    // Zmiana karty nie ucina sesji: nowa sesja to ciąg dalszy tej, stąd `_recResume`.
    var prevRec = _rec;
    // The finished part's duration is added to _recCarryS and _recResume is set before StopEngine
    // and SessionEnded tear the session down. OnStart then opens a new engine on the newly
    // selected device.
    if (prevRec != null) { _recResume = true; _recCarryS += prevRec.DurationS; }
    StopEngine(false);
    SessionEnded();
    OnStart(null, new RoutedEventArgs());
  }

  private void InputTick() {
    // Silence counts only while live listening runs, and state is logged and shown only on
    // transitions, so a steadily silent input writes one log line with its peak level.
    bool silent = LiveRunning && _inLevel is { Silent: true };
    if (silent != _silent) {
      _silent = silent;
      Settings.AppLog.Add("nasłuch", $"{(silent ? "cisza na wejściu" : "sygnał na wejściu")}: szczyt {_inLevel?.PeakDb:0} dBFS");
      if (silent) SetHealth(Health.Busy, T("noSignal", "brak sygnału na wejściu"));
      else if (LiveRunning) SetHealth(Health.Ok, T("listening", "nasłuch"));
    }
    ShowEmptyHint();
  }

  private void ShowEmptyHint() {
    var idle = _engine == null && _fsn == null;
    // Hint priority: silence first, then listening, then idle; otherwise, such as while a file is
    // being processed, the hint is empty.
    var hint = _silent
      ? T("noSignalHint", "Na tym wejściu jest cisza. Sprawdź wybrane wejście dźwięku, kabel z radia i poziom dźwięku.")
      : LiveRunning ? T("listenHint", "Słucham. Gdy pojawi się sygnał, kliknij stację na wodospadzie.")
      : idle ? T("lbEmptyHint", "Kliknij „Nasłuch”, aby czytać CW z radia — albo „Menu” → „Dekoduj plik audio…” / „Odtwórz plik audio…” dla nagrania.") : "";
    if (lbEmptyHint.Text != hint) lbEmptyHint.Text = hint; // unikaj pętli zdarzeń Avalonii
    // Opacity and hit-testing hide the demo button while keeping its layout space, which IsVisible
    // would collapse.
    btnDemo.Opacity = idle ? 1 : 0;
    btnDemo.IsHitTestVisible = btnDemo.IsEnabled = idle;
  }

  private async void OnDemo(object? sender, RoutedEventArgs e) {
    // Locales starting with "pl" get the Polish clip and all others the English one; it is played
    // in play mode at factor 1.0.
    var clip = App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "demo_PL.wav" : "demo_EN.wav";
    await OpenFile(Path.Combine(App.BaseDir, "SAMPLES", clip), FMode.Play, 1.0);
  }

  private string DevKey(int i) => _devices[i].Id == "none:" ? "none:" : _devices[i].Name;

  private void SaveSettings() {
    var s = App.Settings;
    SaveLayout();
    // The device is saved only for an index inside the list, and save errors are swallowed so
    // closing does not fail on a disk error.
    if (cbDevice.SelectedIndex >= 0 && cbDevice.SelectedIndex < _devices.Count) s.AudioDevice = DevKey(cbDevice.SelectedIndex);
    try { s.Save(); } catch { }
    App.Lang.SaveIfChanged();
  }

  /// <summary>Plik odpalany przez użytkownika (dotnet run / z wiersza poleceń),
  /// nigdy host dotnet ani testhost — pomiar wydajności odpala go z podkomendą.</summary>
  internal static string? OwnExe() {
    var exe = Environment.ProcessPath;
    // Returns null when the process path is unknown or its file name does not start with
    // CwDecoder.
    return exe is null || !Path.GetFileNameWithoutExtension(exe).StartsWith("CwDecoder", StringComparison.OrdinalIgnoreCase) ? null : exe;
  }

  internal static string? ModelDir() {
    var d = Path.Combine(App.BaseDir, "models");
    // A models folder next to the app is preferred when it holds cwnet.onnx; otherwise
    // Pipeline.FindModelDir searches.
    return File.Exists(Path.Combine(d, "cwnet.onnx")) ? d : Pipeline.FindModelDir();
  }

  /// <summary>
  /// MaxThreads returns 0 when the user fixed a thread count, else processor count minus one within
  /// 1..8: 12 cores give 8, 2 cores give 1. NetThreads returns the fixed count if positive, else
  /// half the cores within 1..8, so 6 cores give 3.
  /// </summary>
  internal static int MaxThreads() => App.Settings.NetThreads != 0 ? 0 : Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
  internal static int NetThreads() => App.Settings.NetThreads > 0 ? App.Settings.NetThreads : Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

  /// <summary>
  /// Created on first use and cached for the window's life.
  /// </summary>
  private Pipeline LivePipe() => _livePipe ??= NewPipe(LiveDecoder.Config);

  /// <summary>Dekoder plików i nagrań.</summary>
  private Pipeline FilePipe() => _filePipe ??= NewPipe(new CwDecoder.Core.Stage2.Config(
    -6.0, 2.0, 0.3, 8.0, 35.0, 8, 64, 0.3, 25.0, 0.3, 1.5, true, true, true, true, 15, true, null, 1, 2, true,
    -0.9, -0.3, 0.25, 0.5, 0.95, true, 0.35, 0.6, 0.25, 0.1, true, 0.5, 6.0, 0.06, 0.32, true, 0.15, true,
    3.0, 0.0, 0.0, true, 1.0, 8.0, 2, null, 3, 10, 0.8, 3, 4, 2, 3, -15.0, 3.0, true), true);

  /// <summary><paramref name="file"/>: dekoder plikowy bierze model Tier1, jeśli jest.</summary>
  private Pipeline NewPipe(CwDecoder.Core.Stage2.Config cfg, bool file = false) {
    // Blocks the caller until the background model choice finishes, including any measurement it
    // runs.
    var mt = ModelTask().GetAwaiter().GetResult();
    // File decoding takes the Tier1 model when ModelSelector finds one, else the chosen model;
    // live decoding always uses the chosen one.
    var onnxPath = file ? CwDecoder.Core.ModelSelector.PathFor(ModelDir()!, Settings.ModelTier.Max) ?? mt.OnnxPath : mt.OnnxPath;
    // Threads: a positive user setting always wins. Otherwise file decoding uses cores minus one
    // within 1..8, and live decoding uses the plan's threads, falling back to NetThreads.
    var m = App.Settings.NetThreads > 0 ? App.Settings.NetThreads : file ? Math.Clamp(Environment.ProcessorCount - 1, 1, 8) : (mt.Threads > 0 ? mt.Threads : NetThreads());
    try { return new Pipeline(ModelDir()!, cfg, m, onnxPath, mt.Gpu) { DisplayOpsFromGaps = true }; }
    catch (Exception) when (mt.Gpu) { return new Pipeline(ModelDir()!, cfg, m, onnxPath, false) { DisplayOpsFromGaps = true }; }
  }

  private void InitIcons() {
    // Each Path with class "ic" gets its stroke bound to the Foreground of its nearest templated
    // ancestor, so the icon follows the control's text colour.
    foreach (var p in this.GetLogicalDescendants().OfType<Avalonia.Controls.Shapes.Path>().Where(p => p.Classes.Contains("ic")))
      if (p.FindLogicalAncestorOfType<TemplatedControl>() is { } b) p[!Avalonia.Controls.Shapes.Shape.StrokeProperty] = b[!TemplatedControl.ForegroundProperty];
  }

  /// <summary>
  /// A missing resource yields the empty geometry "M0,0" instead of throwing.
  /// </summary>
  private Geometry Icon(string key) => this.TryFindResource(key, out var o) && o is Geometry g ? g : Geometry.Parse("M0,0");

  private void InitMonitorControls() {
    var s = App.Settings;
    slVolume.Value = s.MonitorVolume;
    // A checked toggle means sound on, hence the inversion here and in the handler.
    tgMute.IsChecked = !s.MonitorMuted;
    ShowSpeaker();
    tgMute.IsCheckedChanged += (_, _) => {
      s.MonitorMuted = !(tgMute.IsChecked ?? false);
      if (_monitor != null) _monitor.Muted = s.MonitorMuted;
      ShowSpeaker(); EnsureMonitor();
      // After a toggle, with the WSPW keyer backend shown, the keyer idle and no transmit error
      // shown, ShowTxReady refreshes the transmit status.
      if (s.TxShow && s.TxBackend == TxBackend.WspwKeyer && _keyer?.Busy != true && !_txErrShown) ShowTxReady();
    };
    slVolume.PropertyChanged += (_, e) => {
      if (e.Property != RangeBase.ValueProperty) return;
      // The volume is rounded to two decimals, so 0.456 becomes 0.46 and the tooltip shows 46%.
      s.MonitorVolume = Math.Round(slVolume.Value, 2);
      if (_monitor != null) _monitor.Volume = (float)s.MonitorVolume;
      ToolTip.SetTip(slVolume, $"{T("volume", "Głośność odsłuchu")} {s.MonitorVolume * 100:0}%");
    };
  }

  private void ShowSpeaker() { icSpeaker.Data = Icon(App.Settings.MonitorMuted ? "IcSpeakerMuted" : "IcSpeakerWaves"); slVolume.IsEnabled = !App.Settings.MonitorMuted; }

  private void EnsureMonitor() {
    // The monitor is created only when unmuted; on failure the reason goes to the mute tooltip and
    // _monitor stays null, so the next call tries again.
    if (_monitor != null || App.Settings.MonitorMuted) return;
    try { _monitor = new Audio.AudioMonitor { Volume = (float)App.Settings.MonitorVolume }; }
    catch (Exception e) { ToolTip.SetTip(tgMute, T("noSpeaker", "brak głośnika") + ": " + e.Message); }
  }

  /// <summary>Dobór modelu w tle, z pomiarem wydajności, gdy jest potrzebny.</summary>
  private Task<ModelChoice> ModelTask() {
    // The task is created once and cached, and _remeasure is cleared here so a forced measurement
    // applies only to this run.
    if (_modelTask != null) return _modelTask;
    var s = App.Settings; var dir = ModelDir()!; var n = NetThreads();
    // maxMul is 0 when the user fixed the thread count, which passes no multi-thread ceiling to
    // the measurement.
    var maxMul = s.NetThreads == 0 ? Math.Clamp(Environment.ProcessorCount - 1, 1, 8) : 0;
    var forced = _remeasure; _remeasure = false;
    _modelTask = Task.Run(() => {
      var p = HardwareProfile.Parse(s.HwProfile);
      // The GPU unblock check runs only with a GPU available and acceleration on Auto.
      if (CwDecoder.Core.CwNet.GpuAvailable && s.Accel == Settings.Acceleration.Auto && MeasureGuard.UnblockIfChanged(s, AppInfo.Version))
        Settings.AppLog.Add("model", "karta graficzna odblokowana (zmiana karty, sterownika albo wersji programu) — pomiar spróbuje jej ponownie");

      bool holdGpu = p?.GpuBusy == true && OperatingSystem.IsWindows() && !Engine.GpuLoad.BusyNow(); // karta zwolniła się od pomiaru → nie tłum
      // why is null when no measurement is needed; a forced run gets a fixed reason.
      var why = forced ? "„Zmierz ponownie”" : HardwareProfile.MeasureReason(p, HardwareProfile.CurrentFingerprint(dir), s.Accel, CwNet.GpuAvailable, s.GpuBlocked, s.NetThreads, maxMul, s.MultiMode, holdGpu, MeasureGuard.GpuUnusable(s, AppInfo.Version));
      bool retry = why != null;

      // Po nieukończonych poprzednich pomiarach nie zaczynaj go sam — ręczne „Zmierz ponownie” tę blokadę omija.
      if (retry && !forced && MeasureGuard.AutoMeasureHeld(s, AppInfo.Version)) {
        Settings.AppLog.Add("model", $"pomiar potrzebny ({why}), ale {s.MeasureUnfinished} poprzednie nie dokończyły się — " +
          "bez pomiaru przy starcie; „Zmierz wydajność sprzętu” w ustawieniach mierzy ręcznie");
        retry = false;
        // When automatic measuring is held and no profile is stored, a fallback profile is built
        // from the fingerprint, the thread count and whether Tier2 and Tier1 models exist.
        p ??= HardwareProfile.Fallback(HardwareProfile.CurrentFingerprint(dir), n, ModelSelector.PathFor(dir, Settings.ModelTier.Eko) != null, ModelSelector.PathFor(dir, Settings.ModelTier.Max) != null);
      }
      if (retry) Settings.AppLog.Add("model", "pomiar wydajności — powód: " + why);
      if (retry) {
        // A forced measurement clears the GPU block flags so the card is tried again.
        if (forced) { s.GpuBlocked = false; s.GpuBlockedSig = ""; s.GpuUnusableSig = ""; }
        Dispatcher.UIThread.Post(() => ShowMeasuring(true)); // dopiero teraz — auto-pominięty pomiar nie miga dymkiem
        // Crash reports from measurement are posted to the UI thread for ShowHwCrash, and the
        // finally hides the toast even if measurement throws.
        try { p = MeasureChecked(s, dir, n, maxMul, m => Settings.AppLog.Add("model", "pomiar: " + m),
          r => Dispatcher.UIThread.Post(async () => await ShowHwCrash(r))); }
        finally { Dispatcher.UIThread.Post(() => ShowMeasuring(false)); }
        s.HwProfile = p.Serialize(); s.Accel = Settings.Acceleration.Auto; // ranking i plan z jednego wyniku, bez drugiego pomiaru
        try { s.Save(); } catch { } // jedno zapisanie, dopiero po wyniku
      }
      // Classic is planned as Eko (its engine still loads a network).
      return ModelChoice.FromPlan(LivePlan.Choose(p, s.Model == Settings.ModelTier.Classic ? Settings.ModelTier.Eko : s.Model, s.Accel, s.UpdateIntervalS), dir);
    });
    // The continuation receives the task itself, so ShowModel runs on the UI thread whether the
    // choice succeeded or failed.
    _modelTask.ContinueWith(t => Dispatcher.UIThread.Post(() => ShowModel(t)));
    return _modelTask;
  }

  /// <summary>Jeden pomiar naraz: drugi wołający czeka na wynik trwającego pomiaru.</summary>
  internal static HardwareProfile MeasureChecked(CwDecoder.Core.Settings.AppSettings s, string dir, int threads, int maxThreads, Action<string> log, Action<string>? onGpuCrash) {
    Task<HardwareProfile> task; bool own;
    // Under MeasureLock a running measurement is shared, otherwise a new unstarted task is stored.
    // Its creator runs it synchronously after leaving the lock, so the lock is never held during
    // measurement; an exception reaches every caller through GetResult.
    lock (MeasureLock) {
      if (_measureRun is { IsCompleted: false }) { task = _measureRun; own = false; }
      else { task = _measureRun = new Task<HardwareProfile>(() => MeasureCounted(s, dir, threads, maxThreads, log, onGpuCrash)); own = true; }
    }
    if (own) task.RunSynchronously(); else log("pomiar już trwa — czekam na jego wynik zamiast drugiego pomiaru naraz");
    return task.GetAwaiter().GetResult();
  }

  /// <summary>Jedyne wejście do <see cref="MeasureOnce"/> — z licznikiem prób
  /// (<see cref="CwDecoder.Core.MeasureGuard"/>).</summary>
  private static HardwareProfile MeasureCounted(CwDecoder.Core.Settings.AppSettings s, string dir, int n, int maxMul, Action<string> log, Action<string>? onGpuCrash) {
    // If MeasureOnce throws, AttemptDone is skipped and the attempt stays counted as unfinished,
    // which feeds the hold checked in ModelTask.
    MeasureGuard.AttemptStart(s, AppInfo.Version);
    var p = MeasureOnce(s, dir, n, maxMul, log, onGpuCrash);
    MeasureGuard.AttemptDone(s);
    return p;
  }

  private static HardwareProfile MeasureOnce(CwDecoder.Core.Settings.AppSettings s, string dir, int n, int maxMul, Action<string> log, Action<string>? onGpuCrash) {
    // GPU load is sampled only on Windows, with a GPU available, not blocked and acceleration on
    // Auto; only this process's id is passed in.
    bool sampleGpu = OperatingSystem.IsWindows() && CwNet.GpuAvailable && !s.GpuBlocked && s.Accel == Settings.Acceleration.Auto;
    var own = new[] { Environment.ProcessId };
    double? before = sampleGpu && OperatingSystem.IsWindows() ? GpuLoad.BusyPercent(own) : null;
    var prof = MeasureGuard.Guarded(OwnExe(), App.DataDir, AppInfo.Version, s, dir, n, maxMul, log, onGpuCrash);
    // Karta potrzebuje chwili, żeby skończyć zaległe przebiegi.
    if (sampleGpu) Thread.Sleep(1500);
    double? after = sampleGpu && OperatingSystem.IsWindows() ? GpuLoad.BusyPercent(own) : null;
    // The higher reading counts and a missing one counts as 0. For example, before 5% and after
    // 20% gives 20, which reaches 15 and marks GpuBusy, so a later start can measure again once
    // the card is free.
    var load = Math.Max(before ?? 0, after ?? 0);
    if (sampleGpu) log($"zajętość karty: przed pomiarem {before?.ToString("0") ?? "?"}%, po {after?.ToString("0") ?? "?"}%");
    if (load >= 15) { log("karta była zajęta — wynik karty niepewny; pomiar powtórzy się przy starcie, gdy karta będzie wolna"); prof = prof with { GpuBusy = true }; }
    return prof;
  }
}
