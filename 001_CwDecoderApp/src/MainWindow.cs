/*
 * Builds the main decoder window and wires its controls, timers and window events to helper
 * methods. The constructor's order matters: fixed sizes are measured first, then the Init methods
 * run, then layout, waterfall and toolbar state are restored from App.Settings, and only then does
 * the shared rig timer start. Startup work that needs a visible window, such as the wizard, crash
 * dialogs, automation and live auto-start, waits for the Opened event. The rest of the code feeds
 * the AI review window. It collects every unmarked word from the shown lines together with up to
 * four alternative readings, taken from the file or live pipeline, the heard text and the
 * vocabulary corrector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Analysis;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    private readonly List<Button> _aiButtons = [];
    private Transcript _tr = new(null, DateTime.UtcNow);
    private List<(string Id, string Name)> _devices = [];
    private readonly DispatcherTimer _rigTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _qsoStart = DateTime.UtcNow;
    private readonly HashSet<TextBox> _userEdited = [];
    private readonly Dictionary<TextBox, string> _autoValue = [];
    private readonly List<Pipeline> _oldPipes = [];
    private string _srcLabel = "";
    /// <summary>
    /// Width shared by the REC toggle and the Start button. It is measured in the constructor and
    /// never drops below 92.
    /// </summary>
    private double _liveRecW = 92;
    private readonly List<double> _observedMs = [];
    private (Lg, int, string, bool) _lgShown = (Lg.None, -1, "", true);
    private bool _lgSenders = true;
    private readonly DispatcherTimer _recTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _srcFs = 8000;
    private DateTime _sessionStartUtc = DateTime.UtcNow;
    private string _sessionSource = "";
    private readonly Dictionary<string, double> _recOffsets = [];
    private readonly Dictionary<string, (int N, int NInst, bool Strong)> _repeats = [];
    private List<QsoExtractor.CallChip> _textCalls = [];
    private bool _txInfoIdle = true;
    private string _bottomKey = "";
    private double[] _bottomSave = new double[3];
    private double _wfPref = 186;
    private string _spotCall = "";
    private string _dupeCall = "";
    private HashSet<string> _worked = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _deliveredUtc = DateTime.MinValue;
    private DateTime _sentUtc = DateTime.MinValue;
    private readonly Stopwatch _decodeSw = new();
    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DateTime _listenAt = DateTime.MinValue;
    private double _viewAuto = SpecHz;
    private readonly BandSmoother _band = new();
    private readonly SpectrumHistory _hist = new(600);
    private readonly AutoStation _auto = new();
    private readonly DispatcherTimer _bandTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _sendTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    private readonly SpotStore _spots = new();
    private readonly DispatcherTimer _spotTimer = new();
    private string _qrzAsked = "";
    private readonly DispatcherTimer _qrzDebounce = new() { Interval = TimeSpan.FromSeconds(2) };
    private string _nearSpotsKey = "";
    private readonly HashSet<TextBox> _qrzFilled = [];
    private Dictionary<int, double> _manual = [];
    private readonly List<double> _ignored = [];
    private readonly MultiPlanner _planner = new();
    private MultiText _mtext = new();
    private IReadOnlyList<KeyedStations.Station> _lastStations = Array.Empty<KeyedStations.Station>();
    private IReadOnlyList<float[]> _lastWin = Array.Empty<float[]>();
    private IReadOnlyList<Channel> _plan = Array.Empty<Channel>();
    private readonly Dictionary<int, Pane> _panes = [];
    private readonly Dictionary<int, char> _zone = new() { [2] = 'R', [3] = 'R', [4] = 'R' };
    private double _rightFrac = 0.38;
    private double _belowFrac = 0.35;
    private DateTime _lcdHold = DateTime.MinValue;
    private long _lcdTarget = -1;
    private DateTime _chipsProbed = DateTime.MinValue;
    /// <summary>
    /// One slot for each of three chips. null stays distinct from a known true or false result.
    /// </summary>
    private readonly bool?[] _chipOk = new bool?[3];
    private readonly string[] _chipInfo = ["", "", ""];
    private string _keyerSig = "";
    private string _txSending = "";
    private int _txSent = -1;
    private string _txLastMsg = "";
    private readonly List<(DateTime, double, string)> _txNotes = [];
    private readonly List<TxEvent> _txLog = [];
    private readonly DispatcherTimer _txTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private string _tapeSent = "";
    private string _tapeShown = "";
    private string _tapeFlight = "";
    private string _tapeJoin = "";
    private bool _tapeGap = true;
    private double _tapeT = -1;
    private DateTime _tapeLastEnd = DateTime.MinValue;
    private DateTime _tapeLastOk = DateTime.MinValue;
    private DateTime _tapeTyped = DateTime.MinValue;
    private readonly DispatcherTimer _tapeTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private string _lock = "";
    private string _liveCommitted = "";
    private readonly Queue<string> _liveQueue = new();
    private DateTime _liveLastEnd = DateTime.MinValue;
    private bool _liveGap = true;
    private string _liveJoin = "";
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private DateTime _liveLastOk = DateTime.MinValue;
    private string _liveLine = "";
    private int _liveCur = -1;
    private DateTime _liveIdleSince = DateTime.MaxValue;
    private DateTime _liveOverflowUntil = DateTime.MinValue;
    private string _liveItem = "";
    private readonly DispatcherTimer _txTestAsk = new() { Interval = TimeSpan.FromHours(6) };

    public MainWindow()
    {
        StartTrace.Mark("MW ctor start");
        InitializeComponent();
        WindowLook.Apply(this);
        if (ShotOnly)
            OffScreen(this);
        ApplyLanguage();
        // The empty-state placeholder is visible exactly when the line panel has no children, and
        // it stays in step with every add or remove.
        spLines.Children.CollectionChanged += (_, _) => spEmpty.IsVisible = spLines.Children.Count == 0;
        LoadDevices();
        btnStart.Click += OnStart;

        // The toggle is measured with its widest possible label, then the real text is put back.
        // Its width therefore never changes as the elapsed time ticks, and the Start button gets
        // the same width so the two line up.
        string recText = lbRec.Text ?? "REC";
        lbRec.Text = "● 88:88:88";
        tgRec.Measure(Size.Infinity);
        lbRec.Text = recText;
        _liveRecW = Math.Max(92, Math.Ceiling(tgRec.DesiredSize.Width));
        tgRec.Width = btnStart.Width = _liveRecW;

        // The Gloss part exists only once the template is applied, so its LED and checked state
        // are copied from _startRunning at that moment.
        btnStart.TemplateApplied += (_, e) =>
        {
            _startGloss = e.NameScope.Find<Gloss>("PART_Gloss");
            if (_startGloss != null)
            {
                _startGloss.Led = true;
                _startGloss.Checked = _startRunning;
            }
        };
        btnDemo.Content = T("btnDemo", "Wypróbuj na próbce");
        btnDemo.Click += OnDemo;
        // _rigTimer carries two handlers, this one and the async RigTick added later. The timer is
        // started only after both are attached.
        _rigTimer.Tick += (_, _) => InputTick();
        btnSettings.Click += async (_, _) => await OpenSettings(0);
        btnFile.Click += (_, _) => ShowFileMenu();
        btnCopy.Click += async (_, _) =>
        {
            if (Clipboard is { } clipboard)
                await clipboard.SetTextAsync(PlainText());
        };
        btnClear.Click += (_, _) => ClearAll();
        btnSave.Click += OnSaveText;
        btnSaveSession.Click += (_, _) => SaveSession(true, null);
        btnShowSaved.Click += (_, _) =>
        {
            if (_savedPath != null)
                RevealInFolder(_savedPath, this);
        };
        // Background-priority timer that refreshes the save button once a second for the lifetime
        // of the window.
        new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => UpdateSaveButton()).Start();
        // Creates the REC and SAVE subfolders. Any I/O failure is ignored, so the window still
        // opens.
        try
        {
            foreach (string dir in new[] { "REC", "SAVE" })
                Directory.CreateDirectory(Path.Combine(RecFolder(), dir));
        }
        catch { }

        InitHelp();
        InitTxTest();
        tgRec.IsCheckedChanged += (_, _) =>
        {
            if (tgRec.IsChecked == true)
                StartRecording();
            else
                StopRecording();
        };
        _recTimer.Tick += (_, _) =>
        {
            if (_rec is { } rec)
                lbRec.Text = "● " + Mmss(_recCarryS + rec.DurationS);
        };
        InitIcons();
        InitMonitorControls();
        InitModelMenu();
        InitMultiHint();
        InitSlowHwHint();
        InitTx();
        InitDalvoBex();
        InitQsoTime();
        // Static flag, set before InitRestore so that restored transcripts already split by
        // sender.
        Transcript.SplitSenders = App.Settings.ShowSenders;
        InitRestore();

        // The stored threshold is snapped to the nearest entry in HideLevels and written back, so
        // the setting always holds a value the slider can show.
        slHide.Value = HideLevel(App.Settings.HideBelow);
        App.Settings.HideBelow = HideLevels[HideLevel(App.Settings.HideBelow)];
        ShowHide();
        slHide.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty)
                return;
            // The slider value is rounded and clamped to a valid index. If the mapped threshold is
            // unchanged, the costly text rebuild is skipped.
            double below = HideLevels[Math.Clamp((int)Math.Round(slHide.Value), 0, HideLevels.Length - 1)];
            if (below == App.Settings.HideBelow)
                return;
            App.Settings.HideBelow = below;
            RebuildText();
        };
        // Shutdown order: log, close any open file, stop the engine, dispose the monitor, then
        // persist settings and release the MeasureGuard claim on the data folder.
        Closing += (_, _) =>
        {
            AppLog.Add("PROGRAM STOP", true);
            CloseFile();
            StopEngine(false);
            _monitor?.Dispose();
            SaveSettings();
            MeasureGuard.EndOwn(App.DataDir);
        };
        InitFilters();
        InitMulti();
        InitAi();

        // In the default mode the waterfall is enabled only on machines with more than two logical
        // processors.
        wf.Enabled = App.Settings.Waterfall switch
        {
            WaterfallMode.Always => true,
            WaterfallMode.Never => false,
            _ => Environment.ProcessorCount > 2
        };
        wf.IsVisible = wf.Enabled;
        ks.IsVisible = App.Settings.ShowKeyStrip;
        // The waterfall border stays visible while either the waterfall or the key strip is shown.
        bdWf.IsVisible = wf.IsVisible || ks.IsVisible;
        RestoreLayout();
        ApplyWfRow();
        ApplyCompact();
        ApplyQsoPanel();

        _rigTimer.Tick += async (_, _) => await RigTick();
        _rigTimer.Start();
        chRig1.Click += (_, _) => PickRig(RigBackend.OmniRig, 1);
        chRig2.Click += (_, _) => PickRig(RigBackend.OmniRig, 2);
        chHamlib.Click += (_, _) => PickRig(RigBackend.Hamlib, 0);
        chChAuto.Click += (_, _) => PickChannel(AudioChannel.Auto);
        chChL.Click += (_, _) => PickChannel(AudioChannel.Left);
        chChR.Click += (_, _) => PickChannel(AudioChannel.Right);
        chChMix.Click += (_, _) => PickChannel(AudioChannel.Mix);
        ShowChannel();
        fdRig.TuneRequested += OnLcdTune;
        btnRigMode.Click += (_, _) => OnRigModeClick();
        btnRigBand.Click += (_, _) => OnRigBandClick();
        btnRigVfo.Click += (_, _) => OnRigVfoClick();
        ShowRadio();
        InitQsoPanel();
        btnTune.Click += OnTune;
        InitHints();
        InitContest();
        InitFilePlayer();
        SizeChanged += (_, e) => CompactToolbar(e.NewSize.Width);
        tgMachine.IsCheckedChanged += (_, _) =>
        {
            App.Settings.MachineMode = tgMachine.IsChecked == true;
            // The running engine gets machine mode only when both the MachineButton and
            // MachineMode settings are true. The strip and the saved settings follow the toggle
            // either way.
            if (_engine != null)
                _engine.MachineMode = App.Settings.MachineButton && App.Settings.MachineMode;
            ShowMachineStrip();
            try { App.Settings.Save(); } catch { }
        };
        ShowMachine();
        ModelTask();
        btnAbout.Click += async (_, _) => await ShowAbout();

        // tylko zwykłe uruchomienie, bez dodatkowych argumentów wiersza poleceń
        bool PlainStart() => Environment.GetCommandLineArgs().Length <= (App.LangOverride != null ? 3 : 1);

        // The wizard appears only once and only on a plain start. The shown flags are saved before
        // the wizard opens, so it is not offered again even if the session ends early. Live
        // auto-start is skipped whenever the wizard was shown.
        Opened += async (_, _) =>
        {
            bool wizard = !App.Settings.WizardShown && PlainStart();
            if (wizard)
            {
                App.Settings.WizardShown = App.Settings.AboutShown = true;
                try { App.Settings.Save(); } catch { }
                await ShowWizard();
            }
            _windowOpened = true;
            // A hardware crash recorded by App is shown once and then cleared.
            if (App.PendingHwCrash is { } hwCrash)
            {
                App.PendingHwCrash = null;
                await ShowHwCrash(hwCrash, null);
            }
            // A crash marker left by an earlier run opens the report dialog, and the marker is
            // deleted only after that dialog closes.
            string? marker = CrashReport.ReadMarker(App.DataDir);
            if (marker != null && !ShotOnly && PlainStart())
            {
                AppLog.Add("awaria", "poprzednie uruchomienie zakończyło się błędem — pytanie o raport");
                await new CrashReportWindow(marker).ShowDialog(this);
                CrashReport.DeleteMarker(App.DataDir);
            }
            if (!ShotOnly && PlainStart())
                HelpSender.RetryCrashReportsAsync();
            SettingsWindow.WarmLangLabels();
            StartupBlinks();
            if (!wizard)
                AutoStartLive();
        };
        // This separate Opened handler runs automation independently of the startup sequence
        // above.
        Opened += async (_, _) => await AutomationAsync();

        if (StartTrace.On)
        {
            Opened += (_, _) =>
            {
                StartTrace.Mark("MW Opened");
                StartTrace.WatchUi();
                Dispatcher.UIThread.Post(() => StartTrace.Mark("MW po pierwszym rysowaniu (Background)"),
                                         DispatcherPriority.Background);
            };
            StartTrace.Mark("MW ctor koniec");
            // With CWD_STARTTRACE_SW set to "1", the settings window is opened twice for timing.
            // Each close is scheduled 1.5 s ahead, before the awaited open, so the await can
            // finish.
            if (Environment.GetEnvironmentVariable("CWD_STARTTRACE_SW") == "1")
            {
                Opened += async (_, _) =>
                {
                    for (int n = 0; n < 2; n++)
                    {
                        await Task.Delay(2500);
                        DispatcherTimer.RunOnce(() => SettingsWindow.Open?.Close(), TimeSpan.FromMilliseconds(1500));
                        await OpenSettings(0);
                    }
                };
            }
        }
    }

    private async Task ShowAbout()
    {
        // Any transmission is stopped before the modal About window opens.
        TxStop();
        AboutWindow about = new();
        await about.ShowDialog(this);
        // Settings are opened on tab 6 when the About window asks for help. OpenGuide then picks
        // one guide, and any other value opens nothing.
        if (about.OpenHelp)
            await OpenSettings(SettingsWindow.PageHelp);
        switch (about.OpenGuide)
        {
            case "wizard":
                await ShowWizard();
                break;
            case "tutorial":
                RunTutorial(0);
                break;
            case "radio":
                await new RadioGuideWindow().ShowDialog(this);
                break;
            case "qso":
                await new QsoGuideWindow().ShowDialog(this);
                break;
            case "cli":
                await new CliGuideWindow().ShowDialog(this);
                break;
        }
    }

    private void InitAi()
    {
        // In multi mode the header is the section header text alone. Otherwise the main-field
        // title is put in front of it.
        btnMainAi.Click += (_, _) =>
            OpenAiFor(ShownLines, MultiOn ? MainHeadText()
                       : T("aiMainTitle", "Główne pole") + " · " + MainHeadText(), main: true);
        btnMainAiSolo.Click += (_, _) =>
            OpenAiFor(ShownLines, T("aiMainTitle", "Główne pole"), main: true);
        Activated += (_, _) => UpdateAiButtons();
        bdMainHead.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty)
                UpdateAiButtons();
        };
        UpdateAiButtons();
    }

    /// <summary>Tekst nagłówka sekcji złożony z jej bloków tekstowych.</summary>
    private string MainHeadText() => string.Join(" ",
        spMainHead.Children.OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    private void UpdateAiButtons()
    {
        bool on = App.Settings.DeepAi;
        btnMainAi.IsVisible = on;
        // The solo button replaces the header button when the main header is hidden, and it
        // appears only with DeepAi on.
        btnMainAiSolo.IsVisible = on && !bdMainHead.IsVisible;
        // Buttons whose parent is gone or detached are dropped from the list first, so only
        // attached buttons are toggled.
        _aiButtons.RemoveAll(b => b.Parent is not Control p || p.Parent == null);
        foreach (Button b in _aiButtons)
            b.IsVisible = on;
    }

    /// <summary>Otwiera okno AI dla głównego pola albo pola S&D. Każde słowo bez
    /// znacznika dostaje swoje alternatywy.</summary>
    private void OpenAiFor(IReadOnlyList<TLine> lines, string header, bool main)
    {
        List<ScanWord> words = [];
        foreach (TLine l in lines)
            foreach (TWord w in l.Words)
            {
                // Words carrying a Mark are left out. Edited words and words taken from context
                // are passed with confidence 1, so they do not look uncertain.
                if (w.Mark != null) continue;
                words.Add(new ScanWord(w.Text, w.Edited || w.FromContext ? 1 : w.Conf, w.T0, w.T1, l.Op)
                {
                    Alts = AiVariants(w, main)
                });
            }
        // With no eligible words, no window opens.
        if (words.Count == 0) return;
        // File transcripts show positions as mm:ss from the file start, with negative times
        // clamped to 0. Live transcripts show UTC wall time, computed as the session start plus
        // the word time in seconds.
        bool fromFile = _fileLines != null && main;
        // The session start is copied into a local, so the clock keeps the value from the moment
        // the window opened.
        DateTime start = _sessionStartUtc;
        Func<double, string> clock = fromFile
            ? t => TimeSpan.FromSeconds(Math.Max(0, t)).ToString(@"mm\:ss")
            : t => start.AddSeconds(t).ToString("HH:mm:ss");
        TxStop();
        new DeepWindow(header, words, clock).Show(this);
    }

    /// <summary>Alternatywy słowa do okna AI: warianty z kontekstu, zapis odsłuchu
    /// oraz kandydaci korektora dla niepewnych słów.</summary>
    private List<string> AiVariants(TWord w, bool main)
    {
        List<string> outv = [];
        try
        {
            // Up to five pipeline alternatives. In file mode the word times are used unchanged. In
            // live mode they are shifted into the prediction's own time base: with T0 = 125 s, a
            // transcript offset of 100 and a prediction offset of 20, the query starts at 5 s. Any
            // exception leaves the list as it is.
            if (main && _fileLines != null && _filePred != null && _filePipe != null)
                outv.AddRange(_filePipe.Alternatives(_filePred, w.T0, w.T1, 5).Select(a => a.Item1));
            else if (main && _engine?.LastPrediction is { } lp && _livePipe != null)
                outv.AddRange(_livePipe.Alternatives(lp.Item1, w.T0 - _tr.TimeOffset - lp.Item2, w.T1 - _tr.TimeOffset - lp.Item2, 5)
                                       .Select(a => a.Item1));
        }
        catch (Exception) { }

        // The heard text is added unless it is empty or a lone "?".
        if (w.Heard is { Length: > 0 } h && h != "?")
            outv.Add(h);

        Vocab? vocab = _livePipe?.Vocabulary ?? _filePipe?.Vocabulary;
        // Corrector candidates are requested only for words below 0.5 confidence. The corrector is
        // created on first use from whichever pipeline vocabulary exists, the live one first.
        if (vocab != null && w.Conf < 0.5)
        {
            _corrector ??= new Corrector(vocab);
            try { outv.AddRange(_corrector.Candidates(w.Signal, null, 3, 3).Select(c => c.Item1)); }
            catch (Exception) { }
        }

        // Keeps the first appearance of each reading in source order, drops empty entries and the
        // word itself, and caps the result at four. For example, ["ES","EE","ES"] for the word
        // "E5" gives ["ES","EE"].
        return outv.Where(a => a.Length > 0 && a != w.Text).Distinct().Take(4).ToList();
    }
}
