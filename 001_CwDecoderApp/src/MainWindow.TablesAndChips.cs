/*
 * Holds the main window's shared brushes, phrase and signal-report tables, and helpers that other
 * parts of this partial class call. Guessed log values pass through ApplyGuess into the text
 * boxes. It skips fields the user edited and marks guesses with low confidence. Callsign chips get
 * a menu to fill in the other station, copy the call or check it on QRZ. Size and drag handlers
 * keep the panes fitted and store the split between the upper and lower panes. Fields such as
 * _userEdited, _autoValue, _repeatFilled, _zone and _panes are shared with the rest of the class.
 */
using System.Threading.Channels;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Kiwi;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia.Platform;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    private static readonly IBrush[] OpFill = [
        new SolidColorBrush(Color.Parse("#1E3D30")),
        new SolidColorBrush(Color.Parse("#2C2A55")),
        new SolidColorBrush(Color.Parse("#4A2B1C"))];
    private static readonly IBrush[] OpText = [
        new SolidColorBrush(Color.Parse("#8FE3BD")),
        new SolidColorBrush(Color.Parse("#BDB6FF")),
        new SolidColorBrush(Color.Parse("#F3B08F"))];
    private static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#D98E2B"));
    private static readonly IBrush Faint = new SolidColorBrush(Color.Parse("#7E7E7E"));
    private static readonly object MeasureLock = new();
    private static string _rigSrcKey = "";
    private static DateTime _rigSrcSince = DateTime.UtcNow;

    private static readonly IBrush LegendFg = new SolidColorBrush(Color.Parse("#8A8A8A"));
    private static readonly IBrush LegendSample = new SolidColorBrush(Color.Parse("#D8D8D8"));

    private static readonly IBrush GreyOn = new SolidColorBrush(Color.Parse("#5FA83A"));

    private static readonly double[] HideLevels = { 0.0, 0.15, 0.30, 0.60, 0.80 };

    private static readonly IBrush BlinkText = new SolidColorBrush(Color.Parse("#1C1C1C"));
    private static readonly IBrush HelpText = new SolidColorBrush(Color.Parse("#A8E07E"));
    // Frazy nadawania pogrupowane — ustala tłumacz per język.
    internal static readonly (string key, string fallback, string[] items)[] PhraseGroups =
    {
        ("phG1", "Wywołanie i przebieg", new[] { "CQ", "DE", "K", "KN", "BK", "R", "RR", "PSE", "AGN", "HW", "CPY", "?", "=", "AR", "SK" }),
        ("phG2", "Kody Q", new[] { "QSO", "QSL", "QRZ", "QRL", "QRM", "QRN", "QSB", "QRP", "QRO", "QRS", "QRQ", "QRT", "QRV", "QRX", "QSY", "QRU" }),
        ("phG3", "Raport i dane", new[] { "RST", "RPRT", "UR", "NAME", "OP", "QTH", "LOC", "RIG", "ANT", "PWR", "WX", "ABT", "NR", "SIG" }),
        ("phG4", "Grzeczności", new[] { "TU", "TNX", "FB", "GM", "GA", "GE", "GN", "OM", "YL", "XYL", "DR", "VY", "HR", "HPE", "GUD", "MNI", "ES", "FER", "NW", "SRI" }),
        ("phG5", "Pożegnanie", new[] { "73", "88", "CUAGN", "CUL", "GL", "GB", "QRU", "SK" }),
        ("phG6", "Zawody i potwierdzenia", new[] { "TEST", "DX", "POTA", "SOTA", "NR", "QSL", "BURO", "LOTW", "CFM" })
    };

    /// <summary>
    /// Returns false only when Tag is exactly the empty string and no text decorations are set. A
    /// missing or non-string Tag counts as a link.
    /// </summary>
    internal static bool IsLinkChip(TextBlock t)
    {
        var tag = t.Tag as string;
        return tag is null || tag is not "" || t.TextDecorations is not null;
    }

    /// <summary>
    /// Skips targets with an empty name and prefixes each remaining target with + when enabled or -
    /// when disabled, giving entries like "+Name Protocol host:port" joined by "; ".
    /// </summary>
    internal static string LogTargetsLabel(IEnumerable<LogTarget> l) =>
        string.Join("; ", l.Where(t => t.Name.Length > 0).Select(t => $"{(t.Enabled ? '+' : '-')}{t.Name} {t.Protocol} {t.Host}:{t.Port}"));

    /// <summary>
    /// Pairs each rig mode with the label its menu button shows, so CW shows as CW-U and CWR as
    /// CW-L.
    /// </summary>
    private static readonly (string mode, string label)[] ModeMenu =
        { ("CW", "CW-U"), ("CWR", "CW-L"), ("USB", "USB"), ("LSB", "LSB"), ("AM", "AM"), ("FM", "FM") };
    private static readonly IBrush TxRed = new SolidColorBrush(Color.Parse("#FF8A7A"));
    private static readonly IBrush TxRedBg = new SolidColorBrush(Color.Parse("#5A2320"));
    private static readonly IBrush TxDim = new SolidColorBrush(Color.Parse("#8A8A8A"));
    public static readonly string[] RstChoices = { "599", "579", "589", "559", "569", "549", "449", "339", "229" };
    internal static readonly IBrush TxText = new SolidColorBrush(Color.Parse("#F0B4A8"));
    private static readonly IBrush TxDraft = new SolidColorBrush(Color.Parse("#9A9A9A"));
    private static readonly IBrush TxPending = new SolidColorBrush(Color.Parse("#7E7E7E"));
    private static readonly IBrush TxEditable = new SolidColorBrush(Color.Parse("#C8C8C8"));

    /// <summary>
    /// The ranking file in the application folder is read on first access and then shared by every
    /// window. Lazy also caches an exception thrown during that load.
    /// </summary>
    private static readonly Lazy<KiwiRanking> _kiwiRank = new(
        () => KiwiRanking.Load(Path.Combine(AppContext.BaseDirectory, "kiwi_ranking.json")));

    private Button ChipButton(string text, string tip)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 12,
            Padding = new Thickness(6, 1),
            Margin = new Thickness(0, 0, 4, 4),
        };
        ToolTip.SetTip(b, tip + " · " + T("chipClick", "kliknij — znak rozmówcy, sprawdzenie w QRZ; prawy klik — więcej"));
        // Strips trailing spaces, stars and question marks, so a chip reading "SP5ABC ★" acts on
        // "SP5ABC".
        string call = text.TrimEnd(' ', '★', '?');
        var pick = new MenuItem { Header = T("chipPick", "Wpisz jako rozmówcę") };
        pick.Click += (_, _) => PickCall(call);
        var copy = new MenuItem { Header = T("chipCopy", "Kopiuj do schowka") };
        // Does nothing when the window has no clipboard.
        copy.Click += async (_, _) => { var c = Clipboard; if (c is not null) await c.SetTextAsync(call); };
        var qrz = new MenuItem { Header = T("chipQrz", "Sprawdź w QRZ.com") };
        qrz.Click += async (_, _) => await QrzCheck(b, call);
        b.ContextMenu = new ContextMenu { Items = { pick, copy, qrz } };
        return b;
    }

    /// <summary>
    /// A LineRow supplies its own line; any other control falls back to its Tag, which yields null
    /// when the Tag is not a TLine.
    /// </summary>
    internal static TLine? LineOf(Control c) => c is LineRow row ? row.Line : c.Tag as TLine;

    /// <summary>Zgadnięte pola QSO (klucz → wartość i pewność).</summary>
    private struct GuessSet { public Dictionary<string, QsoGuess> g; }

    private void ApplyGuess(TextBox tb, string key, ref GuessSet a)
    {
        // Fields the user has typed in, and keys with no guess, are left untouched.
        if (_userEdited.Contains(tb) ||
            !a.g.TryGetValue(key, out var g))
            return;
        // Keeps a callsign filled from a repeat when the new guess is uncertain; any applied
        // callsign guess clears that flag.
        if (tb == txCall && _repeatFilled && g.Conf < App.Settings.UncertainBelow)
            return;
        if (tb == txCall)
            _repeatFilled = false;
        // Records the value written automatically for this box.
        _autoValue[tb] = g.Value;
        tb.Text = g.Value;
        // With UncertainBelow at 0.6, a guess with confidence 0.4 gets the warning border, while
        // 0.7 restores the style's default border.
        if (g.Conf < App.Settings.UncertainBelow)
            tb.BorderBrush = Warn;
        else
            tb.ClearValue(BorderBrushProperty);
        ToolTip.SetTip(tb, Readability(g.Conf));
    }

    private void OnPropChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
            PlaceTxInfo();
    }

    private void OnPanesSized(object? s, SizeChangedEventArgs e) => FitLeft();
    private void OnPanesSized2(object? s, SizeChangedEventArgs e) => FitLeft();
    private void OnBothSized(object? s, SizeChangedEventArgs e) { FitLeft(); FitBottom(); }

    /// <summary>
    /// Keeps pnHide as tall as the transmit strip. The half-pixel tolerance stops tiny size changes
    /// from causing repeated height updates.
    /// </summary>
    private void OnTxStripSized(object? s, SizeChangedEventArgs e)
    {
        if (Math.Abs(pnHide.Height - e.NewSize.Height) > 0.5)
            pnHide.Height = e.NewSize.Height;
    }

    private void SaveSpots() => _spots.Save(Path.Combine(DataDir(), "spots.json"));

    /// <summary>
    /// A word must have confidence of at least 0.5 and four or more characters, so a three-letter
    /// word never qualifies.
    /// </summary>
    internal static bool IsSolidCall(TWord w) => w.Conf >= 0.5 && w.Text.Length >= 4 && Calls.IsCall(w.Text) && !Calls.GluedAbbrev(w.Text);

    /// <summary>
    /// A pane missing from _zone counts as zone R here, so BelowV returns false for it.
    /// </summary>
    private bool BelowH(int k) => (_zone.GetValueOrDefault(k, 'R') == 'R');
    private Border Root(int k) => _panes[k].Root;

    private bool BelowV(int k) => (_zone.GetValueOrDefault(k, 'R') == 'B');
    private Border RootV(int k) => _panes[k].Root;

    private void OnDragStart(object? s, VectorEventArgs e)
    {
        // Rows 0 and 2 hold the upper and lower panes.
        double above = grPanes.RowDefinitions[0].ActualHeight;
        double below = grPanes.RowDefinitions[2].ActualHeight;
        // Both heights are zero before the first layout, and dividing would then give NaN, so
        // nothing is stored.
        if (above + below > 0)
        {
            // With 100 above and 300 below the fraction is 0.75. With 50 above and 450 below it
            // would be 0.9, which is clamped to 0.8.
            _belowFrac = Math.Clamp(below / (above + below), 0.15, 0.8);
            SavePaneLayout();
        }
    }
}
