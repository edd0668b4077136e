/*
 * Handles several separate main-window tasks. It pops up QRZ callsign lookups and fills the
 * contact fields from a found record. For the last conversation, LastConvRange picks the time
 * range, MaskTx replaces the operator's own transmissions with background-level noise, and
 * WriteWav16 saves the slice as a WAV that AnalysisWindow opens. It also saves and restores the
 * window and panel geometry, including moving the window back on screen when its title bar would
 * be hidden. Finally it wires spectrogram channel events and switches the UI between single- and
 * multi-channel decoding, clearing the channel plan and panes when multi mode goes off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Audio;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CwDecoder.App;

public partial class MainWindow
{
    /// <summary>Dymek z danymi QRZ dla znaku, pokazany przy wskazanej kontrolce.</summary>
    private async Task QrzCheck(Control anchor, string call)
    {
        // With no QRZ client the call is only passed to Copied.Copy; the same fallback applies to
        // non-subscribers and to any exception.
        if (_qrz == null) { await Copied.Copy(call); return; }
        try
        {
            // A null Subscriber means no login has happened yet, so login runs once here; if
            // Subscriber is still null or false afterwards, the lookup is skipped.
            if (_qrz.Subscriber == null) await _qrz.LoginAsync();
            if (!(_qrz.Subscriber ?? false)) { await Copied.Copy(call); return; }
            // The second value is used as the popup header; a null record means the lookup found
            // nothing.
            var (rec, who) = await _qrz.Lookup2Async(call);
            var panel = new StackPanel { Spacing = 4, MaxWidth = 320 };
            panel.Children.Add(new TextBlock { Text = who, FontWeight = FontWeight.SemiBold, FontSize = 15 });
            if (rec == null) panel.Children.Add(new TextBlock { Text = T("qrzNotFound", "brak w bazie, sprawdź znak (to nie dowód błędu)"), TextWrapping = TextWrapping.Wrap });
            else
            {
                // Empty name, QTH or country fields are skipped, so the popup only lists lines
                // that carry text.
                foreach (var line in new[] { rec.Name, rec.Qth, rec.Country }.Where(x => x.Length > 0))
                    panel.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
                if (rec.Grid.Length > 0)
                {
                    var d = Maidenhead.Distance(App.Settings.MyGrid, rec.Grid);
                    // The distance part is appended only when Distance returns a (km, bearing)
                    // pair; e.g. (1234.4, 87.6) gives "grid · 1234 km · 88°", otherwise the grid
                    // stands alone.
                    panel.Children.Add(new TextBlock { Text = rec.Grid + (d is (var km, var br) ? $" · {km:0} km · {br:0}°" : ""), Opacity = 0.8 });
                }
            }
            var pick = new Button { Content = T("chipPick", "Wpisz jako rozmówcę"), Classes = { "green" } };
            var web = new Button { Content = T("qrzWeb", "Zobacz na QRZ.com") };
            var fly = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = panel };
            pick.Click += (_, _) => { PickCall(call); fly.Hide(); };
            web.Click += (_, _) =>
            {
                // Failures to open the browser are swallowed so the flyout still closes.
                try { _ = OpenQrzPage(call); } catch { }
                fly.Hide();
            };
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 6, 0, 0), Children = { pick, web } });
            // The fill button exists only for a found record; it sets the call first, then copies
            // the record into the fields.
            if (rec != null)
            {
                var fill = new Button { Content = T("qrzFill", "Wpisz dane z QRZ") };
                ToolTip.SetTip(fill, T("qrzFillTip", "Znak, imię, QTH i lokator z QRZ do pól łączności. Sprawdź z tym, co nadaje stacja — z parku (POTA, SOTA, /P) QTH i lokator są inne."));
                fill.Click += (_, _) =>
                {
                    PickCall(call);
                    FillFromQrz(call, rec);
                    fly.Hide();
                };
                panel.Children.Add(fill);
            }
            fly.ShowAt(anchor);
        }
        catch (Exception ex) { AppLog.Add("QRZ", call + ": " + ex.Message); await Copied.Copy(call); }
    }

    /// <summary>Podgląd danych QRZ dla znaku z pola Znak.</summary>
    private async Task QrzLookup()
    {
        var call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        // Lookups need at least 3 characters, a valid call and a call different from _qrzAsked, so
        // repeated text changes for the same call do not query again; the catch clears _qrzAsked
        // so the same call can be retried after an error.
        if (_qrz == null || call.Length < 3 || !Calls.IsCall(call) || call == _qrzAsked) return;
        _qrzAsked = call;
        tbQrz.IsVisible = true;
        tbQrz.Text = "QRZ: …";
        try
        {
            var (rec, who) = await _qrz.Lookup2Async(call);
            // The field may have changed during the await; a result for an older call is dropped
            // instead of overwriting the status line.
            if ((txCall.Text ?? "").Trim().ToUpperInvariant() != call) return;
            if (rec == null) { tbQrz.Text = "QRZ: " + call + " — " + T("qrzNotFound", "brak w bazie, sprawdź znak (to nie dowód błędu)"); return; }
            // The header shows the second lookup value in parentheses only when it differs from
            // the typed call, e.g. "QRZ (X): name, qth, country, grid", with empty fields omitted.
            tbQrz.Text = "QRZ" + (who != call ? " (" + who + ")" : "") + ": " + string.Join(", ", new[] { rec.Name, rec.Qth, rec.Country, rec.Grid }.Where(x => x.Length > 0));
            // _qrzRec is set only on a successful lookup and is what QrzHintWords and FillFromQrz
            // read.
            _qrzRec = (call, rec);
        }
        catch (Exception ex) { AppLog.Add("QRZ", call + ": " + ex.Message); tbQrz.Text = App.Tc(ex.Message); _qrzAsked = ""; }
    }

    /// <summary>Słowa z rekordu QRZ jako podpowiedź dla dekodera, tylko gdy rekord dotyczy znaku z pola Znak.</summary>
    private (string Call, List<string> Words)? QrzHintWords()
    {
        var call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        // The stored record is used only while its call still matches the Znak field; otherwise no
        // hint words are returned.
        return _qrzRec is (var rCall, var rec) && rCall == call ? (call, rec.HintWords()) : null;
    }

    /// <summary>
    /// Copies name and QTH in upper case and the grid cut to 6 characters and normalized into their
    /// boxes, marking each as auto-filled, user-edited and QRZ-filled, while _filling is set.
    /// </summary>
    private void FillFromQrz(string call, QrzRecord rec)
    {
        // If the Znak field holds another call, PickCall runs first so the fields belong to this
        // call.
        if ((txCall.Text ?? "").Trim().ToUpperInvariant() != call) PickCall(call);
        _qrzRec = (call, rec);
        _filling = true;
        foreach (var (box, v) in new[] { (txName, rec.Name.ToUpperInvariant()), (txQth, rec.Qth.ToUpperInvariant()), (txGrid, Maidenhead.Normalize(rec.Grid.Length > 6 ? rec.Grid[..6] : rec.Grid)) })
        {
            // Empty values leave the box's current text untouched.
            if (v.Length == 0) continue;
            _autoValue[box] = v;
            box.Text = v;
            _userEdited.Add(box);
            _qrzFilled.Add(box);
            // Clears any border colour set on the box and replaces its tooltip with the QRZ
            // caution.
            box.ClearValue(TextBox.BorderBrushProperty);
            ToolTip.SetTip(box, T("fromQrzBtn", "z QRZ — stacja może nadawać z innego miejsca (POTA, SOTA, /P)"));
        }
        _filling = false;
    }

    /// <summary>Przedział ostatniej rozmowy: najpóźniejszy odcinek wraz z wcześniejszymi, między którymi przerwa nie przekracza gapS,
    /// obcięty do okna [lo, hi]; null, gdy wychodzi krótszy niż 5 s.</summary>
    internal static (double T0, double T1)? LastConversation(IEnumerable<(double T0, double T1)> spans, double lo, double hi, double gapS = 90)
    {
        // Keeps non-empty spans that overlap the [lo, hi] window, latest end first, so ev[0] is
        // the most recent activity.
        var ev = spans.Where(x => x.T1 > x.T0 && x.T1 > lo && x.T0 < hi).OrderByDescending(x => x.T1).ToList();
        if (ev.Count == 0) return null;
        var end = ev[0].T1;
        var t0 = ev[0].T0;
        // Walks back by start time and stops at the first span ending more than gapS before the
        // current start; e.g. spans (100,110), (150,170), (300,320) with gap 90: 170 < 300−90, so
        // only 300–320 remains, padded to 295–322.
        foreach (var e in ev.Skip(1).OrderByDescending(x => x.T0)) { if (e.T1 < t0 - gapS) break; t0 = Math.Min(t0, e.T0); }
        // 5 s zapasu z przodu, 2 s z tyłu
        double T0 = Math.Max(lo, t0 - 5), T1 = Math.Min(hi, end + 2);
        // Results shorter than 5 s after padding and clipping return null.
        return T1 - T0 >= 5 ? (T0, T1) : null;
    }

    /// <summary>Moje nadania w nagraniu zastępuje szumem o poziomie tła z pozostałych fragmentów.</summary>
    internal static void MaskTx(short[] x, int fs, double t0, IEnumerable<(double T0, double T1)> tx, int seed = 1)
    {
        // Converts seconds to a sample index relative to t0, clamped to [0, x.Length]; e.g. fs
        // 8000, t0 100, t 100.5 gives 4000.
        int Idx(double t) => (int)Math.Clamp(Math.Round((t - t0) * fs), 0, x.Length);
        // Spans that are empty after clamping are dropped, so transmissions outside the slice
        // change nothing.
        var spans = tx.Select(e => (A: Idx(e.T0), B: Idx(e.T1))).Where(e => e.B > e.A).ToList();
        if (spans.Count == 0) return;
        bool InTx(int i) => spans.Any(s => i >= s.A && i < s.B);
        // Background level is measured in blocks of fs/20 samples (400 at 8000 Hz), at least 1; a
        // block is skipped when its first sample lies inside a transmission.
        var step = Math.Max(1, fs / 20);
        var rms = new List<double>();
        for (var g = 0; g + step <= x.Length; g += step)
        {
            if (InTx(g)) continue;
            double sum = 0;
            for (var i = g; i < g + step; i++) sum += (double)x[i] * x[i];
            rms.Add(Math.Sqrt(sum / step));
        }
        rms.Sort();
        // The level is the entry at index Count / CoffeeEveryDays of the sorted block RMS values,
        // never below 30; with no quiet blocks it falls back to 100.
        var level = rms.Count > 0 ? Math.Max(30, rms[rms.Count / CoffeeEveryDays]) : 100;
        // A fixed seed makes the same input always produce the same noise.
        var rnd = new Random(seed);
        foreach (var (a, b) in spans)
            for (var n = a; n < b; n++)
            {
                // Box–Muller Gaussian sample; using 1 − NextDouble keeps the argument in (0, 1] so
                // the log never sees zero.
                var z = Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                x[n] = (short)Math.Clamp(Math.Round(z * level), -32768, 32767);
            }
    }

    /// <summary>Zapis 16-bitowego WAV mono.</summary>
    internal static void WriteWav16(string path, short[] x, int fs)
    {
        // Writes a 44-byte PCM header, then samples little-endian; e.g. 10 s at 8000 Hz gives
        // 160000 data bytes, RIFF size 160036, byte rate 16000, block align 2.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var w = new BinaryWriter(file);
        var dataLen = x.Length * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + dataLen);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(fs);
        w.Write(fs * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataLen);
        foreach (var s in x) w.Write(s);
    }

    /// <summary>Powód, dla którego nie da się przeanalizować ostatniej rozmowy; null, gdy się da.</summary>
    private string? LastConvWhyNot() =>
        _fsn != null || _replay != null ? null :
        _sampleBuf == null ? T("lastConvNoAudio", "Najpierw „Nasłuch” — program pamięta ostatnie 30 minut dźwięku z radia.") :
        !ShownLines.Any(l => l.Words.Count > 0) ? T("lastConvNoText", "Jeszcze nic nie odczytano — nie ma rozmowy do analizy.") :
        LastConvRange() == null ? T("lastConvOld", "Ostatni odczyt jest starszy niż 30 minut — program nie ma już jego dźwięku.") : null;

    /// <summary>Przedziały zakończonych nadań na osi czasu dekodera.</summary>
    private List<(double T0, double T1)> TxSpans() => _txLog.Where(e => e.Done).Select(e => (e.TDec, e.TDecEnd)).ToList();

    /// <summary>
    /// Each shown line with words contributes a span from its first word start to its last word
    /// end; together with own transmissions these feed LastConversation, limited to what the sample
    /// buffer still holds.
    /// </summary>
    private (double T0, double T1)? LastConvRange()
    {
        var sb = _sampleBuf;
        return sb == null ? null : LastConversation(ShownLines.Where(l => l.Words.Count > 0).Select(l => (l.Words[0].T0, l.Words[^1].T1)).Concat(TxSpans()),
            sb.OldestS, sb.NewestS);
    }

    /// <summary>Otwiera analizę ostatniej rozmowy: przy odtwarzaniu pliku — ten plik; przy nasłuchu — wycinek z bufora
    /// z wyciszonymi moimi nadaniami, zapisany jako WAV.</summary>
    private void OpenLastConversation()
    {
        // odtwarzanie pliku: analiza bieżącego pliku
        if (LastConvWhyNot() == null && ((_fsn?.Path ?? _replay?.Path) is { Length: > 0 } pth && File.Exists(pth)))
        {
            // File playback skips extraction and masking and opens the file itself.
            TxStop();
            new Analysis.AnalysisWindow(ModelDir(), pth).Show(this);
            return;
        }
        // Deconstructs the range and buffer; any missing piece ends the method silently.
        if (LastConvWhyNot() != null || LastConvRange() is not var (a, b) || _sampleBuf is not { } sb) return;
        // moje nadania do wyciszenia
        var own = TxSpans();
        try
        {
            var pcm = sb.Extract(a, b);
            // The 8000 Hz passed here must match the rate used by WriteWav16, and t0 = a aligns
            // transmission times with the first extracted sample.
            MaskTx(pcm, Core.Samples.SampleBuffer.Fs, a, own, seed: 1);
            // Session start plus the offset a gives the UTC start used in the file name.
            var st = _sessionStartUtc.AddSeconds(a);
            var dir = Path.Combine(App.DataDir, "DATA", "analiza");
            Directory.CreateDirectory(dir);
            // trzymamy najwyżej 5 nagrań: starsze usuwamy
            foreach (var old in Directory.GetFiles(dir, "ostatnia_rozmowa_*.wav").OrderByDescending(f => f).Skip(4))
                try { File.Delete(old); } catch { }
            // Skip(4) keeps four older files because the new one is written next; name order
            // equals time order since the yyyyMMdd_HHmmss stamp sorts lexically.
            var path = Path.Combine(dir, $"ostatnia_rozmowa_{st:yyyyMMdd_HHmmss}Z.wav");
            WriteWav16(path, pcm, Core.Samples.SampleBuffer.Fs);
            // The logged count includes only transmissions overlapping the slice.
            AppLog.Add("analiza", $"ostatnia rozmowa: {b - a:0} s od {st:HH:mm:ss} UTC, nadań wyciszonych {own.Count(e => e.T1 > a && e.T0 < b)}");
            TxStop();
            // teksty moich nadań w przedziale, z czasem liczonym od początku nagrania
            var ownTx = _txLog.Where(e => e.Done && e.TDecEnd > a && e.TDec < b && e.Text.Trim().Length > 0)
                .Select(e => (e.TDec - a, e.TDecEnd - a, e.Text.Trim().ToUpperInvariant())).ToList();
            // Own-transmission times are shifted by a so they start from zero at the beginning of
            // the WAV.
            new Analysis.AnalysisWindow(ModelDir(), path) { OwnTx = ownTx }.Show(this);
        }
        catch (Exception ex) { App.LogError("analiza", ex); }
    }

    /// <summary>Przywraca geometrię okna i paneli z ustawień.</summary>
    private void RestoreLayout()
    {
        var st = App.Settings;
        // Minimum sizes are set before saved sizes are applied, so a stored spectrogram height
        // below 90 is raised to 90.
        grLeft.RowDefinitions[0].MinHeight = 90;
        grLeft.RowDefinitions[2].MinHeight = 120;
        grBelow.RowDefinitions[1].MinHeight = 120;
        grMain.ColumnDefinitions[0].MinWidth = LeftMin;
        grMain.ColumnDefinitions[2].MinWidth = RightMin;
        grMain.ColumnDefinitions[2].MaxWidth = RightMax;
        if (st.WfHeight > 0) grLeft.RowDefinitions[0].Height = new(Math.Max(90, st.WfHeight));
        // _wfPref remembers the spectrogram height (default 186) so ApplyWfRow can restore it
        // after hiding.
        _wfPref = st.WfHeight > 0 ? Math.Max(90, st.WfHeight) : 186;
        gsWf.DragCompleted += (_, _) =>
            {
                _wfPref = Math.Max(90, grLeft.RowDefinitions[0].ActualHeight);
                FitLeft();
            };
        // Saved right-panel width is clamped to [RightMin, RightMax].
        if (st.RightWidth > 0) grMain.ColumnDefinitions[2].Width = new(Math.Clamp(st.RightWidth, RightMin, RightMax));
        // In ShotOnly mode the window size and position are not restored, and SaveLayout writes
        // nothing.
        if (ShotOnly) return;
        if (st.WinW >= 600 && st.WinH >= 400) { Width = st.WinW; Height = st.WinH; }
        // int.MinValue in either coordinate means no saved position, so the default startup
        // location stays.
        if (st.WinX != int.MinValue && st.WinY != int.MinValue) { WindowStartupLocation = WindowStartupLocation.Manual; Position = new(st.WinX, st.WinY); }
        Opened += (_, _) =>
        {
            // pasek tytułu musi być widoczny; inaczej okno wraca na zapamiętany ekran albo na środek głównego
            var wk = Screens.ScreenFromWindow(this); var sc = wk?.Scaling ?? 1;
            // After opening, if the title bar is off every screen, the window moves to the
            // remembered screen or is centred in the primary working area; centring uses Width ×
            // Scaling, e.g. 1000 wide at scale 1.5 on a 1920 area gives X offset 210.
            if (!WindowPlace.TitleVisible(Screens, new(Position, PixelSize.FromSize(ClientSize, sc))))
            {
                if (WindowPlace.Rescue(Screens, st.WinScreen) is { } p) Position = p;
                else if ((Screens.Primary ?? Screens.All.FirstOrDefault()) is { } s)
                    Position = new(s.WorkingArea.X + Math.Max(0, (s.WorkingArea.Width - (int)(Width * s.Scaling)) / 2),
                        s.WorkingArea.Y + Math.Max(0, (s.WorkingArea.Height - (int)(Height * s.Scaling)) / 2));
            }
            if (st.WinMax) WindowState = WindowState.Maximized;
        };
    }

    /// <summary>Wiersz spektrogramu zależnie od jego widoczności: ukryty zwija się, pokazany wraca do zapamiętanej wysokości.</summary>
    private void ApplyWfRow()
    {
        var show = bdWf.IsVisible;
        gsWf.IsVisible = show;
        var row = grLeft.RowDefinitions[0];
        // Hiding sets Auto height with MinHeight 0 so the row collapses; showing restores _wfPref
        // only while the row is still Auto.
        if (!show) { row.MinHeight = 0; row.Height = GridLength.Auto; }
        else if (row.Height.IsAuto) { row.MinHeight = 90; row.Height = new(_wfPref); }
        if (show) FitLeft();
    }

    /// <summary>Zapisuje geometrię okna i paneli do ustawień.</summary>
    private void SaveLayout()
    {
        if (ShotOnly) return;
        var st = App.Settings;
        st.WinMax = WindowState == WindowState.Maximized;
        // Position and size are stored only in Normal state, so maximized or minimized geometry
        // never overwrites them.
        if (WindowState == WindowState.Normal)
        {
            st.WinX = Position.X;
            st.WinY = Position.Y;
            st.WinScreen = WindowPlace.ScreenName(this);
            st.WinW = Math.Round(Width);
            st.WinH = Math.Round(Height);
        }
        // Hidden panels keep their last stored size.
        if (bdWf.IsVisible) st.WfHeight = Math.Round(_wfPref);
        if (dpRight.IsVisible) st.RightWidth = Math.Round(grMain.ColumnDefinitions[2].ActualWidth);
    }

    /// <summary>Tryb wielu kanałów: włączony w ustawieniach, poza trybem klasycznym i przy co najmniej 2 kanałach.</summary>
    private bool MultiOn => App.Settings.MultiMode && !ClassicNow && MultiLimits().Max >= 2;

    /// <summary>Podpina obsługę kanałów na spektrogramie i przycisk pełnego auto.</summary>
    private void InitMulti()
    {
        wf.ChannelClicked += OnChannelClicked;
        wf.ChannelRemove += RemoveChannel;
        wf.ChannelMoved += MoveChannel;
        // A swap re-assigns the channel at slot a to slot b at the same frequency through
        // OnChannelClicked.
        wf.ChannelSwap += (a, b) =>
        {
            var ch = _plan.FirstOrDefault(c => c.Slot == a);
            if (ch != null) OnChannelClicked(b, ch.Hz);
        };
        btnAuto.Click += (_, _) => FullAuto();
        btnAuto.Content = T("multiAuto", "Pełne auto");
        ToolTip.SetTip(btnAuto, T("multiAutoTip2", "Wszystkie kanały dobiera program: najmocniejsze stacje w filtrze radia, na 2 — rozmówca stacji 1. Kliki: lewy = 1 (pole główne), prawy = 2, Ctrl+lewy = 3, Ctrl+prawy = 4 (Mac: ⌘)."));
        LoadPaneLayout();
        InitDrop();
        ApplyMultiMode();
    }

    /// <summary>Dostosowuje interfejs i dekoder do włączenia lub wyłączenia trybu wielu kanałów.</summary>
    private void ApplyMultiMode()
    {
        wf.MultiClicks = MultiOn;
        btnAuto.IsVisible = MultiOn;
        // Entering multi mode clears single-channel soft selection: selected frequency,
        // auto-selection and _auto state, then reapplies soft parameters.
        if (MultiOn && _softOn)
        {
            _softOn = false;
            _selHz = null;
            _autoSel = false;
            _auto.Reset();
            ApplySoftParams();
        }
        PreloadEko();
        if (!MultiOn)
        {
            // Leaving multi mode clears the engine plan and local plan, then removes every pane;
            // keys are copied first so the loop does not enumerate _panes while RemovePane runs.
            _engine?.SetPlan(null);
            _plan = System.Array.Empty<Channel>();
            foreach (var s in _panes.Keys.ToList()) RemovePane(s);
            BuildPaneLayout();
            ShowMarks();
        }
        ShowMainHead();
    }
}
