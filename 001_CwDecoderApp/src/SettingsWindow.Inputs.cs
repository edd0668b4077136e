/*
 * Builds the pieces of the settings window's pages. Each input factory creates a control preloaded
 * with the current value and adds a closure to the shared _apply list that writes the control's
 * value back through its setter, so nothing is stored until those closures run. Row lays out a
 * label, the control and an optional note, then appends them to the current page container _cur,
 * which also receives the help, tester and queue rows. Static helpers build clickable link
 * controls, list serial ports with readable names, and cache native-language labels, which
 * WarmLangLabels can fill on a background thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HelpSender = CwDecoder.App.Engine.HelpSender;

namespace CwDecoder.App;

public sealed partial class SettingsWindow : Window
{
    /// <summary>PayPal "Donate" pill button; a left click opens the donation page.</summary>
    internal static Border DonateButton(Control owner)
    {
        var btn = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FFC439")),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(22, 3),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Donate", FontSize = 14, FontWeight = FontWeight.Bold, FontStyle = FontStyle.Italic,
                        Foreground = new SolidColorBrush(Color.Parse("#253B80")), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "PayPal", FontSize = 9.5, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, -2, 0, 0),
                        Foreground = new SolidColorBrush(Color.Parse("#179BD7")), HorizontalAlignment = HorizontalAlignment.Center },
                },
            },
        };
        ToolTip.SetTip(btn, "https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID");
        // InitialPressMouseButton is the button that started the press, so right and middle clicks
        // are ignored. When the owner has no top level yet, the launcher is null and the click
        // does nothing.
        btn.PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            var l = TopLevel.GetTopLevel(owner)?.Launcher;
            if (l != null) await l.LaunchUriAsync(new Uri("https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID"));
        };
        return btn;
    }

    /// <summary>QR code (support page by default) drawn with QRCoder; a left click opens the link.</summary>
    internal static Control SupportQr(Control owner, int size, string? url = null)
    {
        // A null url falls back to MainWindow.SupportUrl. The same value feeds the QR data, the
        // tooltip and the click target.
        url ??= MainWindow.SupportUrl;
        var img = new Avalonia.Controls.Image { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left };
        // The PNG is rendered at 8 pixels per module and then scaled to size, so nearest-neighbour
        // sampling keeps the module edges hard and scannable instead of blurred.
        RenderOptions.SetBitmapInterpolationMode(img, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
        try
        {
            // Any failure while encoding or decoding the bitmap leaves the Image without a source;
            // the white frame, tooltip and click handler are still built below.
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(8);
            img.Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
        }
        catch { /* QR unavailable — the tooltip still carries the link */ }
        var qr = new Border
        {
            Child = img, Background = Brushes.White, Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(qr, url);
        qr.PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            var l = TopLevel.GetTopLevel(owner)?.Launcher;
            if (l != null) await l.LaunchUriAsync(new Uri(url));
        };
        return qr;
    }

    /// <summary>
    /// Builds an icon from two stacked paths plus a coloured title. When a resource lookup fails,
    /// that path keeps no geometry or default fill, so only the title remains visible.
    /// </summary>
    private Control HelpItem(string title)
    {
        var wrap = new Panel { Classes = { "icon" } };
        var buoy = new Avalonia.Controls.Shapes.Path { Classes = { "fill" }, Fill = new SolidColorBrush(Color.Parse("#F4F4F4")) };
        var stripes = new Avalonia.Controls.Shapes.Path { Classes = { "fill", "bare" } };
        // TryFindResource searches from this window outward, and the type pattern skips a resource
        // that exists but is not a Geometry or brush.
        if (this.TryFindResource("IcBuoyRing", out var ri) && ri is Geometry rg) buoy.Data = rg;
        if (this.TryFindResource("IcBuoyBands", out var si) && si is Geometry sg) stripes.Data = sg;
        if (this.TryFindResource("FillStop", out var bs) && bs is IBrush bb) stripes.Fill = bb;
        wrap.Children.Add(buoy);
        wrap.Children.Add(stripes);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                wrap,
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#A8E07E")) }
            }
        };
    }

    /// <summary>
    /// Confirmed testers get a plain thank-you line and return early; everyone else gets a Row
    /// whose control is the join button.
    /// </summary>
    private void AddTesterRow()
    {
        if (App.Settings.HelpTester)
        {
            _cur.Children.Add(new TextBlock { Text = T("testerYes", "★ Jesteś oficjalnym testerem — dziękujemy!"),
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#86C254")) });
            return;
        }
        var join = new Button { Content = T("testerJoin", "Zostań testerem…") };
        // The request window is shown modally with this settings window as owner.
        join.Click += async (_, _) => await new TesterRequestWindow().ShowDialog(this);
        // No descKey is passed, so the description is looked up under "helpTester_desc".
        Row("helpTester", "Oficjalny tester", "Testerzy mają większy limit wysyłek i wersję dla oficjalnych testerów. Krótki formularz — wystarczy kliknąć „Wyślij prośbę”; znak i e-mail podajesz tylko, jeśli chcesz.", join);
    }

    private void AddHelpQueue()
    {
        var culture = CultureInfo.CurrentUICulture;
        _cur.Children.Add(new TextBlock { Text = T("helpSentTitle", "Wysłane paczki"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        var sentBox = new StackPanel { Spacing = 2 };
        var pendTxt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var sendNow = new Button { Content = T("helpSendNow", "Wyślij teraz") };
        var pendRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { sendNow, pendTxt } };
        sendNow.Click += (_, _) => HelpSender.Flush();
        // Rebuilds the sent summary and the pending count from the publisher's current state. It
        // runs once while the page is built.
        void Refresh()
        {
            sentBox.Children.Clear();
            sentBox.Children.Add(new TextBlock { Text = HelpSender.SentText(), TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5, Opacity = 0.9 });
            int n = HelpSender.PendingCount();
            // With n = 3 the label reads "3 " followed by the pending-packages phrase, the number
            // formatted in the UI culture; with n = 0 the empty-queue text is shown instead.
            pendTxt.Text = n > 0 ? $"{n.ToString(culture)} {T("helpPendPkg", "paczek czeka w kolejce")}" : T("helpEmpty", "Kolejka czysta.");
        }
        Refresh();
        _cur.Children.Add(sentBox);
        _cur.Children.Add(pendRow);
    }

    /// <summary>Serial ports as (key, text); on Windows the text also carries the device's friendly name
    /// from Win32_PnPEntity ('(COMx)' entries).</summary>
    internal static List<(string key, string text)> PortNames()
    {
        // Each entry starts with key and text both equal to the raw port name, and that is what
        // non-Windows systems return.
        var res = CwDecoder.Core.Tx.SerialKeyLines.Ports().Select(p => (key: p, text: p)).ToList();
        // The WMI query runs only on Windows. Any error from it is swallowed, leaving the plain
        // names built above.
        if (OperatingSystem.IsWindows()) try
        {
            using var srch = new System.Management.ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            var names = srch.Get().Cast<System.Management.ManagementObject>()
                .Select(o => o["Name"] as string ?? "").ToList();
            for (int i = 0; i < res.Count; i++)
            {
                // A device name matches when it ends in "(" + port + ")", compared
                // case-insensitively, so "COM3" matches "... (com3)"; the first match wins.
                string? nm = names.FirstOrDefault(n => n.EndsWith("(" + res[i].key + ")", StringComparison.OrdinalIgnoreCase));
                // For "USB Serial Device (COM3)", the text before the last "(" is trimmed, giving
                // "COM3 — USB Serial Device". The key stays "COM3", so stored settings keep the
                // bare port name.
                if (nm != null) res[i] = (res[i].key, res[i].key + " — " + nm[..nm.LastIndexOf('(')].Trim());
            }
        }
        catch { }
        return res;
    }

    /// <summary>DTR/RTS line buttons, a CW test button and a state read-out for the given port.</summary>
    private Control LineTestBox(Func<string> port, Func<KeyLine> keyLine, Func<KeyLine> pttLine)
    {
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
        Button Sq(string label, Action act)
        {
            return Tb(label, act, state);
        }
        // Every button reads the port getter at click time, so a port chosen elsewhere on the page
        // applies without rebuilding this box; the line tester of that port sets only its own line.
        var row = new WrapPanel { Children =
        {
            Sq("DTR ON", () => DtrOn(port, state)),
            Sq("DTR OFF", () => DtrOff(port, state)),
            Sq("RTS ON", () => RtsOn(port, state)),
            Sq("RTS OFF", () => RtsOff(port, state)),
        } };
        var test = Sq("Test CW", () => { });
        // The getters are read when clicked; the keyer sends TEST on its own thread.
        test.Click += (_, _) => TestCw(port, keyLine, pttLine, state, test);
        row.Children.Add(test);
        // Closing the window releases any port the tester holds.
        Closed += CloseLineTester;
        return new StackPanel { Spacing = 2, Children = { row, state } };
    }

    /// <summary>Pages in list order: the label shown on the left and the page's panel.</summary>
    private readonly List<(object Label, Control Page)> _pages = [];
    /// <summary>Indexes of pages listed as sub-pages of the one before them (indented on the list).</summary>
    private readonly HashSet<int> _subPages = [];
    /// <summary>Raised while the macro page switches sets.</summary>
    private bool _setupCx;

    /// <summary>
    /// Starts the next page: a new panel becomes _cur, headed by the translated title and, when desc is
    /// not empty, the description looked up under descKey, or key + "_desc" when descKey is null. The
    /// list label is the title, indented for a sub-page and with the buoy icon for the help page.
    /// </summary>
    private void Add(string key, string label, string desc, string? descKey)
    {
        var title = T(key, label);
        object item = key == "pgHelp" ? HelpItem(title)
            : _subPages.Contains(_pages.Count) ? new TextBlock { Text = title, Margin = new Thickness(14, 0, 0, 0) }
            : title;
        _cur = new StackPanel { Spacing = 10, Margin = new Thickness(18, 14, 18, 18) };
        _cur.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold });
        if (desc.Length > 0)
            _cur.Children.Add(new TextBlock { Text = T(descKey ?? key + "_desc", desc), TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
        _pages.Add((item, _cur));
    }

    /// <summary>
    /// Places the label in a star-sized column and the control in a fixed 300-pixel column, forcing
    /// the control's column and vertical alignment. An empty desc adds no note at all; otherwise
    /// the note is looked up under descKey, or key + "_desc" when descKey is null. The row is
    /// appended to _cur and also returned.
    /// </summary>
    private Control Row(string key, string label, string desc, Control c, string? descKey = null)
    {
        var box = new StackPanel { Spacing = 4 };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,300"), ColumnSpacing = 12 };
        var l = new TextBlock { Text = T(key, label), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(c, 1);
        c.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(l);
        grid.Children.Add(c);
        box.Children.Add(grid);
        if (desc.Length > 0) box.Children.Add(Note(T(descKey ?? key + "_desc", desc)));
        _cur.Children.Add(box);
        return box;
    }

    /// <summary>Keyer page: the Polish one for a Polish locale, the English one otherwise.</summary>
    public static string OwnKeyerUrl => App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)
        ? "https://keyer-site.example/cwkeyer/"
        : "https://keyer-site.example/en/cwkeyer-2/";

    private Button Link(string text, string url)
    {
        var b = new Button { Classes = { "link" }, Content = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline,
            Foreground = new SolidColorBrush(Color.Parse("#5AA9FF")) },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left };
        ToolTip.SetTip(b, url);
        // Opens the address through the window's launcher; with no top level the click is a no-op.
        b.Click += async (_, _) => { var l = TopLevel.GetTopLevel(this)?.Launcher; if (l != null) await l.LaunchUriAsync(new Uri(url)); };
        return b;
    }

    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7 };

    /// <summary>
    /// The apply closure reads the box's text only when it runs, and a null Text is saved as an
    /// empty string. Input is capped at max characters, 60 by default.
    /// </summary>
    private TextBox Text(string v, Action<string> set, int max = 60)
    {
        var t = new TextBox { Text = v, MaxLength = max };
        _apply.Add(() => set(t.Text ?? ""));
        return t;
    }

    private NumericUpDown Number(double v, double min, double max, double step, Action<double> set)
    {
        // Whole-number format for integer steps, up to two decimals otherwise.
        var n = new NumericUpDown
        {
            Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)step,
            Value = (decimal)Math.Clamp(v, min, max),
            FormatString = step >= 1 ? "0" : "0.0#",
            ClipValueToMinMax = true,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Parsing and display follow the current culture, so a Polish system shows and accepts 0,5
        // where an English one uses 0.5.
        n.NumberFormat = CultureInfo.CurrentCulture.NumberFormat;
        // A cleared box gives a null Value and skips the setter, keeping the previous setting. The
        // value is clamped again on save; for example, a stored 1500 with a range of 0 to 1000
        // shows and saves as 1000.
        _apply.Add(() => { if (n.Value is decimal d) set(Math.Clamp((double)d, min, max)); });
        return n;
    }

    /// <summary>
    /// Fire-and-forget: it walks the LANGUAGES folder under App.BaseDir so labels are already
    /// cached when a language list is shown, and any error just leaves the cache partly filled.
    /// </summary>
    internal static void WarmLangLabels() => _ = Task.Run(() =>
    {
        try { foreach (var loc in CwDecoder.Core.Settings.Lang.Available(System.IO.Path.Combine(App.BaseDir, "LANGUAGES"))) LangLabel(loc); } catch { }
    });
    /// <summary>
    /// Results are kept in LangLabels per locale code, so each culture lookup happens at most once
    /// per distinct code.
    /// </summary>
    private static string LangLabel(string loc)
        => LangLabels.GetOrAdd(loc, static l =>
        {
            // Culture NativeName ("español (Colombia)") with its code; codes that are not cultures stay as they are.
            try
            {
                var ci = CultureInfo.GetCultureInfo(l);
                string nn = ci.NativeName;
                // A blank native name, or one equal to the code itself, returns the bare code.
                if (string.IsNullOrWhiteSpace(nn) || nn == l) return l;
                // For "pl", the native name "polski" becomes "Polski  ·  pl"; only the first
                // character is upper-cased, using that culture's casing rules.
                return ci.TextInfo.ToUpper(nn[0]) + nn[1..] + "  ·  " + l;
            }
            catch (CultureNotFoundException) { return l; }
        });

    /// <summary>
    /// Modal notice shown after a language change. OK is both the default and the cancel button, so
    /// Enter and Escape both close it.
    /// </summary>
    private async Task LangRestartInfo()
    {
        var w = new Window { Title = T("language", "Język"), SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        WindowLook.Apply(w);
        var ok = new Button { Content = App.Lang.G("OK", "OK"), IsDefault = true, IsCancel = true, MinWidth = 80,
            Classes = { "green" }, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => w.Close();
        w.Content = new StackPanel { Margin = new Thickness(20, 16), Spacing = 14, MaxWidth = 420, Children =
        {
            new TextBlock { Text = T("langRestart", "Nowy język będzie widoczny po ponownym uruchomieniu programu."), TextWrapping = TextWrapping.Wrap },
            ok
        } };
        await w.ShowDialog(this);
    }

    /// <summary>
    /// The list shows names but saves ids. The current id is matched case-insensitively, and an
    /// unknown id selects the first item, so applying then saves items[0].id.
    /// </summary>
    private ComboBox Pick((string id, string name)[] items, string cur, Action<string> set)
    {
        var box = new ComboBox { ItemsSource = items.Select(i => i.name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        int sel = Array.FindIndex(items, i => string.Equals(i.id, cur, StringComparison.OrdinalIgnoreCase));
        box.SelectedIndex = sel >= 0 ? sel : 0;
        // The index check skips saving when nothing is selected.
        _apply.Add(() => { if (box.SelectedIndex >= 0) set(items[box.SelectedIndex].id); });
        return box;
    }

    /// <summary>
    /// An indeterminate or null IsChecked is saved as false, because only an explicit true passes.
    /// </summary>
    private CheckBox Check(bool v, Action<bool> set)
    {
        var c = new CheckBox { IsChecked = v };
        _apply.Add(() => set(c.IsChecked == true));
        return c;
    }
}
