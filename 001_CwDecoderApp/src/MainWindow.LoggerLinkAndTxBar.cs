/*
 * Links the window to an external logging program, fills contacts from an online callsign lookup,
 * runs the guided tour and sets up the CW transmit bar. A host:port from the command line becomes
 * an enabled Ral-protocol entry in the list of logging targets. If an existing Ral entry has a
 * different address, a modal dialog asks before changing it. Lookup results only fill empty fields
 * of a Qso, and the lookup waits at most four seconds. The tour, the RST pick lists and the twelve
 * macro buttons are built in code. Changes go into App.Settings and are saved, and save errors are
 * ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow : Window
{

    /// <summary>
    /// Works on a list of at least three targets, then picks one case. If a Ral entry has this
    /// address it is enabled. If a Ral entry has another address, the user is asked before it
    /// changes. Otherwise an entry with the same address is turned into Ral, or a free disabled
    /// slot takes a new one. Returning early at any point leaves settings unsaved.
    /// </summary>
    public async Task ApplyDalvoBex(string arg)
    {
        // A null result means the argument is not host:port; the attempt is only logged.
        var p = Core.LogTarget.ParseHostPort(arg);
        if (p == null) { Core.Settings.AppLog.Add(DalvoBexName, $"parametr --dalvobex „{arg}” — zły zapis (oczekiwane host:port)"); return; }

        var (host, port) = p.Value;
        var s = App.Settings;
        var sw   = SettingsWindow.Open;
        // An open settings window supplies its current, possibly unsaved list, so the result
        // matches what that window shows; otherwise a new list is copied from saved settings.
        var list = sw?.LogTargetsNow() ?? s.LogTargets.ToList();
        while (list.Count < 3) list.Add(new Core.LogTarget(false, "", Core.LogProtocol.Wsjtx, "127.0.0.1", 2237));

        // Only the first Ral entry counts; any later Ral entries are left as they are.
        var ral  = list.FindIndex(t => t.Protocol == Core.LogProtocol.DalvoBex);
        var same = list.FindIndex(t => t.Host == host && t.Port == port);
        string msg;
        if (ral >= 0)
        {
            var t = list[ral];
            if (t.Host == host && t.Port == port) { list[ral] = t with { Enabled = true }; msg = "bez zmian"; }
            else
            {
                // Declining leaves the list untouched and returns before anything is saved.
                if (!await AskRal(string.Format(
                        T("ralAskPort", "DalvoBex podaje adres {0}:{1}, a w ustawieniach cel „{2}” ma {3}:{4}. Zmienić na adres z DalvoBex?"),
                        host, port, t.Name, t.Host, t.Port)))
                { Core.Settings.AppLog.Add(DalvoBexName, $"adres {host}:{port} z parametru — użytkownik zostawił {t.Host}:{t.Port}"); return; }
                list[ral] = t with { Host = host, Port = port, Enabled = true };
                msg = $"zmieniony z {t.Host}:{t.Port}";
            }
        }
        else if (same >= 0)
        { var t = list[same]; list[same] = t with { Enabled = true, Protocol = Core.LogProtocol.DalvoBex, Name = t.Name.Length > 0 ? t.Name : DalvoBexName }; msg = "istniejący cel oznaczony jako DalvoBex"; }
        else
        {
            // miejsce po kimś, kto wyłączony, ale ma własną nazwę — żal zgubić ustawienie
            var free = list.FindIndex(t => !t.Enabled && t.Name.Length == 0);
            // Falls back to a disabled slot that has a name, which is then overwritten.
            if (free < 0) free = list.FindIndex(t => !t.Enabled);
            // Every slot is enabled, so nothing is replaced; the user is pointed to the settings
            // page and nothing is saved.
            if (free < 0)
            {
                Core.Settings.AppLog.Add(DalvoBexName, $"adres {host}:{port} — brak wolnego miejsca na liście programów logujących");
                tbQsoStatus.Text = T("ralNoSlot", "DalvoBex: brak wolnego miejsca na liście programów logujących (Ustawienia → Logbook)");
                return;
            }
            list[free] = new Core.LogTarget(true, DalvoBexName, Core.LogProtocol.DalvoBex, host, port);
            msg = "nowy cel";
        }

        // Found again after the changes. Any other enabled entry with the same host and port is
        // then disabled, so that address keeps exactly one enabled target, the Ral one.
        var ralIdx = list.FindIndex(t => t.Protocol == Core.LogProtocol.DalvoBex);
        for (int k = 0; k < list.Count; k++)
        {
            if (k == ralIdx || !list[k].Enabled || list[k].Host != host || list[k].Port != port) continue;
            list[k] = list[k] with { Enabled = false };
        }

        // Runs once: the flag is cleared at once. Slot 0 is disabled only if it still equals the
        // default built from UdpHost/UdpPort and is not itself the Ral entry.
        if (App.LogTargetsNeverSaved)
        {
            App.LogTargetsNeverSaved = false;
            var def = AppSettings.DefaultTargets(s.UdpHost, s.UdpPort)[0];
            if (ralIdx != 0 && list[0] == def) { list[0] = def with { Enabled = false }; msg += "; domyślny cel 2237 wyłączony (pierwsze uruchomienie)"; }
        }

        // The settings window, if open, gets the same list so a later save there does not restore
        // the old one. UDP output is switched on, since targets are sent over it.
        s.LogTargets = list;
        sw?.SetLogTargets(list);
        s.UdpEnabled = true;
        chUdp.IsChecked = true;
        try { s.Save(); } catch { }
        Core.Settings.AppLog.Add(DalvoBexName, $"adres {host}:{port} z parametru — {msg}");
        ShowRalButton();
        ShowTargets();
    }

    /// <summary>Pyta, czy zmienić adres DalvoBex przy rozbieżności z ustawieniami.</summary>
    private async Task<bool> AskRal(string text)
    {
        // Transmission is stopped before the modal dialog blocks input.
        TxStop();
        var dlg = new Window { Title = DalvoBexName, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner };
        WindowLook.Apply(dlg);
        // Stays false when the dialog is closed any other way than with the Change button,
        // including Escape through IsCancel.
        var yes = false;
        var yesBtn = new Button { Content = T("ralYes", "Zmień"), IsDefault = true, MinWidth = 90 };
        yesBtn.Classes.Add("green");
        var noBtn  = new Button { Content = T("ralNo", "Zostaw"),  IsCancel = true, MinWidth = 90 };
        yesBtn.Click += (_, _) => { yes = true; dlg.Close(); };
        noBtn.Click  += (_, _) => dlg.Close();
        dlg.Content = new StackPanel { Margin = new Avalonia.Thickness(20, 16), Spacing = 14, MaxWidth = 460, Children = {
            new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                             HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { yesBtn, noBtn } }
        }};
        // Owned by the settings window when it is open, so the dialog opens centred over the
        // window the user is looking at.
        await dlg.ShowDialog(SettingsWindow.Open ?? (Window)this);
        return yes;
    }

    /// <summary>
    /// Returns quietly when the option is off or there is no client. The lookup logs in first when
    /// there is no Subscriber yet.
    /// </summary>
    private async Task FillFromQrz(Qso q)
    {
        if (!App.Settings.AdifQrz || _qrz == null) return;
        try
        {
            // czeka co najwyżej 4 s; bez danych zapis idzie dalej
            var job = Task.Run(async () => {
                if (_qrz.Subscriber == null) await _qrz.LoginAsync();
                return await _qrz.Lookup2Async(q.Call);
            });
            // On timeout the job is not cancelled; its result is just ignored and the contact is
            // saved without lookup data.
            if (await Task.WhenAny(job, Task.Delay(4000)) != job)
            { Core.Settings.AppLog.Add("QSO", $"QRZ {q.Call}: brak odpowiedzi w 4 s — zapis bez danych QRZ"); return; }
            // Errors thrown inside the job surface here and reach the catch below; err is not
            // used.
            var (rec, err) = await job;
            if (rec == null) return;
            QrzFill(q, rec, IsFullCallRecord(q.Call, rec.Call));
        }
        catch (Exception ex) { Core.Settings.AppLog.Add("QSO", $"QRZ {q.Call}: {ex.Message} — zapis bez danych QRZ"); }
    }

    /// <summary>Znak bez „/” albo rekord dokładnie dla pytanego znaku.</summary>
    internal static bool IsFullCallRecord(string asked, string recordCall)
    {
        // A call without "/" always counts as full. With a suffix, the record must be for exactly
        // that call, ignoring case and surrounding spaces; a record for the bare call gives false.
        asked = asked.Trim();
        return !asked.Contains('/') || string.Equals(recordCall.Trim(), asked, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Uzupełnia puste pola QSO danymi z QRZ; lokalizację tylko dla pełnego znaku.</summary>
    internal static void QrzFill(Qso q, QrzRecord r, bool fullCall)
    {
        // Only empty fields are filled, so values already typed for the contact win.
        if (q.Name.Length == 0) q.Name = r.Name;
        if (q.Email.Length == 0) q.Email = r.Email;
        // Location fields are skipped when the record is for another call than the one asked.
        if (!fullCall) return;
        if (q.Qth.Length == 0) q.Qth = r.Qth;
        // A grid is copied only if it passes the Maidenhead check, so a bad value never replaces
        // the empty one.
        if (q.Grid.Length == 0 && Maidenhead.IsGrid(r.Grid)) q.Grid = r.Grid;
        if (q.Country.Length == 0) q.Country = r.Country;
        // Zero stands for an unset DXCC entity.
        if (q.Dxcc == 0) q.Dxcc = r.Dxcc;
    }

    /// <summary>Samouczek wskazuje kolejne elementy okna.</summary>
    private void RunTutorial(int k = 0)
    {
        // Steps are rebuilt on each call, so texts follow the current language and the waterfall
        // text follows MultiMode at that step.
        var steps = new[] {
            (cbDevice as Control,  T("tut1",  "Tu wybierasz wejście dźwięku z radia. Obok — kanał L / R (radia z dwoma odbiornikami: lewy = MAIN, prawy = SUB).")),
            (btnStart as Control,  T("tut2",  "„Nasłuch” — start i stop odczytu z radia. Po lewej „Menu”: „Dekoduj plik audio…” i „Odtwórz plik audio…” (WAV / MP3 / FLAC) oraz „Szczegółowa analiza (audio i SDR)…”, która znajduje wszystkie stacje w nagraniu.")),
            (pnWf as Control,      App.Settings.MultiMode
                                       ? T("tut3m2", "Wodospad. Program sam wybiera stacje (kółka 1–4) i czyta każdą osobno, każdą we własnym polu tekstu. Lewy klik — Twoja stacja (1, pole główne), prawy — rozmówca (2), Ctrl+klik — 3 i 4 (Mac: ⌘). Obok mocnych zawodów może być słabsza rozmowa — dostaje własne pole. Pole przestawisz, przeciągając jego nagłówek.")
                                       : T("tut3b",  "Wodospad. Kliknij stację, którą chcesz czytać — zielony pas wokół niej: program czyta tylko ją. „×” przy napisie pasa — program znów wybiera sam. Gdy w filtrze radia jest kilka stacji, bez kliknięcia odczyt mocno się psuje.")),
            (svText as Control,    T("tut4",  "Odczyt. Szary tekst może się jeszcze zmienić, podkreślony jest niepewny. Kliknij słowo, żeby je poprawić.")),
            (slHide as Control,    T("tut5",  "Suwak „Pokaż”: w lewo — wszystkie słowa, w prawo — tylko czytelne albo tylko pewne (pozostałe jako „…”, kliknięcie odsłania).")),
            (spModel as Control,   T("tut7", "Model i sprzęt. Kliknij, żeby szybko zmienić model albo zmierzyć wydajność komputera.")),
        };
        // Past the last step the tour ends; this is how Done finishes it.
        if (k < 0 || k >= steps.Length) return;
        var (el, text) = steps[k];
        // Hidden or null controls are skipped by recursion; if all remaining ones are hidden, the
        // tour just ends.
        if (el is not { IsVisible: true }) { RunTutorial(k + 1); return; }   // elementu nie ma w tym układzie okna

        var fly = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, ShowMode = FlyoutShowMode.Standard };
        fly.FlyoutPresenterClasses.Add("tutorial");
        // The last step shows Done and has no Stop button.
        var next = new Button { Content = k == steps.Length - 1 ? T("tutDone", "Gotowe") : T("tutNext", "Dalej"), Padding = new Thickness(14, 3) };
        next.Classes.Add("green");
        var stop = new Button { Content = T("tutStop", "Zakończ"), Padding = new Thickness(10, 3) };
        // Next closes this flyout and opens the following step; Stop only closes.
        next.Click += (_, _) => { fly.Hide(); RunTutorial(k + 1); };
        stop.Click += (_, _) => fly.Hide();
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        if (k < steps.Length - 1) row.Children.Add(stop);
        row.Children.Add(next);
        fly.Content = new StackPanel { Spacing = 8, MaxWidth = 340, Children = {
            new TextBlock { Text = $"{k + 1} / {steps.Length}", FontSize = 11, Opacity = 0.6 },
            new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 20 },
            row } };
        Core.Settings.AppLog.Add("samouczek", $"krok {k + 1}");
        fly.ShowAt(el);
    }

    /// <summary>
    /// Null becomes empty. The normalized form is used only when it is exactly three characters;
    /// otherwise the trimmed input is returned unchanged.
    /// </summary>
    internal static string LogRst(string r)
    {
        var raw = (r ?? "").Trim();
        var n = Core.QsoExtractor.NormalizeRst(raw);
        return n is { Length: 3 } ? n : raw;
    }

    /// <summary>
    /// Lista z miejsca znajomych kodów raportu — klik wpisuje bez szukania na klawiaturze
    /// i bez ryzyka literówki.
    /// </summary>
    private static void AddRstList(TextBox box)
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var r in RstChoices)
        {
            var item = new MenuItem { Header = r };
            // Picking a report replaces the text and puts the caret at its end so typing can
            // continue.
            item.Click += (_, _) => { box.Text = r; box.Focus(); box.CaretIndex = r.Length; };
            menu.Items.Add(item);
        }
        // Rewrites the box only when normalization produced a different three-character report;
        // input differing just by spaces or failing normalization stays as typed.
        box.LostFocus += (_, _) =>
        {
            var f = LogRst(box.Text);
            if (f != (box.Text ?? "").Trim() && f.Length == 3) box.Text = f;
        };
        // Not focusable, so opening the list does not take focus from the box.
        var btn = new Button
        {
            Content = "▾", Padding = new Thickness(6, 0), Margin = new Thickness(0, 2, 2, 2),
            MinWidth = 0, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Focusable = false, VerticalAlignment = VerticalAlignment.Stretch, Flyout = menu
        };
        box.InnerRightContent = btn;
    }

    /// <summary>
    /// Pasek nadawania CW: makra F1–F12, pole tekstu i prędkość.
    /// </summary>
    private void InitTx()
    {
        var s = App.Settings;
        // Remembers the backend in use at start-up.
        _txBackendSeen = s.TxBackend;
        AddRstList(txRstSent);
        AddRstList(txRstRcvd);
        lbTx.Text = T("lbTx", "Nadawanie");
        ToolTip.SetTip(tgTx, T("tgTxTip", "Pokaż pasek nadawania CW pod tekstem: makra F1–F12, pole tekstu, prędkość. ESC przerywa nadawanie. Ustawienia → Nadawanie."));
        txTx.Watermark = T("txTxHint", "Wpisz tekst do nadania, Enter = nadaj");
        tgTx.IsChecked = s.TxShow;
        bdTx.IsVisible = s.TxShow;
        InitTxLine();
        ugTxMacros.IsVisible = s.TxShowFKeys;
        // Showing or hiding the bar is saved at once and may open the macro list or start the
        // transmit monitor.
        tgTx.IsCheckedChanged += (_, _) =>
        {
            s.TxShow = tgTx.IsChecked == true;
            bdTx.IsVisible = s.TxShow;
            bdTxLine.IsVisible = s.TxShow;
            if (s.TxShow && s.TxMacroListOnTx) ShowMacroList();
            if (WantsTxMonitor()) EnsureTxMonitor();
            if (!s.TxShow && _macroList == null) TxStop();   // ukrycie pola zatrzymuje pętlę
            try { s.Save(); } catch { }
            ShowTxReady();
        };
        nuTxWpm.Value = s.TxWpm;
        // Only a decimal value is stored, truncated to int; an empty box leaves the speed
        // unchanged.
        nuTxWpm.ValueChanged += (_, _) => { if (nuTxWpm.Value is decimal v) s.TxWpm = (int)v; };
        txTx.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            TapeEnter();
        };
        InitTxLive();
        btnTxFix.Click += (_, _) => OnTxFix();
        tbTxHint.PointerPressed += async (_, e) =>
        {
            // The hint opens settings page 8 only while _txInfoIdle is set; otherwise the press
            // passes through.
            if (!_txInfoIdle) return;
            e.Handled = true;
            await OpenSettings(SettingsWindow.PageTx);
        };
        // One button stops when sending or the tape runs, and sends otherwise.
        btnTxState.Click += (_, _) => { if (TxBusy || _tapeRun) TapeStop(); else TapeEnter(); };
        // Tunnel routing lets OnTxKey see keys before the focused control handles them.
        AddHandler(KeyDownEvent, OnTxKey, RoutingStrategies.Tunnel);
        // Registered for every Window; this window is excluded because OnTxKey already handles its
        // keys.
        KeyDownEvent.AddClassHandler<Window>((w, e) =>
        {
            // ESC w innym oknie też przerywa nadawanie
            if (w != this && e.Key == Key.Escape && (TxBusy || _tapeRun)) { TapeStop(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        _txTimer.Tick += (_, _) => FlushTxNotes(false);
        _txTimer.Start();
        // A failing Stop is swallowed so the keyer is still disposed and the lock released.
        Closing += (_, _) =>
        {
            try { _keyer?.Stop(); } catch { }
            DisposeKeyer(true);
            TxLockEnd(true);
        };
        BuildTxMacros();
        btnTxMacroList.Click += (_, _) => ShowMacroList();
        // Opens the macro list at start-up when that option is on and either the bar is shown or
        // the backend is not Hardware.
        if (s.TxMacroListOnTx && (s.TxShow || s.TxBackend != TxBackend.Hardware))
            Opened += (_, _) => ShowMacroList();
        ToolTip.SetTip(txTx, ShortcutsHelp());
        ShowTxState(false);
        ShowTxReady();
        if (WantsTxMonitor())
            Opened += (_, _) => EnsureTxMonitorInBackground();
        Closing += (_, _) => _closing = true;
        // The empty-Morse hint is shown only when the panes are at least 190 pixels tall.
        pnPanes.SizeChanged += (_, e) => tbEmptyMorse.IsVisible = e.NewSize.Height >= 190;
    }

    /// <summary>
    /// Buduje jeden <see cref="Button"/> na każde z 12 makr. Kliknięcie nadaje tekst makra.
    /// </summary>
    internal void BuildTxMacros()
    {
        var s = App.Settings;
        // Clears the old menu and buttons so the method can be called again after settings change.
        ugTxMacros.Menu     = null;
        ugTxMacros.Children.Clear();
        for (int i = 0; i < TxMacros.Count; i++)
        {
            int idx = i;
            var name = s.TxMacroNames[i].Trim();
            var text = s.TxMacroTexts[i].Trim();
            // Compact view or big macros use a plain space; an empty name shows "…".
            var label = $"F{i + 1}" + (App.Settings.CompactView || App.Settings.TxBigMacros ? " " : " - ") + (name.Length > 0 ? name : "…");
            var b = new Button
            {
                Content = new TextBlock { Text = label, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Padding = new Thickness(8, 3), CornerRadius = new CornerRadius(3),
                IsEnabled = text.Length > 0
            };
            ToolTip.SetTip(b, text.Length > 0 ? text : T("txMacroEmpty", "Puste makro — uzupełnij w Ustawienia → Nadawanie."));
            // po najechaniu podpowiedź pokazuje też rozwinięte makro
            if (text.Length > 0) b.PointerEntered += (_, _) =>
            {
                // Reads the current text by index, so edits after building show up. Missing macro
                // fields show "…" instead of a partial expansion.
                var r = CwDecoder.Core.Tx.TxMacros.Expand(App.Settings.TxMacroTexts[idx], TxContext());
                ToolTip.SetTip(b, App.Settings.TxMacroTexts[idx] + Environment.NewLine
                                 + "→ " + (r.Missing == null ? r.Text : "…"));
            };
            // Sends the text as it is at click time, not the text at build time.
            b.Click += (_, _) => TapeMacro(App.Settings.TxMacroTexts[idx]);
            CwDecoder.App.Controls.MacroLook.Paint(b, s.TxMacroColors[idx]);
            ugTxMacros.Children.Add(b);
        }
        CompactMacros();
    }

}
