/*
 * Shows the previous session's crash report and sends it to the author. The constructor reads the
 * crash marker and a log tail once and lays out the form. Every edit, radio change or consent
 * change calls Refresh, which rebuilds the preview with Report, the same builder Send uses, so the
 * preview always matches what goes out. Send asks the collector how reports are accepted. It then
 * posts the report, queues it on disk on refusal, or routes it through the author's contact form.
 * Flags for busy, done, queued and site-down drive which buttons stay enabled afterwards.
 */
using Avalonia.Input.Platform;

namespace CwDecoder.App;

// Okno wywróconej poprzedniej sesji: podgląd dokładnie tego, co wyjdzie,
// wpisanie/odmówienie podpisu, wysyłka (serwer albo kolejka na dysk).
public sealed class CrashReportWindow : Avalonia.Controls.Window
{
    const string Sect = "CrashReportWindow";
    /// <summary>
    /// Looks up a localized string in this window's section, with the Polish text as the fallback.
    /// </summary>
    string T(string key, string def) => App.Lang.Get(Sect, key, def);

    readonly string _marker, _log;
    readonly Avalonia.Controls.TextBox _what = new() { MaxLength = 1000, AcceptsReturn = true,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 64 }, _sign = new() { MaxLength = 40 }, _mail = new() { MaxLength = 80 };
    readonly Avalonia.Controls.RadioButton _anon, _signed;
    readonly Avalonia.Controls.StackPanel _signBox = new() { Spacing = 6, IsVisible = false };
    readonly Avalonia.Controls.CheckBox _consent;
    readonly Avalonia.Controls.SelectableTextBlock _preview = new()
        { FontFamily = new Avalonia.Media.FontFamily("Consolas, Menlo, monospace"), FontSize = 11,
          TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly Avalonia.Controls.Button _send, _contact;
    /// <summary>
    /// Created once per window, so the report body, the queue file id, the clipboard text and the
    /// contact-form subject all carry the same ticket.
    /// </summary>
    readonly string _ticket = Core.Samples.CrashReport.NewTicket();
    readonly Avalonia.Controls.TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        FontSize = 12, IsVisible = false };
    /// <summary>
    /// _busy blocks both buttons while a send awaits. _done means the report was sent or saved, so
    /// Send stays off. _queued means it sits on disk. _siteDown disables the contact button for
    /// good.
    /// </summary>
    bool _busy, _done, _queued, _siteDown;
    /// <summary>
    /// Assigned in the constructor; ShotQueued and Send relabel it after the report is stored.
    /// </summary>
    Avalonia.Controls.Button _closeBtn = null!;

    public CrashReportWindow(string marker)
    {
        _marker = marker;
        // The marker's first line holds the crash time; if it does not parse, the current time is
        // used for both the log tail and the intro text.
        var markerTime = DateTime.TryParse(marker.Split('\n')[0], out var mt) ? mt : DateTime.Now;
        // Read once here and reused by every preview rebuild and every send, so the text shown and
        // the text sent come from the same log snapshot.
        _log = Core.Samples.CrashReport.LogTail(Core.Settings.AppLog.Folder, markerTime, 400);
        Title = T(Sect, "Raport awarii");
        WindowLook.Apply(this);
        Width = 640; Height = 640; MinHeight = 420;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;

        _anon = new() { GroupName = "kto", IsChecked = true, Content = T("anon", "Anonimowo (tylko losowy numer instalacji)") };
        _signed = new Avalonia.Controls.RadioButton { GroupName = "kto", Content = T("signed", "Podpisz raport") };
        _consent = new Avalonia.Controls.CheckBox { Content = new Avalonia.Controls.TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12,
            Text = T("consent",
                "Zgadzam się, by N0CALL (autor programu) użył podpisu i e-maila wyłącznie do obsługi tego raportu. " +
                "Dane nie są przekazywane dalej; usunięcie — na prośbę: kontakt@author.example.")
        } };
        _signBox.Children.Add(Label(T("sign", "Podpis (znak albo imię)"))); _signBox.Children.Add(_sign);
        _signBox.Children.Add(Label(T("mail", "E-mail, jeśli chcesz odpowiedzi"))); _signBox.Children.Add(_mail);
        _signBox.Children.Add(_consent);

