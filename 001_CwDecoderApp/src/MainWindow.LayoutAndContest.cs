/*
 * Adapts the main window's layout to its size and the compact setting, and runs contest mode. A
 * shared timer flashes the About and Help buttons and stops itself once both flashes expire.
 * Size-change handlers, hooked once in ApplyCompact, call FitLeft and FitBottom. FitBottom
 * measures the bottom bar again only when its contents change, then hides label groups in a fixed
 * order until the bar fits. The radio bar moves between the top bar and the left dock, and falls
 * back to the left if it wraps. Contest state comes from the user or from external messages,
 * manual mode takes precedence, and ApplyContestUi refreshes the fields and the worked list used
 * for dupe checks.
 */
namespace CwDecoder.App;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Starts the timer only if a flash is pending and no timer is running. The immediate BlinkTick
    /// makes the first flash appear without waiting 650 ms.
    /// </summary>
    void BlinkStart()
    {
        if (!_blinkAbout && !_blinkHelp) return;
        if (_blinkTimer != null) return;
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        _blinkTimer.Tick += (_, _) => BlinkTick();
        _blinkTimer.Start();
        BlinkTick();
    }

    void BlinkTick()
    {
        // Each tick flips the phase so the two colour classes alternate. A flag expires once UTC
        // time passes its matching until-time, so those times set how long each button flashes.
        _blinkPhase = !_blinkPhase;
        if (DateTime.UtcNow >= _blinkAboutUntil) _blinkAbout = false;
        if (DateTime.UtcNow >= _blinkHelpUntil) _blinkHelp = false;
        Blink(btnAbout, _blinkAbout);
        Blink(btnHelp, _blinkHelp);
        // The label is reset to HelpText only if it still holds BlinkText, so a colour set
        // elsewhere is not overwritten.
        if (_blinkHelp) lbHelp.Foreground = BlinkText;
        else if (lbHelp.Foreground == BlinkText) lbHelp.Foreground = HelpText;
        // Żaden przebieg już nie idzie → gaśniemy (nie zapinaj timera w nieskończoność).
        if (!_blinkAbout && !_blinkHelp && _blinkTimer != null)
        {
            _blinkTimer.Stop();
            _blinkTimer = null;
        }
    }

    // Jedna komórka przebiegu: wygaszona albo zielono/czerwona (jak przycisk sygnalizuje kolorem).
    void Blink(Button b, bool on)
    {
        // A button holds at most one of the two classes at a time, and both are cleared when on is
        // false.
        b.Classes.Set("blinkr", on && _blinkPhase);
        b.Classes.Set("blinkg", on && !_blinkPhase);
    }

    // Zwarty widok — cieńszy pasek szczytu, siatka, lewa strona, pole TX, legenda; logika ta sama.
    void ApplyCompact()
    {
        bool c = App.Settings.CompactView;
        // Styles react to the "compact" class. _toolbarNeed is cleared because the paddings below
        // change the toolbar's size.
        Classes.Set("compact", c);
        _toolbarNeed = null;
        bdTopBar.Padding = c ? new Thickness(5, 2) : new Thickness(8, 7);
        bdStatus.Padding = c ? new Thickness(8, 2) : new Thickness(10, 4);
        grMain.Margin = c ? new Thickness(6, 2, 6, 3) : new Thickness(8, 3, 8, 6);
        pnPanes.Margin = c ? new Thickness(0, 3, 0, 0) : new Thickness(0, 6, 0, 0);
        dpBottom.Margin = c ? new Thickness(0, 3, 0, 0) : new Thickness(0, 6, 0, 0);
        wpLegend.Margin = c ? new Thickness(2, 0, 2, 3) : new Thickness(2, 0, 2, 6);
        bdTx.Padding = c ? new Thickness(6, 4) : new Thickness(8, 7);
        bdTx.Margin = c ? new Thickness(0, 0, 0, 3) : new Thickness(0, 0, 0, 6);
        spTx.Spacing = c ? 3 : 6;
        spBottomBtns.Spacing = c ? 4 : 6;
        slHide.Margin = new Thickness(0, c ? -19d : -15d, 0, 0);
        lbHide.Margin = new Thickness(0, c ? -1d : 3, 0, 0);
        cbDevice.MinHeight = c ? 26 : 36;
        MinHeight = c ? 440 : 500;
        // ApplyCompact can run many times, and without this flag every call would attach another
        // copy of each handler.
        if (!_compactHooked)
        {
            _compactHooked = true;
            bdTx.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) PlaceTxInfo(); };
            grLeft.SizeChanged += (_, _) => FitLeft();
            spBelowTop.SizeChanged += (_, _) => FitLeft();
            dpBottom.SizeChanged += (_, _) => { FitLeft(); FitBottom(); };
            // pnHide follows the button row's height. The 0.5 tolerance keeps sub-pixel rounding
            // from setting it again on every pass.
            spBottomBtns.SizeChanged += (_, e) => { if (Math.Abs(pnHide.Height - e.NewSize.Height) > .5) pnHide.Height = e.NewSize.Height; };
        }
        BuildTxMacros();
        PlaceTxInfo();
        // An empty key forces FitBottom to measure again with the new paddings.
        _bottomKey = "";
        FitBottom();
    }

    void FitBottom()
    {
        double w = dpBottom.Bounds.Width;
        // Before the first layout pass the width is 0, and there is nothing to fit.
        if (w <= 0) return;
        // Groups are dropped in this order: the save and copy labels first, then help, then the TX
        // test label.
        TextBlock[][] grupy = [[lbCopy, lbClear, lbSave, lbSaveSession], [lbHelp], [lbTxTest]];
        var et = grupy.SelectMany(g => g).ToArray();
        // Measuring is costly, so it is repeated only when the mode, any label text or button
        // visibility changes, for example after a language switch.
        string klucz = $"{App.Settings.CompactView}|{string.Concat(et.Select(l => l.Text))}|{lbHide.Text}|{btnTxTest.IsVisible}|{btnHelp.IsVisible}";
        if (klucz != _bottomKey)
        {
            _bottomKey = klucz;
            // The current visibility is saved and every label is shown, so the measurement gives
            // the full width. The saved state is restored afterwards.
            var stan = et.Select(l => l.IsVisible).ToArray();
            foreach (var l in et) l.IsVisible = true;
            var nieskończoność = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (Layoutable c in new Control[] { spBottomBtns, spHide })
            {
                c.InvalidateMeasure();
                // Descendants are invalidated too, because otherwise Measure could reuse their
                // cached sizes from before the labels became visible.
                foreach (var d in c.GetVisualDescendants().OfType<Layoutable>()) d.InvalidateMeasure();
                c.Measure(nieskończoność);
            }
            _bottomNeed = spBottomBtns.DesiredSize.Width + spHide.DesiredSize.Width + 6;
            // For each group this is the width saved by hiding it: each label's width plus 7.
            // Labels are counted only if their grandparent is visible, so a hidden button's label
            // saves nothing.
            _bottomSave = grupy.Select(g => g.Where(l => l.Parent is Control p && p.Parent is Control q && q.IsVisible).Sum(l => l.DesiredSize.Width + 7)).ToArray();
            for (int i = 0; i < et.Length; i++) et[i].IsVisible = stan[i];
        }
        int ile = 0; double brak = _bottomNeed;
        while (ile < grupy.Length && w < brak) brak -= _bottomSave[ile++];
        // Groups below ile are hidden and the rest are shown. Visibility is set only when it
        // changes, which avoids extra layout passes.
        for (int i = 0; i < grupy.Length; i++)
            foreach (var l in grupy[i]) { bool pk = i >= ile; if (l.IsVisible != pk) l.IsVisible = pk; }
    }

    void FitLeft()
    {
        if (!bdWf.IsVisible) return;
        double hc = grLeft.Bounds.Height;
        if (hc <= 0) return;
        double bok = grBelow.RowDefinitions[0].ActualHeight + grBelow.RowDefinitions[2].ActualHeight;
        // le is the height left for row 0 and the area below it, after row 1 and grBelow's fixed
        // rows (bok) are taken out.
        double le = hc - grLeft.RowDefinitions[1].ActualHeight - bok;
        // Example: hc=600, row 1=40, bok=100 gives le=460. With _wfPref=400, pref=min(400,
        // 340)=340 and min=clamp(120, 60, 120)=120. Row 0 never takes so much that less than 120
        // is left, and it never goes below 60.
        double pref = Math.Min(_wfPref, Math.Max(60, le - 120));
        double min = Math.Clamp(le - pref, 60, 120);
        var rd = grLeft.RowDefinitions[0];
        rd.MinHeight = Math.Min(90, pref);
        if (Math.Abs(rd.Height.Value - pref) > .5) rd.Height = new GridLength(pref);
        grBelow.RowDefinitions[1].MinHeight = min;
        // The lower row's minimum includes grBelow's fixed rows, so the middle row can still get
        // its min height.
        grLeft.RowDefinitions[2].MinHeight = min + bok;
    }

    void CompactMacros()
    {
        bool szerom = App.Settings.TxBigMacros;
        // The large-macro setting overrides compact view, so wg holds only when compact is on and
        // large macros are off.
        bool wg = App.Settings.CompactView && !szerom;
        foreach (var b in ugTxMacros.Children.OfType<Button>().Where(b => b != btnTxMacroList))
        {
            b.Padding = szerom ? new Thickness(10, 8) : wg ? new Thickness(5, 2) : new Thickness(8, 3);
            b.Margin = new Thickness(0);
            if (szerom) b.FontSize = 17;
            else if (wg) b.FontSize = 11;
            else b.ClearValue(Button.FontSizeProperty);
            if (szerom) b.FontWeight = FontWeight.SemiBold;
            else b.ClearValue(Button.FontWeightProperty);
        }
        ugTxMacros.FGap = szerom ? 5 : wg ? 3 : 4;
        ugTxMacros.MaxButton = 100000;
        ugTxMacros.MinRatio = szerom ? .85 : .6;
        ugTxMacros.MaxRows = szerom ? 4 : 2;
        ugTxMacros.Compact = wg;
    }

    double RadioBarNeed()
    {
        var nieskończoność = new Size(double.PositiveInfinity, double.PositiveInfinity);
        bdRadio.Measure(nieskończoność);
        // The width needed is the radio box's unconstrained width, minus the tune panel and the
        // rig name (plus its 12 gap), plus TuneIconsW when tuning is available.
        double z = bdRadio.DesiredSize.Width;
        if (dpTune.IsVisible) { dpTune.Measure(nieskończoność); z -= dpTune.DesiredSize.Width; }
        if (tbRigName.IsVisible) { tbRigName.Measure(nieskończoność); z -= tbRigName.DesiredSize.Width + 12; }
        if (TuneAvailable) z += TuneIconsW;
        _radioBarW = z;
        // The raw width is cached in _radioBarW, but the result is never below WinMinNarrow.
        return Math.Max(_radioBarW, WinMinNarrow);
    }

    void TuneButtonsAsIcons(bool pasek)
    {
        // The icon is built only once, and only btnFind's content is replaced.
        if (btnFind.Content is Path) return;
        var icon = new Path
        {
            Data = Geometry.Parse("M6.5,1.5 A5,5 0 1 1 6.49,1.5 Z M10.2,10.2 L14.5,14.5"),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            Stroke = new SolidColorBrush(Color.Parse("#CCE0B8")),
        };
        btnFind.Content = icon;
    }

    void PlaceRadioBar(bool pasek)
    {
        // pasek true means the top bar. Nothing is done if bdRadio is already where it was asked
        // to go.
        if (ReferenceEquals(bdRadio.Parent, pnRadioBar) == pasek) return;
        // A control can sit in only one panel, so it is removed from its current parent first.
        if (bdRadio.Parent is Panel old) old.Children.Remove(bdRadio);
        TuneButtonsAsIcons(pasek);
        if (!_barWatch)
        {
            _barWatch = true;
            bdRadio.SizeChanged += (_, e) =>
            {
                // A height above 44 in the top bar means the bar has wrapped. The check is
                // repeated after layout at Background priority, and it is ignored if the window
                // width changed meanwhile, so a resize in progress does not move the bar.
                if (!ReferenceEquals(bdRadio.Parent, pnRadioBar) || e.NewSize.Height <= 44) return;
                double w0 = Bounds.Width;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (!ReferenceEquals(bdRadio.Parent, pnRadioBar) || bdRadio.Bounds.Height <= 44 || Math.Abs(Bounds.Width - w0) > .5) return;
                    // The width at which wrapping happened plus 60 is stored, and the bar moves
                    // back to the left dock with the toolbar recomputed.
                    _barBlockBelow = Bounds.Width + 60;
                    PlaceRadioBar(false);
                    CompactToolbar(Bounds.Width);
                }, Avalonia.Threading.DispatcherPriority.Background);
            };
        }
        if (pasek)
        {
            bdRadio.Margin = new Thickness(0); bdRadio.Padding = new Thickness(8, 2);
            pnRadioBar.Children.Add(bdRadio);
        }
        else
        {
            bdRadio.Margin = new Thickness(0, 0, 0, 6); bdRadio.Padding = new Thickness(8, 3);
            // Insert at index 0 puts the radio box at the top of the left dock.
            dpLeft.Children.Insert(0, bdRadio);
        }
        FitLeft();
    }

    void PlaceTxInfo()
    {
        var msg = tbTxInfo.Text ?? "";
        // A non-empty message is shown if TX is shown, the macro list is open, or the state is not
        // idle (red text). dpTxInfo stays hidden because tbTxHint carries the text.
        bool pokaz = msg.Length > 0 && (App.Settings.TxShow || _macroList != null || !_txInfoIdle);
        dpTxInfo.IsVisible = false;
        bdTx.IsVisible = App.Settings.TxShow && App.Settings.TxShowFKeys;
        tbTxHint.Text = pokaz ? msg : "";
        tbTxHint.Foreground = _txInfoIdle ? TxDim : TxRed;
        tbTxHint.IsVisible = pokaz;
        // The tooltip reuses tbTxInfo's tooltip or the message. In the idle state a line is added
        // saying a click opens the transmit settings, which is also when the hand cursor is set.
        ToolTip.SetTip(tbTxHint, pokaz ? (ToolTip.GetTip(tbTxInfo) as string ?? msg) + (_txInfoIdle ? Environment.NewLine + T("txHintClick", "Kliknij — ustawienia nadawania.") : "") : null);
        tbTxHint.Cursor = pokaz && _txInfoIdle ? new Cursor(StandardCursorType.Hand) : null;
    }

    void ApplyQsoPanel()
    {
        bdQso.IsVisible = App.Settings.ShowQsoPanel;
        bool widoczne = bdQso.IsVisible;
        // The minimum width never drops below what the toolbar needs (_toolbarMin).
        MinWidth = Math.Max(widoczne ? WinMinWide : WinMinNarrow, _toolbarMin);
        var cd = grMain.ColumnDefinitions[2];
        // Nothing more is needed when visibility already matches and a visible column already has
        // a non-zero width.
        if (widoczne == dpRight.IsVisible && (!widoczne || cd.Width.Value != 0)) return;
        dpRight.IsVisible = widoczne;
        gsRight.IsVisible = widoczne;
        grMain.ColumnDefinitions[1].Width = new GridLength(widoczne ? 8 : 0);
        if (widoczne) { cd.MinWidth = RightMin; cd.Width = new GridLength(RightPref()); }
        else
        {
            // The width is saved before the column collapses, so RightPref restores it when the
            // panel is shown again.
            if (cd.ActualWidth > 0) App.Settings.RightWidth = Math.Round(cd.ActualWidth);
            cd.MinWidth = 0; cd.Width = new GridLength(0);
        }
    }

    /// <summary>
    /// Without a saved width the default is 284, and the result is clamped to RightMin..RightMax.
    /// </summary>
    double RightPref() => Math.Clamp(App.Settings.RightWidth > 0 ? App.Settings.RightWidth : 284, RightMin, RightMax);

    static bool ContestOn => App.Settings.ContestOn;
    static bool NetPaused => App.Settings.ContestOn && App.Settings.ContestNoNet;
    static bool QrzPausedByContest => App.Settings.ContestOn && App.Settings.ContestNoQrz;
    string QueuePath() => System.IO.Path.Combine(App.DataDir, "LOGS", "qso_queue.jsonl");

    void InitContest()
    {
        // The queue is read from its file, and contacts left from the previous run are sent at
        // once.
        _qsoQueue = new QsoQueue(QueuePath());
        if (_qsoQueue.Count > 0) { AppLog.Add("zawody", $"kolejka QSO z poprzedniego uruchomienia: {_qsoQueue.Count} — wysyłam"); PumpQueue(true); }
        // _contestFilling blocks this handler during programmatic fills. User edits are stored
        // trimmed and upper-cased.
        txStx.TextChanged += (_, _) => { if (!_contestFilling) App.Settings.ContestSent = (txStx.Text ?? "").Trim().ToUpperInvariant(); };
        txCall.TextChanged += (_, _) => ShowDupe();
        // On leaving the field, the text is replaced by QsoExtractor.UncutNumber's result only if
        // it differs from the trimmed text.
        txSrx.AddHandler(InputElement.LostFocusEvent, (_, _) => { string nr = QsoExtractor.UncutNumber(txSrx.Text); if (nr != (txSrx.Text ?? "").Trim()) txSrx.Text = nr; });
        gdQsoHead.AddHandler(InputElement.PointerPressedEvent, async (_, _) => { if (ContestOn) await OpenSettings(SettingsWindow.PageContest); });
        Closing += (_, _) => FlushQueueNow();
        // _saveAnyway is true only for this one LogQso call, and finally resets it even if saving
        // throws.
        btnSaveAnyway.Click += async (_, _) => { _saveAnyway = true; try { await LogQso(); } finally { _saveAnyway = false; } };
        foreach (var t in new[] { txSrx, txRstRcvd, txCall })
            t.TextChanged += (_, _) => spIncomplete.IsVisible = false;
        ApplyContestUi();
    }

    public void AskRalState()
    {
        if (!App.Settings.ContestRal) return;
        // Runs off the UI thread so the 500 ms wait for the external program does not block the
        // window.
        Task.Run(() =>
        {
            bool odp = SingleInstance.SendToDalvoBex("STATE?", 500);
            AppLog.Add("zawody", odp ? "STATE? → DalvoBex (czekam na stan zawodów)" : "STATE?: DalvoBex nie słucha (nie działa albo starsza wersja)");
        });
    }

    public void OnContestMsg(ContestMsg m)
    {
        // Messages are ignored, and only logged, while the ContestRal setting is off.
        if (!App.Settings.ContestRal) { AppLog.Add("zawody", $"komunikat DalvoBex pominięty (współpraca wyłączona w Ustawieniach → Zawody): {m.Kind} {m.Arg}"); return; }
        switch (m.Kind)
        {
            case ContestMsg.Kinds.On:
                // Manual mode wins: an external On does not take it over and only fills the
                // contest name if none is set.
                if (ContestOn && !App.Settings.ContestFromRal) { AppLog.Add("zawody", $"DalvoBex: zawody włączone „{m.Arg}” — zawody już włączone ręcznie, zostają ręczne"); if (m.Arg.Length > 0 && App.Settings.ContestName.Length == 0) { App.Settings.ContestName = m.Arg; ApplyContestUi(); } break; }
                AppLog.Add("zawody", $"DalvoBex: zawody włączone „{m.Arg}”");
                SetContestMode(true, m.Arg, fromRal: true);
                break;
            case ContestMsg.Kinds.Off:
                if (ContestOn && !App.Settings.ContestFromRal) { AppLog.Add("zawody", $"DalvoBex: zawody wyłączone — pominięte, bo zawody włączyłeś ręcznie"); return; }
                AppLog.Add("zawody", "DalvoBex: zawody wyłączone");
                SetContestMode(false, null, fromRal: true);
                break;
            case ContestMsg.Kinds.Sent:
            {
                // An exchange that changes within 3 s of a delivery sets _serialSeen.
                // _deliveredUtc is still MinValue until a delivery has happened.
                if (_deliveredUtc > DateTime.MinValue && m.Arg != App.Settings.ContestSent && (DateTime.UtcNow - _deliveredUtc).TotalSeconds < 3) _serialSeen = true;
                _sentUtc = DateTime.UtcNow;
                App.Settings.ContestSent = m.Arg;
                // The guard keeps the txStx handler from saving the same value again.
                _contestFilling = true;
                txStx.Text = m.Arg;
                _contestFilling = false;
                AppLog.Add("zawody", $"DalvoBex: wysyłamy „{m.Arg}”");
                break;
            }
            case ContestMsg.Kinds.Dupe:
                _dupeCall = m.Arg;
                AppLog.Add("zawody", $"DalvoBex: dublet {m.Arg}");
                ShowDupe();
                break;
        }
    }

    public void SetContestMode(bool on, string? name, bool fromRal = false)
    {
        // The name is applied only when turning on and when one is given.
        if (name != null && on) App.Settings.ContestName = name.Trim();
        bool zmiana = App.Settings.SetContest(on);
        // ContestFromRal is updated on a real change or a manual call. A repeated external On
        // while contest mode is already on never turns manual mode into external mode.
        if (on) { if (zmiana || !fromRal) App.Settings.ContestFromRal = fromRal; }
        if (!on) { _dupeCall = ""; _serialSeen = false; }
        if (zmiana) AppLog.Add("zawody", on ? $"tryb zawodów WŁĄCZONY „{App.Settings.ContestName}”" : "tryb zawodów wyłączony");
        ApplyContestUi();
        // Macros, hints and the open macro list are rebuilt only when the mode actually changed.
        // Save errors are ignored so the switch still completes.
        if (zmiana)
        {
            ApplyTxSettings();                 // makra przebudowane pod nowy tryb
            if (_macroList is { } mwin) { mwin.Close(); ShowMacroList(); }    // otwarta już lista pokazuje makra nowego trybu
            ApplyHintSettings();
            try { App.Settings.Save(); } catch { }
        }
    }

    void ApplyContestUi()
    {
        bool on = ContestOn;
        gdExchange.IsVisible = on;
        txName.IsVisible = lbName.IsVisible = gdQth.IsVisible = !on;
        ShowDistance();
        string name = App.Settings.ContestName;
        tbQsoTitle.Text = (on ? "🏁 " : "") + T("tbQsoTitle", "QSO") + (on && name.Length > 0 ? " · " + name : "");
        tbContest.IsVisible = on;
        lbEmptyHint.IsVisible = btnDemo.IsVisible = !on;
        tbContest.Text = App.Settings.ContestFromRal ? DalvoBexName : T("contestByUser", "włączone ręcznie");
        gdQsoHead.ClearValue(ToolTip.ServiceEnabledProperty);
        gdQsoHead.Cursor = on ? new Cursor(StandardCursorType.Hand) : null;
        ToolTip.SetTip(gdQsoHead, on
            ? (name.Length > 0 ? name + " · " : "") + (App.Settings.ContestFromRal ? T("contestByRal", "z DalvoBex") : T("contestByUser", "włączone ręcznie")) + Environment.NewLine + T("contestOnTip", "Tryb zawodów — kliknij, żeby zmienić ustawienia (Ustawienia → Zawody).")
            : null);
        // Refilled under the guard so that displaying the value does not rewrite the setting.
        _contestFilling = true; txStx.Text = App.Settings.ContestSent; _contestFilling = false;
        // In contest mode an empty received report gets 599 by default. _filling marks it as a
        // programmatic change.
        if (on && (txRstRcvd.Text ?? "").Trim().Length == 0) { _filling = true; txRstRcvd.Text = "599"; _filling = false; }
        ToolTip.SetServiceEnabled(this, App.Settings.ShowTooltips && !on);
        // The worked list is read from the ADIF file, resolved against the data directory, for the
        // current contest name. It is emptied when contest mode is off, so ShowDupe finds no
        // duplicates.
        if (on) _worked = ContestLog.Worked(AppSettings.Resolve(App.DataDir, App.Settings.AdifFile), App.Settings.ContestName);
        else _worked.Clear();
        ShowDupe();
    }
}
