/*
 * Draws the station marks, chip and tooltips on the waterfall and keeps the automatic station
 * filter and hints in step with the received spectrum. BandTick takes a snapshot of the spectrum
 * history and, while a file replays, runs MultiTick and CheckMulti. While live, it first reads the
 * radio filter with RecordingFilter, then runs MultiTick, CheckMulti and AutoTick. AutoTick,
 * ShowListen and the selection set the shared fields _softOn, _autoSel, _listenHz and _selHz, and
 * ShowMarks turns those fields into the marks. OnFind searches the last seconds of audio for a
 * keyed tone, selects it and tunes to it. The _bandBusy flag keeps ticks from overlapping across
 * their awaits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every mark from the current state, so each change of selection, listen tone, filter
    /// or range ends here.
    /// </summary>
    private void ShowMarks()
    {
        var s = App.Settings;
        _viewAuto = AutoView();
        var ch = MultiOn ? MultiMarks() : SingleMarks();
        var (hasBand, hz, rLo, rHi) = StationBand();
        // The band centre and width come from the station band, e.g. 500–700 Hz gives 600 and 200.
        // The listen line is sent only when there are no channels and the tone lies inside the
        // view; a tone of 1800 Hz in a 1500 Hz view is sent as 0.
        wf.SetMarks(new WaterfallMarks(
            ViewHz, _spec?.MaxHz ?? SpecHz,
            0, 0, "",
            hasBand, (rLo + rHi) / 2, rHi - rLo,
            ch == null && _listenHz > 0 && _listenHz < ViewHz ? _listenHz : 0, 0,
            ch, 0, 0, 0));
        btnSoftFilter.Classes.Set("current", _softOn);
        // The label follows the 1500 Hz threshold that ToggleView also uses.
        btnView.Content = ViewHz <= 1500 ? T("view15", "0–1,5 kHz") : T("view3", "0–3 kHz");
        // The manual-range note is added only while _viewUser holds a value.
        ToolTip.SetTip(btnView, T("viewTip", "Zakres wodospadu — sam dobiera się do filtra radia (wąski: 0–1,5 kHz, szerszy: 0–3 kHz). Klik przełącza.")
            + (_viewUser.HasValue ? "\n" + T("viewManual", "Teraz wybrany ręcznie — do następnego źródła.") : ""));
        PlaceSoftChip();
    }

    /// <summary>Znaczniki na wodospadzie w trybie pojedynczym: filtr programu wokół wybranej stacji
    /// albo kreska tonu, który słucha dekoder.</summary>
    private IReadOnlyList<WfChannel>? SingleMarks()
    {
        var s = App.Settings;
        // With the program filter on, one channel spans the station tone ± half the filter width,
        // e.g. 700 Hz and 300 Hz give 550–850 Hz. It counts as manual only when the automatic
        // filter did not choose it.
        if (_softOn)
        {
            // Filtr programu: ton stacji ± połowa szerokości filtra
            return
            [
                new WfChannel(1, s.WideToneHz,
                    s.WideToneHz - s.WideFilterHz / 2,
                    s.WideToneHz + s.WideFilterHz / 2,
                    !_autoSel,
                    ChannelKind.Normal)
            ];
        }
        // Without the program filter, no mark is drawn for an unknown tone (0) or one outside the
        // view. Otherwise the mark is a zero-width channel at the listen tone.
        if (_listenHz <= 0 || _listenHz >= ViewHz) return null;
        return
        [
            // Bez filtra programu — sam ślad dekodera
            new WfChannel(1, _listenHz, _listenHz, _listenHz, false, ChannelKind.Normal)
        ];
    }

    /// <summary>
    /// Places the chip beside the station band that shows its tone and width.
    /// </summary>
    private void PlaceSoftChip()
    {
        var s = App.Settings;
        var (hasBand, hz, rLo, rHi) = StationBand();
        // In single mode the chip appears only for a station the user picked. A band chosen by the
        // automatic filter gets no chip.
        hasBand &= MultiOn || !_autoSel;   // programowe tylko, gdy za nim stoi dekoder
        bdSoft.IsVisible = hasBand;
        if (!hasBand) return;
        tbSoft.Text = Tn("wfStation", "wybrana stacja # Hz · filtr # Hz", $"{hz:0}", $"{rHi - rLo:0}");
        // Measuring with unlimited size gives the chip's width before layout, so its position can
        // be computed right away.
        bdSoft.Measure(Avalonia.Size.Infinity);
        double w = bdSoft.DesiredSize.Width;
        // Chip z boku pasa: z prawej, a gdy tam nie ma miejsca — z lewej
        double right = wf.XOf(rHi) + 8;
        double left = wf.XOf(rLo) - 8 - w;
        double maxX = wf.PlotRight - spWfCorner.Bounds.Width - 10;
        // The chip goes right of the band if it ends before maxX. Otherwise it goes left of the
        // band, but never further left than 2 past the position of 0 Hz.
        Canvas.SetLeft(bdSoft, right + w <= maxX ? right : Math.Max(wf.XOf(0) + 2, left));
        // The top is held at no less than 3, so a short waterfall does not push the chip above its
        // area.
        Canvas.SetTop(bdSoft, Math.Max(3, wf.Bounds.Height - 16 - bdSoft.DesiredSize.Height - 4));
    }

    /// <summary>Przełącza zakres wodospadu 0–1,5 ↔ 0–3 kHz; gdy wybrany zakres pokrywa się z doborem
    /// automatycznym, wraca sam dobór.</summary>
    private void ToggleView()
    {
        // Flips between 1500 and SpecHz, with 1500 as the dividing line.
        double v = ViewHz <= 1500 ? SpecHz : 1500;
        // Choosing the same range the automatic choice would give clears the manual choice. For
        // example, if the auto range is 1500 and the user switches from 3000 to 1500, _viewUser
        // becomes null.
        _viewUser = v == AutoView() ? null : v;
        AppLog.Add("wodospad", $"zakres 0–{v / 1000:0.#} kHz" + (_viewUser == null ? " (sam)" : ""));
        ShowMarks();
    }

    /// <summary>
    /// Builds the tooltip for the waterfall spot under the pointer. Any case that breaks falls
    /// through to the general text at the end.
    /// </summary>
    private string WfTip(double hz, WaterfallMarks m, WfSpot spot)
    {
        switch (spot)
        {
            case WfSpot.Channel:
            {
                // Tryb pojedynczy — jedna stacja
                if (!MultiOn && m.Channels?.FirstOrDefault() is { } one)
                {
                    return one.Manual
                        ? Tn("wfOneSel", "Stacja 1: # Hz — wybrana kliknięciem, program czyta tylko zielony pas.", $"{one.Hz:0}")
                            + "\n" + T("wfOneSel2", "Klik w inne miejsce — nowa stacja; „×” przy napisie — program znów wybiera sam.")
                        : Tn("wfOneAuto", "Stacja 1: # Hz — tu czyta program (wybiera sam).", $"{one.Hz:0}")
                            + "\n" + T("wfOneAuto2", "Klik — wybierz stację (także puste miejsce, gdzie ktoś zaraz zacznie nadawać).");
                }
                // Wskazany kanał ma pierwszeństwo; bez wskazania — najbliższy
                var ch = m.Channels?.FirstOrDefault(c => c.Slot == m.HoverSlot) ?? m.Channels?.OrderBy(c => Math.Abs(c.Hz - hz)).FirstOrDefault();
                if (ch != null)
                {
                    // A kind note is added only for channels whose kind is not Normal, and
                    // every slot with its tone is passed to KindNote.
                    string kind = ch.Kind == ChannelKind.Normal ? "" : " · " + KindNote(ch.Slot, ch.Hz, ch.Kind,
                        m.Channels!.Select(c => (c.Slot, c.Hz)));
                    return string.Concat($"{T("wfChTip", "Kanał")} {ch.Slot}: {ch.Hz:0} Hz ({ch.LoHz:0}–{ch.HiHz:0} Hz) — ",
                        ch.Manual ? T("multiManual", "wskazany ręcznie") : T("multiAutoCh", "dobrany przez program"),
                        kind,
                        "\n", T("wfClickMulti3", "Klik — Twoja stacja (1), prawy klik — rozmówca (2), z Ctrl (Mac: ⌘) — kolejne stacje (3, 4). Wolne kółka program obsadza sam."),
                        MultiLimitNote(),
                        m.HoverSlot == ch.Slot ? "\n" + T("wfChDrag2", "Kółko można przeciągnąć myszką; żeby usunąć — najedź i kliknij ×.") : "");
                }
                break;
            }
            case WfSpot.Remove:
            {
                // Only the hovered channel can be removed. Slot 1 gets an extra line, because the
                // main field stays in place.
                var ch = m.Channels?.FirstOrDefault(c => c.Slot == m.HoverSlot);
                if (ch == null) break;
                return Tn("wfChRemove", "Usuń kanał # (stacja pomijana do „Pełne auto”)", $"{ch.Slot}")
                    + (ch.Slot == 1 ? "\n" + T("wfChRemove1", "Pole główne zostaje — program dobierze na 1 inną stację.") : "");
            }
            // In single mode an empty spot skips this case and gets the general text at the end.
            case WfSpot.None when MultiOn:
                return string.Concat($"{hz:0} Hz · ",
                    CanEditChannels ? T("wfClickMulti3", "Klik — Twoja stacja (1), prawy klik — rozmówca (2), z Ctrl (Mac: ⌘) — kolejne stacje (3, 4). Wolne kółka program obsadza sam.") + MultiLimitNote()
                                    : T("wfIdle", "kliknij sygnał podczas nasłuchu albo odtwarzania pliku"),
                    $"\n{T("wfBest", "najlepszy zakres tonu dla dekodera")}: {250:0}–{1000:0} Hz");
            case WfSpot.Selection:
                return string.Concat($"{T("wfSelTip", "Twój wybór")}: {m.SelHz:0} Hz — ",
                    T("wfSelTip2", "„Dostrój” przestawi radio tak, by ten sygnał zabrzmiał Twoim tonem CW (środek filtra radia). Prawy klik — porzuć wybór."),
                    m.SoftOn ? string.Concat($"\n{T("wfSoftTip", "Filtr programu")}: {m.SoftHz:0} Hz ± {m.SoftWidthHz / 2:0} — ",
                        T("wfSoftTip2", "dekoder słucha tylko tego pasma; krawędzie przeciągnij, aby zmienić szerokość; „×” albo „Filtr programu” wyłącza."))
                    : "");
            case WfSpot.SoftEdge:
                return $"{T("wfEdgeTip2", "Przeciągnij — szerokość filtra wokół wybranej stacji")} ({m.SoftWidthHz:0} Hz)";
            case WfSpot.RadioEdge:
                return T("wfRadioEdgeTip2", "Filtr radia (odczytany z widma) — tylko informacja; zmienisz go w radiu albo przyciskiem „Filtr” na pasku radia.");
            case WfSpot.Listen:
                return string.Concat($"{T("wfListenTip", "Tu słucha sieć")}: {m.ListenHz:0} Hz — ",
                    T("wfListenTip2", "ton sygnału, który teraz dekoduje. „Dostrój” bez wybranego sygnału stroi właśnie do niego."));
            case WfSpot.Scale:
                // The placeholders are filled in order with 250, 1000 and 600.
                return Tn("wfScaleTip2", "Zielone tło pod skalą: tu sieć czyta bez strat (#–# Hz). Stacja wyżej: „Dostrój” (radio sprowadzi ją na Twój ton CW) albo kliknij ją (program poda ją sieci na # Hz; w głośniku bez zmian).",
                    $"{250:0}", $"{1000:0}", $"{600:0}");
        }
        // The idle text is used while neither _engine nor _fsn is set.
        return string.Concat($"{hz:0} Hz · ", _engine == null && _fsn == null
            ? T("wfIdle", "kliknij sygnał podczas nasłuchu albo odtwarzania pliku")
            : T("wfClickSt", "kliknij stację — program czyta tylko ją (zielony pas wokół niej); „×” przy napisie pasa — program znów wybiera sam"),
            "\n", T("wfBest", "najlepszy zakres tonu dla dekodera"), ": ", $"{250:0}–{1000:0} Hz");
    }

    /// <summary>Kreska tonu, który słucha dekoder. 0 — kreska znika, gdy przez 8 s nie przyszedł nowy ton.</summary>
    private void ShowListen(double hz)
    {
        // Every positive tone renews _listenAt, so a steady tone keeps its line. A change under 1
        // Hz after rounding is ignored, e.g. 700.4 against a stored 700 redraws nothing.
        if (hz > 0)
        {
            // Każde wskazanie odświeża czas, także gdy ton się nie zmienił
            _listenAt = DateTime.UtcNow;
            if (Math.Abs(Math.Round(hz) - _listenHz) < 1) return;
            _listenHz = Math.Round(hz);
        }
        else
        {
            // A zero clears the line only after 8 s without a positive tone. Because BandTick
            // sends 0 on every tick, this is how a stale line disappears.
            if (_listenHz == 0 || DateTime.UtcNow - _listenAt < TimeSpan.FromSeconds(8)) return;
            _listenHz = 0;
        }
        ShowMarks();
        ShowTune();
    }

    // Tik pasma: kanały i podpowiedź o kilku stacjach; na żywo także filtr radia odczytany z widma i automat filtra.
    private async Task BandTick()
    {
        // The listen line is checked for expiry on every tick, in both replay and live mode.
        ShowListen(0);

        // Odtwarzanie pliku
        if (_engine != null && _replay != null)
        {
            if (_spec is { } fspec && !_bandBusy)
            {
                // The flag stops a new tick from starting while the awaits below are still
                // running. The finally block clears it even after an exception.
                _bandBusy = true;
                try
                {
                    var rows = _hist.Snapshot(int.MaxValue);   // całe okno
                    await MultiTick(rows, fspec.BinHz);
                    // Replay checks for several stations against _fileBand, the band kept for the
                    // file, rather than the live reading. AutoTick is not run during replay.
                    if (!MultiOn) await CheckMulti(rows, fspec.BinHz, _fileBand);
                }
                catch (Exception ex) { App.LogError("wodospad", ex); }
                finally { _bandBusy = false; }
            }
            return;
        }

        if (!LiveRunning || _spec is not { } spec || _bandBusy) return;
        _bandBusy = true;
        try
        {
            var rows = _hist.Snapshot(int.MaxValue);       // całe okno
            double binHz = spec.BinHz;
            // The radio filter is read from the whole history on a worker thread, so the UI thread
            // stays free.
            var band = await Task.Run(() => RecordingFilter.FromRows(rows, binHz, 150));
            // After the await, the result is used only if live input still runs on the same
            // spectrum object. A reading from a stopped or replaced stream is dropped.
            if (band != null && LiveRunning && _spec == spec)
            {
                bool changed = _liveBand?.Narrow != band.Narrow;
                // A log line is written only when the filter flips between narrow and wide, not on
                // every small edge change.
                if (changed) AppLog.Add("wodospad", $"filtr radia z widma: {(band.Narrow ? "wąski" : "szeroki")} {band.LoHz:0}–{band.HiHz:0} Hz (kontrast {band.ContrastDb:0} dB)");
                _liveBand = band;
                if (_band.Update(band.LoHz, band.HiHz) || changed) ShowMarks();
                await MultiTick(rows, binHz);
                if (!MultiOn) await CheckMulti(rows, binHz, band);   // pełne auto analizuje wszystko samo — nie pytaj
            }
            // AutoTick runs even when no radio filter could be read.
            if (LiveRunning && _spec == spec) await AutoTick(rows, binHz);
        }
        catch (Exception ex) { App.LogError("wodospad", ex); }
        finally { _bandBusy = false; }
    }

    // Automat filtra: gdy nikt nie wybrał stacji, program sam ustawia filtr na stacji przy tonie CW.
    private async Task AutoTick(IReadOnlyList<float[]> rows, double binHz)
    {
        // The automatic filter stays idle when the setting is off, a station is selected, or multi
        // mode is on.
        if (!App.Settings.AutoStationFilter || _selHz.HasValue || MultiOn)
        {
            // Only a filter the automatic filter set itself is switched off here. A manual
            // selection or multi mode just clears the flag and leaves _softOn alone.
            if (_autoSel && !_selHz.HasValue && !MultiOn)
            {
                _autoSel = false;
                _softOn = false;
                AppLog.Add("automat filtra", "wyłączony w ustawieniach — program sam");
                ApplySoftParams();
                ShowMarks();
            }
            if (_selHz.HasValue || MultiOn) _autoSel = false;
            // Resetting means the automatic filter starts fresh once it is allowed to run again.
            _auto.Reset();
            return;
        }

        double pitch = Pitch();
        var found = await Task.Run(() => AutoStation.Find(rows, binHz, pitch));
        // Checked again after the await, because the user may have selected a station, or input
        // may have stopped, while the search ran.
        if (_selHz.HasValue || MultiOn || !LiveRunning) return;
        // When Update reports no change, nothing is redrawn and no log line is written.
        if (!_auto.Update(found, pitch)) return;
        if (_auto.Hz is { } hz)
        {
            _autoSel = true;
            _softOn = true;
            // The tone is rounded and stored in the settings, where SingleMarks and PlaceSoftChip
            // read it as the station centre.
            App.Settings.WideToneHz = Math.Round(hz);
            AppLog.Add("automat filtra", $"stacja {hz:0} Hz (ton CW {pitch:0} Hz), filtr ± {App.Settings.WideFilterHz / 2:0} Hz");
        }
        else
        {
            _autoSel = false;
            _softOn = false;
            AppLog.Add("automat filtra", $"brak stacji przy tonie CW {pitch:0} Hz — program sam");
        }
        // Every change of the automatic filter updates the filter parameters, the marks and the
        // tune state together.
        ApplySoftParams();
        ShowMarks();
        ShowTune();
    }

    /// <summary>Tryb pojedynczy: gdy w filtrze radia dwa tiki z rzędu słychać kilka kluczowanych stacji naraz,
    /// pokazuje podpowiedź, by kliknąć jedną z nich.</summary>
    private async Task CheckMulti(IReadOnlyList<float[]> rows, double binHz, RecordingFilter.Result? band)
    {
        // The hint is not needed here, so the run of competing ticks is reset to zero.
        if (_multiShown || App.Settings.HintMultiNever || _softOn || _selHz.HasValue) { _multiTicks = 0; return; }
        // A narrow radio filter sets the search range. Otherwise 200–1500 Hz is used.
        double lo = band?.Narrow == true ? band.LoHz : 200;
        double hi = band?.Narrow == true ? band.HiHz : 1500;
        var (found, competing) = await Task.Run(() =>
        {
            var s = KeyedStations.Dedup(KeyedStations.FromRows(rows, binHz, lo, hi, 80, 150, 10, 4), rows, binHz, 0.8);
            return (s, KeyedStations.Competing(s, rows, binHz, 12, 0.15));
        });
        if (!competing) { _multiTicks = 0; return; }
        // Two competing ticks in a row are needed; a single one only raises the counter.
        if (++_multiTicks < 2) return;   // dwa tiki z rzędu — przejściowe chrupnięcie znika samo
        _multiShown = true;
        // The two loudest stations are taken and put in order of tone for the message.
        var two = found.OrderByDescending(s => s.LevelDb).Take(2).Select(s => s.Hz).OrderBy(h => h).ToArray();
        tbMulti.Text = Tn("multiText", "W filtrze radia słychać kilka stacji naraz (np. # i # Hz). Kliknij na wodospadzie stację, którą chcesz czytać — bez tego odczyt mocno się psuje.",
            $"{two[0]:0}", $"{two[1]:0}");
        btnMultiNever.IsVisible = true;
        bdMulti.IsVisible = true;
        AppLog.Add("podpowiedź", "kilka stacji w filtrze: " + string.Join(", ", found.Select(s => $"{s.Hz:0} Hz {s.LevelDb:0} dB")));
    }

    private void InitMultiHint()
    {
        btnMultiOk.Content = T("multiOk", "Rozumiem");
        lbMultiNever.Text = T("multiNever", "Nie pokazuj więcej");
        btnMultiOk.Click += (_, _) => bdMulti.IsVisible = false;
        // The "never" choice is saved to the settings. A failed save is ignored, so the hint still
        // closes.
        btnMultiNever.Click += (_, _) =>
        {
            bdMulti.IsVisible = false;
            App.Settings.HintMultiNever = true;
            try { App.Settings.Save(); } catch { }
        };
    }

    /// <summary>
    /// The tuning target is, in this order: the selection, the tone chosen by the automatic filter,
    /// then the listen tone. For example, with no selection, no automatic choice and a listen tone
    /// of 650, the target is 650.
    /// </summary>
    private double? TuneTarget => _selHz ?? (_autoSel ? App.Settings.WideToneHz : _listenHz > 0 ? _listenHz : null);

    /// <summary>Tekst z szablonem: każdy „#" zastępuje kolejna wartość; brakujące zostają jako „#".</summary>
    private string Tn(string key, string def, params string[] args)
    {
        // The counter is shared with the lambda, so each match takes the next argument. For "# i #
        // Hz" with 600 and 900 the result is "600 i 900 Hz"; with only 600 it is "600 i # Hz".
        // Extra arguments are ignored.
        int i = 0;
        return System.Text.RegularExpressions.Regex.Replace(T(key, def), "#", _ => i < args.Length ? args[i++] : "#");
    }

    /// <summary>Szczyt widma przy podanym tonie (± spanHz), zmierzony na wierszach zebranych po dostrojeniu.</summary>
    private async Task<double?> MeasureNear(double hz, double spanHz)
        => await RowsAfterTune() is { } r ? SpectrumPeak.Near(r.rows, r.binHz, hz, spanHz, 6) : null;

    private async Task<(IReadOnlyList<float[]> rows, double binHz)?> RowsAfterTune()
    {
        // Czeka, aż przybędzie ~75 wierszy widma (najwyżej 60 pauz); pierwsze 15 pomija
        if (_spec is not { } spec) return null;
        long start = _hist.Total;
        // The wait ends early once 75 new rows have arrived.
        for (int i = 0; i < 60 && _hist.Total - start < 75; i++) await Task.Delay(LiveLineMax);
        // The first 15 new rows are skipped. At least 20 must remain, and at most 60 are taken.
        // With 75 new rows n is 60; with 30 new rows n is 15 and null is returned.
        long n = _hist.Total - start - 15;
        return n >= 20 && _spec == spec ? (_hist.Snapshot((int)Math.Min(n, 60)), spec.BinHz) : null;
    }

    /// <summary>Ostrzeżenie, gdy wąski filtr CW radia leży daleko od tonu CW.</summary>
    private string FilterCenterWarning(double pitch)
    {
        // The warning applies only to a passband of 1–800 Hz in a CW mode, with a narrow filter
        // read from the spectrum and the band ready.
        if (_rig is { } r && r.PassbandHz is > 0 and <= 800 && r.Mode.StartsWith("CW", StringComparison.OrdinalIgnoreCase)
            && _liveBand is { Narrow: true } && _band.Ready)
        {
            double center = (_band.Lo + _band.Hi) / 2;
            // The allowed offset is the larger of 60 Hz and a quarter of the passband. For a 500
            // Hz passband it is 125 Hz, so a centre of 450 Hz against a pitch of 600 Hz triggers
            // the warning.
            if (Math.Abs(center - pitch) > Math.Max(60, r.PassbandHz / 4.0))
                return " · " + Tn("tuneFilterOff", "uwaga: filtr radia leży na ~# Hz, a Twój ton CW to # Hz — sprawdź IF SHIFT i ton CW w radiu", $"{center:0}", $"{pitch:0}");
        }
        return "";
    }

    /// <summary>„Znajdź stację”: szuka kluczowanego tonu w ostatnich 5 s dźwięku w paśmie filtra radia i stroi do niego.</summary>
    private async void OnFind(object? sender, RoutedEventArgs e)
    {
        // Nothing happens while tuning or a command is in progress, or while there is no audio
        // ring. Otherwise fs × 5 samples, the last 5 s, are taken.
        if (!TuneAvailable || _tuning || _cmdBusy || _ring is not { } a) return;
        int fs = _ringFs;
        var x = a.Last(fs * 5);
        var (lo, hi, _) = RadioBand();
        // Filtr radia nieznany — zwykłe pasmo tonu CW
        if (hi <= lo)
        {
            lo = TuneIconsW;
            hi = 2800;
        }
        // The range is clamped to start no lower than TuneIconsW and to end at or below both the
        // view and 2900 Hz.
        lo = Math.Max(TuneIconsW, lo);
        hi = Math.Min(Math.Min(hi, ViewHz), 2900);
        var found = await Task.Run(() => KeyedTone.Find(x, fs, lo, hi, 6));
        if (found is not { } f)
        {
            AppLog.Add("Znajdź stację", $"brak kluczowanego sygnału w {lo:0}–{hi:0} Hz");
            SetHealth(Health.Busy, T("findNone", "Znajdź stację: nie słychać kluczowanego sygnału — kliknij stację na wodospadzie"));
            return;
        }
        var (hz, lvl) = f;
        AppLog.Add("Znajdź stację", $"ton {hz:0} Hz, +{lvl:0} dB ({lo:0}–{hi:0} Hz)");
        // The selection is set first, rounded to 0.1 Hz, and the radio is then tuned with the
        // unrounded tone.
        SetSelection(Math.Round(hz, 1));
        await TuneTo(hz);
    }

    /// <summary>
    /// Any filter name other than the three known ones gives an empty string.
    /// </summary>
    private string FilterName(string n) => n switch { "Narrow" => T("fltNarrow", "wąski"), "Normal" => T("fltNormal", "normalny"), "Wide" => T("fltWide", "szeroki"), _ => "" };
}
