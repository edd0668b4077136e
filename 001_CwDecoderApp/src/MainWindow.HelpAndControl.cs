/*
 * Builds the help, support and radio-filter interactions of the main window. A click on the
 * rig-filter button opens a flyout at once, reads the radio's filter list on a worker thread, and
 * fills in chips that set the radio's mode and passband. InitHelp wires up the help, opt-out and
 * support banners and starts the background retry of queued sample uploads. SessionEnded decides
 * when the support banner appears. PlanSample chooses which decoded lines and audio ranges can be
 * shared, from the analysed file or the live SampleBuffer. These paths share App.Settings and
 * _sampleBuf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow
{
    private async void OnRigFilterClick()
    {
        // Without rig control or a connected rig, the button only explains that control is off.
        if (!CanControl || _rig is not { } r) { ControlOffInfo(btnRigFilter); return; }
        var mode = r.Mode; var src = RigSource();
        var fly = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var wp = new WrapPanel { MaxWidth = 250 };
        var info = new TextBlock { FontSize = 12, Text = "…", MaxWidth = 250, TextWrapping = TextWrapping.Wrap };
        fly.Content = new StackPanel { Spacing = 6 }.Also(s =>
        {
            s.Children.Add(new TextBlock { FontSize = 12, Opacity = 0.8, MaxWidth = 250, TextWrapping = TextWrapping.Wrap,
                Text = T("rigFilterPick", "Filtr radia (lista z Hamlib), tryb") + " " + ModeText(mode) + ":" });
            s.Children.Add(wp);
            s.Children.Add(info);
        });
        // The flyout opens with a "…" placeholder before the slow filter read, so the click gets
        // an immediate response.
        fly.ShowAt(btnRigFilter);
        if (Array.IndexOf(RigTuner.FilterModes, mode.ToUpperInvariant()) < 0)
        {
            info.Text = T("rigFilterMode", "Filtr radia program ustawia w CW i SSB — w tym trybie zmień go w radiu."); return;
        }
        // The filter read runs on a worker thread. The code after the await updates controls, so
        // it must continue on the UI thread.
        var filters = await Task.Run(() => src.Filters(mode));
        if (filters.Count == 0)
        {
            // An empty list gets a different message depending on whether the source is an
            // OmniRigSource.
            info.Text = src is OmniRigSource
                ? T("rigFilterOmni", "OmniRig nie ustawia szerokości filtra — zmień ją w radiu (albo użyj Hamlib).")
                : T("rigFilterNone", "Hamlib nie podaje filtrów tego radia — zmień szerokość w radiu."); return;
        }
        info.Text = T("rigFilterHint", "Wąski filtr ucina sąsiadów, zanim ARW radia ściszy słaby sygnał; szeroki — widać więcej stacji (kliknij jedną na wodospadzie).");
        info.Opacity = 0.7;
        foreach (var f in filters)
        {
            var name = FilterName(f.Name);
            // A chip reads as just the width when the filter has no name, otherwise as "width ·
            // name".
            var b = new Button { Content = name.Length > 0 ? FmtHz(f.Hz) + " · " + name : FmtHz(f.Hz) };
            b.Classes.Add("chip");
            b.Margin = new Thickness(0, 0, 4, 4); b.MinWidth = 56;
            // The chip whose width equals the rig's current PassbandHz gets the "current" class.
            if (r.PassbandHz == f.Hz) b.Classes.Add("current");
            var hz = f.Hz;
            b.Click += (_, _) =>
            {
                AppLog.Add("radio", "filtr ręcznie → " + FmtHz(hz) + (name.Length > 0 ? " (" + name + ")" : "") + "  mode=" + mode);
                // Each chip sets its own width in the mode read when the flyout opened. The refresh is posted at background priority so the rig state is read
                // again after the change.
                src.SetPassband(hz);
                Dispatcher.UIThread.Post(() => _ = RigTick(), DispatcherPriority.Background);
            };
            wp.Children.Add(b);
        }
    }

    private void InitHelp()
    {
        // HelpSender events are posted to the UI dispatcher, so handlers that touch controls run
        // on the UI thread whatever thread raises them.
        btnHelp.Click += (_, _) => OpenSampleWindow();
        HelpSender.TesterChanged += () => Dispatcher.UIThread.Post(ShowTitle);
        HelpSender.ClosedChanged += () => Dispatcher.UIThread.Post(ShowHelpClosed);
        HelpSender.TxTestChanged += () => Dispatcher.UIThread.Post(ShowHelpClosed);
        ShowHelpClosed();
        btnCoffeeGo.Click += async (_, _) => { bdCoffee.IsVisible = false; if (TopLevel.GetTopLevel(this)?.Launcher is { } lc) await lc.LaunchUriAsync(new Uri(SupportUrl)); };
        btnCoffeeLater.Click += (_, _) => bdCoffee.IsVisible = false;
        btnCoffeeNever.Click += (_, _) =>
        {
            bdCoffee.IsVisible = false;
            App.Settings.CoffeeNever = true;
            // A failed save is ignored. The opt-out still holds in memory for this run but may not
            // persist.
            try { App.Settings.Save(); } catch { }
        };
        btnHelpAskSend.Click += (_, _) => { HideHelpAsk(); OpenSampleWindow(); };
        btnHelpAskLater.Click += (_, _) => HideHelpAsk();
        btnHelpAskNever.Click += (_, _) => OptOutHelp();
        // If there are more command-line arguments than the executable path alone (or more than
        // three when App.LangOverride is set), upload retries are never scheduled.
        if (Environment.GetCommandLineArgs().Length > (App.LangOverride != null ? 3 : 1)) return;
        _sendTimer.Tick += async (_, _) => await HelpSender.RetryAsync();
        _sendTimer.Start();
        Action wake = async () => await HelpSender.RetryAsync();
        DispatcherTimer.RunOnce(wake, TimeSpan.FromSeconds(20)); // zaległości z poprzedniego zamknięcia
        // If the queue already holds a due item, HelpSender is asked to wake at that time rather
        // than waiting for the timer.
        if (HelpSender.Queue.NextDue(DateTime.UtcNow) is { } due) HelpSender.WakeAt(due);
    }

    private void StartSampleBuffer(int fs, double startS = 0) => _sampleBuf = new SampleBuffer(fs, SampleBuffer.DefaultMaxS, startS);

    private void MaybeAskHelp()
    {
    }
    private void HideHelpAsk() => bdHelpAsk.IsVisible = false;

    private void ShowHelpClosed()
    {
        // The original tooltip is saved on the first call, so it can be restored when collection
        // reopens.
        _helpTip ??= ToolTip.GetTip(btnHelp);
        var closed = App.Settings.HelpClosed;
        btnHelp.Opacity = closed ? 0.45 : 1;
        ToolTip.SetTip(btnHelp, closed
            ? T("helpClosedTip", "Zbieranie nagrań zakończone — mamy ich już dość. Dziękujemy! Kliknij, żeby sprawdzić, czy ruszyło znowu.")
            : _helpTip);
        if (closed) HideHelpAsk();
        // The help button appears only when the collector state came from the network and is
        // Open or Busy. Hiding it also hides the help prompt.
        var visible = HelpSender.KnownCollector is { FromNetwork: true, State: CollectorState.Open or CollectorState.Busy };
        if (btnHelp.IsVisible != visible)
        {
            btnHelp.IsVisible = visible;
            if (!visible) HideHelpAsk();
            _bottomKey = ""; // pasek dolny inaczej wygląda bez przycisków wsparcia
            // The bottom bar is refitted at background priority, after the visibility change has
            // taken effect.
            Dispatcher.UIThread.Post(FitBottom, DispatcherPriority.Background);
        }
    }

    // Podgląd instrukcji: PL lub EN — wg ustawionego języka
    internal static FileInfo HelpFile(string page)
        => new(Path.Combine(App.BaseDir, "HELP", App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "pl-PL" : "en-EN", page + ".html"));

    // Strony pomocy — w programie domyślnym systemu dla plików .html
    internal static async Task OpenHelp(TopLevel? top, string kind)
    {
        var fi = HelpFile(kind);
        if (!fi.Exists) { AppLog.Add("pomoc", "brak pliku " + fi.FullName); return; }
        if (top?.Launcher is { } lc) await lc.LaunchFileInfoAsync(fi);
    }

    public static string SupportUrl => App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)
        ? "https://support.example/wsparcie/"
        : "https://support.example/en/buy-coffe/";

    private void SessionEnded()
    {
        var s = App.Settings;
        // A session counts at most once per window lifetime, and only if the shown lines hold at
        // least CoffeeMinWords words in total.
        if (!_sessionCounted &&
            ShownLines.Sum(l => l.Words.Count) >= CoffeeMinWords)
        {
            _sessionCounted = true;
            s.CoffeeSessions++;
            try { s.Save(); } catch { }
        }
        // The banner needs at least 3 counted sessions. No opt-out, tester flag, ShotOnly mode or
        // visible help prompt may be present.
        if (s.CoffeeNever || s.HelpTester || ShotOnly || bdHelpAsk.IsVisible || s.CoffeeSessions < 3) return;
        // A missing or unparseable CoffeeUtc counts as never shown. Otherwise the banner waits
        // until CoffeeEveryDays have passed since the stored time.
        if (DateTime.TryParse(s.CoffeeUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var last) &&
            DateTime.UtcNow - last < TimeSpan.FromDays(CoffeeEveryDays)) return;
        // The time is stored before the banner is shown, so the next session's check starts from
        // now.
        s.CoffeeUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        try { s.Save(); } catch { }
        bdCoffee.IsVisible = true;
        AppLog.Add("wsparcie", "pasek „Postaw kawę”");
    }

    private void OptOutHelp()
    {
        HideHelpAsk();
        App.Settings.HelpOptOut = true;
        try { App.Settings.Save(); } catch { }
        // Dropping the buffer stops audio retention right away. PlanSample will then report no
        // audio unless a file is open.
        _sampleBuf = null; // nic do wysłania też nie mamy
        AppLog.Add("pomoc", "użytkownik nie bierze udziału (bez bufora i propozycji)");
        // potwierdzenie w dymku przy przycisku — znika samo
        var ok = new Button { Content = App.Lang.G("OK", "OK"), HorizontalAlignment = HorizontalAlignment.Right };
        var fly = new Flyout { Placement = PlacementMode.Top,
            Content = new StackPanel { Spacing = 8, MaxWidth = 340, Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text = T("helpSad", "Jest nam smutno — ale rozumiemy. Możesz do tego wrócić w Ustawienia → Nagrania do nauki.") },
                ok
            }},
        };
        ok.Click += (_, _) => fly.Hide();
        fly.ShowAt(btnHelp);
        // The confirmation closes itself after 10 s, even if OK was not clicked.
        DispatcherTimer.RunOnce(() => fly.Hide(), TimeSpan.FromSeconds(10));
    }

    // Jak buforu nie było, a nasłuch trwa, założ go teraz,
    // od aktualnie dekodowanego miejsca — to, co było wcześniej, już przepadło.
    private void ApplyHelpSettings()
    {
        HideHelpAsk();
        // The start time is the count of samples received divided by the source rate. For example,
        // 2,880,000 samples at 48000 Hz gives a buffer starting at 60 s.
        if (_sampleBuf == null && LiveRunning)
            StartSampleBuffer(_srcFs, (double)Interlocked.Read(ref _samplesIn) / _srcFs);
    }
    internal SamplePlan PlanSample()
    {
        // Only lines with at least one word take part. Each line spans from its first word's T0 to
        // its last word's T1.
        var texted = ShownLines.Where(l => l.Words.Count > 0).ToList();
        bool fromFile = _fsn != null;
        double oldest, newest;
        if (_fsn is { } f) { oldest = 0; newest = f.Dur; }            // cały plik analizowany
        else if (_sampleBuf is { } sb) { oldest = sb.OldestS; newest = sb.NewestS; }
        else return new SamplePlan(new(), new(), fromFile, 0, 0, 0,
            App.Settings.HelpOptOut ? T("helpNoAudioOff", "Program nie pamięta dźwięku — udział wyłączony (Ustawienia → Nagrania do nauki).") : T("helpNoAudio", "Brak dźwięku do wysłania — włącz „Nasłuch” albo otwórz plik."));
        var segs = SampleRange.Pick(texted.Select(l => (l.Words[0].T0, l.Words[^1].T1,
            l.Words.Any(w => w.Edited))).ToArray(), oldest, newest);
        // In live mode, the intervals of finished own transmissions are removed from the segments.
        // File analysis keeps them.
        if (!fromFile) segs = SampleRange.Cut(segs, _txLog.Where(e => e.Done)
            .Select(e => (e.TDec, e.TDecEnd)).ToArray()); // nagranie naszego nadawania wyciąć z dźwięku
        if (segs.Count == 0) return new SamplePlan(segs, new(), fromFile, 0, 0, 0,
            T("helpNoText", "Brak tekstu z dźwiękiem do wysłania (odczyt starszy niż 30 min albo jeszcze nic nie odczytano)."));
        // A line is chosen if it overlaps any segment. Its words are deep-copied, so the plan does
        // not share objects with the displayed lines.
        var chosen = texted.Where(l => segs.Any(s => l.Words[^1].T1 > s.Item1 && l.Words[0].T0 < s.Item2))
            .Select(l => new TLine { Op = l.Op, StartUtc = l.StartUtc }.Also(c =>
                c.Words.AddRange(l.Words.Select(w => new TWord { Text = w.Text, Heard = w.Heard, Conf = w.Conf,
                    T0 = w.T0, T1 = w.T1, FromContext = w.FromContext, Edited = w.Edited }.Also(o => { if (w.Mark != null) o.SetMark(w.Mark); o.CallMark = w.CallMark; })))))
            .ToList();
        // For example, segments (100,160) and (300,330) give 90 s of audio.
        var audioSec = segs.Sum(s => s.Item2 - s.Item1);
        // własne nadawanie w pobliżu wybranych odcinków (±20 s)
        var txEv = fromFile
            ? new List<TxEvent>()
            : _txLog.Where(e => e.Done && e.TDec >= segs[0].Item1 - 20 && e.TDec <= segs[^1].Item2 + 20).ToList();
        return new SamplePlan(segs, chosen, fromFile, audioSec,
            chosen.Sum(l => l.Words.Count), chosen.Sum(l => l.Words.Count(w => w.Edited)), null) { Tx = txEv };
    }
}
