/*
 * Shows which decoder model tier is active and the channel marks for multi-channel decoding. It
 * builds a window of CW abbreviations and Q-codes that can be filtered by group. It keeps the QSO
 * start time, set automatically, manually or by typing HH:mm, and parses that typed time. It polls
 * the radio over CAT and shows its frequency, mode, filter, band and VFO, with a reason when the
 * radio is silent. RigTick is the only place that replaces _rig, and ShowRig and the diagnostics
 * properties all read that value. The shared _startSet, _startManual and _startFilling flags
 * decide whether typing a call may still move the start time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Audio;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    // ---- etykieta modelu i znaczniki kanałów --------------------------------

    private void ShowMultiLabel()
    {
        // Until the model task has finished successfully there is nothing to label, so the label
        // is left as it is.
        var model = _modelTask;
        if (model is not { IsCompletedSuccessfully: true }) return;
        // The count covers only unpaused channels and is zero when multi mode is off, so a single
        // active channel falls back to the plain tier label.
        int n = MultiOn ? _plan.Count(c => !c.Paused) : 0;
        // The tiers of all unpaused slots are collected, with duplicates removed and then sorted.
        // Example: three unpaused channels whose tiers are A, B and A give "A/B multi · 3".
        var tiers = _plan.Where(c => !c.Paused).Select(c => SlotTier(c.Slot, _plan, model.Result)).Distinct()
            .OrderBy(x => x).ToList();
        string t = tiers.Count > 1 ? string.Join("/", tiers) : model.Result.Tier.ToString();
        tbModel.Text = n >= 2 ? $"{t} multi · {n}" : model.Result.Tier.ToString();
    }

    // znaczniki kanałów na wodospadzie (tylko w trybie wielokanałowym)
    private IReadOnlyList<Controls.WfChannel>? MultiMarks()
        => MultiOn && _plan.Count > 0
            ? _plan.Select(c => new Controls.WfChannel(c.Slot, c.Hz, c.LoHz, c.HiHz, c.Manual, c.Kind)).ToList()
            : null;

    // ---- okno "Skróty i kody Q" ---------------------------------------------

    private void ShowPhrases()
    {
        // Only one phrases window is kept; a second request brings the open one forward instead of
        // building another.
        if (_phrases is { } open) { open.Activate(); return; }
        var w = new Window
        {
            Name = "Phrases",
            Title = T("phTitle", "Skróty i kody Q"),
            Width = RightMax,
            Height = RightMax,
            MinWidth = 380,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        WindowLook.Apply(w);
        var mono = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
        var line = new SolidColorBrush(Color.Parse("#3A3A3A"), 1);
        var sel = new SolidColorBrush(Color.Parse("#2F5D8A"), 1);
        var groups = new WrapPanel { Margin = new Thickness(12, 10, 12, 4) };
        var rows = new StackPanel { Margin = new Thickness(14, 4, 14, 8) };
        var buttons = new List<Button>();

        // przycisk 0 = wszystkie grupy, przycisk i+1 = grupa i
        void ShowGroup(int b)
        {
            // The selected button gets the selection brush; the others have their local background
            // cleared, so they return to the theme look.
            for (int i = 0; i < buttons.Count; i++)
            {
                if (i == b) buttons[i].Background = sel;
                else buttons[i].ClearValue(Button.BackgroundProperty);
            }
            // The rows are rebuilt from scratch on every group switch.
            rows.Children.Clear();
            for (int g = 0; g < PhraseGroups.Length; g++)
            {
                // When b is not 0, only group b−1 is listed. In the "all" view every group is
                // listed and gets a bold header, because there the rows would otherwise run
                // together.
                if (b != 0 && g != b - 1) continue;
                if (b == 0)
                    rows.Children.Add(new TextBlock
                    {
                        Text = T(PhraseGroups[g].Item1, PhraseGroups[g].Item2),
                        FontWeight = FontWeight.Bold,
                        Margin = new Thickness(0, 8, 0, 2),
                    });
                // Each entry is a code and its meaning. The code sits in a fixed 90-wide monospace
                // column docked left, and the text fills the rest and wraps.
                foreach (var (code, text) in PhraseGroups[g].Item3.Select(c => (c, Engine.Abbrev.MeaningOf(c) ?? "")))
                {
                    var tbCode = new TextBlock { Text = code, FontFamily = mono, Width = 90 };
                    DockPanel.SetDock(tbCode, Dock.Left);
                    var row = new DockPanel();
                    row.Children.Add(tbCode);
                    row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
                    rows.Children.Add(new Border
                    {
                        BorderBrush = line,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(0, 2),
                        Child = row,
                    });
                }
            }
        }

        var all = new Button
        {
            Content = T("phAll", "Wszystkie"),
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 3),
        };
        all.Click += (_, _) => ShowGroup(0);
        buttons.Add(all);
        groups.Children.Add(all);
        for (int i = 0; i < PhraseGroups.Length; i++)
        {
            // The loop variable is copied so each handler keeps its own group index. Without the
            // copy, every button would see i after the loop ends and call ShowGroup(Length+1),
            // which matches no group and leaves the list empty.
            int gi = i;
            var btn = new Button
            {
                Content = T(PhraseGroups[i].Item1, PhraseGroups[i].Item2),
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 3),
            };
            btn.Click += (_, _) => ShowGroup(gi + 1);
            buttons.Add(btn);
            groups.Children.Add(btn);
        }
        var hint = new TextBlock
        {
            Text = T("phHint", "Skróty, które słychać w łącznościach CW. Te same objaśnienia pokazują dymki nad odczytanym tekstem (Ustawienia → Objaśniaj skróty)."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12,
            Margin = new Thickness(14, 0, 14, 4),
        };
        var close = new Button
        {
            Content = T("txMacroListClose", "Zamknij"),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsCancel = true,
            Margin = new Thickness(14, 4, 14, 10),
        };
        close.Click += (_, _) => w.Close();
        var top = new StackPanel();
        top.Children.Add(groups);
        top.Children.Add(hint);
        var dock = new DockPanel();
        // Top and bottom are docked before the ScrollViewer is added last, because the last
        // DockPanel child fills the space that remains.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(close);
        dock.Children.Add(new ScrollViewer { Content = rows });
        w.Content = dock;
        // The list is filled with all groups before the window is shown.
        ShowGroup(0);
        // Clearing the field on close lets the next ShowPhrases build a fresh window.
        w.Closed += (_, _) => _phrases = null;
        _phrases = w;
        w.Show(this);
    }

    private void InitQsoTime()
    {
        // NOW marks the start as manual, which stops later call-sign typing from moving it.
        btnNow.Click += (_, _) => { SetQsoStart(DateTime.UtcNow); _startManual = true; };
        // wpisanie znaku ustawia automatyczny początek (przycisk NOW nadpisuje)
        txCall.TextChanged += (_, _) => AutoQsoStart();
        // TextChanging runs at once, while `_startFilling` is still set; TextChanged is posted later.
        txStart.TextChanging += (_, _) =>
        {
            // The flag is set while SetQsoStart or ResetQsoStart writes the box, so the code's own
            // writes are not taken as a manual entry.
            if (_startFilling) return;
            if (ParseStart(txStart.Text, DateTime.UtcNow) is { } t)
            {                                   // poprawny czas: ramka z motywu
                // A time the user types that parses becomes the start and locks out the automatic
                // update.
                _qsoStart = t; _startSet = true; _startManual = true;
                txStart.ClearValue(TemplatedControl.BorderBrushProperty);
            }
            else if (!string.IsNullOrWhiteSpace(txStart.Text))
            {
                // Text that cannot be parsed only gets the warning border; the previous start and
                // flags stay as they were.
                txStart.BorderBrush = Warn;                         // do poprawy
            }
            else                                                    // puste pole → znów automat
            {
                txStart.ClearValue(TemplatedControl.BorderBrushProperty);
                // Clearing the box hands control back to AutoQsoStart.
                _startSet = false; _startManual = false;
            }
        };
    }

    /// <summary>
    /// Automatyczny początek QSO: czas odebrania wpisanego znaku w odczycie,
    /// a gdy go tam nie ma — czas wpisania znaku. Nie działa, gdy początek
    /// ustawiono ręcznie.
    /// </summary>
    private void AutoQsoStart()
    {
        // Once the start is manual, the typed call no longer moves it.
        if (_startManual) return;
        string call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        // Calls shorter than three characters are ignored; StartFromLines would never match them
        // anyway.
        if (call.Length < 3) return;
        // A reception time found in the shown text wins, and it is set again on each edit, so it
        // can move as the call is completed. Otherwise the current time is used, but only if no
        // start is set yet.
        if (QsoStartFromText(call) is { } t) { SetQsoStart(t); return; }
        if (!_startSet) SetQsoStart(DateTime.UtcNow);
    }

    /// <summary>Czas odebrania znaku w odczycie od początku bieżącego QSO.</summary>
    private DateTime? QsoStartFromText(string call)
        => StartFromLines(ShownLines, _qsoLine, call, App.Settings.MyCall);

    /// <summary>
    /// Od wiersza <paramref name="from"/>: pierwsza linia zawierająca znak razem
    /// z moim znakiem, a gdy takiej nie ma — pierwsza linia zawierająca znak.
    /// Linie z notatką i puste są pomijane.
    /// </summary>
    internal static DateTime? StartFromLines(IReadOnlyList<Engine.TLine> lines, int from, string call, string myCall)
    {
        // A word must equal the call exactly after trimming, ignoring case. A search string under
        // three characters never matches, so an empty or short own call only ever yields the
        // fallback.
        static bool Has(Engine.TLine l, string f)
            => f.Length >= 3 && l.Words.Any(w => string.Equals(w.Text.Trim(), f, StringComparison.OrdinalIgnoreCase));
        string me = myCall.Trim().ToUpperInvariant();
        call = call.Trim().ToUpperInvariant();
        DateTime? fallback = null;
        // The starting index is clamped to the range from 0 to lines.Count, so a stale _qsoLine
        // beyond the end just gives no result.
        for (int i = Math.Max(0, Math.Min(from, lines.Count)); i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.Note is not null || l.Words.Count == 0 || !Has(l, call)) continue;
            fallback ??= l.StartUtc;
            if (Has(l, me)) return l.StartUtc; // znak razem z moim znakiem
        }
        return fallback;                        // pierwsze wystąpienie samego znaku
    }

    private void SetQsoStart(DateTime utc)
    {
        _qsoStart = utc; _startSet = true;
        // The flag makes the TextChanging handler skip this write, so an automatic start is not
        // turned into a manual one.
        _startFilling = true;                   // to nasze wpisanie — nie przerywa automatu
        // Only hours and minutes are shown; the full UTC value stays in _qsoStart.
        txStart.Text = utc.ToString("HH:mm", CultureInfo.InvariantCulture);
        txStart.ClearValue(TemplatedControl.BorderBrushProperty);
        _startFilling = false;
    }

    private void ResetQsoStart()
    {
        // Both flags are reset, so the next typed call sets the start automatically again.
        _startSet = false; _startManual = false;
        _startFilling = true;
        txStart.Text = "";
        txStart.ClearValue(TemplatedControl.BorderBrushProperty);
        _startFilling = false;
    }

    /// <summary>HH:mm z ewentualnym wyrównaniem blisko północy w tył (UTC).</summary>
    internal static DateTime? ParseStart(string? text, DateTime nowUtc)
    {
        // Dots and spaces are accepted as separators, so "14.05" and "14 05" are read as "14:05".
        string s = (text ?? "").Trim().Replace('.', ':').Replace(' ', ':');
        // cztery cyfry bez dwukropka: HHMM
        if (s.Length == 4 && s.IndexOf(':') < 0) s = s[..2] + ":" + s[2..];
        var parts = s.Split(':');
        // Exactly one separator is required, along with hour 0–23, minute 0–59 and a two-digit
        // minute part. "7:05" passes, while "07:5" and "1:2:3" return null.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)
            || h is < 0 or > 23 || m is < 0 or > 59 || parts[1].Length != 2) return null;
        var t = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, h, m, 0, DateTimeKind.Utc);
        // A time more than five minutes ahead is taken as the previous day. Example: at 00:10 UTC,
        // "23:50" would be today 23:50, which is past 00:15, so it becomes yesterday 23:50.
        if (t > nowUtc.AddMinutes(5)) t = t.AddDays(-1);        // wciąż przyszłość → wczoraj
        return t;
    }

    // ---- radio na pasku (opcjonalne, z ustawień) ---------------------------

    private void ShowRadio()
    {
        // With CAT off, the LCD block is hidden and the "CAT off" text is shown in its place, and
        // the last reading is dropped.
        bool en = App.Settings.RigEnabled;
        bdRadio.IsVisible = en;
        tbRig.IsVisible = !en;
        if (!en)
        {
            _rig = null;
            tbRig.Text = T("catOff", "CAT wyłączony");
            ToolTip.SetTip(tbRig, T("catOffTip",
                "Odczyt częstotliwości z radia jest opcjonalny. Dekoder działa bez niego. "
                + "Włączysz go w Ustawienia → Radio."));
        }
        else ToolTip.SetTip(tbRig, null);
        ShowRig();
        ApplyQsoPanel();
        TuneButtonsAsIcons(true);
        // The toolbar is only recompacted once the window has a real width.
        if (Bounds.Width > 0) CompactToolbar(Bounds.Width);
    }

    private async Task RigTick()
    {
        // The busy flag keeps ticks from overlapping while a slow read is still waiting.
        if (!App.Settings.RigEnabled || _rigBusy) return;
        // The keyer holds the port while sending, so the radio is not polled during that time.
        if (_keyer?.Busy == true) return; // klucz ma port na czas nadawania
        _rigBusy = true;
        try
        {
            var src = RigSource();
            var prevRig = _rig;                     // poprzednia ramka (zmiana trybu/filtra)
            // The read runs on a worker thread so a slow or stuck radio does not freeze the UI.
            // Everything after the await runs back on the caller's context.
            var rig = await Task.Run(() => src.TryRead());
            if (!App.Settings.RigEnabled) return; // wyłączono w trakcie odczytu
            // While the LCD hold is active, successful readings are thrown away, so the shown
            // frequency is not overwritten by a reading taken before the radio caught up.
            if (DateTime.UtcNow < _lcdHold && rig is not null) return;
            // A lost reading after a good one is ignored twice. Example: readings null, null, null
            // give _rigMiss 1 (return), 2 (return), then 3, which clears the display and resets
            // the counter. Any reading that gets past this point resets the counter to 0.
            if (rig is null && prevRig is not null && ++_rigMiss < 3) return; // pojedynczy błąd odczytu
                                                    // nie gasi wyświetlacza — trzeci z rzędu gasi
            _rigMiss = 0;
            _rig = rig;
            // Zmiana stanu (connect/disconnect) lub filtra w dzienniku
            if ((prevRig is null) != (_rig is null))
            {
                AppLog.Add("radio", _rig is not null
                    ? $"połączone: {src.Name} — {_rig}"
                      + (_rig.Rig.Length > 0 ? " (" + _rig.Rig + ")" : "")
                      + (_rig.PassbandHz > 0 ? $", filtr {_rig.PassbandHz} Hz" : "")
                    : $"brak odpowiedzi: {src.Name} ({src.Why})");
                _rigPitch = _rig is null ? null : await Task.Run(() => src.ReadPitch());
            }
            else if (prevRig is not null)
            {
                var p = prevRig;
                var q = _rig;
                // A change of filter is logged only when the new passband is positive, so a radio
                // that reports no passband adds no log entries.
                if (q is not null && p.PassbandHz != q.PassbandHz && q.PassbandHz > 0)
                    AppLog.Add("radio", $"filtr radia {p.PassbandHz} → {q.PassbandHz} Hz");
            }
            tbRig.Text = _rig?.ToString() ?? "";
            if (_rig is { } r) _tr.Memory?.OnFrequency(r.FreqHz, 1000);
            ShowRig();
            ShowTune();
            // Chips are probed again only when more than five seconds have passed since
            // _chipsProbed.
            if (DateTime.UtcNow - _chipsProbed > TimeSpan.FromSeconds(5)) await ProbeChips();
        }
        finally { _rigBusy = false; }
    }

    /// <summary>
    /// Plain CW is shown as the upper sideband and CWR as the lower; other mode names are shown
    /// unchanged.
    /// </summary>
    private static string ModeText(string m) => m switch { "CW" => "CW-U", "CWR" => "CW-L", _ => m };

    /// <summary>
    /// Any mode starting with "CW", in any case and including "CWR", counts as CW. With no reading
    /// there is no warning.
    /// </summary>
    private bool RigNotCw => _rig is not null && !_rig.Mode.StartsWith("CW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty string when no warning applies, so callers can append it without a check.
    /// </summary>
    private string ModeWarning() => RigNotCw
        ? " · " + Tn("tuneModeWarn",
            "radio w trybie # — do CW lepszy tryb CW (wąski filtr radia na Twoim tonie)",
            ModeText(_rig!.Mode))
        : "";

    /// <summary>
    /// Control needs tuning and CAT both enabled, a current reading, and live listening rather than
    /// file playback.
    /// </summary>
    private bool CanControl => App.Settings.TuneEnabled && App.Settings.RigEnabled
        && _rig is not null && !OnFile;

    private bool OnFile => _fsn is not null;

    private bool OmniSelected => OperatingSystem.IsWindows()
        && App.Settings.RigBackend == RigBackend.OmniRig;

    private void ShowRig()
    {
        var s = App.Settings;
        var r = _rig;
        // During the LCD hold the frequency display keeps its value; -1 is passed when there is no
        // radio.
        if (DateTime.UtcNow >= _lcdHold)
            fdRig.Frequency = r is not null ? (long)Math.Round(r.FreqHz) : -1;
        fdRig.Active = r is not null;
        bdLcd.IsVisible = r is not null;
        // Tuning from the display is only offered inside an amateur band and when not playing a
        // file.
        fdRig.Tunable = r is not null && s.TuneEnabled && r.Band.Length > 0 && !OnFile;
        ShowMarks();
        bool con = r is null && RigConnecting;
        ToolTip.SetTip(fdRig, r is null
            ? (con ? T("rigConnectingTip",
                   "Łączę z radiem — OmniRig i rigctld potrzebują po starcie kilku sekund.")
                   : RigWhyTip())
            : OnFile ? T("rigOnFile", "Teraz słuchasz pliku, nie radia — sterowanie radiem działa tylko przy nasłuchu.")
            : !s.TuneEnabled ? T("lcdReadTip", "Częstotliwość z radia. Strojenie z programu: Ustawienia → Radio → sterowanie radiem.")
            : r.Band.Length == 0 ? T("lcdNoBand", "Poza pasmem amatorskim — strojenie z programu wyłączone.")
            : T("lcdTuneTip2", "Strojenie: kółko myszy nad cyfrą albo klik — górna połowa cyfry w górę, dolna w dół (prawy klik — w dół). Tylko częstotliwość; inne pasmo: klik w pasmo obok trybu."));
        // The LED is always lit: green when connected, amber during the connect grace period, and
        // red after that.
        ledRig.On = true;
        ledRig.Color = r is not null ? Controls.Led.Green
            : (con ? Controls.Led.Amber : Controls.Led.Red);
        tbRigMode.Text = r is not null ? ModeText(r.Mode) : "—";
        btnRigMode.IsVisible = r is not null;
        btnRigMode.Classes.Set("warn", RigNotCw); // amber: radio nie w CW
        ToolTip.SetTip(btnRigMode, (RigNotCw
            ? Tn("modeNotCwTip", "Radio w trybie # (szerokie audio): sieć czyta najlepiej sygnały o tonie 300–1000 Hz. Kliknij sygnał na wodospadzie i „Dostrój” (radio sprowadzi go na Twój ton CW) albo przełącz radio na CW.", ModeText(r!.Mode)) + "\n"
            : "") + (s.TuneEnabled
            ? T("modeTip", "Tryb radia — kliknij, aby zmienić (CW / SSB / AM / FM; szerokość filtra bez zmian).")
            : T("modeReadTip", "Tryb radia (odczyt). Zmiana z programu: Ustawienia → Radio → sterowanie radiem.")));
        btnRigFilter.IsVisible = r is not null;
        tbRigFilter.Text = T("rigFilter", "Filtr")
            + (r is { PassbandHz: > 0 } rr ? " " + FmtHz(rr.PassbandHz) : "");
        ToolTip.SetTip(btnRigFilter, s.TuneEnabled
            ? T("rigFilterTip", "Filtr radia (szerokość przepustu w radiu) — kliknij, aby wybrać z listy, którą Hamlib podaje dla tego radia. Na wodospadzie: pomarańczowe pasmo.")
            : T("rigFilterReadTip", "Filtr radia (odczyt; na wodospadzie pomarańczowe pasmo). Zmiana z programu: Ustawienia → Radio → sterowanie radiem."));
        tbRigBand.Text = r?.Band ?? "";
        btnRigBand.IsVisible = r is not null;
        if (r is not null && tbRigBand.Text.Length == 0) tbRigBand.Text = T("bandNone", "pasmo");
        ToolTip.SetTip(btnRigBand, s.TuneEnabled
            ? T("bandTip", "Pasmo — kliknij, aby przełączyć radio na inne pasmo (ostatnia częstotliwość na tym paśmie).")
            : T("bandReadTip", "Pasmo radia (odczyt). Zmiana z programu: Ustawienia → Radio → sterowanie radiem."));
        // Each refresh stores the current frequency as the last one used on its band, which band
        // switching later goes back to.
        if (r is not null && r.Band is { Length: > 0 }) s.SetBandLast(r.Band, r.FreqHz);
        tbRigVfo.Text = r is { Vfo.Length: > 0 } v ? "VFO " + v.Vfo : "VFO ?";
        btnRigVfo.IsVisible = r is not null;
        ToolTip.SetTip(btnRigVfo, s.TuneEnabled
            ? T("vfoTip", "VFO — kliknij, aby przełączyć A / B (odbiór i nadawanie zawsze na tym samym VFO — nigdy split).")
            : T("vfoReadTip", "VFO radia (odczyt). Przełączanie z programu: Ustawienia → Radio → sterowanie radiem."));
        string back = OmniSelected ? $"OmniRig: Rig{s.OmniRigNo}" : $"Hamlib: {s.RigHost}:{s.RigPort}";
        tbRigName.Text = r is not null
            ? (r.Rig.Length > 0 ? back + " - " + r.Rig : back)
            : back + " — " + (con ? T("rigConnecting", "łączę…") : RigWhyText());
        ToolTip.SetTip(tbRigName, r is null && !con ? RigWhyTip() : null);
        // The toolbar is only recompacted when the name's visibility actually changes. The cached
        // block width is reset first, and the work is posted so it runs after layout has taken in
        // the change.
        if (tbRigName.IsVisible != (r is null))
        {
            tbRigName.IsVisible = r is null;
            _barBlockBelow = 0;
            Dispatcher.UIThread.Post(() => { if (Bounds.Width > 0) CompactToolbar(Bounds.Width); });
        }
        ToolTip.SetTip(lbRadioTitle, tbRigName.Text);  // pełna nazwa w dymku
        ShowChips();
    }

    /// <summary>Radio jeszcze nie odpowiada, ale warto dać mu czas: świeżo wystartowany OmniRig / rigctld potrzebuje kilku sekund.</summary>
    private static bool RigConnecting
        => DateTime.UtcNow - _rigSrcSince < TimeSpan.FromSeconds(App.Settings.RigBackend == RigBackend.OmniRig ? 20 : 8)
           && _rigSrc?.Why is not (RigWhy.NoProgram or RigWhy.NotConfigured or RigWhy.Disabled);

    /// <summary>
    /// This applies on Windows only: rigctld is the chosen backend and gets no answer while an
    /// OmniRig process is running.
    /// </summary>
    private static bool OmniHoldsPort => OperatingSystem.IsWindows()
        && App.Settings.RigBackend == RigBackend.Hamlib
        && _rigSrc?.Why == RigWhy.NotResponding && OmniRigCom.ProcessRunning;

    /// <summary>Krótki opis, czemu radio nie odpowiada.</summary>
    private string RigWhyText() => OmniHoldsPort
        ? T("whyOmniHolds", "radio nie odpowiada — OmniRig trzyma port?")
        : (_rigSrc?.Why ?? RigWhy.None) switch
        {
            RigWhy.Starting => T("whyStarting", "czekam na pierwszy odczyt"),
            RigWhy.NoService => T("whyNoRigctld", "rigctld nie działa"),
            RigWhy.NoProgram => T("whyNoOmni", "OmniRig nie ruszył"),
            RigWhy.NotConfigured => T("whyNotConf", "radio nieustawione w OmniRig"),
            RigWhy.Disabled => T("whyDisabled", "radio wyłączone w OmniRig"),
            RigWhy.PortBusy => T("whyPortBusy", "port COM zajęty"),
            _ => T("noAnswer", "brak odpowiedzi"),
        };
}
