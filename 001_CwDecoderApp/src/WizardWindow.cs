/*
 * Builds a six-step setup dialog in code and moves between steps by swapping one page into a
 * shared body area. Every choice is written straight into the application settings object the
 * moment a control changes, so closing early still keeps whatever was already picked. The device
 * index and the end-of-wizard requests (tutorial, tuning guide, support) go into the shared
 * context instead. The hardware step re-runs its callback each time it is shown: it waits for the
 * background measurement the context exposes, then reads the saved profile to describe the chosen
 * model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace CwDecoder.App;

/// <summary>
/// Onboarding — ten sam kreator uruchamiany ponownie z okna O programie.
/// Prowadzi przez wszystkie decyzje startowe, których da się zepsuć punktem w złą stronę:
/// wejście dźwięku + kanał (Lewy = MAIN), CAT (sterownik radia), sprzęt → model,
/// spoty, QRZ, podpowiadanie, a na końcu samouczek i "Jak strojić radio".
/// </summary>
public sealed class WizardWindow : Window
{
    /// <summary>
    /// Passed to T as the key for the window title, so that lookup uses the section name itself as
    /// its key.
    /// </summary>
    private const string Sect = nameof(WizardWindow);

    /// <summary>
    /// Shared with whoever opens the wizard: holds the device list and selected index, the
    /// measurement tasks and the flags set by the final page's buttons.
    /// </summary>
    private readonly WizardContext _ctx;
    private readonly CwDecoder.Core.Settings.AppSettings _s;
    /// <summary>
    /// One entry per step: the heading, the page control built once in BuildPages, and an optional
    /// callback run every time the page becomes current.
    /// </summary>
    private readonly List<(string Title, Control Page, Action? OnShow)> _pages = new();
    private readonly ContentControl _body = new();
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _step = new() { FontSize = 11, Opacity = 0.65 };
    private readonly Button _back, _next, _skip;
    /// <summary>
    /// Index of the page now shown; only Go changes it.
    /// </summary>
    private int _i;

    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    public WizardWindow(WizardContext ctx)
    {
        _ctx = ctx;
        _s = App.Settings;
        Title = T(Sect, "CW Dekoder — pierwsze kroki");
        WindowLook.Apply(this);
        Width = 600; Height = 520; MinWidth = 480; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Must run before Go(0), because Go reads _pages and the page list is empty until the
        // pages are built.
        BuildPages();

        _back = new Button { Content = T("back", "Wstecz"), MinWidth = 90 };
        _next = new Button { Content = T("next", "Dalej"), MinWidth = 110, IsDefault = true };
        _next.Classes.Add("green");
        _skip = new Button { Content = T("skipAll", "Pomiń kreator"), Classes = { "link" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _back.Click += (_, _) => Go(_i - 1);
        // On the last page the same button acts as finish and closes the window instead of
        // advancing.
        _next.Click += (_, _) => { if (_i == _pages.Count - 1) Close(); else Go(_i + 1); };
        _skip.Click += (_, _) => Close();

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var right = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        right.Children.Add(_back);
        right.Children.Add(_next);
        // The right-docked button group is added first so the skip link, added after it, fills the
        // remaining space on the left.
        DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
        bottom.Children.Add(right);
        bottom.Children.Add(_skip);

        var root = new DockPanel { Margin = new Thickness(24, 18) };
        var head = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(_step);
        head.Children.Add(_title);
        DockPanel.SetDock(head, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(bottom, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(bottom);
        // Added last, so the DockPanel gives it all the space left between the header and the
        // button row.
        root.Children.Add(new ScrollViewer { Content = _body });   // długie strony nie rozpychają okna
        Content = root;

        // Placed after the buttons are created because Go sets their state.
        Go(0);
        // Runs after every page, button and title text has been looked up through T.
        App.Lang.SaveIfChanged();
    }

    public int PageCount => _pages.Count;
    public void GoPage(int i) => Go(i);

    private void Go(int i)
    {
        // Clamping makes GoPage tolerant of any index: with six pages, GoPage(10) shows page 6 and
        // GoPage(-3) shows page 1.
        _i = Math.Clamp(i, 0, _pages.Count - 1);
        var (title, page, onShow) = _pages[_i];
        _title.Text = title;
        // The visible step counts from one; index 2 of 6 gives "Krok 3 z 6".
        _step.Text = string.Format(CultureInfo.CurrentUICulture, T("step", "Krok {0} z {1}"), _i + 1, _pages.Count);
        _body.Content = page;
        _back.IsEnabled = _i > 0;
        _next.Content = _i == _pages.Count - 1 ? T("finish", "Zaczynamy") : T("next", "Dalej");
        // Hidden on the last page, where the finish button already closes the window.
        _skip.IsVisible = _i < _pages.Count - 1;
        // Runs after the page is attached, so the hardware step starts its wait only once it is on
        // screen.
        onShow?.Invoke();
    }

    /// <summary>
    /// Line height tracks the font size, for example 14 pt text gets 20 pt lines.
    /// </summary>
    private static TextBlock Text(string t, double size = 14, double opacity = 0.92) =>
        new() { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = size, Opacity = opacity, LineHeight = size + 6 };

    private static StackPanel Col(params Control[] c)
    {
        var p = new StackPanel { Spacing = 10 };
        foreach (var x in c) p.Children.Add(x);
        return p;
    }

    /// <summary>
    /// Puts a smaller, dimmer 12 pt caption directly above the given control.
    /// </summary>
    private static Control Labeled(string label, Control c)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(Text(label, 12, 0.8));
        p.Children.Add(c);
        return p;
    }

    private void BuildPages()
    {
        // 1) powitanie
        _pages.Add((T("p1", "Witamy w CW Dekoderze"),
            Col(
                Text(T("p1a", "CW Dekoder czyta telegrafię z Twojego radia i z nagrań — sieć neuronowa uczona na prawdziwych łącznościach. Nadaje tylko wtedy, gdy sam klikniesz makro albo „Nadaj” (domyślnie bez radia: sam ton w głośniku).")),
                Text(T("p1b", "Ten kreator pomoże ustawić program w 2 minuty: radio, wydajność komputera, podpowiedzi znaków i pomoc w ulepszaniu dekodera. Każdy krok możesz pominąć, a kreator uruchomić ponownie z okna „O programie”."))),
            null));

        // 2) radio — wejście + kanał + CAT
        var dev = new ComboBox { ItemsSource = _ctx.Devices, SelectedIndex = _ctx.DeviceIndex, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, PlaceholderText = T("pickDeviceShort", "Wybierz wejście…") };
        // Writes into the context, not the settings; a cleared selection stores -1.
        dev.SelectionChanged += (_, _) => _ctx.DeviceIndex = dev.SelectedIndex;
        var ch = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, ItemsSource = new[] { T("chAuto", "Automatycznie"), T("chL", "Lewy (MAIN)"), T("chR", "Prawy (SUB)"), T("chMix", "Oba zmiksowane") }, SelectedIndex = (int)_s.AudioChannel };
        // An empty selection (-1) is stored as the first channel value instead of an out-of-range
        // enum.
        ch.SelectionChanged += (_, _) => _s.AudioChannel = (CwDecoder.Core.Settings.AudioChannel)Math.Max(0, ch.SelectedIndex);
        var cat = new CheckBox { Content = T("catOn", "Odczytuj częstotliwość i tryb z radia (CAT)"), IsChecked = _s.RigEnabled };
        cat.IsCheckedChanged += (_, _) => _s.RigEnabled = cat.IsChecked == true;
        // The list order must match the RigBackend numbering, since the selected index is cast
        // straight to that enum; elsewhere than Windows only the first entry exists.
        var backends = OperatingSystem.IsWindows() ? new[] { "Hamlib (rigctld)", "OmniRig" } : new[] { "Hamlib (rigctld)" };
        // A stored backend past the list end is shown as the last entry; the setting itself only
        // changes if the user picks something.
        var be = new ComboBox { ItemsSource = backends, SelectedIndex = Math.Min((int)_s.RigBackend, backends.Length - 1), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        be.SelectionChanged += (_, _) => _s.RigBackend = (CwDecoder.Core.RigBackend)Math.Max(0, be.SelectedIndex);
        _pages.Add((T("p2", "Twoje radio"),
            Col(
                Text(T("p2a", "Wybierz wejście dźwięku, do którego podłączone jest radio (zwykle „USB Audio CODEC” albo karta radia). Bez tego nasłuch nie ruszy."), 14),
                Labeled(T("dev", "Wejście dźwięku"), dev),
                Labeled(T("ch", "Kanał (radia z dwoma odbiornikami: lewy = MAIN, prawy = SUB)"), ch),
                cat,
                Labeled(T("backend", "Sterownik radia (CAT)"), be),
                Text(T("p2b", "Program tylko ODCZYTUJE częstotliwość i tryb. Zmienia ją wyłącznie po kliknięciu „Dostrój”, jeśli włączysz to w ustawieniach."), 12, 0.7)),
            null));

        // 3) wydajność → model (pomiar już dzieje się w tle, w App — tu czekamy na niego i go pokazujemy)
        TextBlock hw = Text(T("hwWait2", "mierzę wydajność komputera… (ok. 20–60 s; także ile stacji naraz)"));
        var again = new Button { Content = T("hwAgain", "Zmierz ponownie"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Padding = new Thickness(14, 4) };
        // Disables re-measuring while it waits, then describes the saved profile. A failed or
        // faulted wait is swallowed, so a missing or unparseable profile shows the failure text
        // instead of an error.
        async void ShowHw()
        {
            again.IsEnabled = false; hw.Text = T("hwWait2", "mierzę wydajność komputera… (ok. 20–60 s; także ile stacji naraz)");
            try { await _ctx.WaitModel(); } catch { }
            var p = CwDecoder.Core.HardwareProfile.Parse(_s.HwProfile);
            hw.Text = p is null ? T("hwFail", "pomiar się nie udał — program wybierze model przy nasłuchu")
                                : ModelText.Verdict(p, _s.Accel) + "\n" + ModelText.MultiVerdict(p, _s.Accel) + "\n" + HwWhen(p);
            // The blocked-GPU note takes precedence over the busy-GPU note, and neither appears
            // when no GPU is available.
            if (_s.GpuBlocked && CwDecoder.Core.CwNet.GpuAvailable) hw.Text += "\n" + ModelText.GpuBlockedNote;
            else if ((CwDecoder.Core.HardwareProfile.Parse(_s.HwProfile)?.GpuBusy ?? false) && CwDecoder.Core.CwNet.GpuAvailable) hw.Text += "\n" + ModelText.GpuBusyNote;
            again.IsEnabled = true;
        }
        _pages.Add((T("p3", "Wydajność komputera i model"),
            Col(
                Text(T("p3a", "Program mierzy raz, ile kosztuje analiza na żywo na tym komputerze, i dobiera model dla najlepszej jakości: Max (najdokładniejszy) albo Eko (lżejszy). Wynik jest zapamiętany — kolejne uruchomienia bez pomiaru.")),
                new Border { Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.Parse("#1E3D30")), Child = hw },
                again,
                Text(T("p3b", "Model zmienisz też jednym kliknięciem w znacznik modelu w pasku stanu (na dole okna, po prawej)."), 12, 0.7)),
            ShowHw));
        // Starts a fresh measurement, then reuses ShowHw, which waits on the context again and
        // redraws from the newly saved profile.
        again.Click += async (_, _) =>
        {
            again.IsEnabled = false; hw.Text = T("hwWait2", "mierzę wydajność komputera… (ok. 20–60 s; także ile stacji naraz)");
            try { await _ctx.Remeasure(); } catch { }
            ShowHw();
        };

        // 4) spoty i QRZ
        var spots = new CheckBox { Content = T("spotsOn", "Włącz spoty (podpowiedzi znaków z sieci DX)"), IsChecked = _s.SpotsEnabled };
        spots.IsCheckedChanged += (_, _) => _s.SpotsEnabled = spots.IsChecked == true;
        var qu = new TextBox { Text = _s.QrzUser, MaxLength = 64, Watermark = T("qrzUser", "login QRZ") };
        var qp = new TextBox { PasswordChar = '•', MaxLength = 128, Watermark = T("qrzPass", "hasło QRZ (zapisane zaszyfrowane, tylko na tym komputerze)") };
        var qrz = new CheckBox { Content = T("qrzOn", "Włącz QRZ.com (Twoje konto)"), IsChecked = _s.QrzEnabled };
        // Both login boxes follow the QRZ check box; called once below because the change handler
        // does not fire for the initial state.
        void QrzSwitch() { qu.IsEnabled = qp.IsEnabled = qrz.IsChecked == true; }
        qrz.IsCheckedChanged += (_, _) => { _s.QrzEnabled = qrz.IsChecked == true; QrzSwitch(); };
        qu.TextChanged += (_, _) => _s.QrzUser = qu.Text ?? "";
        // The box always starts empty and only non-empty input is stored, protected; clearing the
        // box leaves the earlier stored password as it was.
        qp.TextChanged += (_, _) => { if (!string.IsNullOrEmpty(qp.Text)) _s.QrzPasswordProtected = Secret.Protect(qp.Text!); };
        QrzSwitch();
        _pages.Add((T("p4", "Spoty i QRZ — po co?"),
            Col(
                Text(T("p4a", "Spoty to zgłoszenia stacji słyszanych przez innych (DX Cluster, POTA, SOTA). Program podpowiada z nich znak stacji na Twojej częstotliwości — zawsze tylko podpowiedź, wpisujesz kliknięciem.")),
                spots,
                Text(T("p4b", "QRZ.com odsiewa fałszywe znaki (sprawdza, czy taki znak istnieje) i podpowiada imię, QTH i lokator. Wymaga Twojego konta; wersja darmowa daje niewiele.")),
                qrz, qu, qp,
                Text(T("p4c", "Oba są opcjonalne — dekoder działa bez nich."), 12, 0.7)),
            null));

        // 5) pomoc w nauce
        var help = new CheckBox { Content = T("helpOn", "Chcę pomagać — proponuj wysłanie poprawionych fragmentów"), IsChecked = !_s.HelpOptOut };
        var thanks = new CheckBox { Content = T("thanksOn", "Podpisz mnie w podziękowaniach w programie"), IsChecked = _s.HelpThanks };
        var name = new TextBox { Text = _s.HelpName, MaxLength = 60, Watermark = T("thanksName", "jak podpisać, np. DORRARO Marek") };
        help.IsCheckedChanged += (_, _) => _s.HelpOptOut = help.IsChecked != true;
        thanks.IsCheckedChanged += (_, _) => { _s.HelpThanks = thanks.IsChecked == true; name.IsEnabled = _s.HelpThanks; };
        name.TextChanged += (_, _) => _s.HelpName = name.Text ?? "";
        // Sets the initial enabled state, since the thanks handler only runs on a change.
        name.IsEnabled = _s.HelpThanks;
        _pages.Add((T("p5", "Pomóż ulepszać dekoder"),
            Col(
                Text(T("p5a", "Dekoder uczy się na prawdziwych łącznościach. Gdy poprawisz słowa w odczycie, program zaproponuje wysłanie fragmentu z dźwiękiem do nauki sieci — bez Twoich danych. Możesz też zaznaczyć, co słychać (kilka stacji, słaby sygnał, zakłócenia).")),
                help, thanks, name,
                Text(T("p5b", "Szczegóły i prywatność: Ustawienia → Nagrania do nauki."), 12, 0.7)),
            null));

        // 6) finał
        _pages.Add((T("p6", "Gotowe!"),
            Col(
                Text(T("p6a", "Program jest ustawiony. Kliknij „Nasłuch” na górnym pasku, a potem kliknij stację na wodospadzie.")),
                LinkButton(T("tutorial", "Pokaż samouczek (1 minuta)"), () => _ctx.ShowTutorial = true),
                LinkButton(T("radioGuide", "Jak stroić radio, żeby dekoder czytał najlepiej"), () => _ctx.ShowRadioGuide = true),
                LinkButton(T("coffee", "Postaw kawę ☕ — wesprzyj rozwój programu"), () => _ctx.OpenSupport = true),
                Text(T("p6b", "73 i miłego nasłuchu — DORRARO"), 12, 0.7)),
            null));
    }

    /// <summary>
    /// Runs the given action, which sets a request flag on the shared context, and then closes the
    /// wizard at once.
    /// </summary>
    private Button LinkButton(string t, Action a)
    {
        var b = new Button { Content = t, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, Padding = new Thickness(12, 9) };
        b.Click += (_, _) => { a(); Close(); };
        return b;
    }

    /// <summary>
    /// Returns an empty string when the stored time does not parse. The stored time is read as UTC
    /// with minute precision. A measurement counts as fresh if it is no earlier than one minute
    /// before process start: a process starting at 12:00:30 UTC has a cutoff of 11:59:30, so a
    /// stored 11:59 still counts as made this session, while 11:58 shows as a saved local time.
    /// </summary>
    private static string HwWhen(CwDecoder.Core.HardwareProfile p)
    {
        if (!DateTime.TryParseExact(p.MeasuredUtc, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)) return "";
        var start = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
        return t >= start.AddMinutes(-1) ? T("hwNow", "Zmierzone przed chwilą — w tle, od startu programu.")
            : string.Format(T("hwSaved", "Zmierzone {0} i zapamiętane. „Zmierz ponownie” — po zmianie sprzętu."),
                t.ToLocalTime().ToString("d.MM.yyyy HH:mm"));
    }
}
