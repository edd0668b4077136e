/*
 * Runs a detailed analysis of one recording and shows the conversations it finds. A file dialog
 * starts Run, which does the scan on a worker thread through Work and reports progress back to the
 * dialog. Show then fills the band list and the map, and Pick with ShowConversation draws one
 * transcript whose words can be replaced from their alternative readings. Playback, saving,
 * copying, the upload estimate and report writing all read the shared result, info and request
 * fields, so each checks them for null and stops any running playback first. SaveState and
 * LoadRestore write the result to JSON and read it back so the window can return after a restart.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using CwDecoder.Core;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;
using CwDecoder.App.Audio;
using CwDecoder.App.Engine;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace CwDecoder.App.Analysis;

/// <summary>
/// Szczegółowa analiza nagrania (SDR albo audio): lista rozmów i mapa czasu; klik na rozmowę pokazuje jej transkrypcję
/// z odsłuchem i poprawkami słów.
/// </summary>
public sealed class AnalysisWindow : Window
{
    /// <summary>
    /// Section name passed to every language lookup made through T.
    /// </summary>
    const string Sect = "AnalysisWindow";

    /// <summary>
    /// Looks up a translated text in this window's section and falls back to the given Polish
    /// default.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    /// <summary>
    /// Culture used for every number shown in the window, so decimal separators follow the user's
    /// system.
    /// </summary>
    private static readonly CultureInfo Num = CultureInfo.CurrentCulture;
    /// <summary>
    /// Grey is used for secondary text such as times and frequency subheaders, and for uncertain
    /// words.
    /// </summary>
    private static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#8E8E8E"));
    private static readonly IBrush Head = new SolidColorBrush(Color.Parse("#A8E07E"));
    private static readonly IBrush Sel = new SolidColorBrush(Color.Parse("#2F4A2A"));
    /// <summary>
    /// OpA and OpB alternate between operators by the parity of the operator number when senders
    /// are shown; OpOwn marks lines of one's own transmission.
    /// </summary>
    private static readonly IBrush OpA = new SolidColorBrush(Color.Parse("#E8E8E8"));
    private static readonly IBrush OpB = new SolidColorBrush(Color.Parse("#9FD0FF"));
    private static readonly IBrush OpOwn = new SolidColorBrush(Color.Parse("#F0B4A8"));

    /// <summary>Otwarte okna analizy.</summary>
    internal static readonly List<AnalysisWindow> OpenWindows = new();

    /// <summary>
    /// Minimal ICommand that can always execute and runs the given action. Its CanExecuteChanged
    /// accessors do nothing because the answer never changes.
    /// </summary>
    private sealed class Cmd : System.Windows.Input.ICommand
    {
        private readonly Action act;
        public Cmd(Action a) => act = a;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => act();
    }

    /// <summary>
    /// Model folder found once at construction. Work, ModelSelector and DeepWindow all read models
    /// from it.
    /// </summary>
    private readonly string _modelDir;
    private readonly ConversationMap _map;
    private readonly Border _mapBox;            // mapa rozmów (zamiast listy)
    private readonly MenuItem _miMap;           // lista ↔ mapa: checkbox w zakładce Wiadomości
    private readonly MenuItem _miSend;          // wyślij nagranie z wynikiem analizy do nauki
    /// <summary>Zapisuje wynik analizy do pliku JSON (obok ścieżka nagrania), żeby okno wróciło po ponownym starcie.</summary>
    internal string? SaveState(string dir, int n)
    {
        if (_res is null || _req is null) return null;
        string acc = _req.Accuracy == AnalysisAccuracy.Fast ? "fast" : "full";
        var toSave = _info is not null ? _res with { Info = _info } : _res;
        string statePath = Path.Combine(dir, $"okno_{n}.json");
        File.WriteAllText(statePath, ScanReport.Json(toSave, _req.Path, "CW Decoder " + AppInfo.Version, acc,
            _req.LoHz, _req.HiHz), new UTF8Encoding(false));
        File.WriteAllText(statePath + ".path", _req.Path, new UTF8Encoding(false));
        return statePath;
    }

    /// <summary>Odtwarza okno z pliku zapisanego przez SaveState; gdy się nie da, otwiera dialog z tym nagraniem.</summary>
    private void LoadRestore((string StateFile, string Path) st)
    {
        // Any failure, whether an unreadable or missing JSON file or a format error, is logged and
        // falls back to the open dialog for the same recording.
        try
        {
            var (res, acc, lo, hi) = ScanReport.FromJson(File.ReadAllText(st.StateFile));
            // The request is rebuilt from the saved report. The center frequency is set only for
            // IQ recordings, and full power is off because the restored window does no new scan.
            _req = new AnalysisRequest(st.Path, res.Info.IsIq ? res.Info.CenterHz : null, res.Info.StartUtc, lo, hi,
                acc == "fast" ? AnalysisAccuracy.Fast : AnalysisAccuracy.Full, false);
            _res = res;
            _info = res.Info;
            // Corrections from a previous file would not match the restored words, so the set is
            // cleared before Show.
            _edited.Clear();
            Show(res);
            AppLog.Add("analiza", $"odtworzona po starcie: {Path.GetFileName(st.Path)}, rozmów {res.Conversations.Count}");
        }
        catch (Exception e)
        {
            App.LogError("analiza", e);
            OpenDialog(st.Path);
        }
    }

    private readonly StackPanel _list;
    private readonly StackPanel _body;
    private readonly TextBlock _status;
    /// <summary>
    /// Row borders of the list, in the same order as the conversations, so Pick can highlight row i
    /// for conversation i.
    /// </summary>
    private readonly List<Border> _rows = new();
    private FileScan.Result? _res;
    private IqInfo? _info;
    private AnalysisRequest? _req;
    private CancellationTokenSource? _cts;
    private AnalysisOpenDialog? _dlg;
    /// <summary>
    /// Index of the selected conversation, or -1 when none is selected.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// Playback device, created on the first Play and disposed when the window closes.
    /// </summary>
    private AudioMonitor? _audio;

    /// <summary>Własne nadawanie (początek, koniec, tekst) dokładane do rozmów tego samego nagrania.</summary>
    public IReadOnlyList<(double, double, string)> OwnTx { get; init; } = [];
    /// <summary>Test: analiza od razu po otwarciu, potem wybór rozmowy, zrzut ekranu i zamknięcie.</summary>
    public (AnalysisRequest Req, string? Shot, int Pick)? Auto { get; init; }
    /// <summary>Stan zapisany przez SaveState (plik JSON, ścieżka nagrania): odtwarzany po starcie.</summary>
    public (string StateFile, string Path)? Restore { get; init; }

    /// <summary>
    /// Used for automated runs. It analyses the request and picks a conversation; index 0 is left
    /// out because Show already selects it. When a screenshot path is given, it waits 800 ms, saves
    /// a snapshot of the window's composition visual and closes the window.
    /// </summary>
    private async Task AutoRun()
    {
        var (r, shot, pick) = Auto!.Value;
        await Run(r);
        if (_res is not null && pick > 0 && pick < _res.Conversations.Count) Pick(pick, false);
        if (shot is null) return;
        await Task.Delay(800);
        var vis = Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(this);
        if (vis is not null)
        {
            using var bmp = await vis.Compositor.CreateCompositionVisualSnapshot(vis, 1);
            bmp.Save(shot);
        }
        Close();
    }

    /// <summary>Odświeża pasek odsłuchu.</summary>
    private readonly Avalonia.Threading.DispatcherTimer _playTimer;

    public AnalysisWindow(string modelDir, string? path = null)
    {
        // The XAML has to be loaded before FindControl can return any of the named controls below.
        AvaloniaXamlLoader.Load(this);
        _modelDir = modelDir;
        _ownTxPath = path;
        _list = this.FindControl<StackPanel>("List")!;
        _body = this.FindControl<StackPanel>("Conv")!;
        Lang.Apply(this);
        WindowLook.Apply(this);
        _status = this.FindControl<TextBlock>("Status")!;
        _mapBox = this.FindControl<Border>("MapBox")!;
        _map = new ConversationMap();
        // A click on the map selects through Pick with fromMap set, so Pick does not push the
        // selection back to the map.
        _map.Picked += i => Pick(i, fromMap: true);
        _mapBox.Child = _map;
        _miMap = this.FindControl<MenuItem>("ViewMap")!;
        _miMap.Click += (_, _) => ShowMap(!_mapBox.IsVisible);
        _mapBox.IsVisible = _miMap.IsChecked = App.Settings.AnalysisMap;   // lista albo mapa jak przy ostatnim wyborze
        _miSend = this.FindControl<MenuItem>("SendAnalysis")!;
        // Stays disabled until EstimateUpload has planned the upload for the finished analysis.
        _miSend.IsEnabled = false;       // po analizie: liczę, ile zajmie wysyłka, i pokazuję czas na podpowiedzi
        // The scroll logging hooks are optional, and their failures are ignored so they cannot
        // stop the window from opening.
        try { App.LogScrollEvents(_body, _list, _map); } catch { }
        try { App.LogScrollLook(_body); } catch { }
        this.FindControl<MenuItem>("FileLoad")!.Click += (_, _) => OpenDialog(null);
        this.FindControl<MenuItem>("FileSave")!.Click += (_, _) => SaveReport();
        this.FindControl<MenuItem>("Close")!.Click += (_, _) => Close();
        this.FindControl<MenuItem>("ViewList")!.Click += (_, _) => ShowMap(false);
        _miSend.Click += (_, _) => OpenUpload();

        // zamknięcie albo otwarcie zbierania nagrań zmienia wygląd przycisku wysyłki
        Action onClosed = () => Avalonia.Threading.Dispatcher.UIThread.Post(SendLook);
        HelpSender.ClosedChanged += onClosed;
        Closed += (_, _) => HelpSender.ClosedChanged -= onClosed;

        // On opening, an automated run comes first, then a restored state, and only then the file
        // dialog.
        Opened += (_, _) =>
        {
            OpenWindows.Add(this);
            if (Auto is not null) { _ = AutoRun(); return; }          // test: bez okna dialogowego, od razu analiza
            if (Restore is { } st) { LoadRestore(st); return; }      // odtworzone po starcie
            OpenDialog(path);                                         // okno otwiera się od razu, a dialog wyboru pliku ustawia zakres i analizę
        };
        // Closing cancels a running analysis and playback, stops the timer and releases the audio
        // device.
        Closed += (_, _) => { OpenWindows.Remove(this); _cts?.Cancel(); StopPlay(); _playTimer.Stop(); _audio?.Dispose(); };

        _playTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _playTimer.Tick += (_, _) => UpdatePlayBar();

        // klik poza transkrypcją zatrzymuje odsłuch
        AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (object? _, Avalonia.Input.PointerPressedEventArgs e) =>
        {
            // Presses inside the transcript or on any of its descendants keep playback going;
            // presses anywhere else stop it.
            if (e.Source is Avalonia.Visual v && (v == _body || _body.IsVisualAncestorOf(v))) return;
            StopPlay();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void ShowMap(bool on)
    {
        // Toggles the map box and keeps the menu check mark and the stored setting in step with
        // it. A failed settings save is ignored.
        _mapBox.IsVisible = on;
        _miMap.IsChecked = on;
        App.Settings.AnalysisMap = on;          // pamięta, od razu i po ponownym otwarciu
        try { App.Settings.Save(); } catch { }
    }

    /// <summary>Dialog wyboru pliku i zakresu; start w dialogu uruchamia analizę.</summary>
    private void OpenDialog(string? path)
    {
        // Only one dialog exists at a time. When it is already visible it is brought to the front
        // instead of a second one opening.
        StopPlay();                                    // nowa analiza: odsłuch kończy się od razu
        if (_dlg is { IsVisible: true }) { _dlg.Activate(); return; }
        _dlg = new AnalysisOpenDialog(path);
        _dlg.Start += r => Run(r);
        _dlg.Stop += () => _cts?.Cancel();
        // Closing the dialog while it reports busy cancels the analysis, since the dialog is the
        // only place that shows its progress.
        _dlg.Closed += (_, _) => { if (_dlg?.Busy == true) _cts?.Cancel(); _dlg = null; };
        _dlg.ShowDialog(this);
    }

    private async Task Run(AnalysisRequest r)
    {
        // tylko istniejący plik trafia do ostatnio otwieranych
        if (File.Exists(r.Path)) RecentFiles.Add('A', r.Path);
        // Each run gets a new token source. The dialog's Stop and the window's close cancel
        // through whatever is stored here.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var dlg = _dlg;                                // postęp w dialogu
        var stageName = "";
        var sw = Stopwatch.StartNew();
        object etaLock = new();
        var etaStage = "";
        // etaAt is the time of the last progress text and etaShown the last shown remaining time,
        // with -1 meaning none. Both are shared with worker threads under etaLock.
        double etaAt = -10, etaShown = -1;
        dlg?.Progress(T("st0", "przygotowuję…"), 0);
        AppLog.Add("analiza", $"start: {Path.GetFileName(r.Path)}, zakres {r.LoHz:0}–{r.HiHz:0} Hz, {r.Accuracy}");
        // Called from the worker thread. It builds the progress text under the lock and posts it
        // to the UI thread because the dialog can only be touched there.
        void Emit(string what, double part)
        {
            string text;
            var label = what == "przegląd" ? T("st1", "1/2 szukam stacji w nagraniu")
                : T("st3", "2/2 czytam stacje");
            stageName = label;

            // ETA przez oba etapy; gdy bieżące tempo rozjedzie się wyraźnie z pokazanym szacunkiem, licznik liczy się od nowa
            double frac = what == "przegląd" ? 0.10 * part : 0.10 + 0.90 * part;      // kotwice: koniec przeglądu to 10 %, koniec czytania 100 %
            var now = sw.Elapsed.TotalSeconds;
            lock (etaLock)
            {
                // Within one stage a report is dropped if the previous one is under a second old.
                // A change of stage or part reaching 1 always gets through.
                if (what == etaStage && part < 1 && now - etaAt < 1) return;     // najwyżej raz na sekundę w tym samym etapie
                etaStage = what;
                if (frac >= 0.05 && frac < 1)
                {
                    // Remaining time is extrapolated from elapsed time and the share done. For
                    // example, 60 s at frac 0.2 gives 60 · 0.8 / 0.2 = 240 s.
                    var rem = now * (1 - frac) / frac;
                    var sh = etaShown < 0 ? rem : Math.Max(0, etaShown - (now - etaAt));
                    // The shown estimate counts down on its own and jumps to the new extrapolation
                    // only when they differ by more than 10 s or 15 %. For example, a shown 240 s
                    // against a new 300 s differs by 60 s, which is more than 36 s, so 300 s is
                    // shown.
                    etaShown = etaShown < 0 || (Math.Abs(rem - sh) > Math.Max(10, 0.15 * sh)) ? rem : sh;
                }
                else etaShown = -1;
                etaAt = now;
                text = $"{label} — {part * 100:F0}% · " + string.Format(T("elapsed", "minęło {0}"), Mmss(now))
                                                         + (etaShown >= 0 ? " · " + string.Format(T("remaining", "zostało ok. {0}"), Mmss(etaShown)) : "");
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() => dlg?.Progress(text, part));
        }
        try
        {
            // Work runs off the UI thread. The token cancels both the wait to start and the scan
            // itself.
            var (res, info) = await Task.Run(() => Work(r, Emit, ct), ct);
            // własne nadawanie dokładane do rozmów, gdy dotyczy tego samego nagrania
            if (OwnTx.Count > 0 && r.Path == _ownTxPath)
                res = res with { Conversations = ScanReport.AddOwnTx(res.Conversations, OwnTx) };
            // These fields are set before Show because Show and everything after it read _info and
            // _req.
            _res = res; _info = info; _req = r;
            _edited.Clear();                                // wczytany nowy plik: stare poprawki nie pasują
            Show(res);
            // Not awaited. EstimateUpload checks on its own that the result is still current when
            // it finishes.
            EstimateUpload(r.Path, res);                    // rozmiar wysyłki w tle, przycisk uczy się o nim, gdy policzy
            AppLog.Add("analiza", $"koniec: rozmów {res.Conversations.Count}, śladów {res.Tracks.Count}, {sw.Elapsed.TotalSeconds:0} s");
            dlg?.Progress(null, 1);
            dlg?.Close();
        }
        catch (OperationCanceledException)
        {
            // On cancel or failure the dialog stays open and shows the message, so the user can
            // change the range and start again.
            dlg?.Progress(null, 0, T("cancelled", "Analiza przerwana."));
            AppLog.Add("analiza", "przerwana");
        }
        catch (Exception e)
        {
            App.LogError("analiza", e);
            dlg?.Progress(null, 0, T("failed", "Analiza się nie udała:") + " " + App.Tc(e.Message));
        }
    }

    /// <summary>
    /// Runs on a worker thread. It opens the recording, chooses the model for the accuracy level,
    /// builds a pipeline, scans the chosen range and disposes the pipeline however the scan ends.
    /// </summary>
    private (FileScan.Result, IqInfo) Work(AnalysisRequest r, Action<string, double> prog, CancellationToken ct)
    {
        using var iq = IqFile.Open(r.Path, centerHz: r.CenterHz);
        var settings = App.Settings;
        var tier = r.Accuracy == AnalysisAccuracy.Fast ? ModelTier.Eko : ModelTier.Max;
        // A missing fast model falls back to the balanced one. If neither exists the analysis
        // fails with FileNotFoundException, which Run shows in the dialog.
        var modelPath = ModelSelector.PathFor(_modelDir, tier) ?? ModelSelector.PathFor(_modelDir, ModelTier.Max) ?? throw new FileNotFoundException("brak pliku sieci w katalogu models");
        Pipeline? pipe = null;
        // karta graficzna, jeśli jest dostępna i nie wyłączona w ustawieniach
        if (CwNet.GpuAvailable && settings.Accel != Acceleration.Cpu && !settings.GpuBlocked)
            try { pipe = new Pipeline(_modelDir, gpu: true, onnxPath: modelPath); }
            catch (Exception e) { AppLog.Add("analiza", "karta niedostępna: " + e.Message.Split('\n')[0]); }
        pipe ??= new Pipeline(_modelDir, netThreads: 1, onnxPath: modelPath);
        try
        {
            var band = new BandScan.Options(25, 12, 6, 120, 80, false, 200, 3000, 20, r.LoHz, r.HiHz);
            (int threads, string threadsLabel) = FileScan.AutoThreads(pipe.Gpu, r.FullPower && FileScan.StrongComputer());
            AppLog.Add("analiza", "wątków " + threadsLabel);
            // The fast and full option sets differ in four arguments and in the final flag, as
            // defined by FileScan.Options.
            var opts = r.Accuracy == AnalysisAccuracy.Fast
                ? new FileScan.Options(threads, 60, 90, 3, 250, 0.5, 2, 0, 80, 150, 70, 20, false)
                : new FileScan.Options(threads, 60, 90, 3, 250, 0.5, 2, 5, 400, 150, 70, 0, true);
            var res = FileScan.Run(iq, pipe, band, opts, prog, ct);
            // A start time given in the request replaces the one read from the recording.
            var info = r.StartUtc is { } t ? res.Info with { StartUtc = t } : res.Info;
            return (res, info);
        }
        finally { pipe.Dispose(); }
    }

    /// <summary>
    /// Resets the list, the transcript and the selection, then writes a summary and one list row
    /// per conversation under band and frequency headers. At the end it selects the first
    /// conversation.
    /// </summary>
    private void Show(FileScan.Result res)
    {
        var info = _info!;
        Title = T("title", "CW Dekoder — szczegółowa analiza") + " — " + Path.GetFileName(_req!.Path);
        _map.SetData(info, res.Conversations);
        _list.Children.Clear();
        _rows.Clear();
        _body.Children.Clear();
        _sel = -1;

        string mode = info.IsIq ? "SDR " + (info.CenterHz / 1000).ToString("F3", Num) + " kHz" : T("audio", "audio z radia");
        _status.Text = string.Format(T("summary", "{0} · {1} min · rozmów: {2} · słów: {3} · liczone {4} s"), mode,
            (info.Seconds / 60).ToString("F1", Num), res.Conversations.Count, res.Conversations.Sum(c => c.WordCount),
            (res.ScanS + res.ReadS).ToString("F0", Num));

        if (res.Conversations.Count == 0)
        {
            _body.Children.Add(new TextBlock { Text = T("none", "Nie znaleziono czytelnych rozmów CW w wybranym zakresie."), Foreground = Grey });
            return;
        }
        // The starting value differs from every band name the loop compares against, including the
        // empty one, so the first conversation always opens a band header.
        string band = "\u0001"; double prevHz = double.NaN;
        for (int i = 0; i < res.Conversations.Count; i++)
        {
            var c = res.Conversations[i];
            if (c.Band != band)
            {
                band = c.Band;
                prevHz = double.NaN;
                // An empty band name means "outside bands" for IQ recordings and "tones" for
                // audio.
                _list.Children.Add(new TextBlock { Text = c.Band == "" ? (info.IsIq ? T("outside", "poza pasmami") : T("tones", "tony")) : c.Band, Foreground = Head, Margin = new Thickness(8, 8, 0, 2), FontWeight = FontWeight.SemiBold });
            }
            // A new frequency subheader appears only after a jump of more than 150 Hz for IQ or 20
            // Hz for audio from the last subheader. For example, 7020.00 and 7020.10 kHz share
            // one, and 7020.30 kHz starts a new one. Because prevHz only moves when a subheader is
            // written, small steps are measured from that subheader.
            if (double.IsNaN(prevHz) || Math.Abs(c.Hz - prevHz) > (info.IsIq ? 150 : 20))
            {
                prevHz = c.Hz;
                _list.Children.Add(new TextBlock { Text = Freq(info, c.Hz), Foreground = Grey, Margin = new Thickness(18, 4, 0, 0), FontSize = 12 });
            }
            // Copy of the loop index for the click handler, so each row picks its own
            // conversation.
            int idx = i;
            var row = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(30, 2, 6, 2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = ScanReport.Time(info, c.T0)[..5] + "–" + ScanReport.Time(info, c.T1)[..5] + "  "
                           + (c.Calls.Count > 0 ? string.Join(" – ", c.Calls) : T("noCall", "(bez znaku)")),
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            row.PointerPressed += (_, _) => Pick(idx, fromMap: false);
            _rows.Add(row);
            _list.Children.Add(row);
        }

        Pick(0, fromMap: false);
    }

    /// <summary>
    /// IQ frequencies are shown in kHz with two decimals and audio tones in whole Hz. For example,
    /// 7023456 Hz gives "7023.46 kHz" and 700 gives "700 Hz".
    /// </summary>
    private static string Freq(IqInfo info, double hz) => info.IsIq ? (hz / 1000).ToString("F2", Num) + " kHz" : hz.ToString("F0", Num) + " Hz";

    private void Pick(int i, bool fromMap)
    {
        // Out-of-range indexes are ignored, which covers the map reporting a click when nothing is
        // loaded.
        if (_res is null || i < 0 || i >= _res.Conversations.Count) return;
        // Picking the same conversation again keeps its playback running.
        if (i != _sel) StopPlay();                    // nowa rozmowa: stary odsłuch nie gada do końca
        if (_sel >= 0 && _sel < _rows.Count) _rows[_sel].Background = Brushes.Transparent;
        _sel = i;
        _rows[i].Background = Sel;
        // The map is updated only when the pick came from the list, because a pick from the map
        // has already been shown there.
        if (!fromMap) _map.Select(i);
        _rows[i].BringIntoView();
        ShowConversation(_res.Conversations[i]);
    }

    /// <summary>
    /// Token of the current playback. Worker callbacks compare it with their own token so a
    /// finished or replaced playback does not touch the newer one.
    /// </summary>
    private CancellationTokenSource? _play;          // odsłuchiwana rozmowa
    private Conversation? _playConv;
    /// <summary>
    /// Written by the playback worker and read by the UI timer. NaN means nothing is playing.
    /// </summary>
    private double _playPos = double.NaN;             // pozycja kursora: aktualna sekunda odsłuchu
    private bool _playLoading;                        // wyciąganie próbek jeszcze idzie
    private ProgressBar? _playBar;
    private TextBlock? _playTime;

    /// <summary>Poprawki na miejscu: te słowa traktowane jak pewne i w podglądzie wysyłki, i w raporcie.</summary>
    private readonly HashSet<ScanWord> _edited = new();
    private readonly string? _ownTxPath;
    private Conversation? _curConv;                        // bieżąca rozmowa w transkrypcji
    /// <summary>
    /// Upload plan for the current result. It stays null, and the send item disabled, until the
    /// estimate succeeds.
    /// </summary>
    private AnalysisTrim.Plan? _upPlan;              // plan wysyłki policzony po analizie
    private string? _sendTip;
    /// <summary>
    /// Plans the upload on a worker thread within the collector's size limit and then enables the
    /// send item with a tooltip describing the plan. It returns early and leaves the item disabled
    /// when no conversations were found.
    /// </summary>
    private async Task EstimateUpload(string path, FileScan.Result res)
    {
        _upPlan = null;
        _miSend.IsEnabled = false;
        if (res.Conversations.Count == 0)
        {
            ToolTip.SetTip(_miSend, T("mSendNone", "W tym nagraniu nie znaleziono CW — nie ma czego wysłać do nauki"));
            return;
        }
        ToolTip.SetTip(_miSend, T("mSendCalc", "Liczę, ile zajmie wysyłka…"));
        try
        {
            var lim = HelpSender.KnownCollector;
            // The limit in megabytes is shifted left by 20 to give bytes, so 50 becomes
            // 52,428,800. The tester flag comes from the collector when its data came from the
            // network; otherwise the local setting or the collector can switch it on.
            long limit = (long)lim.Analysis.LimitMb(lim.FromNetwork ? lim.Tester : App.Settings.HelpTester || lim.Tester, res.Info.IsIq) << 20;
            var p = await Task.Run(() => AnalysisPackage.PlanFor(path, res, limit, _edited.Contains));
            // The same check follows the await in the error path below, so a slow estimate for an
            // older result never overwrites the state of a newer one.
            if (_res != res) return;                    // w międzyczasie otwarto inny plik: ścieżka i wynik już nie pasują
            _upPlan = p;
            _miSend.IsEnabled = true;
            _sendTip = T("mSendTip", "Wyślij to nagranie z wynikiem analizy (i Twoimi poprawkami słów) do nauki dekodera")
                       + "\n" + AnalysisUploadWindow.Describe(p, _info ?? res.Info);
            ToolTip.SetTip(_miSend, _sendTip);
            SendLook();
        }
        catch (Exception e)
        {
            App.LogError("analiza-szacunek", e);
            if (_res != res) return;                    // w międzyczasie otwarto inny plik
            _miSend.IsEnabled = false;                                // bez szacunku nie ma czego otwierać
            ToolTip.SetTip(_miSend, T("mSendErr", "Nie da się przygotować wysyłki tego pliku:") + " " + App.Tc(e.Message));
        }
    }
    /// <summary>Przycisk Wyślij w analizie: widoczny, dopóki nie zaznaczono „nie pokazuj";
    ///  po zamknięciu zbierania przygaszony, z podpowiedzią o zakończeniu.</summary>
    private void SendLook()
    {
        // Hidden when the user chose not to see it, and dimmed to 0.45 opacity once collection is
        // closed.
        _miSend.IsVisible = !App.Settings.HelpHidden;
        bool closed = App.Settings.HelpClosed;
        _miSend.Opacity = closed ? 0.45 : 1;
        // A disabled item keeps its own tooltip, such as "no CW" or an error, and only an enabled
        // item switches between the closed-collection text and the plan description.
        if (!_miSend.IsEnabled) return;              // „brak CW w nagraniu" zostaje; licznik zebranego nie zastępuje tej informacji
        ToolTip.SetTip(_miSend, closed ? T("mSendClosed", "Zbieranie nagrań zakończone, mamy ich już dość. Dziękujemy! Kliknij, żeby sprawdzić, czy ruszyło znowu.") : _sendTip);
    }
    private void OpenUpload()
    {
        // Needs a finished analysis and an upload plan; until then the click does nothing.
        if (_res is null || _req is null || _upPlan is null) return;
        StopPlay();
        // The upload window gets the edited info, the number of corrected words and a predicate
        // that marks corrected words.
        new AnalysisUploadWindow(_req.Path, _res with { Info = _info ?? _res.Info }, _req, _upPlan, _edited.Count, w => _edited.Contains(w)).ShowDialog(this);
    }

    /// <summary>Nazwa pliku rozmowy: zakres i czas UTC z nagrania, znak, co da się z rozmowy (bez spacji i dwukropków).</summary>
    private string ConvName(Conversation c) => ScanReport.ConvName(_info, c, _req!.Path);

    /// <summary>Rozmowa jako tekst do schowka.</summary>
    private async void CopyConversation(Conversation c)
    {
        if (_info is null || _req is null) return;
        try
        {
            // The report is written in English unless the interface locale starts with "pl".
            var rep = new ScanReport(!App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase));
            if (Clipboard is { } cb) await cb.SetTextAsync(rep.TxtOne(_info, c, Path.GetFileName(_req.Path)));
            _status.Text = T("copiedConv", "Rozmowa skopiowana do schowka.");
        }
        catch (Exception e) { App.LogError("analiza", e); _status.Text = T("copyFailed", "Nie udało się skopiować:") + " " + App.Tc(e.Message); }
    }

    private async void SaveConversationText(Conversation c)
    {
        if (_info is null || _req is null) return;
        StopPlay();
        try
        {
            // The ellipsis is trimmed from the menu text so it can serve as the dialog title.
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = T("saveConvTxt", "Zapisz rozmowę jako tekst (TXT)…").TrimEnd('…'),
                SuggestedFileName = ConvName(c) + ".txt",
                DefaultExtension = "txt",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("TXT") { Patterns = new[] { "*.txt" } } }
            });
            // A cancelled dialog, or a location without a local path, ends the save without a
            // message.
            if (file?.TryGetLocalPath() is not string path) return;
            var rep = new ScanReport(!App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase));
            // Written as UTF-8 with a byte order mark, unlike the state files, which are written
            // without one.
            await File.WriteAllTextAsync(path, rep.TxtOne(_info, c, Path.GetFileName(_req.Path)), new UTF8Encoding(true));
            _status.Text = T("savedTo", "Zapisano:") + " " + path;
        }
        catch (Exception e) { App.LogError("analiza", e); _status.Text = T("saveFailed", "Nie udało się zapisać:") + " " + App.Tc(e.Message); }
    }

    /// <summary>Ta sama rozmowa jako plik audio: wyciąg z nagrania wycentrowany na kanał, zapis formatem
    ///  z rozszerzenia (WAV, FLAC, MP3 przez Windows Media Foundation).</summary>
    private async void SaveConversationAudio(Conversation c)
    {
        if (_info is null || _req is null) return;
        StopPlay();
        try
        {
            var types = new List<Avalonia.Platform.Storage.FilePickerFileType>
                { new("WAV") { Patterns = new[] { "*.wav" } }, new("FLAC") { Patterns = new[] { "*.flac" } } };
            // MP3 is offered only on Windows, where it is encoded through Media Foundation.
            if (OperatingSystem.IsWindows()) types.Insert(1, new Avalonia.Platform.Storage.FilePickerFileType("MP3") { Patterns = new[] { "*.mp3" } });
            var dlg = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = T("saveConvAudio", "Zapisz rozmowę jako dźwięk (WAV, MP3, FLAC)…").TrimEnd('…'),
                SuggestedFileName = ConvName(c) + ".wav",
                DefaultExtension = "wav",
                FileTypeChoices = types
            });
            if (dlg?.TryGetLocalPath() is not string path) return;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // An unknown extension gets ".wav" appended, so "x.ogg" becomes "x.ogg.wav". MP3
            // outside Windows is renamed to WAV.
            if (ext is not (".wav" or ".flac" or ".mp3")) { path += ".wav"; ext = ".wav"; }
            if (ext == ".mp3" && !OperatingSystem.IsWindows()) { path = Path.ChangeExtension(path, ".wav"); ext = ".wav"; }
            _status.Text = "⟳ " + T("saving", "zapisuję…");
            Cursor = new Cursor(StandardCursorType.Wait);
            string src = _req.Path;
            double? center = _req.CenterHz;
            // The extraction and encoding run off the UI thread on a separately opened copy of the
            // recording.
            await Task.Run(() =>
            {
                float[] x;
                using (var iq = IqFile.Open(src, centerHz: center))
                    x = Channelizer.Extract(iq, c.Hz, Math.Max(0, c.T0 - 0.5), c.T1 + 1, 600, 250);
                WriteAudio(path, ext, x, Channelizer.FsOut);
            });
            _status.Text = T("savedTo", "Zapisano:") + " " + path;
        }
        catch (Exception e) { App.LogError("analiza", e); _status.Text = T("saveFailed", "Nie udało się zapisać:") + " " + App.Tc(e.Message); }
        finally { Cursor = null; }
    }

    /// <summary>Zapis próbek float do WAV/FLAC/MP3; MP3 przez
    ///  Windows Media Foundation (64 kb/s, przepróbkowane do 44,1 kHz).</summary>
    internal static void WriteAudio(string path, string ext, float[] x, int fs)
    {
        // Scales the loudest sample to 0.7 of full scale. The 1e-9 floor keeps silence from
        // dividing by zero. For example, a peak of 0.2 gives a gain of 3.5, and a sample of 0.1
        // becomes 0.35 · 32767 ≈ 11468.
        float peak = 1e-9f; foreach (var v in x) peak = Math.Max(peak, Math.Abs(v));
        float gain = 0.7f / peak;
        var q = new short[x.Length];
        for (int k = 0; k < x.Length; k++) q[k] = (short)Math.Clamp(Math.Round(x[k] * gain * 32767f), -32767, 32767);
        // FLAC and WAV use the same 16-bit samples at the original rate.
        if (ext == ".flac") { File.WriteAllBytes(path, Flac.Encode(q, fs)); return; }
        if (ext == ".mp3" && OperatingSystem.IsWindows())
        {
            // MP3 is resampled to 44.1 kHz from the scaled floats before being turned into 16-bit
            // little-endian PCM for the raw wave stream.
            var x44 = Resampler.Resample(x.Select(v => v * gain).ToArray(), fs, 44100);
            var pcm = new byte[x44.Length * 2];
            for (int k = 0; k < x44.Length; k++)
                BitConverter.TryWriteBytes(pcm.AsSpan(k * 2), (short)Math.Clamp(Math.Round(x44[k] * 32767f), -32767, 32767));
            using var raw = new MemoryStream(pcm);
            using var mp3 = new NAudio.Wave.RawSourceWaveStream(raw, new NAudio.Wave.WaveFormat(44100, 16, 1));
            NAudio.MediaFoundation.MediaFoundationApi.Startup();
            NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(mp3, path, 64000);
            return;
        }
        // WAV output is mono 16-bit at the given rate. The short array is copied as raw bytes into
        // the data chunk.
        using var w = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(fs, 16, 1));
        var bytes = new byte[q.Length * 2];
        Buffer.BlockCopy(q, 0, bytes, 0, bytes.Length);
        w.Write(bytes, 0, bytes.Length);
    }
    /// <summary>Szybkie wystartowanie odsłuchu od danej sekundy (słowo, rozmowa).</summary>
    private void Play(Conversation c, double t0)
    {
        // Any earlier playback is stopped first, so at most one pair of workers is running.
        StopPlay();
        if (_req is null) return;                     // bez otwartego pliku nie ma czego wycinać
        // The audio device is created on the first playback and reused after that. If it cannot be
        // created, the status line says so and nothing plays.
        try { _audio ??= new AudioMonitor(); }
        catch (Exception e) { _status.Text = T("noSound", "Brak odtwarzania dźwięku:") + " " + e.Message; return; }
        var audio = _audio;
        var cts = _play = new CancellationTokenSource();
        var ct = cts.Token;
        _playConv = c; _playPos = t0; _playLoading = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        _playTimer.Start();
        UpdatePlayBar();
        string path = _req.Path;
        double? center = _req.CenterHz;
        double t1 = c.T1 + 1;                         // sekunda zapasu za końcem rozmowy
        const double chunk = 2;                       // wycinki po dwie sekundy
        // The capacity of two keeps the cutting worker at most two chunks, or about four seconds,
        // ahead of the sound.
        var q = new System.Collections.Concurrent.BlockingCollection<(double S0, float[] X)>(2);

        // producent: wycina z nagrania kolejne kawałki kanału rozmowy i kolejkuje
        _ = Task.Run(() =>
        {
            try
            {
                using var iq = IqFile.Open(path, centerHz: center);
                foreach (var (ws, wx) in Channelizer.ExtractChunks(iq, c.Hz, t0, t1,
                             chunk, 600, 250, ct))
                    q.Add((ws, wx), ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { AppLog.Add("analiza", "odsłuch (wycinanie): " + e.Message); }
            finally { q.CompleteAdding(); }
        });

        // konsument: podaje próbki blokami po 50 ms, nie szybciej niż czas rzeczywisty
        _ = Task.Run(() =>
        {
            try
            {
                const int sps = Channelizer.FsOut;
                // Blocks of 400 samples, or 50 ms at 8 kHz.
                int step = sps / 20;
                float gain = 0;                       // jedno wzmocnienie na cały odsłuch, zmniejszane tylko przy przesterowaniu
                Stopwatch? pw = null;                 // zegar od pierwszego bufora
                double fed = 0;
                foreach (var (ws, x) in q.GetConsumingEnumerable(ct))
                {
                    float peak = 1e-9f; foreach (var v in x) peak = Math.Max(peak, Math.Abs(v));
                    // The first chunk sets the gain so its peak reaches 0.5, and later chunks can
                    // only lower it to keep their peak at 0.95 or below. For example, a first peak
                    // of 0.1 gives a gain of 5, and a later peak of 0.3 would reach 1.5, so the
                    // gain drops to about 3.17.
                    if (gain == 0) gain = 0.5f / peak;
                    else if (peak * gain > 0.95f) gain = 0.95f / peak;
                    if (pw is null)
                    {
                        pw = Stopwatch.StartNew();
                        // When the first samples arrive, the loading state and the wait cursor are
                        // cleared, but only if this playback is still the current one.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_play == cts) { _playLoading = false; Cursor = null; } });
                    }
                    for (int off = 0; off < x.Length && !ct.IsCancellationRequested; off += step)
                    {
                        var blk = x.AsSpan(off, Math.Min(step, x.Length - off)).ToArray();
                        for (int i = 0; i < blk.Length; i++) blk[i] *= gain;
                        audio.Push(blk, sps);
                        fed += (double)blk.Length / sps;       // o ile czas audio leci naprzód
                        // Cursor position in recording seconds at the end of the block just
                        // queued, moved back by 0.15 s.
                        _playPos = ws + (double)(off + blk.Length) / sps - 0.15;
                        var over = fed - pw.Elapsed.TotalSeconds;
                        // Pacing: when the queued audio runs more than 0.25 s ahead of the wall
                        // clock, the worker sleeps until it is 0.2 s ahead. For example, 1.0 s fed
                        // after 0.7 s gives 0.3 s over and a 100 ms sleep.
                        if (over > 0.25) Thread.Sleep((int)((over - 0.2) * 1000));
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { AppLog.Add("analiza", "odsłuch: " + e.Message); }
            finally
            {
                // koniec odsłuchu: zatrzymuje tylko wtedy, gdy w międzyczasie nie ruszył inny
                Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_play == cts) StopPlay(); });
            }
        });
    }

    private void StopPlay()
    {
        // Cancelling the token ends both workers. Calling this again when nothing plays is
        // harmless.
        _play?.Cancel();
        _play = null;
        _playPos = double.NaN;
        _playLoading = false;
        _playConv = null;
        Cursor = null;
        _playTimer.Stop();
        UpdatePlayBar();
    }

    /// <summary>
    /// Redraws the bar and time for the selected conversation. Without a drawn transcript or a
    /// selection it does nothing.
    /// </summary>
    private void UpdatePlayBar()
    {
        if (_playBar is null || _playTime is null || _res is null || _sel < 0) return;
        var c = _res.Conversations[_sel];
        bool me = _playConv == c;
        double pos = me && !double.IsNaN(_playPos) ? Math.Clamp(_playPos, c.T0, c.T1) : c.T0;   // poza odsłuchem pasek stoi na początku rozmowy
        _playBar.Value = pos;
        string total = Mmss(c.T1 - c.T0);
        // While loading it shows a loading text, while playing the position against the total, and
        // otherwise only the total length.
        _playTime.Text = me && _playLoading ? "⟳ " + T("loading", "wczytuję…")
                         : me ? Mmss(pos - c.T0) + " / " + total : total;
    }

    /// <summary>
    /// Whole minutes and seconds, with negative values shown as 0:00. For example, 125.7 s gives
    /// "2:05".
    /// </summary>
    private static string Mmss(double s) { s = Math.Max(0, s); return $"{(int)(s / 60)}:{(int)(s % 60):00}"; }

    /// <summary>
    /// Writes the report files under the chosen folder with the recording's name plus "_analiza",
    /// then opens the HTML file, if one was written, with the system's default handler.
    /// </summary>
    private async void SaveReport()
    {
        if (_res is null || _req is null) { _status.Text = T("noResult", "Najpierw Plik → Otwórz i analiza — raport zapisuje wynik."); return; }
        try
        {
            var folder = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = T("saveTitle", "Folder na raport (HTML, TXT, CSV)"), AllowMultiple = false });
            if (folder.Count == 0 || folder[0].TryGetLocalPath() is not string dir) return;
            var rep = new ScanReport(!App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase));
            var written = rep.Write(_res with { Info = _info! }, Path.GetFileName(_req.Path),
                Path.Combine(dir, Path.GetFileNameWithoutExtension(_req.Path) + "_analiza"));
            _status.Text = T("saved", "Raport zapisany:") + " " + string.Join(", ", written.Select(Path.GetFileName));
            var html = written.FirstOrDefault(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase));
            if (html is not null) Process.Start(new ProcessStartInfo(html) { UseShellExecute = true });    // od razu widać raport
        }
        catch (Exception e) { App.LogError("analiza", e); _status.Text = T("saveFailed", "Nie udało się zapisać raportu:") + " " + App.Tc(e.Message); }
    }

    /// <summary>
    /// Rebuilds the whole transcript panel, including a new playback bar and time text that replace
    /// the fields UpdatePlayBar draws into. Word corrections and the AI settings dialog call it
    /// again to redraw.
    /// </summary>
    private void ShowConversation(Conversation c)
    {
        _curConv = c;
        var info = _info!;
        _body.Children.Clear();

        void OpenDeep()
        {
            if (_info is null || _req is null) return;
            StopPlay();
            new DeepWindow(_modelDir, _req, _info, c).Show(this);
        }

        var play = new Button { Content = "▶ " + T("play", "Odsłuch rozmowy") };
        play.Click += (_, _) => Play(c, c.T0);
        var stopBtn = new Button { Content = "■ " + T("stopPlay", "Stop") };
        stopBtn.Click += (_, _) => StopPlay();
        _body.Children.Add(new TextBlock
        {
            Text = $"{Freq(info, c.Hz)} · {ScanReport.Time(info, c.T0)}–{ScanReport.Time(info, c.T1)}{(info.StartUtc.HasValue ? " UTC" : "")}"
                   + (c.Wpm > 0 ? " · " + c.Wpm.ToString("F0", Num) + " WPM" : "") + " · SNR " + c.LevelDb.ToString("F0", Num) + " dB",
            Foreground = Grey
        });
        // The maximum is at least 0.1 s above the minimum, so a conversation with no length still
        // gives the bar a range.
        _playBar = new ProgressBar
        {
            Minimum = c.T0,
            Maximum = Math.Max(c.T1, c.T0 + 0.1),
            Value = c.T0,
            Width = 320,
            Height = 10,
            MinHeight = 10,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(_playBar, T("barTip", "Klik w pasek — odsłuch od tego miejsca"));
        var bar = _playBar;
        bar.PointerPressed += (_, e) =>
        {
            // The click position becomes a share of the bar width, clamped to 0–1. For example, a
            // click at X = 80 on a 320-wide bar of a 100–140 s conversation starts playback at 110
            // s.
            double frac = Math.Clamp(e.GetPosition(bar).X / Math.Max(1, bar.Bounds.Width), 0, 1);
            Play(c, c.T0 + frac * (c.T1 - c.T0));
        };
        _playTime = new TextBlock { Foreground = Grey, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Menlo, monospace") };
        // „Więcej": dokładna analiza, konfiguracja AI, kopiowanie i zapis rozmowy
        var more = new Button { Content = "☰", MinWidth = 0, Padding = new Thickness(10, 4) };
        ToolTip.SetTip(more, T("moreTip2", "Kopiuj albo zapisz tę rozmowę: tekst albo dźwięk"));
        var moreMenu = new MenuFlyout();
        var miDeep = new MenuItem { Header = T("deepConv", "Dokładna analiza tej rozmowy…") };
        miDeep.Click += (_, _) => OpenDeep();
        var miAiConfig = new MenuItem { Header = T("aiConfig", "Konfiguruj AI…") };
        miAiConfig.Click += async (_, _) =>
        {
            await new DeepAiConfigWindow().ShowDialog(this);
            // The transcript is redrawn after the dialog closes so the AI buttons follow the new
            // setting.
            ShowConversation(c);
        };
        moreMenu.Items.Add(miDeep);
        moreMenu.Items.Add(miAiConfig);
        moreMenu.Items.Add(new Separator());
        var miSaveTxt = new MenuItem { Header = T("saveConvTxt", "Zapisz rozmowę jako tekst (TXT)…") };
        miSaveTxt.Click += (_, _) => SaveConversationText(c);
        var miSaveWav = new MenuItem { Header = T("saveConvAudio", "Zapisz rozmowę jako dźwięk (WAV, MP3, FLAC)…") };
        miSaveWav.Click += (_, _) => SaveConversationAudio(c);
        var miCopy = new MenuItem { Header = T("copyConv", "Kopiuj rozmowę do schowka") };
        miCopy.Click += (_, _) => CopyConversation(c);
        moreMenu.Items.Add(miCopy);
        moreMenu.Items.Add(miSaveTxt);
        moreMenu.Items.Add(miSaveWav);
        more.Flyout = moreMenu;
        // With AI turned on, the deep analysis button says it adds AI and a separate AI button
        // appears.
        bool aiRow = App.Settings.DeepAi;
        var deepBtn = new Button { Content = "🔍 " + (aiRow ? T("deepBtnAi", "Dokładnie + AI") : T("deepBtn", "Dokładnie…")), Padding = new Thickness(10, 4), Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(deepBtn, aiRow ? T("deepBtnAiTip2", "Program czyta tę rozmowę jeszcze raz, najdokładniej jak umie, potem asystent AI.")
                                   : T("deepBtnTip2", "Dokładna analiza tej rozmowy: program czyta ją jeszcze raz, najdokładniej jak umie."));
        deepBtn.Click += (_, _) => OpenDeep();
        var aiBtn = new Button { Content = "AI", Padding = new Thickness(10, 4), IsVisible = aiRow };
        ToolTip.SetTip(aiBtn, T("aiBtnTip2", "Asystent AI na tym tekście, bez ponownego czytania: poprawa i „po ludzku”."));
        aiBtn.Click += (_, _) =>
        {
            if (_info is null) return;
            StopPlay();
            // The AI window gets only the other stations' words, each tagged with its line's
            // operator, and not one's own transmission.
            var rows = c.Lines.Where(l => !l.Own).SelectMany(l => l.Words.Select(w => w with { Op = l.Op })).ToList();
            new DeepWindow($"{Freq(info, c.Hz)} · {ScanReport.Time(info, c.T0)}–{ScanReport.Time(info, c.T1)}{(info.StartUtc.HasValue ? " UTC" : "")}",
                rows, t => ScanReport.Time(info, t)).Show(this);
        };
        var row = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };   // zawijany, nie Stack: w wąskim oknie przyciski schodzą do drugiego wiersza
        foreach (var ctl in new Control[] { more, play, stopBtn, _playBar, _playTime, deepBtn, aiBtn })
        { ctl.Margin = new Thickness(0, 0, 8, 4); row.Children.Add(ctl); }
        _body.Children.Add(row);
        UpdatePlayBar();

        foreach (var l in c.Lines)
        {
            var line = new WrapPanel();
            line.Children.Add(new TextBlock { Text = ScanReport.Time(info, l.T0) + "  " + SenderLabel.Head(l.Op), Foreground = Grey, FontFamily = new FontFamily("Consolas, Menlo, monospace") });
            // Own lines use their own colour. Otherwise odd operator numbers get the second
            // colour, but only when senders are shown.
            var opBrush = l.Own ? OpOwn : (!App.Settings.ShowSenders || l.Op % 2 == 0) ? OpA : OpB;
            for (int wi = 0; wi < l.Words.Count; wi++)
            {
                var w = l.Words[wi];
                bool edited = _edited.Contains(w);                   // poprawione ręcznie: podkreślone, pewne, do raportu i podglądu wysyłki
                // A word counts as uncertain below 50 % confidence unless the network and the
                // classic decoder agree on it. Corrected words never count as uncertain.
                bool unsure = !edited && w.Conf < 0.5 && !w.Agree;
                var tb = new TextBlock
                {
                    Text = w.Text + " ",
                    Foreground = unsure ? Grey : opBrush,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    FontSize = 15,
                    TextDecorations = edited ? Avalonia.Media.TextDecorations.Underline : null
                };
                string why = (edited ? T("editedTip", "poprawione ręcznie") : string.Format(T("wordTip", "czytelność {0}%"), (w.Conf * 100).ToString("F0", Num)))
                             + (w.Agree ? "\n" + T("agree", "sieć i dekoder klasyczny czytają to samo — pewne")
                                : w.Classic is not null ? "\n" + T("classicSays", "dekoder klasyczny:") + " " + w.Classic : "")
                             + (w.Alts.Count > 0 ? "\n" + T("alts", "inne wersje sieci:") + " " + string.Join(", ", w.Alts) : "")
                             + "\n" + T("clickMenu", "klik — inne wersje do wstawienia i odsłuch od tego miejsca");
                // An abbreviation explanation goes before the other tooltip text. When there is
                // none, the word is checked together with the one before it for cut contest
                // numbers.
                if (App.Settings.AbbrevTips && !l.Own)
                {
                    string? ex = Engine.Abbrev.Explain(w.Text);
                    // bez skrótu: może to skrócone cyfry z zawodów (liczone razem z poprzednim słowem)
                    if (ex is null && QsoExtractor.CutNumber(wi > 0 ? l.Words[wi - 1].Text : "", w.Text) is { Item2: true } cut)
                        ex = w.Text + " = " + cut.Item1 + " — " + MainT("cutNum", "skrócone cyfry w zawodach (T = 0, N = 9, A = 1, E = 5)");
                    if (ex is not null) why = ex + "\n" + why;
                }
                ToolTip.SetTip(tb, why);
                var menu = WordMenu(c, l, wi);
                tb.ContextFlyout = menu;               // prawy klik: wersje i odsłuch słowa
                // A left click opens the same flyout that a right click opens as the context menu.
                tb.PointerPressed += (_, e) => { if (e.GetCurrentPoint(tb).Properties.IsLeftButtonPressed) menu.ShowAt(tb); };
                line.Children.Add(tb);
            }
            _body.Children.Add(line);
        }
        _body.Children.Add(new TextBlock { Text = T("legend2", "Szare słowa są niepewne — najedź, by zobaczyć inne wersje (sieć i dekoder klasyczny); klik w słowo: wersje do wstawienia i odsłuch od tego miejsca. Poprawione ręcznie słowa są podkreślone i trafiają do raportu."), Foreground = Grey, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
    }

    private static string MainT(string key, string def) => App.Lang.Get("MainWindow", key, def);

    /// <summary>
    /// Builds the flyout for one word: replacement readings first, then playback from the word.
    /// </summary>
    private MenuFlyout WordMenu(Conversation c, ScanLine l, int wi)
    {
        var w = l.Words[wi];
        var menu = new MenuFlyout();
        var opts = new List<(string T, string Why)>();
        // wersje do wstawienia: najpierw odczyt dekodera klasycznego, potem inne wersje sieci, bez powtórzeń
        void Add(string? t, string why) { if (!string.IsNullOrWhiteSpace(t) && t != w.Text && opts.All(o => o.T != t)) opts.Add((t, why)); }
        Add(w.Classic, T("fromClassic", "dekoder klasyczny"));
        // After a correction, the first alternative holds the reading that was replaced, so it is
        // labelled as the original reading.
        foreach (var a in w.Alts) Add(a, _edited.Contains(w) && a == w.Alts[0] ? T("fromOrig", "pierwotny odczyt") : T("fromNet", "sieć"));
        if (opts.Count == 0) menu.Items.Add(new MenuItem { Header = T("noAlts", "brak innych wersji"), IsEnabled = false });
        foreach (var (t, why) in opts)
        {
            var item = new MenuItem { Header = string.Format(T("replaceWith", "Wstaw „{0}”  ({1})"), t, why) };
            item.Click += (_, _) =>
            {
                // poprawka trafia do transkrypcji w oknie (do podglądu i raportu)
                var alts = new List<string> { w.Text };                       // stary odczyt zostaje na liście wersji, na pierwszym miejscu
                alts.AddRange(w.Alts.Where(a => a != t && a != w.Text));
                // Confidence is raised to at least 0.5. The line's word list is changed in place,
                // so the corrected word is part of the stored result used by reports and uploads.
                var nw = w with { Text = t, Conf = Math.Max(w.Conf, 0.5), Alts = alts };
                l.Words[wi] = nw;
                // The old word comes out of the set and the new one goes in, so correcting the
                // same word twice leaves only the latest version.
                _edited.Remove(w);
                _edited.Add(nw);
                AppLog.Add("analiza", "poprawka słowa: " + w.Text + " → " + t);
                ShowConversation(c);
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var play = new MenuItem { Header = "▶ " + T("playHere", "Odtwarzaj od tego miejsca") };
        // Starts half a second before the word, but never before the start of the conversation.
        play.Click += (_, _) => Play(c, Math.Max(c.T0, w.T0 - 0.5));   // od pół sekundy przed słowem
        menu.Items.Add(play);
        return menu;
    }
}
