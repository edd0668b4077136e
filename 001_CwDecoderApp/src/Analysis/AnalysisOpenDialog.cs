/*
 * Lets the user pick a recorded WAV file (radio audio or SDR I/Q), reads only its header through
 * IqFile.Open and turns the header's sample rate and centre into a list of analysis ranges in Hz.
 * When the header is missing a centre or start time, the dialog asks for them. Go checks the
 * inputs and raises Start with an AnalysisRequest, and the Stop button raises Stop. The dialog
 * never runs the analysis itself. The owner reports state back through Progress, which is the only
 * place Busy changes. Busy then blocks Browse and Go and locks the option controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CwDecoder.Core.Scan;

namespace CwDecoder.App.Analysis;

/// <summary>
/// Szczegółowa analiza → „Otwórz nagranie”: plik audio (wyjście radia) albo plik I/Q SDR.
/// Brak nagłówka → pytanie o środek pasma.
/// </summary>
public sealed class AnalysisOpenDialog : Window
{
    // Sekcja lang.*: AnalysisWindow.
    private const string Sect = "AnalysisWindow";
    /// <summary>
    /// Looks up a translated string in the AnalysisWindow section and falls back to the given
    /// Polish default.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);
    /// <summary>
    /// Used only for displaying numbers. Parsing in Go uses the invariant culture after turning
    /// commas into dots.
    /// </summary>
    private static readonly CultureInfo Num = CultureInfo.CurrentCulture;

    /// <summary>
    /// Raised only from Go after all inputs check out. The owner must then call Progress, or Busy
    /// stays false and Go can fire again.
    /// </summary>
    public event Action<AnalysisRequest>? Start;
    /// <summary>
    /// Raised directly by the stop button. It does not touch Busy, so the dialog stays busy until
    /// the owner calls Progress with a null stage.
    /// </summary>
    public event Action? Stop;

    /// <summary>Trwa analiza.</summary>
    public bool Busy { get; private set; }

    private static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#9A9A9A"));
    private static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#FFB040"));

    private readonly TextBox _path;
    private readonly TextBlock _info;
    private readonly TextBox _center;          // kHz — pyta się, gdy pliku I/Q nie da się rozpoznać
    private readonly TextBox _start;           // data-czas UTC
    private readonly StackPanel _params;
    private readonly ComboBox _range;          // lista + „własny”
    private readonly TextBox _lo, _hi;
    private readonly StackPanel _custom;
    private readonly TextBlock _unit1, _unit2; // „kHz” przy pliku SDR, „Hz” przy audio
    private readonly ComboBox _acc;
    private readonly TextBlock _accWhy;
    private readonly CheckBox _full;
    private readonly Button _go, _stop;
    private readonly ProgressBar _bar;
    private readonly TextBlock _stage;
    private readonly TextBlock _err;

    private IqInfo? _fileInfo;                  // z nagłówka pliku (null = audio albo nieznany SDR)
    /// <summary>
    /// Non-null only when loading threw an InvalidDataException whose message mentions SDR. It
    /// shows the centre field and makes Go require a centre.
    /// </summary>
    private string? _needCenter;                // komunikat o braku rozpoznanego środka pasma
    /// <summary>
    /// Bounds are in Hz. An entry of (0, 0) means automatic CW search. The custom item is not
    /// stored here: it sits at index _ranges.Count in the combo box.
    /// </summary>
    private readonly List<(string name, double lo, double hi)> _ranges = new();

    public AnalysisOpenDialog(string? path = null)
    {
        Title = T("openTitle", "Szczegółowa analiza — otwórz nagranie");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowLook.Apply(this);

        _path = new TextBox { Width = 520, IsReadOnly = true };
        var browse = new Button { Content = "…", MinWidth = 40 };
        browse.Click += async (_, _) => await Browse();

        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Grey, FontSize = 12 };
        _center = new TextBox { Width = 110 };
        _start = new TextBox { Width = 170, Watermark = "2026-11-18 12:06:44" };
        _params = new StackPanel { Spacing = 6, IsVisible = false, Children =
        {
            new TextBlock
            {
                Text = T("needParams", "Tego nie udało się odczytać z pliku — podaj ręcznie:"),
                Foreground = Orange, FontSize = 12,
            },
            Row(T("center", "Środek pasma"), _center, new TextBlock { Text = "kHz", VerticalAlignment = VerticalAlignment.Center }),
            Row(T("startUtc", "Początek nagrania (UTC, można pominąć)"), _start),
        },
        };

        _range = new ComboBox { MinWidth = 300 };
        // The custom inputs appear only when the extra last item is selected, the one right after
        // all stored ranges.
        _range.SelectionChanged += (_, _) => _custom.IsVisible = _range.SelectedIndex == _ranges.Count;
        _lo = new TextBox { Width = 90 };
        _hi = new TextBox { Width = 90 };
        _unit1 = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _unit2 = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _custom = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, IsVisible = false,
            Children = { new TextBlock { Text = T("from", "od"), VerticalAlignment = VerticalAlignment.Center }, _lo, _unit1,
                         new TextBlock { Text = T("to", "do"), VerticalAlignment = VerticalAlignment.Center }, _hi, _unit2 },
        };

        _acc = new ComboBox { MinWidth = 300, ItemsSource = new[] { T("accFast", "Szybko"), T("accFull", "Dokładnie (zalecane)") } };
        _acc.SelectedIndex = 1;
        _accWhy = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Grey, FontSize = 12, MaxWidth = 520 };
        _acc.SelectionChanged += (_, _) => ShowAccWhy();
        // Called once so the explanation is shown before any selection change.
        ShowAccWhy();

        _full = new CheckBox { Content = T("fullPower", "Wykorzystaj więcej zasobów komputera") };
        bool strong = FileScan.StrongComputer();
        // Weaker machines get a disabled checkbox, with a tooltip explaining why. Progress checks
        // StrongComputer again whenever the dialog goes idle.
        _full.IsEnabled = strong;
        ToolTip.SetShowOnDisabled(_full, true);
        ToolTip.SetTip(_full, strong
            ? T("fullPowerTip", "Analiza bierze do 80% rdzeni i 75% wolnej pamięci: szybciej, ale komputer w tym czasie zwalnia. Bez zaznaczenia: połowa.")
            : T("fullPowerOff", "Dostępne od 12 rdzeni i 32 GB pamięci. Na tym komputerze analiza bierze połowę, żeby dało się pracować."));

        _go = new Button { Content = T("analyze", "Analizuj") };
        _go.Classes.Add("green");
        _go.IsDefault = true;
        _go.MinWidth = 110;
        // Stays disabled until Load reads a header or recognises an SDR file without a centre.
        _go.IsEnabled = false;
        _stop = new Button { Content = T("stop", "Przerwij"), MinWidth = 110, IsEnabled = false };
        ToolTip.SetShowOnDisabled(_go, true);                          // disabled musi się przedstawić
        ToolTip.SetShowOnDisabled(_stop, true);
        ToolTip.SetTip(_stop, T("stopIdle", "Przerywa trwającą analizę — teraz nic nie trwa"));
        _go.Click += (_, _) => Go();
        _stop.Click += (_, _) => Stop?.Invoke();

        // The range is 0 to 1, so Progress passes a completed fraction.
        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8, IsVisible = false };
        _stage = new TextBlock { Foreground = Grey, FontSize = 12 };
        _err = new TextBlock { Foreground = Orange, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18, 14),
            Spacing = 10,
            MinWidth = 560,
            Children =
            {
                Row(T("file", "Plik"), _path, browse),
                _info,
                _params,
                Row(T("range", "Zakres"), _range),
                _custom,
                Row(T("accuracy", "Dokładność"), _acc),
                _accWhy,
                Row("", _full),
                _err,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _go, _stop },
                },
                _bar,
                _stage,
            },
        };

        // With a given path the file loads straight away. Otherwise the file picker opens only
        // once the window is shown.
        Opened += async (_, _) =>
        {
            if (path != null) Load(path);
            else await Browse();
        };
    }

    /// <summary>
    /// The fixed 120 minimum width on the label lines up the inputs of all rows.
    /// </summary>
    private static StackPanel Row(string label, params Control[] c)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        p.Children.Add(new TextBlock { Text = label, MinWidth = 120, VerticalAlignment = VerticalAlignment.Center });
        foreach (var x in c) p.Children.Add(x);
        return p;
    }

    private void ShowAccWhy() => _accWhy.Text = _acc.SelectedIndex == 0
        ? T("accFastWhy", "Tylko wyraźne stacje i lżejsza sieć Eko: szybki przegląd, co działo się w długim albo szerokim nagraniu.")
        : T("accFullWhy", "Sieć Max i dekoder klasyczny jako drugi czytelnik, wersje niepewnych słów (najedź na szare słowo w wyniku).");

    private async Task Browse()
    {
        // Changing file during an analysis would replace the header state that the running request
        // was built from.
        if (Busy) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = T("pick", "Wybierz nagranie audio albo SDR"),
            FileTypeFilter = new[] { new FilePickerFileType("WAV") { Patterns = new[] { "*.wav" } } },
        });
        // Only files with a local path are accepted. Cancelling with nothing loaded yet closes the
        // dialog, because there would be nothing to show.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } f) Load(f);
        else if (_path.Text is not { Length: > 0 }) Close();            // nie wybrano nic i nie ma czego pokazać
    }

    private void Load(string path)
    {
        // Clears the state from the previous file before reading the new header.
        _path.Text = path;
        _err.IsVisible = false;
        _fileInfo = null;
        _needCenter = null;

        try
        {
            // Only the header is read, and the file is disposed at once.
            using var f = IqFile.Open(path);                            // sam nagłówek
            _fileInfo = f.Info;
        }
        catch (InvalidDataException ex) when (ex.Message.Contains("SDR"))
        {
            // The message is kept so FillRanges and Go treat the file as I/Q that needs a centre
            // typed by hand.
            _needCenter = ex.Message;                                     // plik I/Q bez rozpoznanego środka
        }
        catch (Exception ex)
        {
            // Returns before FillRanges, so the range list and panels keep whatever the last
            // successful load set, while Go stays off.
            ShowErr(T("cantOpen", "Nie da się otworzyć tego pliku:") + " " + App.Tc(ex.Message));
            _go.IsEnabled = false;
            return;
        }

        // The manual panel shows for an unknown centre, or for an I/Q header without a start time.
        // An audio file never gets it. The centre field inside it is hidden when only the start
        // time is missing.
        _params.IsVisible = _needCenter != null || (_fileInfo is { IsIq: true, StartUtc: null });
        _center.IsVisible = _needCenter != null;
        FillRanges();
        _go.IsEnabled = true;
        ToolTip.SetTip(_go, null);
    }

    /// <summary>Lista zakresów: pasma CW z banku przycięte do rozpoznanego pasma pliku, cały plik
    /// i zakres własny.</summary>
    private void FillRanges()
    {
        _ranges.Clear();
        var items = new List<string>();
        var iq = _fileInfo;
        // With a header, the unit follows IsIq. Without one, kHz is used only for the SDR file
        // with no centre.
        bool khz = iq?.IsIq ?? _needCenter != null;
        _unit1.Text = _unit2.Text = khz ? "kHz" : "Hz";

        // With no known centre there is no frequency span to clip bands to, so only the automatic
        // entry is offered.
        if (iq == null && _needCenter != null)
        {
            _info.Text = T("sdrNoCenter", "Nagranie SDR (I/Q) bez opisu środka pasma.");
            _ranges.Add((T("rangeAuto", "Wycinki CW w pliku (automatycznie)"), 0, 0));
        }
        else if (iq is { IsIq: true })
        {
            // The usable span is taken as 90% of the sample rate around the centre. For example, a
            // 7,100,000 Hz centre at 192,000 samples per second gives 7,013,600 to 7,186,400 Hz,
            // shown as 7014–7186 kHz.
            double lo = iq.CenterHz - 0.45 * iq.SampleRate, hi = iq.CenterHz + 0.45 * iq.SampleRate;
            _info.Text = string.Format(T("infoSdr", "SDR: {0}–{1} kHz, {2} min"),
                (lo / 1000).ToString("F0", Num), (hi / 1000).ToString("F0", Num), (iq.Seconds / 60).ToString("F1", Num))
                + (iq.StartUtc is { } s ? ", " + T("startAt", "start") + " " + s.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC" : "");
            _ranges.Add((T("rangeAuto", "Wycinki CW w pliku (automatycznie)"), 0, 0));
            foreach (var (name, clo, chi) in BandScan.CwSegments)
            {
                // Band segments are in kHz and are clipped to the file span. With the span above,
                // a 7000–7040 kHz segment becomes 7,013,600 to 7,040,000 Hz. Any overlap under 500
                // Hz is dropped.
                double a = Math.Max(lo, clo * 1000), b = Math.Min(hi, chi * 1000);
                if (b - a < 500) continue;
                _ranges.Add(($"{name} CW ({a / 1000:F0}–{b / 1000:F0} kHz)", a, b));
            }
            // The whole-file entry always comes last among the stored ranges, just before the
            // custom item.
            _ranges.Add((string.Format(T("rangeAll", "Cały plik ({0}–{1} kHz)"), (lo / 1000).ToString("F0", Num), (hi / 1000).ToString("F0", Num)), lo, hi));
            // The custom fields start filled with the whole span in kHz, which is the unit Go
            // expects for I/Q files.
            _lo.Text = (lo / 1000).ToString("F1", Num);
            _hi.Text = (hi / 1000).ToString("F1", Num);
        }
        else if (iq != null)
        {
            _info.Text = string.Format(T("infoAudio", "Nagranie audio z radia: {0} Hz, {1} min (zakres to tony w Hz)"),
                iq.SampleRate, (iq.Seconds / 60).ToString("F1", Num));
            // Tones are capped at 3500 Hz or 0.45 of the rate. A rate of 8000 gives 3600, capped
            // to 3500, while a rate of 6000 gives 2700.
            double hi = Math.Min(3500, 0.45 * iq.SampleRate);
            // Audio has no automatic entry, so index 0 here is a real 200 Hz to top range.
            _ranges.Add((string.Format(T("rangeAudioAll", "Całe pasmo ({0}–{1} Hz)"), 200, hi.ToString("F0", Num)), 200, hi));
            _lo.Text = "200";
            _hi.Text = hi.ToString("F0", Num);
        }

        items.AddRange(_ranges.Select(r => r.name));
        items.Add(T("rangeCustom", "Własny zakres…"));
        _range.ItemsSource = items;
        // Resetting to index 0 also fires SelectionChanged, which hides the custom inputs.
        _range.SelectedIndex = 0;
    }

    private void Go()
    {
        if (Busy || _path.Text is not { Length: > 0 }) return;
        _err.IsVisible = false;

        double? center = null;
        if (_needCenter != null)
        {
            // Accepts a comma or a dot, and values from 10 to 3,000,000 kHz. For example, 7020
            // becomes 7,020,000 Hz.
            if (!double.TryParse(_center.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double khz)
                || khz is < 10 or > 3_000_000)
            { ShowErr(T("badCenter", "Podaj środek pasma w kHz, np. 7020")); return; }
            center = khz * 1000;
        }

        DateTime? utc = null;
        if (_params.IsVisible && !string.IsNullOrWhiteSpace(_start.Text))
        {
            // A time without a zone is read as UTC and kept in UTC.
            if (!DateTime.TryParse(_start.Text, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var u))
            { ShowErr(T("badStart", "Początek wpisz jak 2026-11-18 12:06:44 (UTC) albo zostaw puste")); return; }
            utc = u;
        }

        double lo = 0, hi = 0;
        // With no header this path is reached only for the SDR file without a centre, so kHz is
        // assumed.
        bool khz2 = _fileInfo?.IsIq ?? true;
        if (_range.SelectedIndex == _ranges.Count)                      // własny
        {
            if (!double.TryParse(_lo.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out lo)
                || !double.TryParse(_hi.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out hi)
                || hi <= lo)
            { ShowErr(T("badRange", "Zakres: „od” musi być mniejsze niż „do”")); return; }
            // The custom bounds are typed in kHz for I/Q files and converted to Hz here, matching
            // the stored ranges.
            if (khz2) { lo *= 1000; hi *= 1000; }
        }
        else if (_range.SelectedIndex > 0 || !khz2)
        {
            var r = _ranges[Math.Max(0, _range.SelectedIndex)];
            lo = r.lo; hi = r.hi;
        }

        var mode = _acc.SelectedIndex == 0 ? AnalysisAccuracy.Fast : AnalysisAccuracy.Full;
        // More resources are requested only if the checkbox is both checked and enabled, so a weak
        // machine never sends true.
        Start?.Invoke(new AnalysisRequest(_path.Text, center, utc, lo, hi, mode, _full.IsEnabled && _full.IsChecked == true));
    }

    private void ShowErr(string s) { _err.Text = s; _err.IsVisible = true; }

    /// <summary>
    /// A non-null stage means an analysis is running, and null means idle. Passing an error shows
    /// it but does not end the busy state by itself.
    /// </summary>
    public void Progress(string? stage, double part, string? error = null)
    {
        Busy = stage != null;
        _go.IsEnabled = !Busy && _path.Text is { Length: > 0 };
        _stop.IsEnabled = Busy;
        ToolTip.SetTip(_stop, Busy ? T("stopTip", "Przerwij analizę (wynik z tego przebiegu przepada)") : T("stopIdle", "Przerywa trwającą analizę — teraz nic nie trwa"));
        ToolTip.SetTip(_go, Busy ? T("goBusy", "Analiza trwa — poczekaj albo przerwij") : null);
        _range.IsEnabled = _acc.IsEnabled = !Busy;
        // While busy the checkbox is locked. When idle it is enabled again only on a strong
        // machine.
        _full.IsEnabled = !Busy && FileScan.StrongComputer();
        _bar.IsVisible = Busy;
        // Out-of-range fractions are clamped, so a caller passing values such as 1.02 still shows
        // a full bar.
        _bar.Value = Math.Clamp(part, 0, 1);
        _stage.Text = stage ?? "";
        if (error != null) ShowErr(error);
    }
}
