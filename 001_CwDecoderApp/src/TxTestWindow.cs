/*
 * Builds a modal dialog in code that collects a band, a frequency and the needed confirmations for
 * a Morse transmit test, then returns them as a TxTestChoice in Result, or leaves Result null. The
 * constructor connects every input to Ready, which asks NotReady for the first reason that blocks
 * sending, shows it and enables the two test buttons only when there is none. A one-second timer
 * calls Follow and Ready, so while _follow is set the frequency field and band buttons track the
 * reading from _rigNow. Any manual edit clears _follow, and the shared _setting flag marks edits
 * made by code so they don't count as manual. TuneNow drives the radio through the optional _tune
 * delegate and, after a band change, asks for a fresh antenna confirmation.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;
using CwDecoder.Core.Tx;
using System.Globalization;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CwDecoder.App;

/// <summary>
/// Okno wyboru testu nadawczego do nauki dekodera: pasmo, częstotliwość, potwierdzenia
/// (antena, wolna częstotliwość) i opcjonalne nagrania z odbiorników Kiwi.
/// </summary>
public sealed class TxTestWindow : Window
{
    /// <summary>
    /// Section name used for every T lookup; T passes a default text along with each key.
    /// </summary>
    const string Sect = "TxTestWindow";
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    /// <summary>
    /// Shared brushes: orange marks something the user still has to do, green a satisfied state,
    /// grey the note shown without CAT.
    /// </summary>
    static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#FFB040"));
    static readonly IBrush Green = new SolidColorBrush(Color.Parse("#A8E07E"));
    static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#9A9A9A"));

    /// <summary>kHz w formacie bieżącej kultury interfejsu, np. 1 234,5.</summary>
    internal static string Khz(double v)
        => v.ToString("#,0.0", CultureInfo.CurrentUICulture);

    /// <summary>
    /// One radio button per TxTestTexts.Bands entry, each holding its band object in Tag; Band
    /// reads the checked one back from here.
    /// </summary>
    readonly List<RadioButton> _bands = [];
    /// <summary>
    /// Nine characters are enough for a value such as 28025.5 written with one decimal.
    /// </summary>
    readonly TextBox _freq = new() { Width = 110, MaxLength = 9 };
    readonly CheckBox _free, _antenna;
    readonly TextBlock _why = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Orange };
    readonly Button _short, _long;
    /// <summary>
    /// Never null after the constructor, which puts a fixed reading in its place when no reader is
    /// given.
    /// </summary>
    readonly Func<(double? Khz, string? Mode)> _rigNow;
    /// <summary>
    /// Optional tuner that returns null on success or an error text to show; when it is absent, the
    /// tune button and automatic tuning stay off.
    /// </summary>
    readonly Func<double, Task<string?>>? _tune;
    /// <summary>
    /// When false, following never starts, NotReady skips the rig check and Ready shows the no-CAT
    /// line.
    /// </summary>
    readonly bool _cat;
    readonly Button _tuneBtn = new() { MinWidth = 170, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
    readonly Button _fromRig = new() { Classes = { "link" }, IsVisible = false, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
    readonly TextBlock _rigLine = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
    readonly TextBlock _rigNote = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Orange, IsVisible = false };
    readonly DispatcherTimer _rigTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while a _tune call is pending, so a second click or ProposeNow can't start an
    /// overlapping tune.
    /// </summary>
    bool _tuning;
    /// <summary>
    /// _follow makes the timer copy the radio reading into the form; _setting is true while code
    /// itself changes the band buttons or the field, so their change handlers don't take it as a
    /// manual edit and clear _follow.
    /// </summary>
    bool _follow, _setting;
    /// <summary>
    /// Band name shown in the antenna confirmation; it is set only after a tune that changed band.
    /// </summary>
    string _antennaBand = "";
    /// <summary>
    /// The last text Follow wrote to the frequency field; a TextChanged that carries this same text
    /// doesn't end following.
    /// </summary>
    string? _lastSet;
    /// <summary>
    /// Computed once from today &lt; limit, so today 3 with limit 3 gives false and NotReady blocks
    /// sending for the whole life of the window.
    /// </summary>
    readonly bool _limitLeft;

    /// <summary>
    /// Set only by Pick; it stays null when the dialog closes through cancel, the hide link or the
    /// window's close button.
    /// </summary>
    public TxTestChoice? Result { get; private set; }
    /// <summary>
    /// Set to true only by the hide link, which also closes the window with Result still null.
    /// </summary>
    public bool HideButton { get; private set; }

    /// <summary>
    /// Ustawia podpowiedziane pasmo i częstotliwość, a gdy program steruje radiem, przestraja je.
    /// </summary>
    internal async void ProposeNow()
    {
        // Same two steps as the propose button: select the suggested band, then, when a tuner
        // exists, send the chosen frequency to the radio.
        Propose(_sugBand);
        if (_tune is not null) await TuneNow();
    }

    // znak i lokator stacji; lokator służy do odległości i doboru Kiwi
    readonly string _call = "";
    /// <summary>
    /// Holds either a normalized valid locator or an empty string; the grid box handler clears it
    /// on invalid input, so Hint, Describe and KiwiNeedsGrid never see a half-typed value.
    /// </summary>
    string _grid = "";
    readonly TextBox _gridBox = new()
    {
        Width = 110,
        MaxLength = 6,
        Watermark = T("gridHint", "np. KO02md"),
    };
    readonly CheckBox _kiwi = new();
    readonly TextBlock _kiwiWhat = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Opacity = .8 };
    readonly TextBlock _kiwiPara = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
    readonly TextBlock _hint = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Green };

    /// <param name="rigKhz">częstotliwość radia (kHz); null, gdy radio nie ma jeszcze odczytu</param>
    /// <param name="tune">ustaw radio na podaną częstotliwość; bez niego operator przestraja radio sam</param>
    /// <param name="rigNow">bieżący odczyt radia; bez niego — wybór ręczny</param>
    public TxTestWindow(double? rigKhz, string myCall, int wpm, int today, int limit,
        Func<(double? Khz, string? Mode)>? rigNow = null, Func<double, Task<string?>>? tune = null, string myGrid = "",
        bool cat = true)
    {
        // Without a reader, the window sees the constructor's rigKhz for its whole life, with no
        // mode, so Follow and Ready behave as if the radio never moved.
        _rigNow = rigNow ?? new Func<(double? Khz, string? Mode)>(() => (rigKhz, null));
        _tune = tune;
        _cat = cat;
        Title = T(Sect, "Nadaj test do nauki");
        WindowLook.Apply(this);
        Width = 980; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // myGrid is normalized here without a check; only later edits in the grid box go through
        // validation.
        _grid = Maidenhead.Normalize(myGrid);

        var root = new StackPanel { Margin = new Avalonia.Thickness(22, 16), Spacing = 8 };
        var left = new StackPanel { Spacing = 8 };
        var right = new StackPanel { Spacing = 8 };

        root.Children.Add(new TextBlock { Text = T("title", "Nadaj test do nauki"), FontSize = 18, FontWeight = FontWeight.SemiBold });
        root.Children.Add(Para(T("intro", "W lokatorze KO13ae odbiornik SDR cały czas nagrywa CW na czterech pasmach. Gdy nadasz znany z góry tekst, mamy nagranie, o którym wiemy dokładnie, co w nim nadano. Dekoder uczy się na nim bez zgadywania."), .85));
        // Fills _hint and _kiwiPara and sets _sugBand before the controls are added, so the
        // propose button already has a suggestion to use.
        Hint();
        left.Children.Add(_hint);
        // The label says "set" only when a tuner exists, because the click then also tunes the
        // radio.
        left.Children.Add(new Button { Content = tune != null ? T("proposeSet", "Ustaw zaproponowane pasmo i częstotliwość") : T("propose", "Zaproponuj pasmo i częstotliwość"), HorizontalAlignment = HorizontalAlignment.Left,
            }.Also(b => b.Click += async (_, _) => { Propose(_sugBand); if (_tune != null) await TuneNow(); }));
        left.Children.Add(Head(T("step1b", "1. Pasmo (przełącz radio na to pasmo, okno samo za nim pójdzie)")));
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 2 };
        foreach (var b in TxTestTexts.Bands)
        {
            var rb = new RadioButton { Content = $"{b.Name}  ({b.FromKhz:0}-{b.ToKhz:0} kHz)", GroupName = "band",
                Tag = b, Margin = new Avalonia.Thickness(0, 0, 14, 4) };
            // The event fires both for the button being unchecked and for the one being checked;
            // only a manual check of a band ends following, while Ready runs in both cases.
            rb.IsCheckedChanged += (_, _) =>
            {
                // zmiana pasma z ręki zrywa autofollow — inaczej zaraz wraca radio
                if (!_setting && rb.IsChecked == true) _follow = false;
                Ready();
            };
            _bands.Add(rb); grid.Children.Add(rb);
        }
        left.Children.Add(grid);

        left.Children.Add(Head(T("step2", "2. Częstotliwość")));
        _fromRig.Content = new TextBlock { FontSize = 12, TextDecorations = TextDecorations.Underline, Text = T("fromRigLink", "weź z radia") };
        // Turning following back on applies the reading at once instead of waiting for the next
        // timer tick.
        _fromRig.Click += (_, _) => { _follow = true; Follow(); Ready(); };
        // Any manual change to the text stops following, except a change that leaves it equal to
        // the last value Follow wrote.
        _freq.TextChanged += (_, _) => { if (!_setting && _freq.Text != _lastSet) _follow = false; Ready(); };
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            { _freq, new TextBlock { Text = "kHz", VerticalAlignment = VerticalAlignment.Center }, _fromRig } });
        left.Children.Add(_rigLine);
        _tuneBtn.Click += async (_, _) => await TuneNow();
        left.Children.Add(_tuneBtn);
        left.Children.Add(_rigNote);

        // Hidden until TuneNow switches the radio to another band; Framed makes its frame follow
        // this visibility.
        _antenna = new() { IsVisible = false };
        _antenna.IsCheckedChanged += (_, _) => Ready();
        left.Children.Add(Framed(_antenna));

        _free = new() { Content = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold,
            Text = T("free", "Posłuchałem (i zapytałem QRL?): częstotliwość jest wolna") } };
        _free.IsCheckedChanged += (_, _) => Ready();
        left.Children.Add(Framed(_free));

        // Both the Kiwi and the grid handlers write to this shared settings object and save it at
        // once.
        var s = App.Settings;
        _kiwi.IsChecked = s.TxTestKiwi;
        _kiwi.Content = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold,
            Text = T("kiwiOn", "Dołącz nagrania z odbiorników Kiwi blisko mnie") };
        // A failed save is ignored, so the changed choice then lives only in memory; Describe and
        // Ready still update the Kiwi line and the send state.
        _kiwi.IsCheckedChanged += (_, _) => { s.TxTestKiwi = _kiwi.IsChecked == true; try { s.Save(); } catch { } Describe(); Ready(); };
        // The text is filled before the handler below is attached, so this first value is not
        // validated or saved back.
        _gridBox.Text = _grid;
        // Valid input is normalized, stored in settings and clears the warning border; invalid
        // non-empty input turns the border orange and empties _grid; empty input only clears the
        // border. Hint, Describe and Ready then recompute the suggestion, the Kiwi line and the
        // send state.
        _gridBox.TextChanged += (_, _) => { var g = (_gridBox.Text ?? "").Trim(); if (Maidenhead.IsGrid(g))
            { _grid = Maidenhead.Normalize(g); s.MyGrid = _grid; try { s.Save(); } catch { } _gridBox.ClearValue(TemplatedControl.BorderBrushProperty); }
            else { _grid = ""; if (g.Length > 0) _gridBox.BorderBrush = Orange; else _gridBox.ClearValue(TemplatedControl.BorderBrushProperty); }
            Hint(); Describe(); Ready(); };

        right.Children.Add(Head(T("kiwiHead", "Odbiorniki Kiwi blisko Ciebie (opcjonalnie)")));
        right.Children.Add(_kiwiPara);
        right.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            { new TextBlock { Text = T("gridLabel", "Twój lokator:"), VerticalAlignment = VerticalAlignment.Center }, _gridBox } });
        right.Children.Add(new DockPanel { Children =
            {
            new Button { Content = T("kiwiConfig", "Konfiguruj…"), Padding = new Avalonia.Thickness(10, 3) }
                .Also(b => { DockPanel.SetDock(b, Dock.Right); b.Click += async (_, _) =>
                {
                    // The configuration dialog starts from the current grid; a different non-empty
                    // grid it returns is written into the box, so the box handler validates and
                    // saves it like typed input.
                    var w = new TxTestKiwiWindow(_grid);
                    await w.ShowDialog(this);
                    if (w.Grid.Length > 0 && w.Grid != _grid) _gridBox.Text = w.Grid;
                    Describe(); Ready();
                }; }),
                _kiwi } });
        right.Children.Add(_kiwiWhat);
        Describe();

        right.Children.Add(Head(T("step3", "3. Rodzaj testu")));
        right.Children.Add(Para(T("remember", "Pamiętaj: w tekście jest Twój znak (na początku i na końcu); moc jak do zwykłej łączności; ESC przerywa nadawanie. Następne okno pokaże dokładny tekst przed nadaniem."), .85, 12));
        // Both test texts are built here only to estimate their lengths for the button labels,
        // with a placeholder call when the user's call is blank.
        var shortDur = TxTestTexts.DurationS(TxTestTexts.Make(false, Call(myCall), wpm, "en", 1), wpm);
        var longDur = TxTestTexts.DurationS(TxTestTexts.Make(true, Call(myCall), wpm, "en", 1), wpm);
        // The duration is rounded to the nearest 5 seconds: 47 s gives 9.4, which rounds to 9 and
        // shows as 45; 48 s gives 9.6 and shows as 50.
        _short = new Button { Classes = { "green" }, MinWidth = 170,
            Content = string.Format(CultureInfo.CurrentUICulture, T("short", "Krótki test (ok. {0} s)"), (Math.Round(shortDur / 5) * 5)) };
        _long = new Button { Classes = { "green" }, MinWidth = 170,
            Content = string.Format(CultureInfo.CurrentUICulture, T("long", "Długi test (ok. {0} s)"), (Math.Round(longDur / 5) * 5)) };
        ToolTip.SetTip(_short, T("shortTip", "Typowe skróty krótkofalarskie"));
        ToolTip.SetTip(_long, T("longTip", "Słowa, które dekoder najczęściej rozkleja na kawałki"));
        // Keeps the tooltips available while NotReady holds the buttons disabled.
        ToolTip.SetShowOnDisabled(_short, true);
        ToolTip.SetShowOnDisabled(_long, true);
        _short.Click += (_, _) => Pick(false);
        _long.Click += (_, _) => Pick(true);
        // IsCancel also lets Escape trigger this button; closing this way leaves Result null.
        var cancel = new Button { Content = App.Lang.G("Cancel", "Anuluj"), IsCancel = true, MinWidth = 90 };
        cancel.Click += (_, _) => Close();
        root.Children.Add(new Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,28,*"),
            Children = { left.At(0), right.At(2) }
        });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { _short, _long, cancel } };
        DockPanel.SetDock(buttons, Dock.Right);
        _why.VerticalAlignment = VerticalAlignment.Center; _why.Margin = new Avalonia.Thickness(0, 0, 12, 0);
        root.Children.Add(new DockPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0), Children = { buttons, _why } });
        root.Children.Add(Para(string.Format(CultureInfo.CurrentUICulture, T("limit", "Dziś nadane: {0} z {1}."), today, limit) + " "
            + T("report2", "Po nadaniu program wyśle raport: czas (UTC), częstotliwość, tempo, nadany tekst, Twój znak i lokator, a z zaznaczonym Kiwi także ich nagrania."), .6, 11));

        var hide = new Button { Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock { FontSize = 11, Opacity = .6, TextDecorations = TextDecorations.Underline,
                Text = T("hide", "Nie pokazuj tego przycisku (włączysz go w Ustawienia → Nagrania do nauki)") } };
        hide.Click += (_, _) => { HideButton = true; Close(); };
        root.Children.Add(hide);

        // These fields are set only after the controls exist; a blank call trims to empty and
        // NotReady then blocks sending.
        _limitLeft = today < limit;
        _call = myCall.Trim();
        // z odczytem CAT okno idzie za radiem; bez niego pola wypełnia ostatnia znana częstotliwość
        _follow = _cat && _rigNow().Khz != null;
        // When not following, a known rigKhz fills the field and checks its band once, under
        // _setting so the band handlers treat the change as made by code.
        if (!_follow && rigKhz is { } k)
        {
            _setting = true;
            _freq.Text = k.ToString("0.0", CultureInfo.InvariantCulture);
            // Tag is typed object, so == compares references: a band matches only when BandOfRig
            // returns the same instance that is stored in Tag, and otherwise every band stays
            // unchecked.
            foreach (var r in _bands) r.IsChecked = r.Tag == TxTestCheck.BandOfRig(k);
            _setting = false;
        }
        // Runs once before the first tick so the form shows the radio state as soon as it opens;
        // the timer stops on close so it no longer touches the controls.
        Follow(); Ready();
        _rigTimer.Tick += (_, _) => { Follow(); Ready(); };
        _rigTimer.Start(); Closed += (_, _) => _rigTimer.Stop();
        Content = root;
        App.Lang.SaveIfChanged();
    }

    void Hint()
    {
        // Suggest depends on the locator and the current UTC time; a null result leaves _sugBand
        // null, so Propose falls back to the checked band or the default one.
        var s = TxTestCheck.Suggest(_grid, DateTime.UtcNow);
        _sugBand = s?.Band;
        // The distance is rounded to tens of kilometres, so 1234 km gives 123.4, which rounds to
        // 123 and shows as 1230.
        _hint.Text = s == null
            ? T("near", "Stacje bliżej niż ok. 500 km od KO13ae: najlepiej 80 m albo 40 m.")
            : string.Format(CultureInfo.CurrentUICulture,
              T("hintBand2", "Sugerowane pasmo o tej porze: {2} (ok. {0} km od KO13ae, na trasie {1})."),
                Math.Round(s.Value.Km / 10) * 10, s.Value.Night ? T("night", "noc") : T("day", "dzień"), s.Value.Band);
        var km = Maidenhead.Distance(_grid, TxTestCheck.SydanixGrid)?.Km;
        // The pattern is false when the distance is null, for example without a valid locator, so
        // the near text is shown then.
        bool far = km is > 500;
        _kiwiPara.Text = far
            ? string.Format(CultureInfo.CurrentUICulture,
                T("kiwiFar", "Jesteś ok. {0} km od KO13ae — odbiornik w KO13ae może Cię nie usłyszeć. Publiczne odbiorniki KiwiSDR blisko Ciebie nagrają test w tym samym czasie i program wyśle te nagrania z raportem. Zalecane."),
                Math.Round(km!.Value / 10) * 10)
            : T("kiwiNear", "W czasie testu program może też nagrać publiczne odbiorniki KiwiSDR blisko Ciebie i wysłać te nagrania z raportem — więcej nagrań tego samego, znanego tekstu.");
        // Full opacity makes the far-away advice stand out against the dimmer near text.
        _kiwiPara.Opacity = far ? 1 : .85;
    }

    /// <summary>Kiwi włączone, nie wybrane swoje i bez własnego lokatora: nie ma z czego liczyć.</summary>
    bool KiwiNeedsGrid => _kiwi.IsChecked == true && App.Settings.TxTestKiwiHosts.Trim().Length == 0 && _grid.Length == 0;

    /// <summary>
    /// Refreshes the Kiwi status line by picking one of four texts: the user's own receiver list,
    /// an invalid-locator warning, a missing-locator prompt or the automatic choice near the
    /// locator.
    /// </summary>
    void Describe()
    {
        var s = App.Settings;
        // pomarańczowe, gdy komunikat to coś do zrobienia („wpisz lokator”)
        if (KiwiNeedsGrid) _kiwiWhat.Foreground = Orange; else _kiwiWhat.ClearValue(TextBlock.ForegroundProperty);
        _kiwiWhat.Opacity = KiwiNeedsGrid ? 1 : .8;
        // The user's own hosts take priority over the locator, and a stored "a;b" shows as "a, b".
        // Without hosts, the typed text decides between the invalid and the missing message,
        // because _grid is empty in both cases.
        _kiwiWhat.Text = s.TxTestKiwiHosts.Trim().Length > 0
            ? T("kiwiMine", "Moje odbiorniki:") + " " + s.TxTestKiwiHosts.Replace(";", ", ")
            : (_grid.Length == 0
                ? ((_gridBox.Text ?? "").Trim().Length > 0 ? T("gridBad", "Lokator niepoprawny — wpisz np. KO02md (4 albo 6 znaków).") : T("kiwiNoGrid2", "Wpisz swój lokator powyżej — bez niego program nie wie, które Kiwi są blisko."))
                : string.Format(CultureInfo.CurrentUICulture, T("kiwiAuto", "Automatycznie: {0} najbliższe wolne Kiwi od lokatora {1}."),
                    s.TxTestKiwiCount, _grid));
    }
    /// <summary>Znak do tekstu testu; gdy pusty — przykładowy.</summary>
    static string Call(string c) => c.Trim().Length > 0 ? c.Trim() : "SP0ABC";
    /// <summary>
    /// Returns the Tag of the first checked button, or null when no band is checked.
    /// </summary>
    SydanixBand? Band => _bands.FirstOrDefault(r => r.IsChecked == true)?.Tag as SydanixBand;
    /// <summary>
    /// Accepts a decimal comma or point, so " 7030,5 " parses as 7030.5. Group separators are not
    /// allowed, so a value shown by Khz such as "7,030.5" doesn't parse and gives null.
    /// </summary>
    double? Freq => double.TryParse((_freq.Text ?? "").Trim().Replace(',', '.'),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Sends the field's frequency to the radio through _tune; it does nothing without a tuner,
    /// without a parsed frequency or while another tune is pending.
    /// </summary>
    async Task TuneNow()
    {
        if (_tune is null || Freq is not double f) return;
        if (_tuning) return;
        // The band of the radio before tuning, found by passing its kHz reading times 1000 to
        // RigStatus; it is null without a reading, so any successful tune into a known band then
        // counts as a band change.
        var before = _rigNow().Khz is double a ? new RigStatus(a * 1000, "CW", 0).Band : null;
        _tuning = true; _tuneBtn.IsEnabled = false;
        string? error;
        // The finally block clears the guard and re-enables the button even when the delegate
        // throws.
        try { error = await _tune(f); }
        finally { _tuning = false; _tuneBtn.IsEnabled = true; }
        // A null error hides the note; otherwise the error is shown after a fixed prefix.
        _rigNote.Text = error == null ? "" : T("tuneFail", "Radio nie przestroiło się:") + " " + App.Tc(error);
        _rigNote.IsVisible = error != null;
        var after = new RigStatus(f * 1000, "CW", 0).Band;
        // For example, with the radio in one band and the field holding a frequency in another, a
        // successful tune unchecks the antenna box, relabels it and shows it, and NotReady blocks
        // sending until the box is checked again.
        if (error == null && before != after)
        {
            // Uses the checked band's name first, then the band found from the target frequency,
            // then an empty string.
            _antennaBand = Band?.Name ?? after ?? "";
            // po zmianie pasma w radiu antenę trzeba potwierdzić na nowo
            _antenna.IsChecked = false;
            _antenna.Content = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = FontWeight.SemiBold,
                Text = string.Format(CultureInfo.CurrentUICulture, T("antenna", "Antena i tuner gotowe na {0} (program przełączył pasmo w radiu)"), _antennaBand) };
            _antenna.IsVisible = true;
        }
        // Redraws the buttons and the rig line with the new note; the next timer tick picks up the
        // radio's new reading.
        Ready();
    }

    /// <summary>okno idzie za częstotliwością, którą podaje radio</summary>
    void Follow()
    {
        // Returns early when following is off or the radio gives no reading, and leaves the field
        // as it was.
        if (!_follow || _rigNow().Khz is not double k) return;
        _setting = true;
        try
        {
            // Writes one decimal with the invariant culture, so 14025.46 becomes "14025.5", which
            // Freq parses back. Writing only on a change avoids a TextChanged every second.
            var s = k.ToString("0.0", CultureInfo.InvariantCulture);
            if (_freq.Text != s) _freq.Text = _lastSet = s;
            // When BandOfRig matches none of the stored bands, every band is unchecked and
            // NotReady then asks the user to choose a band.
            var b = TxTestCheck.BandOfRig(k);
            foreach (var r in _bands) r.IsChecked = r.Tag == b;
        }
        finally { _setting = false; }
    }

    /// <summary>pasmo podpowiedziane przez Hint()</summary>
    string? _sugBand;

    /// <summary>
    /// Picks the band named by the argument, else the checked band, else TxTestTexts.Default.
    /// </summary>
    void Propose(string? band)
    {
        var kb = TxTestTexts.Bands.FirstOrDefault(x => x.Name == band)
            ?? Band
            ?? TxTestTexts.Default;
        // częstotliwość radia zostaje, jeśli już leży w proponowanym paśmie
        var f = _rigNow().Khz is { } k && kb.Contains(k) ? k : TxTestCheck.SuggestKhz(kb.Name);
        // Following ends so the next tick doesn't replace the proposal with the radio reading.
        _follow = false;
        // _setting keeps the band handlers from treating these writes as manual edits.
        _setting = true;
        try { foreach (var r in _bands) r.IsChecked = r.Tag == kb; _freq.Text = f.ToString("0.0", CultureInfo.InvariantCulture); }
        finally { _setting = false; }
        Ready();
    }

    // pierwszy powód, dla którego nie da się nadać — wyświetlany pod przyciskami
    string? NotReady()
    {
        // The checks run in a fixed order and the first failure wins: with no band checked and an
        // empty field, the user sees only the band message.
        if (_call.Length == 0) return T("noCall", "Uzupełnij swój znak (panel QSO po prawej), musi być w tekście testu.");
        if (!_limitLeft) return T("limitDone", "Dzisiejszy limit testów wyczerpany, dziękujemy! Jutro można znowu.");
        if (Band is not { } b) return T("noBand", "Wybierz pasmo.");
        if (Freq is not double f) return T("noFreq", "Wpisz częstotliwość w kHz.");
        if (!b.Contains(f)) return string.Format(CultureInfo.CurrentUICulture, T("outOfBand", "{0} kHz jest poza zakresem, który odbiornik w KO13ae nagrywa na {1} ({2:0}-{3:0} kHz)."), f.ToString("0.0", CultureInfo.CurrentUICulture), b.Name, b.FromKhz, b.ToKhz);
        var (mk, mm) = _rigNow();
        // Runs only with CAT; Unknown passes like Ok, so a reading the check can't judge doesn't
        // block sending.
        if (_cat && TxTestCheck.Rig(mk, mm, f) is not (TxTestCheck.Problem.None or TxTestCheck.Problem.Unknown))
            return T("rigNotYet", "Radio nie stoi jeszcze na częstotliwości testu (zobacz linię pod polem).");
        // The antenna confirmation is required only after TuneNow has made it visible.
        if (_antenna.IsVisible && _antenna.IsChecked != true)
            return string.Format(CultureInfo.CurrentUICulture, T("noAntenna", "Potwierdź, że antena i tuner są gotowe na {0}."), _antennaBand);
        if (_free.IsChecked != true) return T("noFree", "Potwierdź, że częstotliwość jest wolna.");
        if (KiwiNeedsGrid) return T("noGridKiwi", "Wpisz swój lokator (przy Kiwi) albo odznacz Kiwi.");
        return null;
    }

    /// <summary>
    /// Turns the rig check into a message for use outside this window; Ok and Unknown give null.
    /// The OtherBand and Off texts read rigKhz.Value, so they depend on Rig returning those results
    /// only when there is a reading.
    /// </summary>
    internal static string? RigProblem(double? rigKhz, string? rigMode, double wantKhz, string bandName)
    {
        string k(double v) => v.ToString("#,0.0", CultureInfo.CurrentUICulture);
        return TxTestCheck.Rig(rigKhz, rigMode, wantKhz) switch
        {
            TxTestCheck.Problem.OtherBand => string.Format(CultureInfo.CurrentUICulture, T("rigOtherBand", "Radio stoi na {0} kHz, a test ma iść na {1} kHz ({2}). Przełącz radio na to pasmo."), k(rigKhz!.Value), k(wantKhz), bandName),
            TxTestCheck.Problem.Away => string.Format(CultureInfo.CurrentUICulture, T("rigAway", "Radio stoi na {0} kHz, a test ma iść na {1} kHz. Przestrój radio albo zmień częstotliwość w polu."), k(rigKhz!.Value), k(wantKhz)),
            TxTestCheck.Problem.NotCw => string.Format(CultureInfo.CurrentUICulture, T("rigNotCw", "Radio jest w trybie {0}. Przełącz je na CW."), rigMode),
            _ => null,
        };
    }

    /// <summary>
    /// Recomputes the whole send state from the controls and a fresh radio reading. It only
    /// overwrites texts, colours, visibility and enabled flags, so repeated calls from the handlers
    /// and the timer are harmless.
    /// </summary>
    void Ready()
    {
        if (_short is null) return;  // zdarzenia radiobuttonów zanim dojdzie konstruktor
        // pierwszy powód, dla którego nie da się nadać — pod przyciskami
        var reason = NotReady();
        _why.Text = reason ?? "";
        _why.IsVisible = reason != null;
        _short.IsEnabled = _long.IsEnabled = reason == null;
        var (rk, rm) = _rigNow();
        // The link to resume following appears only when there is a live reading and following is
        // off.
        _fromRig.IsVisible = _cat && rk is not null && !_follow;
        if (!_cat || rk is null)
        {
            _rigLine.Text = T("rigNoCat", "Radio bez CAT: program nie widzi częstotliwości. Sprawdź poprawność wpisanych danych (pasmo, częstotliwość, tryb CW).");
            _rigLine.Foreground = Grey;
            _tuneBtn.IsVisible = false;
        }
        else
        {
            // With no parsed frequency the rig counts as Ok, so only the in-band test below
            // decides the line's colour.
            var prob = Freq is { } want ? TxTestCheck.Rig(rk, rm, want) : TxTestCheck.Problem.None;
            // An empty band name means RigStatus found no band for the reading, and the brackets
            // are then left out.
            var band = new RigStatus(rk.Value * 1000, "CW", 0).Band;
            var show = $"{Khz(rk.Value)} kHz" + (band.Length > 0 ? $" ({band})" : "") + (string.IsNullOrEmpty(rm) ? "" : $" {ModeName(rm)}");
            var b = TxTestCheck.BandOfRig(rk.Value);
            // True only when the reading lies inside the band that BandOfRig returns for it.
            var inb = b != null && b.Contains(rk.Value);
            _rigLine.Foreground = Orange;
            // A mismatch with the target asks the user to tune, in words that depend on whether a
            // tuner exists; otherwise a reading outside every band gives a warning; otherwise the
            // line turns green.
            if (prob is TxTestCheck.Problem.OtherBand or TxTestCheck.Problem.Away or TxTestCheck.Problem.NotCw && Freq is { } target)
                _rigLine.Text = string.Format(CultureInfo.CurrentUICulture, _tune != null
                    ? T("rigSetTo", "Ustaw radio na {0} kHz CW (przycisk poniżej). Teraz: {1}.")
                    : T("rigSetToHand2", "Ustaw radio ręcznie na {0} kHz CW (sterowanie radiem z programu jest wyłączone: Ustawienia → Radio). Teraz: {1}."), Khz(target), show);
            else if (!inb)
                _rigLine.Text = string.Format(CultureInfo.CurrentUICulture, T("rigOutside", "Radio: {0}, poza zakresami odbiornika w KO13ae. Przełącz radio na pasmo z listy albo kliknij „Zaproponuj”."), show);
            else { _rigLine.Text = string.Format(CultureInfo.CurrentUICulture, T("rigOk", "Radio: {0} ✓"), show); _rigLine.Foreground = Green; }
            // The button appears for any result other than Ok, Unknown included, but only with a
            // tuner and a frequency inside the checked band.
            var needsTune = prob != TxTestCheck.Problem.None && _tune is not null
                && Freq is { } f && Band?.Contains(f) == true;
            _tuneBtn.IsVisible = needsTune;
            if (needsTune)
                _tuneBtn.Content = prob == TxTestCheck.Problem.OtherBand ? string.Format(
                    CultureInfo.CurrentUICulture, T("tuneToBand", "Ustaw radio na {0} kHz CW ({1})"), Khz(Freq!.Value), Band!.Name)
                    : string.Format(CultureInfo.CurrentUICulture, T("tuneToCw", "Ustaw radio na {0} kHz CW"), Khz(Freq!.Value));
        }
    }

    /// <summary>nazwa trybu taka, jaką radia pokazują na ekranie</summary>
    static string ModeName(string m) => m.ToUpperInvariant() switch { "CW" => "CW-U", "CWR" => "CW-L", var x => x };

    /// <summary>
    /// Checks the state again at click time, because the radio reading may have changed since the
    /// last Ready; on any failure nothing happens and the window stays open.
    /// </summary>
    void Pick(bool lng)
    {
        if (NotReady() != null || Band is not { } b || Freq is not double f) return;
        Result = new TxTestChoice(b, f, lng);
        Close();
    }

    /// <summary>
    /// Internal and static, so it builds the same wrapping paragraph without an instance of this
    /// window.
    /// </summary>
    internal static TextBlock Para(string text, double opacity, double size = 13)
        => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = opacity, FontSize = size };
    /// <summary>
    /// Copies the checkbox's visibility at creation and then mirrors every later IsVisible change
    /// through PropertyChanged.
    /// </summary>
    static Border Framed(CheckBox c) => new Border
    {
        Child = c, Padding = new Avalonia.Thickness(10, 6), CornerRadius = new Avalonia.CornerRadius(5),
        BorderThickness = new Avalonia.Thickness(1), BorderBrush = new SolidColorBrush(Color.Parse("#8A7A40")),
        Background = new SolidColorBrush(Color.Parse("#26231A")),
        // ramka widoczna razem z polem
        IsVisible = c.IsVisible,
    }.Also(b => c.PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty) b.IsVisible = c.IsVisible; });
    static TextBlock Head(string text) => new()
        { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
}
