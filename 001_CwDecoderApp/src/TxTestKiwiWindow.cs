/*
 * Builds in code the dialog behind "Konfiguruj…" in the transmit-test window: it downloads the
 * public KiwiSDR list once, then for the typed locator and a chosen band shows the receivers the
 * test would pick by itself (with spares) and the nearest free ones, each with a box that adds it
 * to the user's own list. OK stores the own list, the receiver count and a cleared skip list in the
 * settings and leaves a valid locator in Grid for the caller; cancel changes nothing. The static
 * helpers are the same selection the test itself uses, so the dialog shows what the test will do.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

/// <summary>
/// Odbiorniki KiwiSDR do testu nadawania: wybór automatyczny od lokatora albo własna lista,
/// liczba nagrywających i odbiorniki pomijane po błędach.
/// </summary>
public sealed class TxTestKiwiWindow : Window
{
    const string Sect = "TxTestKiwiWindow";
    static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#FFB040"));
    static readonly IBrush Green = new SolidColorBrush(Color.Parse("#A8E07E"));

    /// <summary>Poza automatycznym wyborem lista pokazuje tyle najbliższych wolnych odbiorników, do NearKm.</summary>
    const int NearCount = 12;
    const double NearKm = 3000;

    /// <summary>
    /// Lokator zatwierdzony przyciskiem OK (znormalizowany); po anulowaniu ten z konstruktora,
    /// a gdy tamten był niepoprawny — pusty.
    /// </summary>
    public string Grid { get; private set; }

    readonly TextBox _gridBox = new() { Width = 110, MaxLength = 6, PlaceholderText = T("gridHint", "np. KO02md") };
    readonly ComboBox _band = new() { MinWidth = 110 };
    readonly ComboBox _count = new() { MinWidth = 60 };
    readonly TextBox _hosts = new() { PlaceholderText = T("hostsHint", "np. kiwi.example.org:8073; 10.0.0.5") };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    readonly TextBlock _skipText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .8, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _skipClear = new() { Content = T("skipClear", "Wyczyść"), Padding = new Thickness(10, 2), FontSize = 12 };
    readonly StackPanel _rows = new() { Spacing = 2 };
    /// <summary>Row boxes, each with its receiver's Host:Port in Tag, kept in step with _hosts.</summary>
    readonly List<CheckBox> _checks = [];
    readonly CancellationTokenSource _cts = new();
    /// <summary>The downloaded list; null while loading or after a failed download.</summary>
    List<KiwiReceiver>? _all;
    string? _stale;
    /// <summary>Set by the clear button; OK then empties the stored skip list.</summary>
    bool _skipCleared;
    /// <summary>True while code ticks the row boxes, so their handlers don't edit _hosts back.</summary>
    bool _setting;

    public TxTestKiwiWindow(string grid)
    {
        Title = T("title", "Odbiorniki Kiwi do testu");
        WindowLook.Apply(this);
        Width = 760; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Grid = Maidenhead.IsGrid(grid.Trim()) ? Maidenhead.Normalize(grid.Trim()) : "";
        var s = App.Settings;

        _gridBox.Text = Grid;
        // Pasmo podpowiadane jak w oknie testu: od odległości do KO13ae i pory dnia.
        var sug = TxTestCheck.Suggest(Grid, DateTime.UtcNow)?.Band ?? TxTestTexts.Default.Name;
        foreach (var b in TxTestTexts.Bands) _band.Items.Add(b.Name);
        _band.SelectedItem = sug;
        for (int n = 1; n <= 4; n++) _count.Items.Add(n.ToString(CultureInfo.CurrentUICulture));
        _count.SelectedIndex = Math.Clamp(s.TxTestKiwiCount, 1, 4) - 1;
        _hosts.Text = string.Join("; ", Hosts(s.TxTestKiwiHosts));

        var root = new StackPanel { Margin = new Thickness(22, 16), Spacing = 8 };
        root.Children.Add(new TextBlock { Text = T("title", "Odbiorniki Kiwi do testu"), FontSize = 18, FontWeight = FontWeight.SemiBold });
        root.Children.Add(TxTestWindow.Para(T("intro", "W czasie testu program nagrywa publiczne odbiorniki KiwiSDR i wysyła te nagrania z raportem. Sam wybiera wolne odbiorniki na paśmie testu, w odległości, z której o tej porze słychać sygnał, i w różnych kierunkach. Możesz zamiast tego wskazać własne."), .85));
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            Label(T("gridLabel", "Twój lokator:")), _gridBox,
            Label(T("bandLabel", "Pasmo:"), 14), _band,
            Label(T("countLabel", "Ile odbiorników nagrywa:"), 14), _count,
        } });
        root.Children.Add(_status);
        root.Children.Add(new Border
        {
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3A")),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 6),
            Child = new ScrollViewer { MaxHeight = 300, Content = _rows },
        });
        root.Children.Add(TxTestWindow.Para(T("legend", "„auto” — te nagrają test, gdy lista własnych jest pusta; „zapas” — próbowane, gdy któryś z nich nie odpowie. Zaznaczenie dopisuje odbiornik do własnych: wtedy nagrywają tylko własne."), .7, 12));
        root.Children.Add(new TextBlock { Text = T("hostsLabel", "Moje odbiorniki (host:port, oddzielone średnikiem; puste = wybór automatyczny):"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        root.Children.Add(_hosts);
        var skipRow = new DockPanel { Children = { _skipClear.Also(b => DockPanel.SetDock(b, Dock.Right)), _skipText } };
        root.Children.Add(skipRow);

        var ok = new Button { Content = T("save", "Zapisz"), Classes = { "green" }, MinWidth = 110, IsDefault = true };
        var cancel = new Button { Content = App.Lang.G("Cancel", "Anuluj"), MinWidth = 90, IsCancel = true };
        ok.Click += (_, _) => Save();
        cancel.Click += (_, _) => Close();
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0), Children = { ok, cancel } });

        // Typed locators are checked like in the test window: an invalid one gets an orange border
        // and the list waits for a valid one.
        _gridBox.TextChanged += (_, _) =>
        {
            var g = (_gridBox.Text ?? "").Trim();
            if (g.Length == 0 || Maidenhead.IsGrid(g)) _gridBox.ClearValue(TemplatedControl.BorderBrushProperty);
            else _gridBox.BorderBrush = Orange;
            Render();
        };
        _band.SelectionChanged += (_, _) => Render();
        _count.SelectionChanged += (_, _) => Render();
        _hosts.TextChanged += (_, _) => Tick();
        _skipClear.Click += (_, _) => { _skipCleared = true; Render(); };

        Content = root;
        Closed += (_, _) => _cts.Cancel();
        Render();
        _ = Load();
        App.Lang.SaveIfChanged();
    }

    static TextBlock Label(string text, double left = 0) => new()
        { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 0, 0) };

    /// <summary>Liczba nagrywających wybrana w oknie (1–4).</summary>
    int Count => _count.SelectedIndex + 1;

    /// <summary>Częstotliwość testu na wybranym paśmie [Hz] (ta sama propozycja co w oknie testu).</summary>
    double Hz => TxTestCheck.SuggestKhz(_band.SelectedItem as string ?? TxTestTexts.Default.Name) * 1000;

    /// <summary>Pomijane w tym oknie: z ustawień, dopóki ich nie wyczyszczono.</summary>
    HashSet<string> Skip => _skipCleared ? new(StringComparer.OrdinalIgnoreCase) : Skipped();

    async Task Load()
    {
        _status.Text = T("loading", "Pobieram listę odbiorników Kiwi…");
        try { (_all, _stale) = await ListAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _status.Text = T("listFail", "Nie udało się pobrać listy odbiorników:") + " " + App.Tc(ex.Message);
            _status.Foreground = Orange;
            return;
        }
        Render();
    }

    /// <summary>
    /// Rebuilds the rows from the downloaded list: the automatic choice in pick order (first Count
    /// marked auto, the rest spares), then the nearest free receivers not picked, marked when they
    /// are skipped or failing in the ranking. Also refreshes the status and the skip line.
    /// </summary>
    void Render()
    {
        var skip = Skip;
        _skipText.Text = skip.Count == 0
            ? T("skipNone", "Żaden odbiornik nie jest pomijany.")
            : string.Format(CultureInfo.CurrentUICulture, T("skipSome", "Pomijane po błędzie w teście: {0}"), string.Join(", ", skip));
        _skipClear.IsVisible = skip.Count > 0;

        _rows.Children.Clear();
        _checks.Clear();
        if (_all is null) return;   // status mówi: pobieram albo błąd
        var g = (_gridBox.Text ?? "").Trim();
        if (!Maidenhead.IsGrid(g))
        {
            _status.Text = T("noGrid", "Wpisz swój lokator — bez niego program nie wie, które Kiwi są blisko.");
            _status.Foreground = Orange;
            return;
        }
        double hz = Hz;
        var auto = Candidates(_all, g, hz, [], Count, skip);
        var near = KiwiList.Nearest(_all, g, hz, NearCount, NearKm);
        var now = DateTime.UtcNow;
        for (int i = 0; i < auto.Count; i++)
            AddRow(auto[i].Site, auto[i].Km, i < Count ? T("tagAuto", "auto") : T("tagSpare", "zapas"), i < Count ? Green : null);
        foreach (var (r, km) in near.Where(n => !auto.Any(a => a.Site == n.R)))
        {
            bool skipped = skip.Contains(r.ToString());
            bool bad = MainWindow.KiwiRank.IsBad(r, now);
            AddRow(r, km, skipped ? T("tagSkip", "pomijany") : bad ? T("tagBad", "ostatnio zawodził") : "", skipped || bad ? Orange : null);
        }
        if (_rows.Children.Count == 0)
            _rows.Children.Add(new TextBlock { Text = T("none", "Brak wolnych odbiorników na tym paśmie w zasięgu."), FontSize = 12, Opacity = .8 });
        _status.ClearValue(TextBlock.ForegroundProperty);
        _status.Text = string.Format(CultureInfo.CurrentUICulture,
            T("listInfo", "Lista dla pasma {0} ({1} kHz): {2} odbiorników w sieci, {3} wolnych do {4:0} km od {5}."),
            _band.SelectedItem, TxTestWindow.Khz(hz / 1000), _all.Count, near.Count, NearKm, Maidenhead.Normalize(g))
            + (_stale is { } st ? " " + string.Format(CultureInfo.CurrentUICulture, T("stale", "Lista nieświeża: {0}."), App.Tc(st)) : "");
        Tick();
    }

    /// <summary>One row: a box (own receiver), name, distance, users, SNR and a short tag.</summary>
    void AddRow(KiwiReceiver r, double km, string tag, IBrush? tagBrush)
    {
        var key = r.ToString();
        var cells = new Avalonia.Controls.Grid { ColumnDefinitions = new ColumnDefinitions("*,80,56,64,130"), Width = 660 };
        TextBlock Cell(string text, int col, IBrush? fg = null) => new TextBlock
            { Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }
            .Also(t => { if (fg != null) t.Foreground = fg; }).At(col);
        cells.Children.Add(Cell(r.Name.Length > 0 ? r.Name : key, 0));
        cells.Children.Add(Cell(string.Format(CultureInfo.CurrentUICulture, "{0:#,0} km", km), 1));
        cells.Children.Add(Cell($"{r.Users}/{r.UsersMax}", 2));
        cells.Children.Add(Cell(r.Snr >= 0 ? $"SNR {r.Snr}" : "SNR —", 3));
        cells.Children.Add(Cell(tag, 4, tagBrush));
        var box = new CheckBox { Tag = key, Content = cells, Padding = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(box, $"{key} · {r.LoHz / 1e6:0.###}–{r.HiHz / 1e6:0.###} MHz");
        box.IsCheckedChanged += (_, _) =>
        {
            if (_setting) return;
            var own = Hosts(_hosts.Text ?? "");
            own.RemoveAll(h => string.Equals(h, key, StringComparison.OrdinalIgnoreCase));
            if (box.IsChecked == true) own.Add(key);
            _hosts.Text = string.Join("; ", own);
        };
        _checks.Add(box);
        _rows.Children.Add(box);
    }

    /// <summary>Ticks exactly the rows whose receiver is in the own-list text.</summary>
    void Tick()
    {
        var own = Hosts(_hosts.Text ?? "");
        _setting = true;
        try { foreach (var c in _checks) c.IsChecked = own.Contains((string)c.Tag!, StringComparer.OrdinalIgnoreCase); }
        finally { _setting = false; }
    }

    void Save()
    {
        var g = (_gridBox.Text ?? "").Trim();
        if (Maidenhead.IsGrid(g)) Grid = Maidenhead.Normalize(g);
        var s = App.Settings;
        s.TxTestKiwiHosts = string.Join(";", Hosts(_hosts.Text ?? ""));
        s.TxTestKiwiCount = Count;
        if (_skipCleared) s.TxTestKiwiSkip = "";
        try { s.Save(); } catch { }
        Close();
    }

    // —— wybór odbiorników: wspólny dla tego okna i samego testu ——

    /// <summary>Kopia ostatniej pobranej listy, gdy serwer listy nie odpowiada.</summary>
    static string ListCache => Path.Combine(App.DataDir, "kiwi_list.js");

    /// <summary>Publiczna lista Kiwi: z serwera, z kopii na dysku albo znane z rankingu.</summary>
    internal static Task<(List<KiwiReceiver> List, string? StaleNote)> ListAsync(CancellationToken ct)
        => KiwiList.Get(HelpSender.Http, ListCache, MainWindow.KiwiRank, ct);

    /// <summary>
    /// Odbiorniki z tekstu listy („a;b”, także przecinki i spacje) jako host:port: bez schematu
    /// i ścieżki, z portem 8073, gdy go brak; bez powtórek.
    /// </summary>
    internal static List<string> Hosts(string text)
    {
        var l = new List<string>();
        foreach (var raw in text.Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var h = (raw.Contains("//") ? raw[(raw.IndexOf("//") + 2)..] : raw).Split('/')[0];
            if (h.Length == 0) continue;
            if (!h.Contains(':')) h += ":8073";
            if (!l.Contains(h, StringComparer.OrdinalIgnoreCase)) l.Add(h);
        }
        return l;
    }

    /// <summary>Odbiorniki pomijane po błędzie w teście (z ustawień).</summary>
    internal static HashSet<string> Skipped() => new(Hosts(App.Settings.TxTestKiwiSkip), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kandydaci do nagrania w kolejności prób. Z własną listą — tylko ona, z odległością NaN
    /// (nie trafiają do rankingu ani pomijanych); bez niej — KiwiPicker od lokatora: count
    /// odbiorników i tyle samo plus dwa w zapasie, bez pomijanych i zawodzących w rankingu.
    /// </summary>
    internal static List<(KiwiReceiver Site, double Km)> Candidates(IReadOnlyList<KiwiReceiver> all, string grid, double hz,
        IReadOnlyList<string> own, int count, ISet<string> skip)
        => own.Count > 0
            ? own.Select(h => (Own(all, h), double.NaN)).ToList()
            : KiwiPicker.Pick(all, grid, hz, count * 2 + 2, skip, DateTime.UtcNow, ranking: MainWindow.KiwiRank);

    /// <summary>
    /// Własny odbiornik: wpis z listy, gdy tam jest; inaczej sam adres (nazwa = host:port, bez
    /// położenia — 0,0 — i z pełnym zakresem HF).
    /// </summary>
    static KiwiReceiver Own(IEnumerable<KiwiReceiver> all, string key)
    {
        if (all.FirstOrDefault(r => string.Equals(r.ToString(), key, StringComparison.OrdinalIgnoreCase)) is { } r) return r;
        int i = key.LastIndexOf(':');
        return new KiwiReceiver(key, key[..i], int.TryParse(key[(i + 1)..], out var p) ? p : 8073, 0, 0, 0, 30e6, 0, 1);
    }
}
