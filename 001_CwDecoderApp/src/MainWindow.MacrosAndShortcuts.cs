/*
 * Builds the transmit-side helpers of the main window: a single-instance window listing the twelve
 * F-key macros, Control-key shortcuts that insert words and prosigns at the caret of the transmit
 * box, a help text and table describing those shortcuts, and the test-transmission button. The
 * macro window keeps references in _macroList, _macroTx and _macroErr while it is open and clears
 * them when it closes. The test button's visibility follows HelpSender's TxTest state and the
 * settings, and is refreshed whenever HelpSender raises TxTestChanged. ShortcutText, KeysHelp and
 * KeysTable each spell out the same key list separately, so a change to one must be repeated in
 * the other two.
 */
using Avalonia;
using CwDecoder.App.Engine;
using CwDecoder.Core.Settings;
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CwDecoder.App;
using CwDecoder.Core;
using CwDecoder.Core.Audio;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Tx;
using NAudio.Wave;
using QRCoder;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    // ---- TX --------------------------------------------------------------

    // The macros live in their own window, so the message fields keep the
    // free space of the main window.
    private void ShowMacroList()
    {
        // Only one macro window exists at a time; a second request just brings the open one to the
        // front instead of building another.
        if (_macroList is { } opened) { opened.Activate(); return; }
        var dlg = new Window
        {
            Name = "MacroList",
            Title = T("txMacroListTitle", "Makra F1-F12")
                  + (App.Settings.ContestOn ? " · " + T("contestOn", "Zawody") : ""),
            // Fixed width; the height follows the content
            Width = RightMax, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        WindowLook.Apply(dlg);

        var panel = new StackPanel { Margin = new Thickness(14, 12), Spacing = 6 };

        // Twelve rows: key, name, text and the button that sends the macro.
        var list = new StackPanel();
        var divider = new SolidColorBrush(Color.Parse("#3A3A3A"));
        var mono = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
        var set = App.Settings;
        // Reads indexes 0 to 11 of TxMacroNames, TxMacroTexts and TxMacroColors, so each of those
        // settings arrays must hold at least twelve entries.
        for (int n = 0; n < TxMacros.Count; n++)
        {
            // A copy is needed because every lambda would otherwise share the loop variable and
            // see its final value, 12.
            int idx = n;     // captured by the closures below
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,130,*,Auto")
            };
            list.Children.Add(new Border
            {
                Child = grid,
                Padding = new Thickness(0, 4),
                BorderBrush = divider,
                BorderThickness = new Thickness(0, 0, 0, n < 11 ? 1 : 0)
            });
            // Name and text are trimmed before testing their length, so a macro of only spaces
            // counts as empty and its button is disabled.
            string name = set.TxMacroNames[n].Trim();
            string text = set.TxMacroTexts[n].Trim();
            Control[] cells = {
                new TextBlock { Text = $"F{n + 1}", FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = name.Length > 0 ? name : "…",
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock
                {
                    Text = text.Length > 0 ? text
                        : T("txMacroEmpty", "Puste makro — uzupełnij w Ustawienia → Nadawanie."),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = text.Length > 0 ? 0.85 : 0.45, FontSize = 12,
                    FontFamily = mono,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                },
            };

            // The tooltip shows what the macro expands to right now.
            var use = new Button
            {
                Content = T("txMacroListUse", "Użyj"),
                Padding = new Thickness(12, 3),
                IsEnabled = text.Length > 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // No hover handler is attached to an empty macro because its button is disabled
            // anyway.
            if (text.Length > 0)
                use.PointerEntered += (_, _) =>
                {
                    // The settings entry is read again at hover time rather than using the trimmed
                    // text captured when the row was built. When Expand reports a missing value
                    // the tooltip shows an ellipsis instead of a partial expansion.
                    var p = TxMacros.Expand(App.Settings.TxMacroTexts[idx], TxContext());
                    ToolTip.SetTip(use, "→ " + (p.Missing == null ? p.Text : "…"));
                };
            // Like the tooltip, the click sends whatever text the settings hold at that moment.
            use.Click += (_, _) => TapeMacro(App.Settings.TxMacroTexts[idx]);
            CwDecoder.App.Controls.MacroLook.Paint(use, set.TxMacroColors[n]);

            // Cells 0 to 2 go to the key, name and text columns; the button takes column 3, the
            // Auto column.
            for (int c = 0; c < 3; c++) { Grid.SetColumn(cells[c], c); grid.Children.Add(cells[c]); }
            Grid.SetColumn(use, 3);
            grid.Children.Add(use);
        }

        panel.Children.Add(list);

        // Fixed height, so the window does not jump when a message appears
        _macroTx = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = mono, FontSize = 13, VerticalAlignment = VerticalAlignment.Center
        };
        // Both message blocks sit in one Panel, so they overlap; the error's MaxHeight equals the
        // panel height of 36.
        _macroErr = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#FF8A7A")), MaxHeight = 36,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A TX error already shown stays visible when the list is reopened
        if (_txErrShown) { _macroErr.Text = tbTxInfo.Text; _macroTx.IsVisible = false; }
        // The row keeps a fixed height of 36 whether or not a message is shown.
        panel.Children.Add(new Panel
        {
            Height = 36, Margin = new Thickness(0, 2, 0, 0),
            Children = { _macroTx, _macroErr }
        });

        var edit = new Button
        {
            Content = T("txMacroListEdit", "Edytuj makra…"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The settings dialog is awaited only after this window has closed, and the Closed handler
        // has already cleared the fields by then.
        edit.Click += async (_, _) =>
        {
            // Closing first keeps the list from sitting behind the settings.
            dlg.Close();
            await OpenSettings(SettingsWindow.PageTxMacros);
        };
        var close = new Button
        {
            Content = T("txMacroListClose", "Zamknij"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
            IsCancel = true
        };
        // IsCancel also makes Escape close the window through this button.
        close.Click += (_, _) => dlg.Close();

        var buttons = new DockPanel();
        // The close button is docked right before the edit button is added, so the edit button
        // fills the rest and stays left-aligned.
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(close);

        buttons.Children.Add(edit);

        // Options about the macro list and the F-key buttons.
        var cbOpen = new CheckBox
        {
            Content = T("txOptMacroOnTx",
                "Otwieraj okno makr przy starcie i przy włączeniu nadawania"),
            IsChecked = set.TxMacroListOnTx
        };
        var cbKeys = new CheckBox
        {
            Content = T("txOptFKeys", "Pokazuj przyciski F1–F12 w głównym oknie"),
            IsChecked = set.TxShowFKeys
        };
        // Each toggle is saved through its setter as soon as it changes; no separate confirmation
        // is needed.
        cbOpen.IsCheckedChanged += (_, _) => SetTxMacroListOnTx(cbOpen.IsChecked == true);
        cbKeys.IsCheckedChanged += (_, _) => SetTxShowFKeys(cbKeys.IsChecked == true);
        panel.Children.Add(new StackPanel
        { Spacing = 0, Children = { cbOpen, cbKeys } });

        panel.Children.Add(buttons);

        dlg.Content = panel;
        // Clearing the three fields lets the next ShowMacroList build a new window. PlaceTxInfo
        // runs only after they are null.
        dlg.Closed += (_, _) =>
        {
            _macroList = null; _macroTx = null; _macroErr = null;
            PlaceTxInfo();
        };
        dlg.KeyDown += (_, e) =>
        {
            // Only plain F1 to F12 are taken; any modifier, or any other key, falls through
            // untouched.
            if (e.KeyModifiers != KeyModifiers.None
                || e.Key is < Key.F1 or > Key.F12) return;
            // Key.F1 to Key.F12 are consecutive enum values, so F1 gives index 0 and F12 gives 11.
            int n = e.Key - Key.F1;
            if (n < TxMacros.Count) { TapeMacro(App.Settings.TxMacroTexts[n]); e.Handled = true; }
        };
        _macroList = dlg;

        dlg.Show(this);
    }

    // ---- TX shortcuts ----------------------------------------------------
    //
    // One keystroke drops a whole word into the message being typed. They
    // work while the text box has the focus, with the Control modifier.

    // The shortcut's text. A field that is empty answers with a hint rather
    // than sending a gap into the message.
    private string ShortcutText(Key key)
    {
        // Returns the trimmed, upper-cased value. When that value is empty, it also posts a hint
        // naming the missing field, and the empty string tells TxShortcut to insert nothing.
        string Need(string v, string what)
        {
            v = v.Trim().ToUpperInvariant();
            if (v.Length == 0) TxInfo(string.Format(
                T("txKeyMissing", "Brak: {0} (panel QSO po prawej)."), what), true);
            return v;
        }

        switch (key)
        {
            case Key.D5: case Key.NumPad5: return "5NN";
            case Key.D7: case Key.NumPad7: return "73";
            // The stored call sign is used only when the box's Text is null; an empty box still
            // counts as missing.
            case Key.M: return Need(txMyCall.Text ?? App.Settings.MyCall,
                T("txKeyMyCall", "Twój znak"));
            case Key.H: return Need(txCall.Text ?? "",
                T("txKeyHisCall", "znak rozmówcy"));
            case Key.N: return Need(txName.Text ?? "",
                T("txKeyHisName", "imię rozmówcy"));
            case Key.R:
                string rst = Need(txRstSent.Text ?? "",
                    T("txKeyRst", "raport nadany"));
                // The sent report is doubled, e.g. "599" gives "599 599"; an empty report stays
                // empty so that Need's hint is the only result.
                return rst.Length == 0 ? "" : rst + " " + rst;
            case Key.D: return "DE";
            case Key.T: return "TU";
            case Key.Q: return "QRZ?";
            case Key.K: return "K";
            case Key.B: return "BK";
            case Key.G: return "GL";
            // = and + are sent as the prosigns BT and AR.
            case Key.E: return "=";
            case Key.P: return "+";
            case Key.S: return "<SK>";
            case Key.O: return "<KN>";
            case Key.W: return "<AS>";
            case Key.U: return "<VE>";
        }

        // Null means the key has no shortcut, which TxShortcut treats differently from an empty
        // string.
        return null;
    }

    /// <summary>
    /// Returns true when the key was used as a shortcut, including when nothing was inserted
    /// because a field was empty or the box was full. In those cases the keystroke is still
    /// consumed.
    /// </summary>
    private bool TxShortcut(KeyEventArgs e)
    {
        // Only Control alone counts, so Ctrl+Shift+M is not a shortcut, and only while the
        // transmit box has focus.
        if (e.KeyModifiers != KeyModifiers.Control || !txTx.IsFocused) return false;

        string say = ShortcutText(e.Key);
        if (say == null) return false;

        if (say.Length > 0)
        {
            string t = txTx.Text ?? "";
            // The caret is clamped so Substring below cannot throw if the caret lies outside the
            // current text.
            int at = Math.Clamp(txTx.CaretIndex, 0, t.Length);

            // A space before the word when it is missing and one after it,
            // so pressing the key twice in a row gives two words.
            string add = (at > 0 && t[at - 1] != ' ' ? " " : "") + say + " ";

            // A MaxLength of 0 means no limit. If the word does not fit, nothing is inserted at
            // all, so the box never ends with a cut-off word.
            int max = txTx.MaxLength > 0 ? txTx.MaxLength : int.MaxValue;
            if (t.Length + add.Length <= max)
            {
                // Example: text "CQ DE" with the caret at 5 and Ctrl+7 gives add " 73 ", so the
                // text becomes "CQ DE 73 " and the caret moves to 9.
                txTx.Text = t.Substring(0, at) + add + t.Substring(at);
                txTx.CaretIndex = at + add.Length;
            }
        }

        return true;
    }

    // Shown where the shortcuts can be read, and quoted in their hint.
    private string ShortcutsHelp() => KeysHelp();

    /// <summary>
    /// Static so that other windows can show the same help; the Polish text is the fallback when
    /// the language file has no "txKeysHelp" entry.
    /// </summary>
    internal static string KeysHelp()
        => App.Lang.Get(Sect, "txKeysHelp",
            "Skróty przy pisaniu: Ctrl+5 = 5NN, Ctrl+7 = 73, "
            + "Ctrl+M = mój znak, Ctrl+H = znak rozmówcy, Ctrl+N = imię rozmówcy, "
            + "Ctrl+R = raport nadany ×2, Ctrl+D = DE, Ctrl+T = TU, Ctrl+Q = QRZ?, "
            + "Ctrl+K = K, Ctrl+B = BK, Ctrl+G = GL, Ctrl+E = „=” (BT), "
            + "Ctrl+P = „+” (AR). Znaki łączone (jeden znak): "
            + "Ctrl+S = <SK>, Ctrl+O = <KN>, Ctrl+W = <AS>, Ctrl+U = <VE>; "
            + "można je też wpisać ręcznie, także <HH>, <KA>, <CL>.");

    // The keys as a table, grouped, so they read like any other list of
    // key combinations instead of a sentence.
    internal static Control KeysTable()
    {
        // Uses the same keys as ShortcutText's hints, such as "txKeyMyCall", so the table and the
        // hints read the same in every language.
        static string G(string key, string def)
            => App.Lang.Get(Sect, key, def);

        var groups = new (string Header,
                          (string Key, string What)[] Keys)[]
        {
            (G("txKeysGrpQso", "Z panelu QSO"), new[]
            {
                ("Ctrl+M", G("txKeyMyCall", "Twój znak")),
                ("Ctrl+H", G("txKeyHisCall", "znak rozmówcy")),
                ("Ctrl+N", G("txKeyHisName", "imię rozmówcy")),
                ("Ctrl+R", G("txKeyRst", "raport nadany") + " ×2"),
            }),
            (G("txKeysGrpAbbr", "Skróty"), new[]
            {
                ("Ctrl+5", "5NN"), ("Ctrl+7", "73"),
                ("Ctrl+D", "DE"), ("Ctrl+T", "TU"),
                ("Ctrl+Q", "QRZ?"), ("Ctrl+K", "K"),
                ("Ctrl+B", "BK"), ("Ctrl+G", "GL"),
                ("Ctrl+E", "=  (BT)"), ("Ctrl+P", "+  (AR)"),
            }),
            (G("txKeysGrpProsign", "Znaki łączone (jeden znak)"), new[]
            {
                ("Ctrl+S", "<SK>"), ("Ctrl+O", "<KN>"),
                ("Ctrl+W", "<AS>"), ("Ctrl+U", "<VE>"),
            }),
        };

        // A WrapPanel lets the three groups move onto further lines when the space is too narrow
        // to show them side by side.
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };

        foreach (var (Header, Keys) in groups)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
                grid.Margin = new Thickness(0, 0, 28, 8);
            // Row 0 holds the group header, which spans both columns.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var name = new TextBlock { Text = Header, FontWeight = FontWeight.SemiBold };

                name.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetColumnSpan(name, 2);
            grid.Children.Add(name);

            for (int n = 0; n < Keys.Length; n++)
            {
                // Each key row has a fixed height of 22 and sits at n + 1, below the header.
                grid.RowDefinitions.Add(new RowDefinition(new GridLength(22)));
                // Only the first character is upper-cased, e.g. "znak rozmówcy" becomes "Znak
                // rozmówcy"; entries such as "5NN" stay unchanged and an empty entry gives "".
                string word = Keys[n].What.Length > 0
                    ? char.ToUpper(Keys[n].What[0]) + Keys[n].What[1..] : "";

                var key = new TextBlock { Text = Keys[n].Key, Opacity = 0.7,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 14, 0) };
                var what = new TextBlock { Text = word,
                    VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(key, n + 1); Grid.SetRow(what, n + 1);
                Grid.SetColumn(what, 1);
                grid.Children.Add(key); grid.Children.Add(what);
            }

            panel.Children.Add(grid);
        }

        var panel1 = new StackPanel { Spacing = 6 };
        panel1.Margin = new Thickness(0, 8, 0, 0);
        panel1.Children.Add(new TextBlock
        {
            Text = G("txKeysTitle", "Skróty przy pisaniu w polu nadawania"),
            FontWeight = FontWeight.SemiBold, FontSize = 14
        });
        panel1.Children.Add(panel);
        panel1.Children.Add(new TextBlock
        {
            Text = G("txKeysHand",
                "Znaki łączone można też wpisać ręcznie, np. <HH>, <KA>, <CL>."),
            Opacity = 0.7, FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        return panel1;
    }

    // The test button of the transmitting side. The server is asked whether
    // a test transmission is wanted; a failure is only logged.
    private static async Task AskTxTest()
    {
        // Every exception is caught and logged with its message, so nothing propagates to the
        // timer or startup callers, which discard the task.
        try { await HelpSender.CollectorAsync(); }
        catch (Exception ex)
        {
            // No network is a normal source of failure, not something to
            // show in red
            AppLog.Add("test do nauki",
                "nie udało się zapytać serwera: " + ex.Message);
        }
    }

    private void InitTxTest()
    {
        // The handler is async void, so TxTestFlow's own error handling decides what a failure
        // does.
        btnTxTest.Click += async (_, _) => await TxTestFlow();

        // The handler is posted to the UI thread, so ShowTxTest touches the controls there
        // whichever thread raises TxTestChanged.
        HelpSender.TxTestChanged += () => Dispatcher.UIThread.Post(ShowTxTest);

        // Sets the button state once at start, before any server answer arrives.
        ShowTxTest();

        // Without extra command-line arguments the program asks two seconds
        // after starting, then on every tick of the timer.
        if (Environment.GetCommandLineArgs().Length > (App.LangOverride != null ? 3 : 1)) return;
        // The first question comes two seconds after start; later ones come on each tick of
        // _txTestAsk.
        DispatcherTimer.RunOnce(() => AskTxTest(), TimeSpan.FromSeconds(2));
        _txTestAsk.Tick += (_, _) => AskTxTest();
        _txTestAsk.Start();
    }

    // Shows the test button for this run of the app only.
    private static bool TxTestForced =>
        Environment.GetCommandLineArgs().Contains("--txtest-show");

    private void ShowTxTest()
    {
        // && binds tighter than ||, so "--txtest-show" shows the button even when the server has
        // not allowed the test or TxTestShow is off.
        bool show = HelpSender.TxTest.Allowed && App.Settings.TxTestShow || TxTestForced;
        // Refitting is queued only when visibility really changes, which avoids a layout pass on
        // every TxTestChanged event.
        if (btnTxTest.IsVisible != show)
        {
            btnTxTest.IsVisible = show;
            // The button changes the bottom of the window; refit it after layout
            Dispatcher.UIThread.Post(FitBottom, DispatcherPriority.Background);
        }

        // Without a transmitting backend the tooltip says how to set one up
        bool capable = App.Settings.TxBackend != TxBackend.None;
        // The button is disabled while a test is running, whatever the backend.
        btnTxTest.IsEnabled = !_txTestRunning;
        // Only the tooltip depends on the backend; without one the button stays enabled, and its
        // tooltip explains how to set transmission up.
        ToolTip.SetTip(btnTxTest, capable
            ? T("txTestTip",
                "Nadaj znany tekst testowy: odbiornik w KO13ae nagra go i dekoder nauczy się bez zgadywania")
            : T("txTestNoTx",
                "Najpierw włącz nadawanie przez radio: Ustawienia → Nadawanie (DTR/RTS albo Hamlib)."));
    }
}
