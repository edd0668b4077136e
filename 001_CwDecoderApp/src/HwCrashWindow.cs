/*
 * Shows a window after a failed graphics-card performance test and lets the user send an error
 * report by choice. The constructor builds two reports once, with the same ticket: a full one with
 * up to 400 log lines, shown in the preview and sent to the server, and a shorter one with only
 * the last 60 of those lines for the contact form. Send asks the collector which route to use and
 * then either sends directly, saves the report to disk when the server refuses it, or hands off to
 * ViaForm. ViaForm copies the text to the clipboard and opens the contact page. Closing the window
 * saves the "do not show again" choice, which Wanted later reads.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Samples;
using CwDecoder.App.Engine;

namespace CwDecoder.App;

/// <summary>
/// Okno pokazywane po awarii testu wydajności karty graficznej; raport błędu wysyła
/// dopiero po kliknięciu (checkbox „nie pokazuj ponownie” wyłącza okno).
/// </summary>
public sealed class HwCrashWindow : Window
{
    const string Sect = "HwCrashWindow";
    readonly string _report;
    readonly CheckBox _noAsk;
    readonly Button _send, _form, _close;
    readonly TextBlock _status;
    /// <summary>
    /// Set once Send has reached a final outcome (sent or queued on disk), so the send button stays
    /// disabled and the report goes out only once.
    /// </summary>
    bool _done;
    readonly string _ticket;
    readonly string _marker;
    readonly string _formReport;

    string T(string key, string def) => App.Lang.Get(Sect, key, def);
    static string Tc(string key, string def) => App.Lang.Get("CrashReportWindow", key, def);

    public HwCrashWindow(string marker)
    {
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, MinHeight = 18 };
        _ticket = CrashReport.NewTicket();
        // Only the first line of the marker is read as a timestamp, to pick log entries from the
        // failed test onward; if it does not parse, the current time is used instead.
        DateTime since = DateTime.TryParse(marker.Split('\n')[0], out var st) ? st : DateTime.Now;
        _marker = marker;
        var tail = CrashReport.LogTail(AppLog.Folder, since, 400);
        var sys = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})";
        _report = CrashReport.Build(marker, tail, sys, HelpSender.InstallId, "", null, null, CrashReportWindow.Secrets(), _ticket);
        // The form report reuses the same tail cut down to 60 lines, so the text pasted into the
        // web form stays short but carries the same ticket and system line as the full report.
        _formReport = CrashReport.Build(marker, CrashReport.TailLines(tail, 60), sys, HelpSender.InstallId, "", null, null, CrashReportWindow.Secrets(), _ticket);

        Title = T(Sect, "");
        WindowLook.Apply(this);
        Width = 600;
        Height = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var tt = new StackPanel { Spacing = 8, Margin = new Thickness(22, 18, 22, 6) };
        tt.Children.Add(new TextBlock
            { Text = T("title", "Błąd podczas testu wydajności"), FontSize = 18, FontWeight = FontWeight.SemiBold });
        tt.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = string.Format(CultureInfo.CurrentUICulture, T("intro",
                "Podczas testu wydajności karty graficznej ({0}) wystąpił błąd — najpewniej w " +
                "sterowniku karty. Program działa dalej: wszystko liczy procesor. Po " +
                "aktualizacji sterownika program sam spróbuje karty ponownie."), ModelSelector.GpuName())
        });
        tt.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Opacity = 0.85, Text = T("report",
                "Raport pomoże autorowi znaleźć przyczynę. Pójdzie anonimowo i tylko po " +
                "kliknięciu „Wyślij raport błędu”: dziennik bez Twojego znaku, lokatora, adresów " +
                "e-mail i nazwy użytkownika komputera.")
        });
        tt.Children.Add(new TextBlock
        {
            Text = Tc("preview", "Co zostanie wysłane"),
            FontSize = 12, Opacity = 0.85, Margin = new Thickness(0, 4, 0, 0)
        });
        // Shows exactly the full report text that Send transmits, selectable so the user can copy
        // parts of it.
        var box = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#2A2E36")), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 6), Margin = new Thickness(22, 0),
            Child = new ScrollViewer
            {
                Content = new SelectableTextBlock
                {
                    Text = _report, FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap
                }
            }
        };
        _noAsk = new CheckBox { Content = T("noAsk", "Nie pokazuj ponownie"), VerticalAlignment = VerticalAlignment.Center };
        _send = new Button { Content = T("send", "Wyślij raport błędu"), Classes = { "green" }, IsDefault = true, MinWidth = 150 };
        _close = new Button { Content = Tc("close", "Zamknij"), IsCancel = true, MinWidth = 110 };
        // Hidden at first; Send shows it only after a failed upload when the site is reachable,
        // and it then offers the form route with the shortened report.
        _form = new Button { Content = Tc("viaForm", "Wyślij przez formularz"), MinWidth = 150, IsVisible = false };
        ToolTip.SetTip(_form, Tc("viaFormTip", "Kopiuje raport (z krótszym dziennikiem) do schowka i otwiera formularz kontaktu na stronie autora."));
        _form.Click += async (_, _) => await ViaForm(false);
        _close.Click += (_, _) => Close();
        _send.Click += async (_, _) => await Send();
        // „Zamknij" i „Nie pokazuj ponownie”: przy zamknięciu okna utrwal wybór
        Closing += (_, _) =>
        {
            if (_noAsk.IsChecked == true)
            {
                App.Settings.HwCrashNoAsk = true;
                try { App.Settings.Save(); } catch { }
                AppLog.Add("awaria", "okno błędu testu wydajności: „Nie pokazuj ponownie”");
            }
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(_form);
        bar.Children.Add(_send);
        bar.Children.Add(_close);
        var footer = new DockPanel();
        DockPanel.SetDock(bar, Dock.Right);
        footer.Children.Add(bar);
        footer.Children.Add(_noAsk);
        var foot = new StackPanel { Spacing = 6, Margin = new Thickness(22, 8, 22, 16) };
        foot.Children.Add(_status);
        foot.Children.Add(footer);
        // The order matters: the top and bottom panels are docked first, and the preview box,
        // added last, fills the space between them.
        var root = new DockPanel();
        DockPanel.SetDock(tt, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(tt);
        root.Children.Add(foot);
        root.Children.Add(box);
        Content = root;
        App.Lang.SaveIfChanged();
    }

    async Task Send()
    {
        _send.IsEnabled = false;
        _status.Text = Tc("sending", "Wysyłam…");
        try
        {
            var coll = await HelpSender.CollectorAsync();
            // The id combines a UTC timestamp, the install id and the ticket; the same id names
            // the file on disk when the upload fails.
            var id = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{HelpSender.InstallId}_{_ticket}";
            // When the collector wants crash reports through the form, nothing is uploaded and
            // _done stays false, so the finally block re-enables the send button.
            if (coll.CrashForm) { await ViaForm(true); return; }
            var err = await CrashReport.SendAsync(HelpSender.Http, coll, id, _report, HelpSender.UserAgent);
            AppLog.Add("awaria", err == null ? "raport błędu testu wydajności wysłany (" + id + ")" : "raport: " + err + " — czeka na dysku");
            // Set before the result is checked, so a report queued on disk also counts as handled
            // and is not offered for sending again.
            _done = true;
            if (err == null)
            {
                _status.Text = Tc("sent", "Dziękujemy! Raport dotarł do autora.");
            }
            else
            {
                CrashReport.SavePending(App.DataDir, id, _report);
                _status.Text = Tc("queued", "Serwer chwilowo nie przyjmuje raportów. Raport czeka na dysku, program wyśle go sam przy następnym uruchomieniu.");
                // The form button appears only if the site answers, since the form route needs the
                // contact page to load.
                _form.IsVisible = await HelpSender.SiteReachableAsync();
            }
        }
        catch (Exception ex)
        {
            App.LogError("awaria", ex);
            _status.Text = App.Tc(ex.Message);
        }
        finally { _send.IsEnabled = !_done; }
    }

    /// <summary>
    /// The serverSays flag only picks the status text: true when the collector demanded the form
    /// route, false when the user chose it after a failed upload.
    /// </summary>
    async Task ViaForm(bool serverSays)
    {
        var pl = CrashReportWindow.IsPolish;
        // formularz dostaje raport ze skróconym dziennikiem
        var ct = CrashReport.ContactText(_ticket, AppInfo.Version, _marker, CrashReportWindow.Secrets(), pl)
                 + "\n\n" + _formReport;
        // Without a clipboard the text is not copied, but the status message and the contact page
        // still follow.
        if (Clipboard is { } cb) await cb.SetTextAsync(ct);
        _status.Text = serverSays
            ? Tc("formOnly", "Raporty awarii przyjmujemy teraz przez formularz kontaktu. Raport jest w schowku: w formularzu kliknij „Wklej opcjonalny opis ze schowka” albo Ctrl+V.")
            : Tc("clipboard", "Opis błędu jest w schowku: w formularzu kliknij „Wklej opcjonalny opis ze schowka” albo Ctrl+V.");
        AppLog.Add("awaria", "formularz kontaktu (" + _ticket + ", cały raport)");
        // The contact URL carries the same ticket as the pasted text, so the form entry and the
        // report can be matched.
        if (Launcher is { } l) await l.LaunchUriAsync(new Uri(CrashReportWindow.ContactUrl(_ticket, pl)));
    }

    /// <summary>Czy użytkownik nie wyłączył tego okna („Nie pokazuj ponownie”).</summary>
    public static bool Wanted => !App.Settings.HwCrashNoAsk;
}
