using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Engine;
using Avalonia.Input.Platform;

namespace CwDecoder.App;

/// <summary>Miękki wniosek o „status testerski” — zwykły limit bez zmian; gdy operator doda
/// instalację do listy (i program ją zobaczy), wyższy limit pojawi się sam.</summary>
public sealed class TesterRequestWindow : Window
{
    /// <summary>
    /// Every text in this window is looked up through T, which passes this section name, a key and
    /// the Polish default to App.Lang.Get.
    /// </summary>
    private const string Sect = "TesterRequestWindow";
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    private readonly TextBox _call, _mail, _msg;
    private readonly CheckBox _consent;
    private readonly Button _send;
    private readonly TextBlock _status;
    /// <summary>
    /// _busy is true only while Send runs. _done turns true after a successful request and is never
    /// reset, so the send button stays disabled for the rest of this window's life.
    /// </summary>
    private bool _busy, _done;

    public TesterRequestWindow()
    {
        Title = T(Sect, "");
        WindowLook.Apply(this);
        Width = 480; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var p = new StackPanel { Spacing = 8, Margin = new Thickness(22, 18) };
        p.Children.Add(new TextBlock { Text = T("title", "Zostań oficjalnym testerem"), FontSize = 18, FontWeight = FontWeight.SemiBold });
        p.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .85,
            Text = T("intro", "Testerzy mają większy limit wysyłania próbek i wersję dla oficjalnych testerów. Wystarczy kliknąć „Wyślij prośbę” — program sam zobaczy, gdy dopiszemy Twój numer (przy następnej wysyłce).") });
        // Numer instalacji: anonimowa prośba bez znaku/maila jest legalna — wystarczy osobiście
        // dopisać ten numer do testerów. Dlatego widać go i można skopiować.
        var copy = new Button { Content = T("copy", "Kopiuj"), Padding = new Thickness(8, 1), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center };
        // If the window has no clipboard, the click does nothing. After a copy, the button keeps
        // showing a check mark instead of its label.
        copy.Click += async (_, _) =>
        {
            var cb = Clipboard;
            if (cb is not null) { await cb.SetTextAsync(HelpSender.InstallId); copy.Content = "✓"; }
        };
        var nid = new SelectableTextBlock { FontSize = 12, Opacity = .8, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Text = string.Format(CultureInfo.CurrentUICulture,
                T("install", "Numer Twojej instalacji: {0} (losowy, bez związku z komputerem ani osobą)"), HelpSender.InstallId) };
        // The copy button is added first and docked right, so the id text, as the last child,
        // fills the remaining width.
        var idRow = new DockPanel();
        DockPanel.SetDock(copy, Dock.Right);
        idRow.Children.Add(copy);
        idRow.Children.Add(nid);
        p.Children.Add(idRow);
        // Field puts a small label above each box. MaxLength caps what can be typed, so the
        // request never carries longer call, mail or message text.
        Field(p, T("call", "Znak (jeśli chcesz)"), _call = new TextBox { MaxLength = 20 });
        Field(p, T("mail", "E-mail do kontaktu (jeśli chcesz)"), _mail = new TextBox { MaxLength = 80 });
        Field(p, T("msg", "Kilka słów (jeśli chcesz)"), _msg = new TextBox { MaxLength = 500, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Height = 64 });
        // The consent box starts hidden. Ready shows it as soon as a call sign or e-mail is typed.
        _consent = new CheckBox { IsVisible = false,
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Text = T("consent", "Zgadzam się, by N0CALL (autor programu) użył podanego znaku i e-maila wyłącznie do obsługi tej prośby. Dane nie są przekazywane dalej; usunięcie — na prośbę: kontakt@cwdecoder.example.") } };
        p.Children.Add(_consent);

        _status = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        p.Children.Add(_status);

        _send = new Button { Content = T("send", "Wyślij prośbę"), MinWidth = 120, Classes = { "green" } };
        _send.IsDefault = true;
        var close = new Button { Content = App.Lang.G("Cancel", "Anuluj"), MinWidth = 90 };
        close.IsCancel = true;
        close.Click += (_, _) => Close();     // TYLKO zamknięcie — brak wysyłki w zdarzeniu IsCancel
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(_send);
        row.Children.Add(close);
        p.Children.Add(row);

        p.Children.Add(new SelectableTextBlock { FontSize = 11, Opacity = .6, TextWrapping = TextWrapping.Wrap,
            Text = string.Format(CultureInfo.CurrentUICulture,
                T("orMail", "Albo napisz na {0}, podając numer instalacji {1}."), "kontakt@cwdecoder.example", HelpSender.InstallId) });

        _send.Click += async (_, _) => await Send(close);
        // Only call and mail changes re-run Ready, because the message alone never requires
        // consent.
        foreach (var tb in new[] { _call, _mail }) tb.TextChanged += (_, _) => Ready();
        _consent.IsCheckedChanged += (_, _) => Ready();

        // When no request is currently allowed, the status line explains why. Ready below then
        // keeps the send button disabled.
        if (!HelpSender.CanRequest)
            Say(T("already", "Prośba już wysłana — dziękujemy! Następną można wysłać jutro."));
        // Ready runs once here so the initial button and consent state match the empty fields.
        Ready();
        Content = p;
        App.Lang.SaveIfChanged();
    }

    private static void Field(StackPanel p, string label, Control c)
    {
        p.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = .85, Margin = new Thickness(0, 4, 0, 0) });
        p.Children.Add(c);
    }

    /// <summary>
    /// True when either the call sign or the e-mail has non-whitespace text. The free message does
    /// not count as personal data.
    /// </summary>
    private bool Personal => !string.IsNullOrWhiteSpace(_call.Text) || !string.IsNullOrWhiteSpace(_mail.Text);

    /// <summary>
    /// Send is enabled only when no request is in flight, none has succeeded yet, HelpSender allows
    /// one, and either no personal data is entered or consent is ticked. Example: an e-mail is
    /// typed and consent is unticked, so the button is disabled.
    /// </summary>
    private void Ready()
    {
        _consent.IsVisible = Personal;
        _send.IsEnabled = !_busy && !_done && HelpSender.CanRequest
            && (!Personal || _consent.IsChecked == true);
    }

    /// <summary>
    /// An empty string hides the status line instead of leaving a blank gap.
    /// </summary>
    private void Say(string t) { _status.Text = t; _status.IsVisible = t.Length > 0; }

    private async Task Send(Button close)
    {
        _busy = true; Ready();
        Say(T("sending", "Wysyłam…"));
        try
        {
            // Consent is checked again at send time. Without it, call and mail go out as empty
            // strings with the personal flag false, while the message is always sent.
            var personal = Personal && _consent.IsChecked == true;
            var err = await HelpSender.RequestTesterAsync(
                personal ? _call.Text ?? "" : "", personal ? _mail.Text ?? "" : "", _msg.Text ?? "", personal);
            // A null result means success. Any other value is an error text, shown through App.Tc,
            // and the button becomes enabled again in finally so the user can retry. Exceptions
            // are logged and shown the same way.
            if (err is null)
            {
                _done = true;
                Say(T("sent", "Dziękujemy! Prośba wysłana. Gdy dopiszemy Twój numer, program pokaże to przy następnej wysyłce."));
                // After success there is nothing left to cancel, so the cancel button is
                // relabelled as a plain close button.
                close.Content = T("close", "Zamknij");
            }
            else Say(App.Tc(err));
        }
        catch (Exception e) { App.LogError("pomoc", e); Say(App.Tc(e.Message)); }
        finally { _busy = false; Ready(); }
    }
}

