/*
 * Runs a dialog that turns the owner window's sample plan into an upload package: it shows the
 * plan's length, piece count, corrections and estimated size, and collects consent, "what can be
 * heard" tags, a note, the option to include transmissions and a name for the credits. When the
 * window opens, tag estimation starts in the background and CheckGate asks the collector for
 * limits. CheckGate stores the verdict in _gate and, when a wait can be deferred, a time in
 * _later, then writes the status line. Ready recomputes the buttons from _plan, _gate, _later,
 * _sent, _closed and _cts after every change. Send, SendLater and SaveToDisk each call Build.
 * While any of them runs, _cts holds its cancellation source, so the cancel button stops the
 * operation instead of closing the window. Build's packing fills the first 30% of the progress
 * bar, and the upload fills the rest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Engine;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace CwDecoder.App;

// Send a recording to teach the decoder. Shows what will go out, the number of corrections,
// the privacy note, and an opt-in for credits.
public sealed class SampleWindow : Window
{
    private const string Sect = "SampleWindow";
    /// <summary>
    /// Looks up a translated string under this window's section, falling back to the given text
    /// when the key has no translation.
    /// </summary>
    private string T(string key, string def) => App.Lang.Get(Sect, key, def);
    // # placeholders → subsequent arguments (named {0}, {1} etc. are no good, comma in decimals).
    private string Tn(string key, string def, params string[] args)
    {
        // The counter is captured by the match evaluator, so successive "#" marks take args[0],
        // args[1] and so on in order. Surplus marks stay as "#" and surplus arguments are ignored:
        // "# z #" with only "3" gives "3 z #".
        var i = 0;
        return System.Text.RegularExpressions.Regex.Replace(T(key, def), "#",
            _ => i < args.Length ? args[i++] : "#");
    }

    private readonly MainWindow _owner;
    /// <summary>
    /// Computed once at construction. A non-null Why means the plan cannot be sent: its text
    /// replaces the summary and every input stays disabled.
    /// </summary>
    private readonly SamplePlan _plan;
    private readonly CheckBox _consent, _thanks, _tx;
    private readonly TextBox _name;
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private readonly Button _send, _save, _close;
    /// <summary>
    /// Non-null only while a build, send or save is running. Ready disables the buttons during that
    /// time, and the cancel button cancels instead of closing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set after a completed send or a successful deferral. From then on Ready and Busy keep every
    /// input and the send and save buttons disabled.
    /// </summary>
    private bool _sent;
    /// <summary>
    /// Null until the first CheckGate finishes, so Send stays disabled until the collector has been
    /// consulted.
    /// </summary>
    private GateResult? _gate;
    /// <summary>
    /// UTC time at which a deferred package could go out. CheckGate sets it only for a limit whose
    /// wait is within SampleGate.MaxDefer, and the send button then reads "send later".
    /// </summary>
    private DateTime? _later;
    private readonly StackPanel _limitBox;
    /// <summary>
    /// Fetched on the first CheckGate and reused, so toggling tags or the note does not query the
    /// collector again.
    /// </summary>
    private Collector? _col;

    public SampleWindow(MainWindow owner)
    {
        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8, IsVisible = false };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, IsVisible = false };
        _limitBox = new StackPanel { Spacing = 6, IsVisible = false };
        _owner = owner;
        _plan = owner.PlanSample();
        Title = T(Sect, "");

        WindowLook.Apply(this);
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var s = App.Settings;
        var ci = UiCulture();

        var root = new StackPanel { Spacing = 10, Margin = new Thickness(22, 18) };
        root.Children.Add(new TextBlock { Text = T("title", "Wyślij nagranie do nauki"), FontSize = 18, FontWeight = FontWeight.SemiBold });
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.85,
            Text = T("intro", "Dekoder uczy się na prawdziwych łącznościach. Najcenniejsze są fragmenty z Twoimi poprawkami — wtedy wiadomo, co naprawdę zostało nadane. Wysyłany jest tylko dźwięk odpowiadający tekstowi, bez ciszy i szumu.") });

        // The property pattern also fails for a null plan, so a missing plan disables the dialog
        // just like a plan with a reason.
        var enabled = _plan is { Why: null };
        var box = new Border { Background = new SolidColorBrush(Color.Parse(enabled ? "#1E3D30" : "#3A2A1A"), 1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8) };
        var stack = new StackPanel { Spacing = 4 };
        if (_plan is { Why: null } p)
        {
            // Hours appear only from 3600 s upward. For example, 754 s formats as "12:34" and 3725
            // s as "1:02:05".
            var len = TimeSpan.FromSeconds(p.AudioS).ToString(p.AudioS >= 3600 ? @"h\:mm\:ss" : @"m\:ss", ci);
            // Size estimate: 8000 samples per second at 2 bytes each, times a 0.55 compression
            // ratio, in MiB. For 600 s: 600·16000·0.55 = 5,280,000 bytes, about 5.0 MB.
            var mb = p.AudioS * 8000 * 2 * 0.55 / (1024 * 1024);
            stack.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Medium,
                Text = Tn("what", "Do wysłania: # dźwięku (kawałków: #) · poprawionych słów: # z # · ok. # MB", len, $"{p.Segs.Count}", $"{p.Corrections}", $"{p.Words}", mb.ToString("0.0", ci)) });
        }
        else
            stack.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = _plan?.Why ?? "—" });
        box.Child = stack;
        root.Children.Add(box);

        // What do we hear here — a quick ticking selection; the programme suggests an answer,
        // and it can be overruled.
        root.Children.Add(new TextBlock { Text = T("tagsHead", "Co słychać? (nieobowiązkowe)"), FontWeight = FontWeight.Medium });
        // Four tags in a two-by-two grid. The loop below places index i at column i % 2 and row i
        // / 2, so index 3 lands at column 1, row 1.
        var tagGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto") };
        var labels = new[]
        {
            ("pileup", T("tagPileup", "kilka stacji naraz (pile-up)")),
            ("weak", T("tagWeak", "słaby sygnał")),
            ("qrm", T("tagQrm", "zakłócenia (trzaski, szum, stacja obok)")),
            ("qso", T("tagQso", "rozmowa — dwie stacje na zmianę")),
        };
        for (int i = 0; i < labels.Length; i++)
        {
            var cb = new CheckBox { IsEnabled = enabled, Content = new TextBlock { Text = labels[i].Item2, TextWrapping = TextWrapping.Wrap } };
            // Only user clicks mark the tags as touched; changes made by EstimateTags run with
            // _settingTags set. In no-fix mode the tags decide whether the gate asks for tags, so
            // any change rechecks it.
            cb.IsCheckedChanged += async (_, _) => { if (!_settingTags) _tagsTouched = true; if (_noFix.IsChecked == true) await CheckGate(); };
            Grid.SetColumn(cb, i % 2);
            Grid.SetRow(cb, i / 2);
            tagGrid.Children.Add(cb);
            // Keyed by tag id. ChosenTags and EstimateTags look checkboxes up here, so every id
            // they use must have an entry.
            _tags[labels[i].Item1] = cb;
        }
        root.Children.Add(tagGrid);
        // The line is replaced with the program's verdict once EstimateTags finishes, and stays
        // empty for an unsendable plan.
        _autoLine.Text = enabled ? T("tagsChecking", "Program ocenia nagranie…") : "";
        root.Children.Add(_autoLine);
        _note.Watermark = T("noteAny", "krótki komentarz (nieobowiązkowy), np. „kilku rozmówców, program nie wszystkich rozdzielił”");
        _note.IsEnabled = enabled;
        root.Children.Add(_note);

        // Send without corrections: offered when too few words are corrected, limited per day.
        _noFix.Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Text = T("noFix", "Nie poprawiałem, ale warto się temu przyjrzeć — wyślij bez poprawek") };
        // The no-fix option stays hidden until CheckGate sees the FewCorrections verdict.
        _noFixBox.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8,
            Text = T("noFixIntro", "Bez poprawek nie wiadomo, co naprawdę nadano — ale trudne fragmenty (pile-up, słaby sygnał, zakłócenia, nietypowa ręka) pokazują, gdzie dekoder się myli. Zaznacz „Co słychać?” albo napisz krótko, co jest ciekawego. Najwyżej 5 dziennie.") });
        _noFixBox.Children.Add(_noFix);
        root.Children.Add(_noFixBox);
        _noFix.IsCheckedChanged += async (_, _) => await CheckGate();
        // A non-blank note counts instead of tags in the no-fix gate, so typing can change its
        // verdict.
        _note.TextChanged += async (_, _) => { if (_noFix.IsChecked == true) await CheckGate(); };

        // Pre-checked only if consent was given before and this plan can be sent. The file-sourced
        // wording is chosen when the plan comes from a file.
        _consent = new CheckBox { IsChecked = s.RecordingsConsent && enabled, IsEnabled = enabled,
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = _plan?.FromFile == true
                    ? T("consentFile", "To moje nagranie albo mam prawo je przekazać — może służyć do uczenia i testów dekodera. Nie będzie publikowane ani przekazywane dalej.")
                    : T("consent", "Zgadzam się, by to nagranie i moje poprawki służyły do uczenia i testów dekodera. Nie będą publikowane ani przekazywane dalej.") } };
        root.Children.Add(_consent);

        // The programme's own transmissions go along if asked: known text, a sure reference for teaching the decoder.
        var txEvents = _plan?.Tx.Count ?? 0;
        // Offered only when the plan holds program transmissions. The saved preference pre-checks
        // it only in that case.
        _tx = new CheckBox { IsChecked = s.HelpTx && enabled && txEvents > 0,
            IsEnabled = enabled && txEvents > 0,
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = txEvents > 0
                    ? Tn("txInclude", "Wyślij także to, co nadałem z programu (nadań: #): tekst, prędkość, czas i częstotliwość", $"{txEvents}")
                    : T("txIncludeNone", "Wyślij także to, co nadałem z programu (w tym czasie nic nie nadałeś z programu)") } };
        root.Children.Add(_tx);
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
            Text = T("txIncludeNote", "Znany tekst nadania to pewny wzorzec do nauki dekodera. W nadaniach jest Twój znak i to, co masz w makrach (np. imię, QTH).") });

        // Defaults to the saved credit name, else the station call from settings.
        _name = new TextBox { Text = s.HelpName.Length > 0 ? s.HelpName : s.MyCall, MaxLength = 60, Width = 220,
            IsEnabled = enabled };
        _thanks = new CheckBox { IsChecked = s.HelpThanks, IsEnabled = enabled, Content = T("thanks", "W podziękowaniach w programie jako:") };
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _thanks, _name } });
        root.Children.Add(new TextBlock { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            Text = T("thanksNote", "Dopiszemy Cię w jednym z kolejnych wydań programu. Bez zaznaczenia — paczka bez podpisu.") });

        var expander = new Expander { Header = T("privacyHead", "Co jest w paczce i co się z nią dzieje?"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var links = new StackPanel { Spacing = 6 };
        links.Children.Add(new ScrollViewer { MaxHeight = 150, Content = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Text = PrivacyText(),
            Margin = new Thickness(0, 0, 14, 0) } });
        links.Children.Add(PrivacyLink());
        expander.Content = links;
        root.Children.Add(expander);

        root.Children.Add(_bar);
        root.Children.Add(_status);
        root.Children.Add(_limitBox);

        _send = new Button { Content = T("send", "Wyślij"), Classes = { "green" }, IsDefault = true, MinWidth = 110 };
        _save = new Button { Content = T("save", "Zapisz paczkę na dysk…") };
        _close = new Button { Content = T("cancel", "Anuluj"), IsCancel = true, MinWidth = 90 };
        _send.Click += async (_, _) => await Send();
        _save.Click += async (_, _) => await SaveToDisk();
        _close.Click += (_, _) =>
        {
            // The operation's finally block clears _cts and restores the buttons, so cancelling
            // never closes the window directly.
            if (_cts is { } c) c.Cancel(); else Close();
        };
        _consent.IsCheckedChanged += (_, _) => Ready();
        _status.PropertyChanged += (_, e) =>
        {
            // The status block hides itself whenever its text is null or empty, so clearing the
            // text is enough to hide it.
            if (e.Property == TextBlock.TextProperty) _status.IsVisible = !string.IsNullOrEmpty(_status.Text);
        };
        // At this point _gate is still null, so only Save can be enabled until CheckGate runs.
        Ready();

        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { _send, _save, _close },
        });
        Content = root;
        // Cancels a running build or upload when the window closes.
        Closing += (_, _) => { _cts?.Cancel(); };
        // Both calls return immediately for an unsendable plan. The gate check runs without
        // waiting for tag estimation to finish.
        Opened += async (_, _) => { EstimateTags(); await CheckGate(); };
        App.Lang.SaveIfChanged();
    }

    /// <summary>Privacy policy page (HTML, one per language).</summary>
    public static string PrivacyUrl => "https://decoder-site.example/cw/prywatnosc/" + App.Lang.Locale + ".html";

    private Button PrivacyLink()
    {
        // Link-styled button whose tooltip shows the privacy page address. Clicking it opens that
        // address through the top level's launcher, and does nothing if no launcher is available.
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = T("privacyPage", "Pełna informacja o prywatności (strona w przeglądarce)"), FontSize = 12,
                TextDecorations = TextDecorations.Underline, Foreground = new SolidColorBrush(Color.Parse("#5AA9FF"))
            },
            Classes = { "link" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(b, PrivacyUrl);
        b.Click += async (_, _) =>
        {
            var l = TopLevel.GetTopLevel(this)?.Launcher;
            if (l is not null) await l.LaunchUriAsync(new Uri(PrivacyUrl));
        };
        return b;
    }

    /// <summary>
    /// Joins the translated privacy paragraphs with newlines. It is static so the same text can be
    /// shown outside this dialog.
    /// </summary>
    public static string PrivacyText() => App.Lang.G("helpPrivacy",
        "Paczka trafia przez szyfrowane połączenie (HTTPS) na serwer autora programu (N0CALL) i służy wyłącznie do uczenia i testów dekodera CW. Nie publikujemy nagrań ani nie przekazujemy ich dalej.\n" +
        "W paczce: dźwięk wybranych kawałków (8 kHz, FLAC), tekst z Twoimi poprawkami, czasy i czytelność słów, częstotliwość i tryb radia, wersja programu i system (np. „windows x64”), losowy numer instalacji (do limitów i odrzucania spamu — bez związku z komputerem ani osobą). Podpis — tylko jeśli go podasz.\n" +
        "Nie wysyłamy: Twojego adresu IP, e-maila, nazwy komputera ani użytkownika, znaku z ustawień, nazwy pliku ani innych plików z dysku. Serwer, jak każda strona internetowa, może zapisać adres IP w dzienniku połączeń — nie łączymy go z paczką.\n" +
        "Na nagraniu jest też druga strona łączności — to publiczna transmisja amatorska, używamy jej tylko do nauki dekodera.\n" +
        "Usunięcie paczki: napisz na author@decoder-site.example, podając jej numer (P-…) — lista wysłanych jest w Ustawienia → Nagrania do nauki.") + "\n" +
        App.Lang.G("helpPrivacyTags", "Oznaczenia „Co słychać?” (pile-up, słaby sygnał, zakłócenia, rozmowa) — Twoje zaznaczenie i ocena programu, bez danych o Tobie.") + "\n" +
        App.Lang.G("helpPrivacyHw", "Do ustalenia wymagań programu: nazwa procesora i karty graficznej, liczba wątków, pamięć RAM i zmierzony czas analizy na tym komputerze (bez numerów seryjnych ani innych danych o komputerze).") + "\n" +
        App.Lang.G("helpPrivacyTx", "Jeśli zaznaczysz „Wyślij także to, co nadałem z programu”: także tekst Twoich nadań z makr i pola nadawania z czasu tego fragmentu (jest w nim Twój znak i to, co masz w makrach), ich prędkość, czas i częstotliwość.") + "\n" +
        App.Lang.G("helpPrivacyThanks", "Podpis z podziękowań (imię i znak, jeśli zaznaczysz „W podziękowaniach w programie jako”) jest jawny: pokazujemy go w „O programie”, a lista jest w pliku na decoder-site.example, który program pobiera po otwarciu „O programie” (nic przy tym nie wysyła). Żeby zniknąć z listy, napisz na author@decoder-site.example.") + "\n" +
        App.Lang.G("helpPrivacyNote", "Przy wysyłce bez poprawek: także Twoja krótka notka o fragmencie (jeśli ją wpiszesz) — nie wpisuj w niej danych osobowych.") + "\n" +
        App.Lang.G("helpPrivacyStart", "Przy starcie i co kilka godzin program pyta decoder-site.example o ustawienia zbierania (wysyła tylko losowy numer instalacji i wersję programu), a raz w tygodniu sprawdza, czy jest nowa wersja (pobiera plik z numerem wersji, nic nie wysyła).") + "\n" +
        App.Lang.G("helpPrivacyTxTest", "„Nadaj test do nauki”: po nadaniu testu program wysyła raport: czas (UTC), pasmo i częstotliwość, tempo, nadany tekst, Twój znak i lokator z ustawień oraz losowy numer instalacji. Służy wyłącznie do odszukania nadania w nagraniach odbiornika w AA00aa i nauki dekodera.") + "\n" +
        App.Lang.G("helpPrivacyAnalysis", "„Wyślij do nauki” w szczegółowej analizie: tylko po kliknięciu „Wyślij”, z zaznaczoną zgodą. W paczce: nagranie (FLAC; przy dużym pliku tylko pasmo ze stacjami i fragment z najwięcej czytelnego tekstu), nazwa pliku nagrania (bywa w niej częstotliwość i czas), wynik analizy z Twoimi poprawkami słów, środek pasma i początek nagrania z opisu pliku, ustawienia analizy, wersja programu i losowy numer instalacji. Bez innych plików z dysku. Numer paczki (A-…) jest na końcu wysyłki — po nim usuniemy ją na prośbę.");

    private static System.Globalization.CultureInfo UiCulture()
    {
        // Uses the app's language for number and time formats. An unknown locale name falls back
        // to the system's current culture.
        try { return System.Globalization.CultureInfo.GetCultureInfo(App.Lang.Locale); } catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.CurrentCulture; }
    }

    private async Task CheckGate()
    {
        var p = _plan;
        // Nothing to check for an unsendable plan. _gate stays null and Send stays disabled.
        if (p is null || p.Why is not null) return;
        var col = _col ??= await HelpSender.CollectorAsync();
        _gate = HelpSender.Gate(col, p.Corrections, p.AudioS, p.Words);
        var lim = col.LimitsFor(HelpSender.InstallId);
        var ci = UiCulture();
        // The no-fix box is only ever shown here, never hidden again, so it stays available after
        // corrections are added.
        if (_gate.Kind == GateKind.FewCorrections) _noFixBox.IsVisible = true;
        // In no-fix mode the verdict is replaced by the no-fix gate. Its last argument says
        // whether the user chose a tag or wrote a note.
        if (_noFix.IsChecked == true)
            _gate = HelpSender.GateNoFix(col, p.AudioS, p.Words, ChosenTags().Count > 0 || !string.IsNullOrWhiteSpace(_note.Text));
        // Deferral is offered for any limit whose wait is within MaxDefer, except the no-fix daily
        // quota. For example, TooSoon with a 20-minute wait inside MaxDefer gives _later = now +
        // 20 min and a "send later" button.
        _later = _gate.IsLimit && (_noFix.IsChecked != true || _gate.Kind != GateKind.DayLimit) && _gate.Wait <= SampleGate.MaxDefer
            ? DateTime.UtcNow + _gate.Wait : null;
        // Arm order matters: the no-fix day limit is matched first, then the deferrable cases,
        // then the plain day and interval messages. Waits round up with a minimum of 1: 0.2 h
        // shows 1, and 2.3 h shows 3. Unknown kinds keep the current text.
        _status.Text = _gate.Kind switch
        {
            GateKind.Ok => _noFix.IsChecked == true ? T("noFixOk", "Wyślesz bez poprawek — dziękujemy, przyjrzymy się temu fragmentowi.") : "",
            GateKind.NeedTags => T("gateTags", "Zaznacz „Co słychać?” albo napisz, co jest ciekawego w tym fragmencie."),
            GateKind.DayLimit when _noFix.IsChecked == true =>
                Tn("gateNoFixDay", "Limit wysyłek bez poprawek: # na dobę — następna za # godz.", $"{SampleGate.NoFixPerDay}", $"{Math.Max(1, (int)Math.Ceiling(_gate.Wait.TotalHours))}"),
            GateKind.FewCorrections => Tn("gateFix", "Poprawione słowa: najmniej # (kliknij słowo w tekście, by je poprawić) — próbki bez poprawek mało uczą.", $"{lim.MinCorrections}"),
            GateKind.TooShort => Tn("gateShort", "Za mało dźwięku z tekstem — najmniej # s.", lim.MinAudioS.ToString("0", ci)),
            GateKind.FewWords => Tn("gateWords", "Za mało odczytanych słów — najmniej #.", $"{lim.MinWords}"),
            GateKind.DayLimit when _later is { } l1 => Tn("gateDayLater", "Dzisiejszy limit wysyłek (#) już jest — kliknij „Wyślij później”: paczka poczeka na dysku, a program wyśle ją sam ok. # (gdy będzie włączony).", $"{lim.PerDay}", When(l1)),
            GateKind.DayLimit => Tn("gateDay", "Limit wysyłek na dobę (#) — następna za # godz.", $"{lim.PerDay}", $"{Math.Max(1, (int)Math.Ceiling(_gate.Wait.TotalHours))}"),
            GateKind.TooSoon when _later is { } l2 => Tn("gateSoonLater", "Przerwa między wysyłkami — kliknij „Wyślij później”: paczka poczeka na dysku, a program wyśle ją sam ok. # (gdy będzie włączony).", When(l2)),
            GateKind.TooSoon => Tn("gateSoon", "Następna wysyłka za # min — przerwa chroni zbieracz przed zalaniem.", $"{Math.Max(1, (int)Math.Ceiling(_gate.Wait.TotalMinutes))}"),
            _ => _status.Text,
        };
        // Collecting counts as ended only when that state came from the network.
        _closed = col.FromNetwork && col.State == CollectorState.Closed;
        var note = col.Note.Length > 0 ? " " + col.Note : "";
        if (_closed)
        {
            // The count of deleted waiting packages is reported once and then reset to zero.
            _status.Text = T("closedMsg", "Dziękujemy! Mamy już wystarczająco nagrań — zbieranie zakończone. Twoja pomoc bardzo się przydała.") + note +
                (HelpSender.DroppedOnClose > 0 ? " " + Tn("closedDropped", "Paczki czekające na wysłanie (#) zostały usunięte z dysku.", $"{HelpSender.DroppedOnClose}") : "");
            HelpSender.DroppedOnClose = 0;
        }
        else if (col.FromNetwork && col.State is CollectorState.Busy && _gate.Kind is GateKind.Ok or GateKind.TooSoon or GateKind.DayLimit)
            _status.Text = T("busyMsg", "Dziękujemy! Teraz przetwarzamy nagrania — zbieranie wróci za kilka dni. Możesz wysłać: paczka poczeka na dysku i wyjdzie sama.") + note;
        ShowTesterHelp(_gate.Kind == GateKind.DayLimit && !_closed);
        // Applies the new gate, deferral time and closed state to the buttons.
        Ready();
    }

    private string When(DateTime utc)
    {
        var l = utc.ToLocalTime();
        // Shows only the time when the moment falls on today's local date, otherwise the date and
        // time, both in the UI culture.
        return l.ToString(l.Date == DateTime.Now.Date ? "t" : "g", UiCulture());
    }

    /// Daily limit reached — point to the tester request (no pauses, higher limit).
    private void ShowTesterHelp(bool show)
    {
        // Never shown to users already marked as testers. The link is built on first display only;
        // the child count check prevents duplicates.
        _limitBox.IsVisible = show && !App.Settings.HelpTester;
        if (!_limitBox.IsVisible || _limitBox.Children.Count > 0) return;
        var link = new Button
        {
            Content = new TextBlock
            {
                Text = T("testerLink", "Wysyłasz dużo? Zostań testerem — bez przerw i z większym limitem"), FontSize = 12,
                TextDecorations = TextDecorations.Underline, Foreground = new SolidColorBrush(Color.Parse("#5AA9FF"))
            },
            Classes = { "link" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand),
        };
        link.Click += async (_, _) => await new TesterRequestWindow().ShowDialog(this);
        _limitBox.Children.Add(link);
    }

    /// <summary>
    /// _tagsTouched records a user click on any tag checkbox; _settingTags suppresses that flag
    /// while EstimateTags writes its own result.
    /// </summary>
    private bool _tagsTouched, _settingTags;
    private readonly Dictionary<string, CheckBox> _tags = [];
    private readonly TextBlock _autoLine = new() { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The program's own tag estimate, sent with the package next to the user's choice. It stays
    /// null if estimation failed or has not finished.
    /// </summary>
    private IReadOnlyList<string>? _auto;
    private readonly StackPanel _noFixBox = new() { Spacing = 6, IsVisible = false };
    private readonly CheckBox _noFix = new();
    private readonly TextBox _note = new() { MaxLength = 300, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// True when the collector reports collecting as ended. Ready then disables send and save.
    /// </summary>
    private bool _closed;

    private async Task EstimateTags()
    {
        var pl = _plan;
        if (pl is null || pl.Why is not null) return;
        try
        {
            // The estimate runs on the thread pool; the code after the await updates the
            // checkboxes and text.
            var r = await Task.Run(() => _owner.EstimateSampleTags(pl, CancellationToken.None));
            _auto = r.Tags;
            // The estimate overwrites the checkboxes only if the user has not clicked any of them
            // yet.
            if (!_tagsTouched)
            {
                _settingTags = true;
                foreach (var (t, cb) in _tags) cb.IsChecked = r.Tags.Contains(t);
                _settingTags = false;
            }
            // Estimated ids are shown by their checkbox labels, falling back to the raw id when
            // the content is not a text block.
            var names = r.Tags.Select(t => (_tags[t].Content as TextBlock)?.Text ?? t).ToList();
            _autoLine.Text = names.Count > 0 ? Tn("tagsAuto", "Program tak ocenia: #. Zmień, jeśli słyszysz inaczej.", string.Join(", ", names)) : T("tagsNone", "Program nie zauważył nic szczególnego — zaznacz, jeśli słyszysz coś z listy.");
        }
        catch (Exception ex) { App.LogError("pomoc", ex); _autoLine.Text = ""; }
    }

    /// <summary>
    /// Order follows SampleTags.All, not checkbox order. Every id in All needs a checkbox in _tags,
    /// or the lookup throws.
    /// </summary>
    private IReadOnlyList<string> ChosenTags() => SampleTags.All.Where(c => _tags[c].IsChecked == true).ToList();

    private void Ready()
    {
        // Base condition for both buttons: a sendable plan, nothing sent yet, no operation running
        // and collecting not ended.
        var ok = _plan is { Why: null } && !_sent && _cts is null && !_closed;
        // Send needs consent and either a passing gate or a deferral time.
        _send.IsEnabled = ok && (_consent.IsChecked == true && (_gate?.Ok == true || _later.HasValue));
        _send.Content = _later.HasValue && _gate?.Ok != true ? T("sendLater", "Wyślij później") : T("send", "Wyślij");
        // Saving to disk needs consent only; the gate's limits do not apply to it.
        _save.IsEnabled = ok && _consent.IsChecked == true;
    }

    private void Busy(bool on, string closeText)
    {
        // After an operation the bar stays visible if it has progress, so a finished or partial
        // result remains on screen.
        _bar.IsVisible = on || _bar.Value > 0;
        var enabled = !on && !_sent && _plan is { Why: null };
        _consent.IsEnabled = _thanks.IsEnabled = _name.IsEnabled = enabled;
        // The && stops before the plan is read when inputs are disabled, and they are enabled only
        // for a non-null plan.
        _tx.IsEnabled = _consent.IsEnabled && _plan!.Tx.Count > 0;
        foreach (var cb in _tags.Values) cb.IsEnabled = _consent.IsEnabled;
        _note.IsEnabled = _consent.IsEnabled;
        _close.Content = closeText;
        Ready();
    }

    /// Remembers the choices so the dialogue does not ask the same thing the next time.
    private void Remember()
    {
        var s = App.Settings;
        s.RecordingsConsent = true;
        s.HelpThanks = _thanks.IsChecked == true;
        if (_plan?.Tx?.Count > 0) s.HelpTx = _tx.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(_name.Text)) s.HelpName = _name.Text.Trim();
        try { s.Save(); } catch { }
    }

    private async Task<(byte[] Zip, SampleInfo Info)> Build(CancellationToken ct)
    {
        _status.Text = T("packing", "Pakuję próbkę…");
        _bar.Value = 0;
        _bar.IsVisible = true;
        // All control values are read here on the UI thread before the background task starts,
        // because controls are not touched from the worker.
        var thanks = _thanks.IsChecked == true ? _name.Text : null;
        var plan = _plan!;
        var tags = ChosenTags();
        var auto = _auto;
        var noFix = _noFix.IsChecked == true;
        var note = _note.Text;
        var withTx = _tx.IsChecked == true;
        // Packing progress v from 0 to 1 fills the first 30% of the bar, posted back to the UI
        // thread. For example, v = 0.5 gives 0.15.
        return await Task.Run(() => _owner.BuildSample(plan, thanks, tags, auto, v =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _bar.Value = 0.3 * v), ct, noFix, note, withTx), ct);
    }

    private async Task Send()
    {
        if (_plan is not { Why: null } || _consent.IsChecked != true) return;
        // A blocked gate with a deferral time turns the send into a deferred send.
        if (_gate is { Ok: false } && _later.HasValue) { await SendLater(); return; }
        // _cts is set before Busy so Ready already sees an operation in progress.
        _cts = new CancellationTokenSource();
        Busy(true, T("stop", "Przerwij"));
        string? id = null;
        var allOut = false;
        try
        {
            var (zip, info) = await Build(_cts.Token);
            id = info.Id;
            Remember();
            // Queued first: an error in the attempt does not lose the package. If it goes through, it is removed there.
            HelpSender.Queue.Enqueue(zip, info);
            _status.Text = Tn("sending", "Wysyłam paczkę # (# MB)…", id, (zip.Length / (1024.0 * 1024)).ToString("0.0", UiCulture()));
            var prog = new Progress<SendProgress>(p =>
            {
                // SendNowAsync can also push other queued packages, so only progress for this
                // package's id moves the bar.
                if (p.Id != info.Id) return;
                // Upload fills the bar from 0.3 to 1: 5 of 10 units sent gives 0.65. Max(1, …)
                // avoids dividing by a zero total.
                _bar.Value = 0.3 + 0.7 * p.Sent / Math.Max(1, p.Total);
                // Records that every byte went out, so a later cancel can warn that the package
                // may already have arrived.
                allOut = p.Sent >= p.Total;
            });
            var res = await HelpSender.SendNowAsync(prog, _cts.Token);
            // Success is judged by the queue's list of sent packages, not by the returned result.
            if (HelpSender.Queue.Sent().Any(x => x.Id == id))
            {
                _sent = true;
                _bar.Value = 1;
                _status.Text = Tn("sent", "Dziękujemy! Paczka # dotarła.", id);
            }
            else if (_col is { FromNetwork: true } c && c.State is CollectorState.Busy)
                _status.Text = Tn("busyQueued", "Paczka # czeka na dysku — wyjdzie sama, gdy zbieranie ruszy. Dziękujemy!", id);
            else
                _status.Text = T("queued", "Teraz się nie udało — paczka czeka, program wyśle ją sam później.") + (res.Error is null ? "" : " (" + App.Tc(res.Error) + ")");
        }
        catch (OperationCanceledException)
        {
            // A cancelled package is taken back out of the queue, so it is not retried later.
            if (id is not null) HelpSender.Queue.Remove(id);
            _bar.Value = 0;
            _status.Text = allOut && id is not null
                ? Tn("canceledLate", "Przerwano po wysłaniu całej paczki — mogła już dotrzeć. Jeśli chcesz ją usunąć, napisz na author@decoder-site.example, podając numer #.", id)
                : T("canceled", "Przerwano — nic nie zostało wysłane.");
            AppLog.Add("pomoc", "wysyłka przerwana" + (allOut ? " po wysłaniu całości" : "") + ": " + (id ?? "przy pakowaniu"));
        }
        catch (Exception ex) { App.LogError("pomoc", ex); _status.Text = App.Tc(ex.Message); }
        finally { _cts = null; Busy(false, _sent ? T("close", "Zamknij") : T("cancel", "Anuluj")); }
    }

    private async Task SendLater()
    {
        _cts = new CancellationTokenSource();
        Busy(true, T("stop", "Przerwij"));
        try
        {
            var (zip, info) = await Build(_cts.Token);
            // The slot is computed from the collector's limits for this installation, or the
            // offline defaults if no collector was fetched, the queue's send times and the current
            // time.
            var at = SampleGate.NextSlot((_col ?? Collector.Offline).LimitsFor(HelpSender.InstallId),
                HelpSender.Queue.SendTimes(), DateTime.UtcNow);
            Remember();
            // It waits on disk and goes out by itself at the given time.
            HelpSender.Queue.Enqueue(zip, info, at);
            HelpSender.WakeAt(at);
            // A deferral counts as sent, so the dialog offers no second send.
            _sent = true;
            _bar.Value = 1;
            _status.Text = Tn("later", "Paczka # czeka na dysku — program wyśle ją sam ok. #. Możesz zamknąć to okno i pracować dalej.", info.Id, When(at));
            // The log line prints the slot time as UTC, marked with Z.
            AppLog.Add("pomoc", $"odłożona {info.Id} do {at:yyyy-MM-dd HH:mm}Z");
        }
        catch (OperationCanceledException)
        {
            _bar.Value = 0;
            _status.Text = T("canceled", "Przerwano — nic nie zostało wysłane.");
        }
        catch (Exception ex) { App.LogError("pomoc", ex); _status.Text = App.Tc(ex.Message); }
        finally { _cts = null; Busy(false, _sent ? T("close", "Zamknij") : T("cancel", "Anuluj")); }
    }

    private async Task SaveToDisk()
    {
        if (_plan is not { Why: null } || _consent.IsChecked != true) return;
        _cts = new CancellationTokenSource();
        Busy(true, T("stop", "Przerwij"));
        try
        {
            var (zip, info) = await Build(_cts.Token);
            // The package is complete before the file picker opens, so the bar is full even if the
            // user then cancels the picker.
            _bar.Value = 1;
            Remember();
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = T("saveTitle", "Zapisz paczkę"),
                SuggestedFileName = info.Id + ".zip",
                DefaultExtension = "zip",
                FileTypeChoices = [new FilePickerFileType("ZIP") { Patterns = ["*.zip"] }],
            });
            // A cancelled picker, or a file with no local path, writes nothing and clears the
            // status.
            if (file?.TryGetLocalPath() is { } path)
            {
                await File.WriteAllBytesAsync(path, zip);
                _status.Text = Tn("saved", "Zapisano: # — możesz ją przekazać, jak Ci wygodnie.", Path.GetFileName(path));
            }
            else _status.Text = "";
        }
        catch (OperationCanceledException)
        {
            _bar.Value = 0;
            _status.Text = T("canceled", "Przerwano — nic nie zostało wysłane.");
        }
        catch (Exception ex) { App.LogError("pomoc", ex); _status.Text = App.Tc(ex.Message); }
        finally { _cts = null; Busy(false, T("cancel", "Anuluj")); }
    }
}