        var body = new Avalonia.Controls.StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(22, 18) };
        body.Children.Add(new Avalonia.Controls.TextBlock
            { Text = T("title", "Program ostatnio się wywrócił"), FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        body.Children.Add(new Avalonia.Controls.TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = .85,
            Text = string.Format(System.Globalization.CultureInfo.CurrentUICulture, T("intro",
                "{0} program zakończył się błędem. Możesz wysłać autorowi raport — pomoże znaleźć i naprawić " +
                "przyczynę. Poniżej dokładnie to, co pójdzie: bez Twojego znaku, lokatora, adresów e-mail i " +
                "nazwy użytkownika komputera."), markerTime.ToString("g", System.Globalization.CultureInfo.CurrentUICulture))
        });
        body.Children.Add(Label(T("what", "Co robiłeś, kiedy się wywróciło? (jeśli chcesz)")));
        body.Children.Add(_what);
        body.Children.Add(_anon); body.Children.Add(_signed);
        body.Children.Add(_signBox);
        body.Children.Add(Label(T("preview", "Co zostanie wysłane")));
        var scroll = new Avalonia.Controls.ScrollViewer { Content = body };
        var previewBox = new Avalonia.Controls.Border
        {
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2A2E36")), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 6), Margin = new Avalonia.Thickness(22, 0, 22, 0),
            Child = new Avalonia.Controls.ScrollViewer { Content = _preview }
        };

        _send = new Avalonia.Controls.Button { Content = T("send", "Wyślij raport"), Classes = { "green" }, IsDefault = true, MinWidth = 130 };
        _contact = new Avalonia.Controls.Button { Content = T("sendContact", "Wyślij raport i napisz do autora"), MinWidth = 130 };
        Avalonia.Controls.ToolTip.SetTip(_contact,
            T("sendContactTip", "Wysyła raport, kopiuje do schowka krótki opis z numerem zgłoszenia i otwiera formularz kontaktu na stronie autora. W adresie jest tylko numer zgłoszenia."));
        var close = _closeBtn = new Avalonia.Controls.Button { Content = T("dontSend", "Nie wysyłaj"), IsCancel = true, MinWidth = 110 };
        close.Click += (_, _) => Close();
        _send.Click += async (_, _) => await Send(close, false);
        _contact.Click += async (_, _) => await Send(close, true);
        var buttons = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(22, 8, 22, 16), Spacing = 6 };
        buttons.Children.Add(_status);
        buttons.Children.Add(new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { _contact, _send, close } });

        var panel = new Avalonia.Controls.DockPanel();
        // Scroll and buttons are docked, and previewBox is added last, so as the DockPanel's last
        // child it fills whatever height remains between them.
        Avalonia.Controls.DockPanel.SetDock(scroll, Avalonia.Controls.Dock.Top); // pasek przyklejony do góry
        Avalonia.Controls.DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
        scroll.MaxHeight = 330;
        panel.Children.Add(scroll); panel.Children.Add(buttons); panel.Children.Add(previewBox);
        Content = panel;

        // Every input that Report reads triggers a rebuild, keeping the preview exact.
        foreach (var t in new[] { _what, _sign, _mail })
            t.TextChanged += (_, _) => Refresh();
        _signed.IsCheckedChanged += (_, _) => Refresh();
        _consent.IsCheckedChanged += (_, _) => Refresh();
        Refresh();
        App.Lang.SaveIfChanged();
    }

    // Otwiera formularz kontaktu na stronie autora; opis idzie przez schowek.
    async System.Threading.Tasks.Task OpenContact(bool sent, bool full = false)
    {
        var pl = IsPolish;
        // Zgłoszenie na stronie idzie tylko z numerem — opis trafia do schowka.
        // Gdy serwer nie przyjmuje raportów, do schowka idzie też cały raport
        // (z krótszym dziennikiem).
        var contact = Core.Samples.CrashReport.ContactText(_ticket, AppInfo.Version, _marker, Secrets(), pl);
        // Used when the server accepts reports only through the form, or when the report was
        // queued: the description and a report with a 60-line log tail are appended, so the
        // clipboard carries the whole report.
        if (full)
            contact = contact + (_what.Text ?? "").Trim() + "\n\n"
                + Report(Core.Samples.CrashReport.TailLines(_log, 60));
        // With no clipboard available the copy is skipped, but the form still opens.
        if (Clipboard is { } cb)
            await cb.SetTextAsync(contact);
        Say(full
            ? T("formOnly", "Raporty awarii przyjmujemy teraz przez formularz kontaktu. " +
                            "Raport jest w schowku: w formularzu kliknij „Wklej opcjonalny opis ze schowka” albo Ctrl+V.")
            : (sent ? T("sent", "Dziękujemy! Raport dotarł do autora.") + " " : "") +
              T("clipboard", "Opis błędu jest w schowku: w formularzu kliknij „Wklej opcjonalny opis ze schowka” albo Ctrl+V."));
        Core.Settings.AppLog.Add("awaria",
            "formularz kontaktu (" + _ticket + (full ? ", cały raport" : "") + ")");
        // The URL carries only the ticket; all descriptive text travels through the clipboard.
        if (Launcher is { } l)
            await l.LaunchUriAsync(new Uri(ContactUrl(_ticket, pl)));
    }

    internal static bool IsPolish => App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase);
    internal static string ContactUrl(string ticket, bool pl)
    {
        // Zgłoszenie: numer + nazwa programu i zdarzenie (bez opisu — ten idzie schowkiem).
        string subject = pl ? "CW Dekoder: awaria " + ticket : "CW Decoder: crash " + ticket;
        // The subject is percent-escaped, so spaces and the colon of a subject such as "CW
        // Decoder: crash " plus the ticket become safe in the query string.
        return App.Settings.HelpAuthorUrl + (pl ? "kontakt/" : "en/contact/")
            + "?your-subject=" + Uri.EscapeDataString(subject);
    }

    static Avalonia.Controls.TextBlock Label(string t) => new()
        { Text = t, FontSize = 12, Opacity = .85, Margin = new Avalonia.Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Both the radio and the consent box are required; without consent the signature and e-mail
    /// are passed as null, so they leave both the preview and the sent report.
    /// </summary>
    bool Signed => _signed.IsChecked == true && _consent.IsChecked == true;

    // Wartości z ustawień, które użytkownik mógł wpisać — redaguj je także
    // w logu, nie tylko sztywne znaczniki.
    internal static IEnumerable<(string, string)> Secrets()
    {
        var s = App.Settings;
        yield return (s.MyCall, "<znak>"); yield return (s.MyGrid, "<lokator>");
        yield return (s.QrzUser, "<qrz>"); yield return (s.HelpName, "<podpis>");
        yield return (Environment.UserName, "<użytkownik>");
    }

    string Report(string? log = null) => Core.Samples.CrashReport.Build(
        _marker, log ?? _log, System.Runtime.InteropServices.RuntimeInformation.OSDescription
        + " (" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + ")",
        Engine.HelpSender.InstallId, _what.Text ?? "", Signed ? _sign.Text : null, Signed ? _mail.Text : null, Secrets(),
        _ticket);

    void Refresh()
    {
        _signBox.IsVisible = _signed.IsChecked == true;
        _preview.Text = Report();
        // Send needs no pending send, no earlier success or queueing, and either anonymity or
        // given consent.
        _send.IsEnabled = !_busy && !_done && (_signed.IsChecked != true || _consent.IsChecked == true);
        // Unlike Send, contact stays enabled after _done so the form can still be opened; only an
        // unreachable site turns it off.
        _contact.IsEnabled = !_busy && !_siteDown && (_signed.IsChecked != true || _consent.IsChecked == true);
    }

    /// <summary>
    /// An empty message hides the status line.
    /// </summary>
    void Say(string t) { _status.Text = t; _status.IsVisible = t.Length > 0; }

    // Czy strona autora odpowiada: jeśli tak, przycisk prowadzi do formularza;
    // jeśli nie, przycisk gaśnie, a dymek mówi, że raport czeka na dysku.
    void ShowSite(bool up)
    {
        // When the site answers, the button is relabelled to send through the form, and its state
        // is left unchanged.
        if (up)
        {
            _contact.Content = T("viaForm", "Wyślij przez formularz");
            Avalonia.Controls.ToolTip.SetTip(_contact, T("viaFormTip",
                "Kopiuje raport (z krótszym dziennikiem) do schowka i otwiera formularz kontaktu na stronie autora."));
            return;
        }
        _siteDown = true;
        Avalonia.Controls.ToolTip.SetTip(_contact, T("siteDown",
            "Strona autora też teraz nie odpowiada (brak internetu?). Raport czeka na dysku."));
        // Lets the explanation tooltip appear even though Refresh has now disabled the button.
        Avalonia.Controls.ToolTip.SetShowOnDisabled(_contact, true);
    }

    // Raport już czeka w kolejce na dysku — nie każemy wysyłać go drugi raz.
    internal void ShotQueued(bool siteUp)
    {
        _done = _queued = true;
        _closeBtn.Content = T("close", "Zamknij");
        Say(T("queued", "Serwer chwilowo nie przyjmuje raportów. " +
            "Raport czeka na dysku, program wyśle go sam przy następnym uruchomieniu."));
        ShowSite(siteUp);
        Refresh();
    }

    async System.Threading.Tasks.Task Send(Avalonia.Controls.Button close, bool contact)
    {
        // Refresh runs after _busy is set, so both buttons are disabled before the first await and
        // a double click cannot start a second send.
        _busy = true; Refresh(); Say(T("sending", "Wysyłam…"));
        try
        {
            // The collector's settings are fetched on every click, so a switch to form-only
            // delivery takes effect without a restart.
            var c = await Engine.HelpSender.CollectorAsync(default);
            // The id joins a UTC timestamp (yyyyMMdd_HHmmss), the install id and the ticket; the
            // same id names both the upload and any queued file.
            var id = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Engine.HelpSender.InstallId}_{_ticket}";
            // Serwer nakazał tylko formularz (crash_form): raport idzie przez
            // formularz kontaktu.
            if (!_done && c.CrashForm)
            {
                Core.Settings.AppLog.Add("awaria", "serwer: raporty awarii tylko formularzem");
                await OpenContact(sent: false, full: true);
                return;
            }
            // After a success or a queue, Send is disabled, so only the contact button reaches
            // this branch. It opens the form with the full report only if it was queued, and it
            // thanks the user only if it was delivered.
            if (_done)
            {
                // Raport już dotarł; drugi przycisk tylko otwiera formularz.
                if (contact)
                    await OpenContact(sent: !_queued, _queued);
                return;
            }
            // A null result means the server accepted the report; any other value is the error
            // text, which is logged.
            var err = await Core.Samples.CrashReport.SendAsync(
                Engine.HelpSender.Http, c, id, Report(), Engine.HelpSender.UserAgent);
            Core.Settings.AppLog.Add("awaria", err is null ? "raport wysłany (" + id + ")" : "raport: " + err + " — czeka na dysku");
            _done = true;
            // Po zapisaniu raportu „Nie wysyłaj” to zwykłe „Zamknij”.
            _closeBtn.Content = T("close", "Zamknij");
            if (err is null)
                Say(T("sent", "Dziękujemy! Raport dotarł do autora."));
            else
            {
                // Serwer odrzucił raport — zostaje na dysku do następnego uruchomienia.
                Core.Samples.CrashReport.SavePending(App.DataDir, id, Report());
                _queued = true;
                Say(T("queued", "Serwer chwilowo nie przyjmuje raportów. Raport czeka na dysku, program wyśle go sam przy następnym uruchomieniu."));
                // Only the plain send path probes the site; the contact path opens the form right
                // after anyway.
                if (!contact)
                    ShowSite(await Engine.HelpSender.SiteReachableAsync());
            }
            if (contact)
                await OpenContact(sent: err is null && !_queued, _queued);
        }
        catch (Exception ex) { App.LogError("awaria", ex); Say(App.Tc(ex.Message)); }
        finally { _busy = false; Refresh(); }
    }
}