/// <summary>Wygląd okien: jasne tło, ciemny belka tytułu (Windows 10/11), ikona programu do
/// okna i Alt+Tab, opcjonalne dymki. Zamienia kopie w wielu plikach w jedno miejsce.</summary>
internal static class WindowLook
{
    /// <summary>
    /// The icon is cached, and _iconTried makes loading happen at most once, even when it fails, so
    /// later windows do not retry the asset.
    /// </summary>
    private static WindowIcon? _icon;
    private static bool _iconTried;

    public static WindowIcon? AppIcon
    {
        get
        {
            if (_iconTried) return _icon;
            _iconTried = true;
            // If the asset cannot be opened or parsed, the icon stays null and windows keep their
            // default icon.
            try { _icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://CwDecoder/Assets/app.ico"))); }
            catch { _icon = null; }
            return _icon;
        }
    }

    /// <summary>
    /// The HRESULT returned by DWM is ignored. Each call is best-effort.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    /// <summary>
    /// Values of the Windows DWMWINDOWATTRIBUTE enumeration: immersive dark mode, border colour,
    /// caption colour and caption text colour.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20, DwmwaBorderColor = 34, DwmwaCaptionColor = 35, DwmwaTextColor = 36;

    /// <summary>
    /// Call this before the window opens. The title bar styling hooks Opened because the native
    /// handle it needs exists only from then on.
    /// </summary>
    public static void Apply(Window w)
    {
        var ic = AppIcon;
        if (ic is not null) w.Icon = ic;
        // Tooltips stay enabled when settings are not loaded yet.
        ToolTip.SetServiceEnabled(w, App.Settings?.ShowTooltips ?? true);
        if (OperatingSystem.IsWindows())
            w.Opened += (_, _) => DarkTitle(w);
        WindowPlace.Attach(w);
    }

    /// <summary>
    /// Packs a Windows COLORREF as 0x00BBGGRR. For example, (1, 2, 3) gives 0x030201, and (0x40,
    /// 0x40, 0x40) gives 0x404040.
    /// </summary>
    private static int ColorRef(int r, int g, int b) => r | (g << 8) | (b << 16);

    private static void DarkTitle(Window w)
    {
        // Any exception from the handle lookup or the DWM calls is swallowed, so title bar styling
        // can never stop a window from opening.
        try
        {
            // Without a native handle, for example on a platform that gives none, the window keeps
            // its default title bar.
            var h = w.TryGetPlatformHandle()?.Handle ?? 0;
            if (h == 0) return;
            var on = 1;
            DwmSetWindowAttribute(h, DwmwaUseImmersiveDarkMode, ref on, sizeof(int));
            // Kolory belki tytułu: tylko Windows 11 (DWM 22000). Na 10 zostaje ciemny motyw
            // z systemową (czarną) belką — lepiej niż zawodne ustawianie.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
            var bg = ColorRef(0x40, 0x40, 0x40);      // basecolor — szary, nie czarny
            var border = ColorRef(0xA0, 0xA0, 0xA0);  // szara obwódka
            var text = ColorRef(0xE0, 0xE0, 0xE0);
            DwmSetWindowAttribute(h, DwmwaCaptionColor, ref bg, sizeof(int));
            DwmSetWindowAttribute(h, DwmwaBorderColor, ref border, sizeof(int));
            DwmSetWindowAttribute(h, DwmwaTextColor, ref text, sizeof(int));
        }
        catch { }
    }
}
