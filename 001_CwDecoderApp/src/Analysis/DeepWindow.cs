/*
 * Shows the reading of one conversation in a two-column window. When the AI assistant is on, it
 * also sends that reading as text to an external command, which returns a correction or a
 * plain-language explanation. The private constructor builds the whole layout once. Opening the
 * window calls Start, which either uses words passed in or re-reads the recording on a worker
 * thread; Ready then shows the reading and may launch RunAi. Lines groups the words the same way
 * for the screen, the AI prompt and the export, so all three match. One overlay with a single
 * Cancel button covers both long steps, and closing the window cancels everything through _cts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;

namespace CwDecoder.App.Analysis;

/// <summary>Okno „Dokładna analiza": pełny odczyt programu i opcjonalne pytanie do AI. AI nie
/// czyta sygnału — dostaje tekst odczytu programu i poprawia ewidentne pomyłki.</summary>
public sealed class DeepWindow : Window
{
    /// <summary>
    /// Looks up a localized string in the "DeepWindow" section and falls back to the Polish default
    /// given at each call.
    /// </summary>
    static string T(string key, string def) => App.Lang.Get("DeepWindow", key, def);

    /// <summary>
    /// A fixed Polish culture, so numbers always use a decimal comma whatever the system locale;
    /// 7.5 formatted with "F2" gives "7,50".
    /// </summary>
    static readonly System.Globalization.CultureInfo Num =
        System.Globalization.CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Grey is used for secondary text and for unsure words; OpA and OpB alternate between senders
    /// in the reading.
    /// </summary>
    static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#8E8E8E"));
    static readonly IBrush OpA = new SolidColorBrush(Color.Parse("#E8E8E8"));
    static readonly IBrush OpB = new SolidColorBrush(Color.Parse("#9FD0FF"));
    static readonly FontFamily Mono = new("Consolas, Menlo, monospace");
    /// <summary>
    /// Internal, so other classes in the assembly can reuse the same background; the Confirm dialog
    /// uses it too.
    /// </summary>
    internal static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#2A2C30"));
    static readonly IBrush Red = new SolidColorBrush(Color.Parse("#FF8A7A"));

    /// <summary>
    /// Inputs for re-reading a recording; Start re-reads only when all of them are present.
    /// </summary>
    readonly string _modelDir;
    readonly AnalysisRequest? _req;
    readonly IqInfo? _info;
    readonly Conversation? _conv;
    readonly Func<double, string>? _time; // czas w sekundach → „hh:mm:ss"
    readonly string? _head;

    readonly TextBlock _status;
    readonly StackPanel _prog;
    readonly SelectableTextBlock _ai;
    readonly TextBlock _aiHead;
    readonly Grid _body;
    readonly Border _aiBox;
    readonly Button _btnFix, _btnExplain;
    readonly ToggleButton _tabOrig, _tabTr;
    readonly StackPanel _tabs;
    /// <summary>
    /// Translation block of the last Fix answer, or null when the answer had none; _showTr selects
    /// whether the Fix view shows it.
    /// </summary>
    string? _fixTr;
    bool _showTr;
    /// <summary>
    /// Cancelled when the window closes; the re-read uses its token directly, and each AI request
    /// uses it through a linked source.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    // nakładka postępu — rozmowy liczą się dziesiątki sekund
    readonly Border _overlay;
    readonly TextBlock _ovTitle, _ovText;
    readonly ProgressBar _ovBar;
    /// <summary>
    /// Action run by the overlay's Cancel button; ShowOverlay replaces it each time and HideOverlay
    /// clears it, so an old action cannot fire later.
    /// </summary>
    Action? _ovCancel;

    /// <summary>
    /// Null until a reading exists; RunAi, Lines and ShowAiButtons all check it.
    /// </summary>
    List<ScanWord>? _words;        // odczyt użyty w analizie (skorygowany operator)
    string? _fixText, _explainText;
    /// <summary>
    /// True while an AI request runs; it blocks a second RunAi and counts as "panel in use" in
    /// ShowAiButtons.
    /// </summary>
    bool _aiBusy;

    /// <summary>
    /// Becomes true once the reading and any automatic AI step have ended, whether done, failed,
    /// declined or stopped.
    /// </summary>
    public bool Finished { get; private set; }

    /// <summary>
    /// Returns the same CRLF text that copy and save use.
    /// </summary>
    public string Export() => ExportText();

    /// <summary>Pytanie «Po ludzku (AI)» wywołane bez przycisku.</summary>
    public void ExplainForTest()
    {
        // Reset so that a caller waiting on Finished sees the end of this explain run, not an
        // earlier run.
        Finished = false;
        RunAi(DeepAi.Kind.Explain);
    }

    /// <summary>«Analiza AI rozmowy» dla gotowego odczytu: okno z odczytem i pytaniem do wsparcia AI.</summary>
    public DeepWindow(string header, List<ScanWord> words, Func<double, string> time)
        : this(T("titleAi", "Analiza AI rozmowy"), header)
    {
        // Assigned after the shared constructor has hooked Opened; Start only runs when the window
        // opens, so it finds these words and skips re-reading.
        _words = words;
        _time = time;
    }

    /// <summary>Dokładny odczyt rozmowy z nagrania: okno czyta ją jeszcze raz (DeepRead) i pokazuje wynik.</summary>
    public DeepWindow(string modelDir, AnalysisRequest req, IqInfo info, Conversation conv)
        : this(T("title", "Dokładna analiza rozmowy"),
            $"{new ScanReport().Freq(info, conv.Hz)} · {ScanReport.Time(info, conv.T0)}–{ScanReport.Time(info, conv.T1)}{(info.StartUtc.HasValue ? " UTC" : "")}")
    {
        (_modelDir, _req, _info, _conv) = (modelDir, req, info, conv);
    }

    /// <summary>Wspólna budowa okna: nagłówek, przyciski, odczyt programu, panel AI i nakładka postępu.</summary>
    DeepWindow(string title, string header)
    {
        // The header also becomes the overlay text during a re-read and the second line of the
        // export.
        _head = header;
        Title = title;
        Width = 1100;
        Height = 720;
        MinWidth = 640;
        MinHeight = 400;
        Background = Bg;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var head = new TextBlock
        {
            Text = header,
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Status line for messages; RunAi turns it red on an AI failure and back to grey at the
        // next run.
        _status = new TextBlock { Foreground = Grey, TextWrapping = TextWrapping.Wrap };

        // odczyt programu: godzina na szaro, słowa — kolorem operatora; słowo Conf<50% wyszarzone
        _prog = new StackPanel { Spacing = 2 };

        // panel AI po prawej — domysł AI obok odczytu programu, czytelny w całości
        _ai = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            LineHeight = 22,
        };
        _aiHead = new TextBlock
        {
            Foreground = Grey,
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        };
        // Two equal star columns; ShowAiButtons collapses the second to zero width when the
        // assistant is off.
        _body = new Grid();

        _ovTitle = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        _ovText = new TextBlock { Foreground = Grey, TextWrapping = TextWrapping.Wrap };
        // The range 0..1 matches the fractions the re-read reports; during AI requests the bar is
        // indeterminate instead.
        _ovBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, MinWidth = 0 };

        var copy = new Button { Content = T("copy", "Kopiuj do schowka") };
        copy.Click += async (_, _) =>
        {
            // When no clipboard is available, nothing is copied and no message is shown.
            var cb = Clipboard;
            if (cb != null) { await cb.SetTextAsync(ExportText()); _status.Text = T("copied", "Skopiowane do schowka."); }
        };
        var save = new Button { Content = T("save", "Zapisz jako tekst…") };
        save.Click += (_, _) => Save();
        // Both AI buttons start disabled; Ready enables them only once a reading exists.
        _btnFix = new Button { Content = T("runAi", "Popraw z AI"), IsEnabled = false };
        _btnFix.Click += (_, _) => RunAi(DeepAi.Kind.Fix);
        _btnExplain = new Button { Content = T("runExplain", "Po ludzku (AI)"), IsEnabled = false };
        ToolTip.SetTip(_btnExplain, T("runExplainTip",
            "AI opisuje zwykłym językiem, o czym jest rozmowa, i objaśnia skróty (QTH, 73, RST…)."));
        _btnExplain.Click += (_, _) => RunAi(DeepAi.Kind.Explain);

        _tabOrig = new ToggleButton { Content = T("tabOrig", "Oryginał"), Padding = new Thickness(12, 3), IsChecked = true };
        _tabTr = new ToggleButton { Content = DeepAi.UiLanguageShort(), Padding = new Thickness(12, 3) };
        // Each tab click sets _showTr and redraws the Fix result; ShowResult then updates
        // IsChecked on both tabs so they act as a pair.
        _tabOrig.Click += (_, _) => { _showTr = false; ShowResult(DeepAi.Kind.Fix); };
        _tabTr.Click += (_, _) => { _showTr = true; ShowResult(DeepAi.Kind.Fix); };
        _tabs = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 6),
            IsVisible = false,
            Children = { _tabOrig, _tabTr },
        };
        var settings = new Button { Content = T("config", "Konfiguruj…") };
        // Visibility is re-evaluated after the config dialog closes, so switching the assistant on
        // or off takes effect at once.
        settings.Click += async (_, _) => { await new DeepAiConfigWindow().ShowDialog(this); ShowAiButtons(); };

        var top = new DockPanel { Margin = new Thickness(14, 10, 14, 6) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { copy, save, _btnFix, _btnExplain, settings },
        };
        // The button row is docked right before the header is added, so the header fills the
        // remaining space on the left.
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(buttons);
        top.Children.Add(head);

        var left = new Border
        {
            Padding = new Thickness(12, 8),
            Child = new ScrollViewer { Content = _prog },
        };

        // panel AI: nagłówek, karty oryginał/tłumaczenie i przewijany wynik
        var aiPanel = new DockPanel();
        DockPanel.SetDock(_aiHead, Dock.Top);
        aiPanel.Children.Add(_aiHead);
        DockPanel.SetDock(_tabs, Dock.Top);
        aiPanel.Children.Add(_tabs);
        aiPanel.Children.Add(new ScrollViewer { Content = _ai });
        _aiBox = new Border
        {
            Padding = new Thickness(12, 8),
            BorderBrush = new SolidColorBrush(Color.Parse("#44484E")),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = aiPanel,
        };
        _body.ColumnDefinitions = new ColumnDefinitions("*,*");
        Grid.SetColumn(_aiBox, 1);
        _body.Children.Add(left);
        _body.Children.Add(_aiBox);

        var note = new TextBlock
        {
            Text = T("note",
                "Tekst z dokładnej analizy zostaje tylko w tym oknie — nie trafia do raportu, nagrań ani nauki programu."),
            Foreground = Grey,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 4, 14, 10),
        };

        // The DockPanel follows the order children are added: top and status dock to the top, note
        // to the bottom, and _body, added last, fills what is left.
        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        // komunikaty nad oknem wyniku, żeby nie zasłaniać go wierszem u dołu
        var statusBar = new Border
        {
            Padding = new Thickness(14, 0, 14, 4),
            Child = _status,
        };
        DockPanel.SetDock(statusBar, Dock.Top);
        DockPanel.SetDock(note, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(statusBar);
        panel.Children.Add(note);
        panel.Children.Add(_body);

        // nakładka postępu nad całym oknem (odczyt i asystent AI)
        var cancel = new Button
        {
            Content = App.Lang.G("Cancel", "Anuluj"),
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 90,
        };
        // Runs whatever action the current overlay registered: closing the window during a
        // re-read, stopping the request during AI.
        cancel.Click += (_, _) => _ovCancel?.Invoke();
        // A dark layer with alpha 170 of 255 covers the whole window and takes clicks meant for
        // the controls beneath while visible.
        _overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(170, 10, 10, 12)),
            IsVisible = false,
            Child = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#34373C")),
                BorderBrush = new SolidColorBrush(Color.Parse("#4A4F57")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(22, 18),
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children = { _ovTitle, _ovText, _ovBar, cancel },
                },
            },
        };

        // The overlay is added after the main layout in the same Panel cell, so it draws on top of
        // it.
        var root = new Panel();
        root.Children.Add(panel);
        root.Children.Add(_overlay);
        Content = root;

        // Sets the initial AI visibility from the settings before the window is shown.
        ShowAiButtons();
        // Closing cancels the shared token, aborting a running re-read or AI request; their cancel
        // handlers then leave the status line alone.
        Closed += (_, _) => _cts.Cancel();
        Opened += (_, _) => Start();
    }

    /// <summary>
    /// IQ recordings show kHz with two decimals, e.g. 7030000 Hz gives "7030,00 kHz"; audio shows
    /// whole hertz, e.g. 700 gives "700 Hz".
    /// </summary>
    static string FreqOf(IqInfo info, double hz) => info.IsIq
        ? (hz / 1000).ToString("F2", Num) + " kHz"
        : hz.ToString("F0", Num) + " Hz";

    /// <summary>
    /// Formats times from the recording info when it exists, otherwise through the supplied
    /// callback, otherwise as an empty string.
    /// </summary>
    string Time(double t) => _info is { } i ? ScanReport.Time(i, t) : _time?.Invoke(t) ?? "";

    void ShowAiButtons()
    {
        var on = App.Settings.DeepAi;
        _btnFix.IsVisible = on;
        _btnExplain.IsVisible = on;
        // True when there is a result to show or a request running; the placeholder heading is
        // written only when neither holds.
        var show = on && (_fixText != null || _explainText != null || _aiBusy);
        _aiBox.IsVisible = on;
        // A zero-width column lets the reading use the whole window while the assistant is off.
        _body.ColumnDefinitions[1].Width = on ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        if (on && !show)
            _aiHead.Text = T("aiEmpty",
                "Tu pojawi się wynik AI: „Popraw z AI” albo „Po ludzku (AI)”.");
        // Shown only once a reading exists, so it does not replace messages during a re-read.
        if (!on && _words != null) _status.Text = T("aiOff2",
            "Asystent AI wyłączony — można go włączyć w „Konfiguruj…”.");
    }

    /// <summary>Nakładka postępu ze wspólnym «Anuluj».</summary>
    void ShowOverlay(string title, string text, double? progress, Action onCancel)
    {
        _ovTitle.Text = title;
        _ovText.Text = text;
        _ovCancel = onCancel;
        // A null progress gives an indeterminate bar; otherwise the value is set, e.g. 0 at the
        // start of a re-read.
        _ovBar.IsIndeterminate = progress == null;
        if (progress is { } p) _ovBar.Value = p;
        _overlay.IsVisible = true;
    }

    void HideOverlay()
    {
        _overlay.IsVisible = false;
        _ovCancel = null;
    }

    async void Start()
    {
        if (_words != null) { ShowProgram(); Ready(); return; }   // gotowy odczyt — bez ponownego czytania
        // Without all the re-read inputs there is nothing to read; the window stays empty and
        // Finished stays false.
        if (_req == null || _conv == null || _info == null || _modelDir == null) return;
        _status.Text = "";
        var what = _head!;
        // Here the overlay's Cancel is Close: closing cancels _cts, which stops the Task.Run and
        // ends in the silent OperationCanceledException handler.
        ShowOverlay(T("reading", "Czytam rozmowę jeszcze raz, najdokładniej jak umiem…"),
            what, 0, Close);
        try
        {
            var ct = _cts.Token;
            var read = await Task.Run(() =>
            {
                using var iq = IqFile.Open(_req.Path, centerHz: _req.CenterHz);
                var onnx = CwDecoder.Core.ModelSelector.PathFor(_modelDir, ModelTier.Max)
                           ?? throw new System.IO.FileNotFoundException("brak pliku sieci w katalogu models");
                var set = App.Settings;
                Pipeline? gpu = null;
                // The GPU pipeline is tried only when a device is available, acceleration is not
                // forced to CPU and the GPU is not blocked; any error while building it falls back
                // to CPU.
                if (CwNet.GpuAvailable && set.Accel != Acceleration.Cpu && !set.GpuBlocked)
                    try
                    {
                        gpu = new Pipeline(_modelDir, null, 0, onnx, true);
                    }
                    catch { }
                // The CPU pipeline uses half the logical processors, clamped to 1..8: 12 gives 6,
                // 2 gives 1, 32 gives 8. The using statement disposes whichever pipeline was
                // built.
                using var pipe = gpu ?? new Pipeline(_modelDir, null,
                    Math.Clamp(Environment.ProcessorCount / 2, 1, 8), onnx, false);
                // Progress arrives on the worker thread, so each update is posted to the UI
                // thread; 0.42 shows as "header · 42%".
                System.Action<double> report = p => Dispatcher.UIThread.Post(() =>
                {
                    _ovBar.Value = p;
                    _ovText.Text = $"{what} · {p * 100:F0}%";
                });
                // Only the conversation's frequency and time span are read again.
                return DeepRead.Run(iq, _conv.Hz, _conv.T0, _conv.T1, pipe, report, ct).Words;
            }, ct);
            _words = Relabel(read);   // operatorzy jak w pierwotnym odczycie rozmowy
            HideOverlay();
            ShowProgram();
            Ready();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Other errors are logged, shown in the status line and end the run; the AI buttons
            // stay disabled because Ready is never reached.
            App.LogError("dokładna analiza", ex);
            HideOverlay();
            _status.Text = T("failed", "Nie udało się przeczytać rozmowy:") + " " + App.Tc(ex.Message);
            Finished = true;
        }
    }

    void Ready()
    {
        _status.Text = T("done",
            "Gotowe. Szare słowa są niepewne — najedź, by zobaczyć inne wersje.");
        _btnFix.IsEnabled = _btnExplain.IsEnabled = true;
        ShowAiButtons();
        // With the assistant on, a Fix request starts at once, and RunAi sets Finished when it
        // ends.
        if (App.Settings.DeepAi) RunAi(DeepAi.Kind.Fix);
        else Finished = true;
    }

    /// Każdemu słowu przypisz operatora najbliższego w czasie słowa z pierwotnego odczytu rozmowy.
    List<ScanWord> Relabel(List<ScanWord> words)
    {
        // Original words sorted by start time; with no conversation or no words, the new reading
        // keeps its own operators.
        var src = _conv?.Lines.SelectMany(l => l.Words).OrderBy(w => w.T0).ToList() ?? [];
        if (src.Count == 0) return words;
        return words.Select(w =>
        {
            var mid = (w.T0 + w.T1) / 2;
            // Distance from the word's midpoint to each original word's span, zero when inside it;
            // a midpoint of 12.3 scores 0 against 12.0–12.5 and 0.7 against 13.0–13.4. The first
            // minimum wins, so on a tie the earlier word is used.
            var near = src.MinBy(s => mid < s.T0 ? s.T0 - mid : mid > s.T1 ? mid - s.T1 : 0.0);
            // A with-copy in which only Op changes.
            return w with { Op = near!.Op };
        }).ToList();
    }

    /// <summary>Wiersze wspólne dla odczytu i AI: (czas, operator, słowa).</summary>
    List<(double T0, int Op, List<ScanWord> Words)> Lines()
    {
        var lines = new List<(double T0, int Op, List<ScanWord> Words)>();
        ScanWord? prev = null;
        foreach (var w in _words ?? [])
        {
            // A new line starts at the first word and after a pause of 2.5 s or more (previous
            // ends at 10.0, next starts at 12.5). When senders are split, it also starts whenever
            // the operator changes. A line keeps its first word's time and operator.
            if (prev == null || (Transcript.SplitSenders && w.Op != prev.Op) || w.T0 - prev.T1 >= 2.5)
                lines.Add((w.T0, w.Op, new List<ScanWord>()));
            // ^1 is the line just opened or the current one; the list is never empty here because
            // the first word always opens a line.
            lines[^1].Words.Add(w);
            prev = w;
        }
        return lines;
    }

    /// <summary>
    /// Unsure means confidence below 50% without agreement; a word at 0.4 with Agree set keeps its
    /// normal colour.
    /// </summary>
    static bool Unsure(ScanWord w) => w.Conf < 0.5 && !w.Agree;

    void ShowProgram()
    {
        // Rebuilt from scratch, so calling it again does not duplicate lines.
        _prog.Children.Clear();
        _prog.Children.Add(new TextBlock
        {
            Text = T("progHead", "Odczyt programu"),
            Foreground = Grey,
            Margin = new Thickness(0, 0, 0, 6),
        });
        foreach (var (t, op, words) in Lines())
        {
            var wp = new WrapPanel();
            wp.Children.Add(new TextBlock
            {
                Text = Time(t) + "  " + SenderLabel.Head(op),
                Foreground = Grey,
                FontFamily = Mono,
            });
            // With senders shown, odd operator numbers get blue and even ones the light colour;
            // otherwise every line is light. Unsure words are grey regardless.
            var brush = App.Settings.ShowSenders && op % 2 != 0 ? OpB : OpA;
            foreach (var w in words)
            {
                var tb = new TextBlock
                {
                    Text = w.Text + " ",
                    Foreground = Unsure(w) ? Grey : brush,
                    FontFamily = Mono,
                    FontSize = 15,
                };
                // Confidence is rounded to a whole percent, e.g. 0.876 gives "czytelność 88%",
                // followed by the alternatives when there are any.
                var tip = string.Format(T("wordTip", "czytelność {0}%"),
                              (w.Conf * 100).ToString("F0", Num))
                          + (w.Alts.Count > 0
                              ? "\n" + T("alts", "inne wersje:") + " " + string.Join(", ", w.Alts)
                              : "");
                if (App.Settings.AbbrevTips)
                {
                    // When tips are on and Abbrev knows the word, its explanation goes above the
                    // confidence lines.
                    var explanation = Abbrev.Explain(w.Text);
                    if (explanation != null) tip = explanation + "\n" + tip;
                }
                ToolTip.SetTip(tb, tip);
                wp.Children.Add(tb);
            }
            _prog.Children.Add(wp);
        }
    }

    /// <summary>Odczyt do pytania AI: „czas [KTO:] słowa" — niepewne w nawiasach kwadratowych.</summary>
    string ForAi()
    {
        var sb = new StringBuilder();
        foreach (var (t, op, words) in Lines())
        {
            sb.Append(Time(t)).Append(' ');
            if (SenderLabel.Show(op)) sb.Append(ScanReport.OpLabel(op)).Append(": ");
            // Unsure words are bracketed, followed by up to four alternatives in braces; a word
            // TEST with alternatives TEXT and BEST becomes "[TEST]{TEXT|BEST}", marking which
            // words to doubt and what they might be.
            sb.AppendJoin(' ', words.Select(w => Unsure(w)
                ? "[" + w.Text + "]" + (w.Alts.Count > 0
                      ? "{" + string.Join('|', w.Alts.Take(4)) + "}"
                      : "")
                : w.Text));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    async void RunAi(DeepAi.Kind kind)
    {
        // Ignored when there is no reading yet or a request is already running, so repeated clicks
        // and the automatic start never overlap.
        if (_words == null || _aiBusy) return;
        if (!App.Settings.DeepAi) return;   // asystent AI wyłączony w konfiguracji
        var settings = App.Settings;
        // The first use asks for consent unless it was given permanently; declining sets a status
        // message and ends the run without contacting the tool.
        if (!settings.DeepAiAsked && !await Confirm()) { _status.Text = T("aiSkipped2", "Bez asystenta AI."); Finished = true; return; }
        _aiBusy = true;
        // The buttons stay disabled until the finally block enables them again.
        _btnFix.IsEnabled = _btnExplain.IsEnabled = false;
        _status.Text = "";
        _status.Foreground = Grey;
        // Linked to _cts, so both the overlay's Cancel and closing the window stop the request.
        using var aiCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // «Anuluj» przerywa pytanie; bez niego przerwanie oznacza przekroczony limit czasu
        var userStop = false;
        var t0 = DateTime.UtcNow;
        var aiWhat = string.Format(T("aiWorkingText",
            "Polecenie: {0}. Zwykle do minuty, najdłużej 4 minuty."), settings.DeepAiPath);
        ShowOverlay((kind == DeepAi.Kind.Fix
                ? T("aiWorking3", "Asystent AI pracuje…")
                : T("aiExplaining", "AI opisuje rozmowę zwykłym językiem…")), aiWhat, null,
            () => { userStop = true; aiCts.Cancel(); });
        // A one-second timer refreshes the overlay with the elapsed seconds, e.g. "… (37 s)".
        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        tick.Tick += (_, _) => _ovText.Text = aiWhat + $"  ({(DateTime.UtcNow - t0).TotalSeconds:F0} s)";
        tick.Start();
        try
        {
            // The prompt is built at send time from the current reading.
            var raw = await DeepAi.Run(settings.DeepAiPath, kind, ForAi(), aiCts.Token);
            if (kind == DeepAi.Kind.Fix)
            {
                // A Fix answer is split into its main text and an optional translation; a new
                // answer always opens on the original tab.
                var (orig, tr) = DeepAi.SplitBlocks(raw);
                _fixText = orig;
                _fixTr = tr;
                _showTr = false;   // nowy wynik — najpierw oryginał
            }
            else _explainText = raw;
            // Any other cancellation while the window is still open is reported as the four-minute
            // timeout.
            ShowResult(kind);
            _status.Text = T("aiDone",
                "Gotowe. Po prawej domysł AI — porównaj z odczytem programu po lewej.");
        }
        catch (OperationCanceledException)
        {
            // przerwane przez użytkownika albo limit czasu; zamknięcie okna bez komunikatu
            if (userStop) _status.Text = T("aiStopped2", "Asystent AI przerwany.");
            else if (!_cts.IsCancellationRequested)
                _status.Text = T("aiTimeout2", "Asystent AI nie odpowiedział w 4 minuty.");
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown in red with the tool's message, trimmed of
            // surrounding whitespace.
            AppLog.Add("dokładna analiza", "wsparcie AI: " + ex.Message);
            _status.Foreground = Red;
            _status.Text = T("aiFailed2",
                               "Asystent AI nie zadziałał (sprawdź w „Konfiguruj…”):")
                           + " " + ex.Message.Trim();
        }
        finally
        {
            // Runs on every outcome: stops the timer, removes the overlay, unlocks the buttons and
            // sets Finished, so the window stays usable after a failure or cancel.
            tick.Stop();
            HideOverlay();
            aiCts.Dispose();
            _aiBusy = false;
            _btnFix.IsEnabled = _btnExplain.IsEnabled = true;
            Finished = true;
        }
    }

    void ShowResult(DeepAi.Kind kind)
    {
        // The panel shows one result at a time; Fix and Explain texts are kept separately, and the
        // export includes both.
        var isFix = kind == DeepAi.Kind.Fix;
        _aiHead.Text = isFix
            ? T("aiHead2", "Asystent AI (domysł — sprawdź z odczytem po lewej)")
            : T("aiHeadExplain", "Po ludzku (AI) — o czym jest rozmowa");
        // The tabs appear only for a Fix answer that contained a translation.
        _tabs.IsVisible = isFix && _fixTr != null;
        _tabOrig.IsChecked = !_showTr;
        _tabTr.IsChecked = _showTr;
        // The translation is shown only when it is chosen and present; otherwise the original Fix
        // text is shown.
        _ai.Text = isFix
            ? (_showTr && _fixTr != null ? _fixTr : _fixText)
            : _explainText;
        ShowAiButtons();
    }

    async Task<bool> Confirm()
    {
        var dlg = new Window { Title = T("askTitle2", "Asystent AI"), Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Bg };
        // Stays false unless Send is clicked; "Not now", Esc (IsCancel) or the close box all count
        // as no.
        var result = false;
        var never = new CheckBox { Content = T("askNever", "Nie pytaj więcej") };
        // IsDefault makes Enter send.
        var yes = new Button { Content = T("askYes", "Wyślij"), Classes = { "green" }, IsDefault = true };
        var no = new Button { Content = T("askNo", "Nie teraz"), IsCancel = true };
        yes.Click += (_, _) => { result = true; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = string.Format(T("askText",
                        "Tekst tej rozmowy (bez dźwięku) zostanie przekazany do „{0}” — narzędzia AI na Twoim koncie, poza programem. Wynik zobaczysz tylko w tym oknie."),
                        App.Settings.DeepAiPath),
                },
                never,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { yes, no },
                },
            },
        };
        await dlg.ShowDialog(this);
        if (result)
        {
            // „Nie pytaj więcej" — trwałe od pierwszego wysłania
            if (never.IsChecked == true) { App.Settings.DeepAiAsked = true; try { App.Settings.Save(); } catch { } }
        }
        return result;
    }

    string ExportText()
    {
        var sb = new StringBuilder();
        // The heading names the recording file only when a path exists.
        sb.AppendLine(_req != null
            ? T("expHead", "CW Dekoder — dokładna analiza rozmowy z pliku") + " " + System.IO.Path.GetFileName(_req.Path)
            : T("expHeadText", "CW Dekoder — analiza AI rozmowy"));
        sb.AppendLine(_head);
        sb.AppendLine();
        sb.AppendLine(T("progHead", "Odczyt programu") + " (" + T("expUnsure", "[słowo] = niepewne") + "):");
        // Same lines as on screen; unsure words are bracketed, without alternatives.
        foreach (var (t, op, words) in Lines())
            sb.AppendLine("  " + Time(t) + " " + (SenderLabel.Show(op) ? ScanReport.OpLabel(op) + ": " : "")
                          + string.Join(' ', words.Select(w => Unsure(w) ? "[" + w.Text + "]" : w.Text)));
        Block(T("expAi2", "Asystent AI (domysł):"), _fixText);
        Block(T("expTr", "Tłumaczenie (AI):"), _fixTr);
        Block(T("expExplain", "Po ludzku (AI):"), _explainText);
        // Line endings are normalized: CRLF is first reduced to LF, then every LF becomes CRLF, so
        // "a\r\nb\nc" becomes "a\r\nb\r\nc" with no doubled CR.
        return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");

        void Block(string head, string? text)
        {
            // Sections with no text are skipped entirely; each line is indented two spaces and a
            // stray trailing CR is removed.
            if (string.IsNullOrEmpty(text)) return;
            sb.AppendLine();
            sb.AppendLine(head);
            foreach (var line in text.Split('\n')) sb.AppendLine("  " + line.TrimEnd('\r'));
        }
    }

    async void Save()
    {
        try
        {
            // The name comes from the conversation when recording info exists, otherwise from the
            // local date and minute.
            var suggestedName = _req != null && _info != null && _conv != null
                ? ScanReport.ConvName(_info, _conv, _req.Path) + "_dokladna.txt"
                : $"rozmowa_AI_{DateTime.Now:yyyyMMdd_HHmm}.txt";
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = T("save", "Zapisz jako tekst…").TrimEnd('…'),
                SuggestedFileName = suggestedName,
                DefaultExtension = "txt",
                FileTypeChoices = [new FilePickerFileType("TXT") { Patterns = ["*.txt"] }],
            });
            // A null result (picker cancelled) or a file without a local path ends the save
            // silently.
            if (file?.TryGetLocalPath() is not { } path) return;
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            await System.IO.File.WriteAllTextAsync(path, ExportText(), new UTF8Encoding(true));
            _status.Text = T("saved", "Zapisano:") + " " + path;
        }
        catch (Exception ex)
        {
            // Failures are logged and shown in the status line.
            App.LogError("dokładna analiza", ex);
            _status.Text = T("saveFailed", "Nie udało się zapisać:") + " " + App.Tc(ex.Message);
        }
    }
}
