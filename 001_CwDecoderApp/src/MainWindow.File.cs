/*
 * Runs a loaded recording through the decoder and keeps the player panel and spectrum filters in
 * step with it. The session in _fsn holds the samples, rate, duration, mode and position. Play and
 * Fast segments always start through StartSeg, which first tears down the previous one with
 * StopSeg; Play feeds a replay source into the live engine, while Fast runs RunFast in the
 * background. FinishFile decodes the whole file once more, rebuilds the transcript while keeping
 * user edits, and returns the session to Idle. The filter part stores the chosen station tone and
 * width in settings, and ApplySoftParams pushes them to every bandpass filter and to the running
 * engine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    // ===== sesja pliku: odtwarzanie / dokończenie / stop =====

    void StartSeg(FMode mode, double pos)
    {
        // The session is copied into a local so every check below works on the same object, even
        // if _fsn is replaced meanwhile.
        var f = _fsn;
        if (f is null) return;
        // Stopping first means two segments never run at once; StopSeg also saves the replay
        // position into the session before the engine goes down.
        StopSeg();
        // A finished session gets fresh text before another pass, and Done is cleared so the panel
        // shows position again instead of the finished label.
        if (f.Done) { FreshFileText(false, false); f.Done = false; }
        // Keeps the start at least half a second before the end: with Dur 120 a pos of 130 becomes
        // 119.5; with Dur 0.3 the upper bound is 0, so pos is 0.
        pos = Math.Clamp(pos, 0, Math.Max(0, f.Dur - 0.5));
        f.Pos = pos;
        f.Mode = mode;
        // Transcript times are shifted by the start position so word times refer to the whole file
        // rather than to this segment.
        _tr.TimeOffset = pos;
        // start zawsze z biegu — „pauza” dotyczyła poprzedniego przejścia
        tgPause.IsChecked = false;
        if (mode == FMode.Play)
        {
            // The replay source takes the session samples and rate plus its playback speed, and is
            // positioned before the live engine starts pulling from it.
            var src = new FileReplaySource((f.X, f.Fs), f.Path) { Speed = f.Speed };
            src.Seek(pos);
            StartLive(src, true);
        }
        else _ = DecodeFileAsync(f, pos);
        UpdatePanel();
    }

    /// <summary>Zatrzymaj bieżący segment, nie ruszaj sesji.</summary>
    void StopSeg()
    {
        if (_engine is not null)
        {
            // The replay head is read while the engine still exists, so a later StartSeg resumes
            // from where playback really was.
            if (_replay is { } r && _fsn is not null) _fsn.Pos = r.PositionS;
            StopEngine(true);
        }
        // Cancelling the token ends a fast or final pass; the job, file filter and main-filter
        // flag are then cleared so ApplySoftParams no longer touches them.
        _fileCts?.Cancel();
        _fileCts = null;
        _job = null;
        _fileBp = null;
        _fastMainFilter = false;
        _tr.Close();
        Render();
    }

    /// <summary>Play ↔ Fast w tym samym miejscu.</summary>
    void SwitchFile(FMode mode)
    {
        var f = _fsn;
        // Ignored when already in that mode or during the final pass.
        if (f is null || f.Mode == mode || f.Mode == FMode.Final) return;
        var pos = f.Pos;
        // koniec ruchu: wracamy na ostatnio dekodowany znak, nie na pozycję podglądu/strumienia
        if (f.Mode is FMode.Play or FMode.Fast)
        {
            var head = _replay?.PositionS ?? f.Pos;
            // Resumes at the end of the last decoded character when that is behind the playhead:
            // head 42.0 s and LastT1 40.7 s give 40.7 s. LastT1 of 0 means nothing was decoded, so
            // the head is used.
            pos = _tr.LastT1 > 0 ? Math.Min(head, _tr.LastT1) : head;
        }
        AppLog.Add("plik", (mode == FMode.Play ? "odtwarzanie" : "pełna prędkość") + " od " + Mmss(pos));
        StartSeg(mode, pos);
    }

    void RestartFile()
    {
        var f = _fsn;
        if (f is null || f.Mode == FMode.Final) return;
        // An idle session restarts as Play; a running one keeps its mode.
        var mode = f.Mode == FMode.Idle ? FMode.Play : f.Mode;
        StopSeg();
        FreshFileText(false, false);
        f.Done = false;
        StartSeg(mode, 0);
    }

    void SeekFile(double frac)
    {
        var f = _fsn;
        if (f is null || f.Mode == FMode.Final) return;
        // frac is a fraction of the duration, so 0.25 of a 200 s file gives 50 s.
        var pos = frac * f.Dur;
        // Decoder memory is cleared so text from the old place does not bleed into the new one.
        _tr.Memory?.Clear();
        AppLog.Add("plik", "przewinięto do " + Mmss(pos));
        switch (f.Mode)
        {
            case FMode.Play when _replay is { } rp:
                rp.Seek(pos);
                _tr.Close();
                // The engine keeps counting samples from its start, so the offset subtracts the
                // time already fed: seeking to 50 s after 480000 samples at 48000 Hz (10 s) gives
                // an offset of 40 s.
                _tr.TimeOffset = pos - Interlocked.Read(in _samplesIn) / (double)f.Fs;
                f.Pos = pos;
                break;
            case FMode.Fast:
                // A fast pass cannot seek in place, so it is restarted from the new position.
                StartSeg(FMode.Fast, pos); // ponowny szybki bieg od nowego miejsca
                break;
            default:
                // Idle: the position is only stored for the next start.
                f.Pos = pos;
                break;
        }
        UpdatePanel();
    }

    async Task FinishFile()
    {
        var f = _fsn;
        if (f is null) return;
        StopSeg();
        f.Mode = FMode.Final;
        UpdatePanel();

        var s = App.Settings;
        DecodeResult? r = null;
        var sw = Stopwatch.StartNew();
        bool multi = MultiOn && _plan.Count > 0;
        // The final pass runs only for recordings up to 600 s and outside multi-channel mode;
        // otherwise r stays null and the text already decoded is kept.
        if (f.Dur <= 600 && !multi)
        {
            // Stored in _fileCts so StopSeg or CloseFile can cancel this pass.
            var cts = _fileCts = new CancellationTokenSource();
            pbProgress.IsIndeterminate = true;
            tbProgress.Text = T("finalPass", "Dopracowuję tekst…");
            SetHealth(Health.Busy, T("finalPass", "Dopracowuję tekst…"));
            try
            {
                var full = await Task.Run(() => FilePipe());
                full.MachineMode = s.MachineMode;
                // Decoder threads are capped at 8.
                full.MachineThreads = Math.Min(8, NetThreads());
                // The filter flag and settings are captured before the background run, so changes
                // made during decoding do not affect it.
                bool soft = _softOn; double tone = s.WideToneHz, width = s.WideFilterHz;
                // With the station filter on, the whole file is bandpass-filtered around the
                // chosen tone and width before decoding.
                r = await Task.Run(() => full.Decode(soft
                    ? new ProgramFilter(f.Fs, tone, width).Process(f.X) : f.X, f.Fs));
                // The result is dropped if the pass was cancelled or the session was replaced
                // while it ran.
                if (cts.IsCancellationRequested || !ReferenceEquals(_fsn, f)) return;
            }
            catch (Exception ex) { App.LogError("okno", ex); r = null; }
            finally
            {
                pbProgress.IsIndeterminate = false;
                // Cleared only if still ours, since a newer pass may already have stored its own
                // token.
                if (ReferenceEquals(_fileCts, cts)) _fileCts = null;
            }
        }

        // An open word editor is awaited first so that its lines are settled before they are
        // rebuilt below.
        if (r is not null && _editFly is not null) await EditorClosed();
        if (!ReferenceEquals(_fsn, f)) return; // plik zdążył zniknąć w tym czasie

        if (r is not null)
        {
            _filePred = r.Prediction;
            // Keeps the machine mode, the locked speed when the lock held (otherwise null), and
            // whether the machine replaced the text.
            _fileMachine = (s.MachineMode, r.Lock is { Locked: true } lk ? lk.Wpm : (double?)null, r.MachineReplaced);
            // The final lines are anchored at the start time of the first live line, or at the
            // current UTC time when there is none.
            _fileLines = Transcript.FromWords(r.Words, _tr.Lines.FirstOrDefault()?.StartUtc ?? DateTime.UtcNow);
            foreach (var l in _fileLines) if (l.Words.Count > 0)
                l.Wpm = CwSpeed.InRange(r.Prediction.Key, l.Words[0].T0, l.Words[^1].T1, 0.002) ?? double.NaN;
            // User corrections on the live lines are copied onto the matching final lines.
            int kept = Transcript.CarryEdits(_tr.Lines, _fileLines);
            if (kept > 0) AppLog.Add("plik", $"poprawki użytkownika przeniesione na tekst końcowy: {kept}");
            RenderFile();
            FillQso();
            AddRepeats(r.Repeats);
            ShowSnr(r.ConfP90, $"SNR p90 ≈ {r.ConfP90:0} dB");
        }
        else
        {
            Render();
        }
        // The session ends as done and idle at position 0 whether or not the final pass gave a
        // result.
        f.Done = true;
        SessionEnded();
        f.Mode = FMode.Idle; f.Pos = 0;
        UpdatePanel();
        AppLog.Add("plik", $"przeczytany: {Mmss(f.Dur)}, dopracowanie {sw.Elapsed.TotalSeconds:0.0} s, " +
            $"słów {ShownLines.Sum(l => l.Words.Count)}{MachineNote(r, f.Dur)}");
        SetHealth(Health.Ok, T("fileDone", "plik zdekodowany") + " · " + Mmss(f.Dur) + MachineNote(r, f.Dur));
        // Releases anyone waiting for the file to finish.
        _fileDone?.TrySetResult();
    }

    /// <summary>
    /// Null hides the loading overlay; any string, even empty, shows it.
    /// </summary>
    void ShowLoading(string? text) { tbLoading.Text = text ?? ""; bdLoading.IsVisible = text != null; }

    void ShowFileError(string path, string reason)
    {
        // Only the file name goes in the message; the full path is in the tooltip.
        tbFileError.Text = $"{T("openFailed", "Nie udało się otworzyć pliku")} {Path.GetFileName(path)}: {App.Tc(reason)}";
        ToolTip.SetTip(tbFileError, path);
        bdFileError.IsVisible = true;
    }

    void StopFile()
    {
        var f = _fsn;
        if (f is null) return;
        StopSeg();
        tgPause.IsChecked = false;
        FreshFileText(true, true);
        // The band measured from the recording is put back as the file band shown on the
        // waterfall.
        _fileBand = f.Band;
        f.Done = false;
        f.Mode = FMode.Idle;
        f.Pos = 0;
        pbProgress.IsIndeterminate = false;
        pbProgress.Value = 0;
        UpdatePanel();
        ShowMarks();
        SetHealth(null, T("stopped", "stop"));
        AppLog.Add("plik", "stop — od początku, tekst od nowa");
    }

    /// <summary>
    /// Closing drops the session and its log, releases any waiter on _fileDone, and restores the
    /// tuning and radio display.
    /// </summary>
    void CloseFile()
    {
        if (_fsn is null) return;
        StopSeg();
        _progressTimer.Stop();
        _fsn = null;
        _log?.Dispose();
        _log = null;
        _fileDone?.TrySetResult();
        UpdatePanel();
        SetHealth(null, T("stopped", "stop"));
        ShowTune();
        ShowRig();
    }

    void UpdatePanel()
    {
        var f = _fsn;
        // The player strip, progress bar and envelope are shown only while a file is loaded.
        bdProgress.IsVisible = spPlayer.IsVisible = env.IsVisible = f is not null;
        if (f is null)
        {
            pbProgress.IsIndeterminate = false;
            pbProgress.Value = 0;
            env.Position = -1;
            tgPause.IsChecked = false;
            return;
        }
        tbFileName.Text = Path.GetFileName(f.Path);
        ToolTip.SetTip(tbFileName, $"{f.Path}\n{Mmss(f.Dur)} · {f.Fs} Hz");
        // The button for the current mode is disabled, and during the final pass only pause stays
        // off while nothing can be started or restarted.
        btnPlay.IsEnabled = f.Mode != FMode.Play && f.Mode != FMode.Final;
        btnFast.IsEnabled = f.Mode != FMode.Fast && f.Mode != FMode.Final;
        tgPause.IsEnabled = f.Mode is FMode.Play or FMode.Fast;
        btnRestart.IsEnabled = f.Mode != FMode.Final;
        pbProgress.IsVisible = f.Mode is FMode.Fast or FMode.Final;
        env.Interactive = f.Mode != FMode.Final;
        // Position -1 is used when the duration is zero, which also avoids dividing by zero.
        env.Position = f.Dur > 0 ? f.Pos / f.Dur : -1;
        // Only the idle label is set here; in Play it comes from OnFileTick and in other modes
        // from the running pass.
        if (f.Mode == FMode.Idle)
            tbProgress.Text = f.Done ? T("fileDone", "plik zdekodowany") + " · " + Mmss(f.Dur)
                : Mmss(f.Pos) + " / " + Mmss(f.Dur);
    }

    void OnFileTick(object? sender, EventArgs e)
    {
        // Updates only during Play with a live replay source.
        if (_fsn is not { Mode: FMode.Play } f || _replay is not { } r) return;
        f.Pos = r.PositionS;
        env.Position = f.Dur > 0 ? f.Pos / f.Dur : -1;
        tbProgress.Text = $"{(r.Paused ? T("paused", "pauza") : T("replaying", "odtwarzam"))} {Mmss(r.PositionS)} / {Mmss(f.Dur)}";
    }

    /// <summary>
    /// A width chosen by the user wins over the automatic one.
    /// </summary>
    double ViewHz => _viewUser ?? _viewAuto;


    // ===== filtry widma =====

    void InitFilters()
    {
        wf.ToneSelected += OnToneSelected;
        wf.SelectionCleared += () => SetSelection(null);
        wf.SoftWidthDragged += OnSoftWidth;
        wf.TipText = WfTip;
        wf.SizeChanged += (_, _) => PlaceSoftChip();
        btnSoftOff.Click += (_, _) => DropStation();
        tbSoft.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(tbSoft, T("softWidthTip2",
            "Kliknij — szerokość filtra wokół stacji (zapamiętana). Krawędzie można też przeciągać."));
        ToolTip.SetTip(btnSoftOff, T("btnSoftOff_tip2",
            "Porzuć wybór stacji — program znów wybiera sam"));
        tbSoft.PointerPressed += (_, e) => { e.Handled = true; SoftWidthMenu(); };
        btnSoftFilter.IsVisible = false;
        btnView.Click += (_, _) => ToggleView();
        btnFind.Click += OnFind;
        btnRigFilter.Click += (_, _) => OnRigFilterClick();
        // Each tick refreshes the heading and then awaits the band check.
        _bandTimer.Tick += async (_, _) =>
        {
            ShowMainHead();
            await BandTick();
        };
        _bandTimer.Start();
        ShowMarks();
    }

    /// <summary>
    /// A new spectrum clears the row history, and every row it produces goes both to the waterfall
    /// and to the history used for peak snapping.
    /// </summary>
    CwDecoder.Core.Dsp.Spectrum NewSpectrum(int fs)
    {
        _hist.Clear();
        var s = _spec = new CwDecoder.Core.Dsp.Spectrum(fs, SpecHz, LiveLineMax);
        s.Row += wf.PushRow;
        s.Row += _hist.Add;
        return s;
    }


    /// <summary>
    /// keepChannels keeps the multi-channel list and clears only its state; otherwise multi mode is
    /// fully reset.
    /// </summary>
    void ResetFilters(bool keepChannels = false)
    {
        _softOn = false;
        _selHz = null; _autoSel = false; _auto.Reset(); _listenHz = 0;
        _viewUser = null; _viewAuto = SpecHz;
        _liveBand = null; _band.Reset(); _fileBand = null;
        _hist.Clear();
        _ring?.Clear();
        if (keepChannels) ClearMultiKeepChannels(); else ResetMulti();
        ApplySoftParams();
    }

    void OnToneSelected(double hz)
    {
        // The clicked tone is snapped to a nearby peak and rounded to 0.1 Hz.
        SetSelection(Math.Round(SnapTone(hz), 1));
    }

    double SnapTone(double hz)
    {
        var s = _spec;
        if (s is null) return hz;
        // Looks for a peak within TuneBigHz of the click in the last 100 spectrum rows; with no
        // peak the clicked frequency is kept.
        var near = SpectrumPeak.Near(_hist.Snapshot(100), s.BinHz, hz, TuneBigHz, 3);
        return near ?? hz;
    }

    void SetSelection(double? hz)
    {
        // Selecting the same tone again changes nothing.
        if (hz == _selHz) return;
        _selHz = hz;
        _autoSel = false; _auto.Reset(); _tuneStuckHz = null;
        // The station filter follows the selection only outside multi mode.
        _softOn = hz is not null && !MultiOn;
        // Settings keep the tone rounded to whole hertz, while _selHz keeps the 0.1 Hz value.
        if (hz is { } t) App.Settings.WideToneHz = Math.Round(t);
        AppLog.Add("wybór stacji", hz is { } h
            ? $"{h:0.0} Hz, filtr ± {App.Settings.WideFilterHz / 2:0} Hz"
            : "porzucony — program sam");
        if (hz is not null) bdMulti.IsVisible = false;
        ApplySoftParams();
        ShowTune();
    }

    void SetSoft(bool on, double? toneHz = null)
    {
        var s = App.Settings;
        // Compared before the settings are written, so a new tone counts as a change.
        bool changed = on != _softOn || (toneHz is { } st && st != s.WideToneHz);
        if (toneHz is { } t) s.WideToneHz = t;
        _softOn = on;
        ApplySoftParams();
        if (changed)
            AppLog.Add("filtr programu", on
                ? $"{s.WideToneHz:0} Hz ± {s.WideFilterHz / 2:0} Hz" : "wyłączony");
        btnSoftFilter.Classes.Set("current", on);
        ShowTune();
    }

    void ApplySoftParams()
    {
        var s = App.Settings;
        _bp?.Set(s.WideToneHz, s.WideFilterHz);
        _monBp?.Set(s.WideToneHz, s.WideFilterHz);
        // A fast pass that uses the main filter keeps its own parameters.
        if (!_fastMainFilter) _fileBp?.Set(s.WideToneHz, s.WideFilterHz);
        if (_job is not null)
            _job.KeepTone = _softOn ? InStation : null;
        if (_engine is not null)
        {
            var lv = _bp ?? _fileBp;
            // The engine gets preprocessing only when the filter is on and a bandpass exists; the
            // live filter is preferred over the file filter.
            _engine.Preprocess = _softOn && lv is not null ? lv.Process : null;
            // The offset is read through a closure, so later Set calls are seen by the engine.
            _engine.ToneOffset = _softOn && lv is not null ? () => lv.OffsetHz : null;
            _engine.KeepTone = _softOn ? InStation : null;
            // Zero means no fixed tone.
            _engine.FixedToneHz = _softOn ? (float)s.WideToneHz : 0;
        }
        var ofs = !_softOn ? 0.0 : (_bp ?? _fileBp)?.OffsetHz ?? 0;
        if (ofs != _loggedOffset)
        {
            // Nothing is logged while the offset stays zero both before and after.
            if (ofs > 0 || _loggedOffset > 0)
                AppLog.Add("filtr programu", ofs > 0
                    ? $"sygnał {s.WideToneHz:0} Hz dla sieci przesunięty na {600:0} Hz" : "bez przesunięcia dla sieci");
            _loggedOffset = ofs;
        }
        ShowMarks();
    }

    static bool InStation(double hz)
    {
        var s = App.Settings;
        // The accepted window is half the width plus a 30 Hz margin: tone 700 Hz with width 250 Hz
        // accepts 545 to 855 Hz.
        return Math.Abs(hz - s.WideToneHz) <= s.WideFilterHz / 2 + 30;
    }

    (bool On, double Hz, double Lo, double Hi) StationBand()
    {
        var s = App.Settings;
        if (MultiOn)
        {
            // In multi mode the band comes from channel 1 only while the user holds it manually;
            // during a width drag it shows the dragged width around the channel centre.
            if (!_manual.ContainsKey(1))
                return (false, 0, 0, 0);
            var c = _plan.FirstOrDefault(p => p.Slot == 1);
            if (c is null) return (false, 0, 0, 0);
            return _widthDrag ? (true, c.Hz, c.Hz - s.WideFilterHz / 2, c.Hz + s.WideFilterHz / 2)
                : (true, c.Hz, c.LoHz, c.HiHz);
        }
        return (_softOn, s.WideToneHz,
            s.WideToneHz - s.WideFilterHz / 2, s.WideToneHz + s.WideFilterHz / 2);
    }

    void DropStation()
    {
        if (MultiOn)
        {
            // In multi mode dropping the station releases manual channel 1 and replans the
            // channels instead of clearing the selection.
            if (_manual.Remove(1)) AppLog.Add("multi", "kanał 1: dobiera program („×” wybranej stacji)");
            Replan();
            return;
        }
        SetSelection(null);
        SetSoft(false);
    }

    void SoftWidthMenu()
    {
        var m = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var w in new[] { 100d, 150, 250, 400, 600, 1000 })
        {
            // A width within 1 Hz of the current setting is ticked.
            var cur = Math.Abs(App.Settings.WideFilterHz - w) < 1;
            var it = new MenuItem
            {
                Header = (cur ? "✓  " : "     ") + $"{w} Hz",
                FontWeight = cur ? FontWeight.SemiBold : FontWeight.Normal,
            };
            it.Click += (_, _) => OnSoftWidth(w, true);
            m.Items.Add(it);
        }
        m.ShowAt(bdSoft);
    }

    void OnSoftWidth(double w, bool done)
    {
        App.Settings.WideFilterHz = w;
        // Dragging sends done false; replanning and logging wait until the drag ends.
        _widthDrag = !done;
        ApplySoftParams();
        if (MultiOn && done) Replan();
        if (done) AppLog.Add("filtr programu", $"szerokość {w:0} Hz");
    }

    static System.Globalization.CultureInfo? _uiCulture;
    static string? _uiCultureFor;
    /// <summary>
    /// The culture is cached per locale and rebuilt when the language changes; an unknown locale
    /// falls back to the current culture.
    /// </summary>
    static System.Globalization.CultureInfo UiCulture
    {
        get
        {
            var want = App.Lang.Locale;
            if (_uiCulture is not null && _uiCultureFor == want) return _uiCulture;
            try { _uiCulture = System.Globalization.CultureInfo.GetCultureInfo(want); }
            catch (System.Globalization.CultureNotFoundException) { _uiCulture = System.Globalization.CultureInfo.CurrentCulture; }
            _uiCultureFor = want;
            return _uiCulture;
        }
    }
    /// <summary>
    /// 1250 Hz gives 1.25 kHz and 800 Hz gives 800 Hz.
    /// </summary>
    static string FmtHz(double hz) => hz >= 1000 ? (hz / 1000).ToString("0.0#", UiCulture) + " kHz" : hz.ToString("0", UiCulture) + " Hz";

    /// <summary>
    /// The settings pitch wins, then the radio pitch, then 600 Hz.
    /// </summary>
    double Pitch() => App.Settings.CwPitchHz > 0 ? App.Settings.CwPitchHz : (_rigPitch ?? 600);

    (double Lo, double Hi, string Tip) RadioBand()
    {
        // For a file the band measured from the recording is used; a narrow one shows the filter
        // width, a wide one its full span.
        if (OnFile)
        {
            var rec = _fileBand;
            return rec is null ? (0, 0, "") : (rec.LoHz, rec.HiHz,
                rec.Narrow ? T("wfFileNarrow", "filtr radia w nagraniu") + " ~" + FmtHz(rec.WidthHz)
                           : T("wfFileWide", "nagranie bez wąskiego filtra") + " ~" + FmtHz(rec.HiHz - rec.LoHz));
        }
        if (_engine is null) return (0, 0, "");
        var rig = _rig;
        if (rig is { PassbandHz: > 0 })
        {
            var tip = T("wfRadio", "filtr radia") + " " + FmtHz(rig.PassbandHz);
            // The measured band centre is used when its width is close to the radio passband
            // (within the larger of TuneIconsW and half the passband); otherwise the CW pitch in
            // CW modes, else 1500 Hz. A 500 Hz passband with a measured 480 to 980 Hz band centres
            // on 730 Hz.
            var ctr = _band.Ready && Math.Abs(_band.Hi - _band.Lo - rig.PassbandHz) < Math.Max(TuneIconsW, rig.PassbandHz * 0.5)
                ? (_band.Lo + _band.Hi) / 2
                : (rig.Mode.StartsWith("CW", StringComparison.OrdinalIgnoreCase) ? Pitch() : 1500);
            // The lower edge never goes below 50 Hz.
            return (Math.Max(50, ctr - rig.PassbandHz / 2d), ctr + rig.PassbandHz / 2d, tip);
        }
        return _band.Ready && _liveBand is not null
            ? (_band.Lo, _band.Hi, T("wfRadio", "filtr radia") + " ~" + FmtHz(_band.Hi - _band.Lo))
            : (0, 0, "");
    }

    double AutoView()
    {
        var s = App.Settings;
        // The full view is needed once the station's upper edge passes 1450 Hz: 1400 Hz with a 250
        // Hz width reaches 1525 Hz.
        if (_softOn && s.WideToneHz + s.WideFilterHz / 2 > 1450) return SpecHz;

        if (WaterfallRange.NeedsFullView(RadioBand().Hi, _viewAuto)) return SpecHz;

        if (OnFile)
        {
            var b = _fileBand;
            // A narrow recording gets a 1500 Hz view, a wide one 3000 Hz; with no band the current
            // view stays.
            return b is null ? _viewAuto : b.Narrow ? 1500 : SpecHz;
        }
        var rig = _rig;
        if (rig is { PassbandHz: > 0 } && _engine is not null)
            return rig.PassbandHz <= 800 ? 1500 : SpecHz;
        var live = _liveBand;
        return live != null ? (live.Narrow ? 1500 : SpecHz) : _viewAuto;
    }
}
