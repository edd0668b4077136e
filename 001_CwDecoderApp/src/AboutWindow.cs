/*
 * Builds the About dialog entirely in code, as two equal columns. The column in grid column 0
 * stacks the app info, the guide buttons and a clipped credits roll that scrolls itself. The panel
 * named right sits in grid column 2 and holds the support box, the license and log buttons, an
 * optional tester card and OK. The credits come first from a cached list and are replaced when an
 * async fetch returns a list. The guide and help buttons record a choice in OpenGuide or OpenHelp
 * and then close the window. The credits animation runs on per-frame callbacks and only between
 * the window's Opened and Closed events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace CwDecoder.App;

public sealed class AboutWindow : Window
{
    /// <summary>
    /// Section name passed with every localized lookup made through T.
    /// </summary>
    const string Sect = "AboutWindow";

    /// <summary>
    /// Returns the localized text for key in this window's section, with def as the fallback text.
    /// </summary>
    private string T(string key, string def)
    {
        return App.Lang.Get(Sect, key, def);
    }
    /// <summary>Rolka podziękowań: lista przewija się w pionie, gdy nie mieści się w karcie.</summary>
    private Control CreditsRoll(Panel first, Panel second)
    {
        // The strip holds first and then second, a copy with the same entries. When the view
        // reaches the end of the first copy the second is already in place, so the wrap back to
        // the top is not seen.
        TranslateTransform move = new TranslateTransform();
        StackPanel strip = new StackPanel { VerticalAlignment = VerticalAlignment.Top, RenderTransform = move, Spacing = 28 };
        strip.Children.Add(first);
        strip.Children.Add(second);
        // Vertical gradient used as an opacity mask: the top and bottom 12% fade to transparent,
        // so names fade in and out at the edges.
        LinearGradientBrush mask = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
        mask.GradientStops.Add(new GradientStop(Colors.Transparent, 0.0));
        mask.GradientStops.Add(new GradientStop(Colors.Black, 0.12));
        mask.GradientStops.Add(new GradientStop(Colors.Black, 0.88));
        mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
        Canvas roll = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        roll.Children.Add(strip);
        // A Canvas does not stretch its children, so the strip is given the canvas width by hand
        // and the WrapPanels wrap at the visible width.
        roll.SizeChanged += (_, e) => strip.Width = e.NewSize.Width;
        double pos = 0;                                  // przesunięcie rolowania w pikselach
        double delay = 2.0;                              // sekundy pauzy przed startem rolowania
        // Time of the previous frame. Null means the next frame is the first, and that frame then
        // moves by 0.
        TimeSpan? last = null;
        // Set true on Opened and false on Closed. Tick returns early and stops asking for new
        // frames once it is false.
        bool open = false;
        // The 1-pixel tolerance stops a list that only just fits from counting as overflowing
        // because of rounding.
        bool Overflows() => first.Bounds.Height > roll.Bounds.Height + 1;
        // One cycle is one copy plus the 28-pixel spacing. The double modulo keeps pos inside
        // 0..total even when it is negative. Example: first is 200 tall, so total is 228; pos 240
        // becomes 12 and pos -10 becomes 218.
        void WrapPos() { double total = first.Bounds.Height + 28; if (total > 1) pos = ((pos % total) + total) % total; }
        void Tick(TimeSpan t)
        {
            if (!open) return;
            // The frame gap is capped at 0.1 s, so a stall does not make the roll jump. A 0.5 s
            // gap counts as 0.1 s and moves 1.8 px.
            double dt = last is { } prev ? Math.Clamp((t - prev).TotalSeconds, 0, 0.1) : 0;
            last = t;
            bool overflowing = Overflows();
            // The duplicate list and the edge fade appear only while the list is too tall. A short
            // list shows once, unmasked and at rest.
            second.IsVisible = overflowing;
            roll.OpacityMask = overflowing ? mask : null;
            if (!overflowing)
                pos = 0;
            else if (delay > 0)
                delay -= dt;                             // początkowa pauza, żeby oko zdążyło przeczytać pierwsze nazwiska
            else if (!roll.IsPointerOver)
            {
                pos += 18 * dt;                          // ~18 px/s — spokojne, czytelne tempo
                WrapPos();
            }
            // A negative Y shift moves the strip up, which makes the list scroll upward.
            move.Y = -pos;
            // Asks for the next frame from inside the callback, which keeps the loop going for as
            // long as open stays true.
            RequestAnimationFrame(Tick);
        }
        roll.PointerWheelChanged += (_, e) =>            // kółko myszy: do tyłu lub do przodu — rolka zakręci się w odpowiednią stronę
        {
            if (!Overflows()) return;
            // A positive Delta.Y lowers pos, and a negative one raises it, by 40 px per unit. The
            // wheel works during the starting pause and while the pointer is over the roll, even
            // though the automatic movement is held then.
            pos -= e.Delta.Y * 40;
            WrapPos();
            e.Handled = true;
        };
        // The loop starts only after the window is shown, so the first overflow check sees
        // laid-out bounds.
        Opened += (_, _) => { open = true; RequestAnimationFrame(Tick); };
        Closed += (_, _) => open = false;
        return roll;
    }

    /// <summary>
    /// Pairs of name and call sign. Name may be empty for entries that carry only a call sign.
    /// </summary>
    public static readonly (string Name, string Call)[] Helpers =
    {
        ("Anna", "XX1AA"), ("Bruno", "XX2BB"), ("Carl", "XX3CC"), ("Dario", "XX4DD"),
        ("", "XX5EE"),
        ("", "XX6FF"), ("", "XX7GG"),
    };

    /// <summary>
    /// Becomes true only when the help button is clicked, just before the window closes. It stays
    /// false if the window is closed any other way.
    /// </summary>
    public bool OpenHelp { get; private set; }
    /// <summary>
    /// Holds the key of the clicked guide button: wizard, tutorial, radio, qso or cli. It stays
    /// null when no guide was chosen.
    /// </summary>
    public string? OpenGuide { get; private set; }

    /// <summary>
    /// Builds the whole layout at once. The window keeps a fixed width and takes its height from
    /// the content.
    /// </summary>
    public AboutWindow()
    {
        Title = T(Sect, "O programie");
        WindowLook.Apply(this);
        Width = 860;                       // karta podziękowań obok tekstu — okno musi być szersze
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        StackPanel p = new StackPanel { Spacing = 10 };
        StackPanel right = new StackPanel { Spacing = 10 };

        StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        try
        {
            using Stream s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://CwDecoder/Assets/app.ico"));
            header.Children.Add(new Image { Source = new Bitmap(s), Width = 44, Height = 44 });
        }
        catch { /* brak ikony — okno i tak działa */ }
        header.Children.Add(new TextBlock { Text = T("appName", "CW Dekoder"), FontSize = 24, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(header);
        p.Children.Add(new TextBlock { Text = T("version", "wersja") + " " + AppInfo.Display, Opacity = 0.7 });
        // Adds the update check row that Engine.UpdateCheck.Row builds for this window.
        p.Children.Add(Engine.UpdateCheck.Row(this));
        // The tester badge appears only when the HelpTester setting is on.
        if (App.Settings.HelpTester)
            p.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#86C254")), Text = T("testerBadge", "★ Wersja dla oficjalnych testerów — dziękujemy za pomoc!") });
        if (AppInfo.IsPreview)                             // wersja testowa — wyraźna plakietka, żeby nikt nie był zaskoczony
            p.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#33EF9F27")), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6),
                Child = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
                    Text = T("preview", "Wersja testowa (beta): program działa, ale może się mylić i zmieniać. Uwagi i błędy — prosimy o zgłoszenia.") } });
        p.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T("what", "Odczyt telegrafii (CW) z radia i z nagrań — sieć neuronowa uczona na prawdziwych łącznościach. Nadaje tylko wtedy, gdy sam klikniesz makro albo „Nadaj” (domyślnie bez radia: sam ton w głośniku)."),
        });
        p.Children.Add(new TextBlock { Text = "DORRARO — Ralmemex", FontSize = 16, FontWeight = FontWeight.Medium, Margin = new Thickness(0, 6, 0, 0) });
        p.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, -6, 0, 0),
            Text = T("madeWith", "Kod i trening sieci: z pomocą Claude Code (AI, Anthropic). Pomysł, radio, testy i decyzje: DORRARO.") });
        p.Children.Add(Link("dalvobex.com", "https://dalvobex.com/"));

        WrapPanel guideBtns = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };        // przyciski do poszczególnych poradników
        foreach ((string lbl, string what) in new (string, string)[]
        {
            (T("guideWizard", "Kreator pierwszych kroków"), "wizard"), (T("guideTutorial", "Samouczek"), "tutorial"),
            (T("guideRadio", "Jak stroić radio"), "radio"), (T("guideQso", "Przykładowa łączność"), "qso"),
            (T("guideCli", "Wiersz poleceń"), "cli")
        })
        {
            Button btn = new Button { Content = lbl, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(10, 3), FontSize = 12 };
            // Saves the guide key before Close, so it can still be read after the window has
            // closed.
            btn.Click += (_, _) => { OpenGuide = what; Close(); };
            guideBtns.Children.Add(btn);
        }
        p.Children.Add(guideBtns);

        Border helpBox = new Border { Background = new SolidColorBrush(Color.Parse("#1E3D30")), BorderBrush = new SolidColorBrush(Color.Parse("#5ADC3C")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10) };
        Button helpBtn = new Button { Content = T("helpHow", "Jak to działa?"), Margin = new Thickness(0, 8, 0, 0), Classes = { "green" }, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 4) };
        helpBtn.Click += (_, _) => { OpenHelp = true; Close(); };
        Panel icon = new Panel { Classes = { "icon" } };    // ikonka boi
        Avalonia.Controls.Shapes.Path buoyRing = new Avalonia.Controls.Shapes.Path { Classes = { "fill" }, Fill = new SolidColorBrush(Color.Parse("#F4F4F4")) };
        Avalonia.Controls.Shapes.Path buoyStop = new Avalonia.Controls.Shapes.Path { Classes = { "fill", "bare" } };
        // Each resource is applied only if it is found and has the expected type. If one is
        // missing, the matching path keeps no geometry or default fill, and the buoy icon may draw
        // nothing, without any error.
        if (this.TryFindResource("IcBuoyRing", out object? ringData) && ringData is Geometry ringGeo)
            buoyRing.Data = ringGeo;
        if (this.TryFindResource("IcBuoyBands", out object? bandsData) && bandsData is Geometry bandsGeo)
            buoyStop.Data = bandsGeo;
        if (this.TryFindResource("FillStop", out object? stopFill) && stopFill is IBrush sb)
            buoyStop.Fill = sb;
        icon.Children.Add(buoyRing);
        icon.Children.Add(buoyStop);
        helpBox.Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    icon, new TextBlock { Text = T("helpBoxTitle", "Nagrania do nauki"), FontWeight = FontWeight.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center },
                }},
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text = T("helpBox", "Najcenniejsza pomoc to Twoje poprawki: kliknij w tekście słowo, które znasz na pewno, popraw je, a potem „Wyślij nagranie do nauki” pod tekstem. Fragment z dźwiękiem trafi do nauki sieci — bez Twoich danych.") },
                helpBtn,
            }
        };
        // The help box is built but hidden. Nothing in this constructor shows it again, so it
        // takes no space.
        helpBox.IsVisible = false;
        right.Children.Add(helpBox);

        TextBlock helpersHead = new TextBlock { Text = T("helpers", "Pomogli przy rozwoju (nagrania, testy):"), FontWeight = FontWeight.Medium, Margin = new Thickness(0, 14, 0, 6) };
        WrapPanel helpers = new WrapPanel { Margin = new Thickness(12, 6, 6, 0) };
        // The second copy starts hidden. CreditsRoll shows it only while the list overflows.
        WrapPanel helpers2 = new WrapPanel { Margin = new Thickness(12, 0, 6, 0), IsVisible = false };
        // Fills both credit panels from one copy of the source, so the two copies of the roll
        // always match.
        void Populate(IReadOnlyList<(string Name, string Call)> src)
        {
            List<(string Name, string Call)> list = new(src);
            int n = 0;
            // A missing or non-numeric variable makes TryParse fail, so n is 0 and no test entries
            // are added; a negative n also adds none. For entry 1 the code yields SP1TBH: 'A'+1
            // gives B and 'A'+7 gives H.
            if (int.TryParse(Environment.GetEnvironmentVariable("CWDEC_TEST_HELPERS"), out n))
                for (int _i = 1; _i <= n; _i++)
                    list.Add(("Test", $"SP{_i % 10}T{(char)('A' + _i % 26)}{(char)('A' + (_i * 7) % 26)}"));
            foreach (WrapPanel wp in new[] { helpers, helpers2 })
            {
                // Clearing first makes a second call, with the fetched list, replace the cached
                // entries instead of adding to them.
                wp.Children.Clear();
                foreach ((string Name, string Call) in list)
                    wp.Children.Add(new TextBlock { Text = (Name + " " + Call).Trim(), Width = 170, Margin = new Thickness(0, 0, 0, 3) });
            }
        }
        async Task Fetch()
        {
            IReadOnlyList<(string Name, string Call)>? l = await Engine.HelpersList.FetchAsync();
            // A null result keeps the cached list already on screen.
            if (l is not null) Populate(l);
        }
        Populate(Engine.HelpersList.Current());
        // The fetch is not awaited, so the window opens right away with the cached names.
        _ = Fetch();
        Border roll = new Border                            // rolka podziękowań
        {
            Background = new SolidColorBrush(Color.Parse("#14FFFFFF")), CornerRadius = new CornerRadius(6),
            MinHeight = 90, Padding = new Thickness(0, 4),
            Child = CreditsRoll(helpers, helpers2)
        };
        Border support = new Border { Background = new SolidColorBrush(Color.Parse("#33291A")), BorderBrush = new SolidColorBrush(Color.Parse("#D9A43C")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10) };
        StackPanel supText = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        supText.Children.Add(new TextBlock { Text = T("coffeeHead", "Postaw kawę ☕"), FontWeight = FontWeight.SemiBold, FontSize = 15 });
        supText.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85, Text = T("supportAsk", "Program jest darmowy. Jeśli Ci się przydaje, możesz postawić autorowi kawę — zeskanuj kod telefonem albo kliknij:") });
        Button webSup = Link(MainWindow.SupportUrl.Replace("https://", "").TrimEnd('/'), MainWindow.SupportUrl);
        webSup.VerticalAlignment = VerticalAlignment.Center;
        supText.Children.Add(webSup);
        supText.Children.Add(SettingsWindow.DonateButton(this));
        // The QR code is docked right and added first. The text panel, added last, fills the rest
        // of the width.
        DockPanel supCol = new DockPanel();
        Control supQr = SettingsWindow.SupportQr(this, 110);
        DockPanel.SetDock(supQr, Dock.Right);
        supQr.Margin = new Thickness(10, 0, 0, 0);
        supCol.Children.Add(supQr);
        supCol.Children.Add(supText);
        support.Child = supCol;
        right.Children.Add(support);
        Button licences = new Button { Content = T("licenses", "Licencje składników innych autorów…"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        licences.Click += async (_, _) =>
        {
            // If the notices file does not exist, or there is no launcher, the click does nothing.
            FileInfo f = new FileInfo(Path.Combine(App.BaseDir, "LICENSES", "THIRD_PARTY_NOTICES.txt"));
            if (f.Exists && TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
                await launcher.LaunchFileInfoAsync(f);
        };
        right.Children.Add(licences);
        Button logs = new Button { Content = T("logsFolder", "Dziennik programu (folder LOGS)…"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -4, 0, 0) };
        logs.Click += async (_, _) =>
        {
            // Creates the log folder first, so the launcher always opens a folder that exists. The
            // call does nothing if the folder is already there.
            Directory.CreateDirectory(CwDecoder.Core.Settings.AppLog.Folder);
            if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
                await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(CwDecoder.Core.Settings.AppLog.Folder));
        };
        right.Children.Add(logs);
        if (Environment.GetCommandLineArgs().Contains("--about-tester-demo"))       // podgląd karty bez serwera QRZ: --about-tester-demo
            right.Children.Add(TesterCard.Build("SP0ZZZ", new CwDecoder.Core.QrzRecord("SP0ZZZ", "Jan", "Łomża", "Poland", "KO03ab") { Surname = "Kowalski", Card = true, Iso = "PL" }));
        else if (TesterCard.Wanted(out string testerCall))
            right.Children.Add(TesterCard.Build(testerCall));
        // Marked both default and cancel, so Enter and Escape both press it and close the window.
        Button ok = new Button { Content = App.Lang.G("OK", "OK"), IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        ok.Click += (_, _) => Close();
        right.Children.Add(ok);
        // Rows are Auto, Auto and *, so the roll gets all the height left after the info stack and
        // its heading.
        Grid leftCol = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetRow(helpersHead, 1);
        Grid.SetRow(roll, 2);
        leftCol.Children.Add(p);
        leftCol.Children.Add(helpersHead);
        leftCol.Children.Add(roll);
        right.VerticalAlignment = VerticalAlignment.Top;
        leftCol.VerticalAlignment = VerticalAlignment.Top;
        // Example: right is 500 tall, p is 300 and the heading is 40, so the column height is
        // max(500, 450) = 500.
        right.SizeChanged += (_, e) => leftCol.Height = Math.Max(e.NewSize.Height, p.Bounds.Height + helpersHead.Bounds.Height + 110);   // minimalna wysokość karty — żeby rolka miała miejsce do poruszania się
        // Starting height used until right reports its first size.
        leftCol.Height = 420;
        // Two equal star columns with a 24-pixel gap. leftCol has no column set, so it stays in
        // column 0, and right goes to column 2.
        Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*"), Margin = new Thickness(24, 20, 24, 18) };
        Grid.SetColumn(right, 2);
        grid.Children.Add(leftCol);
        grid.Children.Add(right);
        Content = grid;
        // Runs last, after every localized lookup in the constructor has been made.
        App.Lang.SaveIfChanged();
    }

    /// <summary>
    /// Builds a borderless button that looks like an underlined link. Its tooltip shows the full
    /// URL. The click opens the URL through the window's launcher and does nothing when no launcher
    /// is available.
    /// </summary>
    private Button Link(string text, string url)
    {
        Button b = new Button
        {
            Content = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline, Foreground = new SolidColorBrush(Color.Parse("#5AA9FF")) },
            Classes = { "link" },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Cursor = new Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        ToolTip.SetTip(b, url);
        b.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
                await launcher.LaunchUriAsync(new Uri(url));
        };
        return b;
    }
}
