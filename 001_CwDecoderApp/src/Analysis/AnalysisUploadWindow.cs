/*
 * Shows a fixed-width dialog that describes which part of a scanned recording will go out and asks
 * for consent; Send then runs one upload pass in Go. Go asks the server for its collector settings
 * and applies the daily and spacing gate. It then asks AnalysisTrim for a plan against the
 * server's byte limit and builds a FLAC package on a worker thread, re-planning and re-packing
 * once if the package came out too large. Finally it checks the size with AnalysisUploadRules and
 * uploads with progress. While _cts is set a pass is running, so the close button cancels instead
 * of closing; the finally block always clears it and deletes the package file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Scan;

namespace CwDecoder.App.Analysis;

// Wysyłka nagrania do nauki: ile i która część, zgoda, postęp (kompresja i wysyłka).
public sealed class AnalysisUploadWindow : Window
{
    /// <summary>
    /// Stage-text colours: Grey for a cancelled pass, Warn for refusals and errors, Good for a
    /// finished upload.
    /// </summary>
    static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#8E8E8E"));
    static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#E0B060"));
    static readonly IBrush Good = new SolidColorBrush(Color.Parse("#A8E07E"));
    const string Sect = "AnalysisUpload";
    readonly string _src;
    readonly FileScan.Result _res;
    readonly AnalysisRequest _req;
    readonly CheckBox _consent;
    readonly ProgressBar _bar;
    readonly TextBlock _stage;
    readonly Button _send, _close;
    readonly StackPanel _extra;
    /// <summary>
    /// The same predicate goes to every AnalysisTrim.Choose call and into the package metadata, so
    /// the trimming and the sent analysis agree on which words count as edited.
    /// </summary>
    readonly Func<ScanWord, bool> _edited;
    /// <summary>
    /// Non-null only while Go is running; the close button, the consent handler and the Closing
    /// handler all branch on it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a successful upload, and from then on it keeps Send and the consent box
    /// disabled so the same recording is not sent twice from this window.
    /// </summary>
    bool _done;
    /// <summary>
    /// Starts as an estimate against the known collector's limit and is replaced in Go once the
    /// live server limit, and possibly the real compressed size, are known.
    /// </summary>
    AnalysisTrim.Plan _plan;
    readonly TextBlock _planText;

    /// <summary>
    /// Looks the key up in the AnalysisUpload section, with the Polish text as the fallback.
    /// </summary>
    static string T(string key, string def)
        => App.Lang.Get(Sect, key, def);

    // Opis planu wysyłki (zakres, pasmo i przybliżony rozmiar).
    public static string Describe(AnalysisTrim.Plan p, IqInfo info)
    {
        var cul = CultureInfo.CurrentCulture;
        string mb = $"{SampleQueue.Mb(p.EstBytes, cul)}";
        // Hertz are shown as kHz with one decimal, e.g. LoHz 7000 and HiHz 7040 give "7.0–7.0"
        // with the current culture's separator; the band text is empty when the band was not
        // trimmed.
        string band = p.Band.Trimmed
            ? string.Format(T("planBand", ", pasmo {0}–{1} kHz"), (p.Band.LoHz / 1000.0).ToString("F1", cul), (p.Band.HiHz / 1000.0).ToString("F1", cul))
            : "";
        if (!p.TimeTrimmed)
        {
            // Minutes are rounded to whole numbers, e.g. TotalS 1800 prints "30".
            return string.Format(
                T("planAll", "Wyślę całe nagranie ({0} min){1}, ok. {2}."),
                (p.TotalS / 60.0).ToString("F0", cul), band, mb);
        }
        // Only the first five characters of the formatted time are kept for the range, and " UTC"
        // is added only when the recording has a known start time.
        string a = ScanReport.Time(info, p.T0)[..5];
        string b = ScanReport.Time(info, p.T1)[..5];
        return string.Format(
            T("planPart", "Wyślę {0}–{1}{2} ({3} z {4} min, najwięcej czytelnego tekstu){5}, ok. {6}."),
            a, b, info.StartUtc != null ? " UTC" : "",
            (p.Seconds / 60.0).ToString("F0", cul), (p.TotalS / 60.0).ToString("F0", cul), band, mb);
    }

    /// <summary>
    /// The passed plan contributes only its Band and BytesPerS; the time range is recomputed right
    /// away, and edits is used only for the count shown in the summary.
    /// </summary>
    public AnalysisUploadWindow(string src, FileScan.Result res, AnalysisRequest req,
        AnalysisTrim.Plan plan, int edits, Func<ScanWord, bool> edited)
    {
        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, MinHeight = 10, IsVisible = false };
        _stage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _extra = new StackPanel { Spacing = 6 };
        _planText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _src = src;
        _res = res;
        _req = req;
        _edited = edited;
        // Plan liczony raz na przybliżeniu; na serwerowym limicie zostanie dopasowany po kompresji.
        _plan = AnalysisTrim.Choose(res, plan.Band, plan.BytesPerS, LimitBytes(HelpSender.KnownCollector, res.Info.IsIq), edited);
        _planText.Text = Describe(_plan, res.Info);
        Title = T("title", "Wyślij nagranie do nauki");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowLook.Apply(this);

        string kind = res.Info.IsIq ? T("kindSdr", "SDR") : T("kindAudio", "audio z radia");
        // Size of the source file on disk, shown for information; the upload size is the
        // compressed package built later.
        long size = new FileInfo(src).Length;
        var cul = CultureInfo.CurrentCulture;
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(18) };
        body.Children.Add(new TextBlock { Text = Path.GetFileName(src), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Grey,
            Text = string.Format(T("what2", "{0}, {1} min, {2}. Do wysłania: nagranie (FLAC) i wynik analizy — rozmów: {3}, ręcznych poprawek słów: {4}."),
                kind, (res.Info.Seconds / 60.0).ToString("F1", cul), SampleQueue.Mb(size, cul), res.Conversations.Count, edits),
        });
        body.Children.Add(_planText);
        body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Grey, FontSize = 12,
            Text = res.Info.IsIq
                ? T("sdrRule2", "Program sam wybiera pasmo ze stacjami i fragment z największą ilością czytelnego tekstu (Twoje poprawki ważą więcej). Limit: 15 MB, testerzy 95 MB.")
                : T("audioRule", "Gdy nagranie jest za duże, program sam wybiera fragment z największą ilością czytelnego tekstu (Twoje poprawki ważą więcej).") });
        // Pre-ticked when consent was given before; Go stores the consent again on every send.
        _consent = new CheckBox { IsChecked = App.Settings.RecordingsConsent,
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = T("consent", "To moje nagranie albo mam prawo je przekazać — może służyć do uczenia i testów dekodera. Nie będzie publikowane ani przekazywane dalej.") } };
        body.Children.Add(_consent);
        body.Children.Add(_bar);
        body.Children.Add(_stage);
        body.Children.Add(_extra);

        _send = new Button { Content = T("send", "Wyślij"), MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        _close = new Button { Content = T("cancel", "Anuluj"), MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Go is awaited inside the handler, so exceptions it does not catch surface on the UI
        // thread.
        _send.Click += async (_, _) => await Go();
        // The same button cancels a running pass and closes the window otherwise; Go changes its
        // caption between "stop" and "close".
        _close.Click += (_, _) =>
        {
            if (_cts != null) _cts.Cancel();
            else Close();
        };
        // Send is enabled only with consent, no pass running and nothing sent yet.
        _consent.IsCheckedChanged += (_, _) => _send.IsEnabled = _consent.IsChecked == true && _cts == null && !_done;
        _send.IsEnabled = _consent.IsChecked == true;
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _send, _close } });

        Content = body;
        // Closing the window mid-pass cancels the token, so the running build or upload ends
        // through the OperationCanceledException path.
        Closing += (_, e) =>
        {
            if (_cts != null) _cts.Cancel();
        };
    }

    // Limit wysyłki tego nagrania w bajtach (serwer podaje go w MB).
    static long LimitBytes(Collector c, bool sdr)
        => (long)c.Analysis.LimitMb(c.FromNetwork ? c.Tester : c.Tester || App.Settings.HelpTester, sdr) << 20;

    void Say(string text, IBrush? color = null) { _stage.Text = text; _stage.Foreground = color ?? Brushes.White; }

    async Task Go()
    {
        // Guards against a click arriving after the box was unticked, since the button state is
        // updated only by the consent handler.
        if (_consent.IsChecked != true) return;
        App.Settings.RecordingsConsent = true;
        // A failed settings save is ignored and the upload continues.
        try { App.Settings.Save(); } catch { }
        var cul = CultureInfo.CurrentCulture;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _send.IsEnabled = false;
        _consent.IsEnabled = false;
        _close.Content = T("stop", "Przerwij");
        _extra.Children.Clear();

        string? zip = null;
        try
        {
            Say("⟳ " + T("asking", "sprawdzam serwer…"));
            var col = await HelpSender.CollectorAsync(ct);
            // An offline, disabled or not-open collector stops the pass; the server's own message
            // is shown only when it came from the network and is not empty.
            if (!col.FromNetwork || !col.Enabled || col.State != CollectorState.Open)
            {
                Say(col.FromNetwork && col.Message.Length > 0 ? App.Tc(col.Message) : T("offline", "Serwer nie przyjmuje teraz nagrań — spróbuj później."), Warn);
                return;
            }
            bool sdr = _res.Info.IsIq;
            if (sdr && !col.Analysis.Sdr)
            {
                Say(T("sdrOff", "Nagrania SDR są teraz wyłączone na serwerze — spróbuj później."), Warn);
                return;
            }
            // Dzienny limit i odstęp między wysyłkami (progi poprawek, długości i słów nie dotyczą nagrań do analizy).
            var gate = col.Limits with { MinCorrections = 0, MinAudioS = 0, MinWords = 0 };
            // Zero corrections, seconds and words are passed because those thresholds were
            // switched off above; only past send times and the current UTC time matter.
            var check = SampleGate.Check(gate, 0, 0, 0, HelpSender.Queue.SendTimes(), DateTime.UtcNow);
            if (!check.Ok)
            {
                // The wait is rounded up to whole minutes with a floor of one, e.g. 4.2 min shows
                // 5 and 0.3 min shows 1.
                Say(check.Kind == GateKind.DayLimit
                    ? string.Format(T("dayLimit", "Dzisiejszy limit wysyłek ({0}) już jest — spróbuj jutro."), gate.PerDay)
                    : string.Format(T("tooSoon", "Następna wysyłka możliwa za {0} min."), Math.Max(1, (int)Math.Ceiling(check.Wait.TotalMinutes))), Warn);
                return;
            }

            _bar.IsVisible = true;
            _bar.Value = 0;
            // The id is made once and reused if the package is rebuilt, so both builds and the
            // upload share it.
            var id = AnalysisPackage.NewId(HelpSender.InstallId, DateTime.UtcNow);
            var meta = new AnalysisPackage.Meta(id, HelpSender.InstallId, "CwDecoder " + AppInfo.Version,
                _req.Accuracy.ToString(), _req.LoHz, _req.HiHz, _req.CenterHz, _req.StartUtc, _edited);
            var dir = Path.Combine(HelpSender.Folder, "analizy");
            // Build runs on a pool thread, so its progress callback is posted to the UI thread
            // before touching the bar and text.
            void Packing(double f) => Dispatcher.UIThread.Post(() =>
            {
                _bar.Value = f;
                Say(string.Format(T("stage1", "1/2 kompresuję (FLAC) — {0}%"), (f * 100).ToString("F0", cul)));
            });
            Packing(0);
            // SDR: najpierw pasmo ze stacjami, potem fragment z największą "skutecznością".
            long limit = LimitBytes(col, sdr);
            _plan = AnalysisTrim.Choose(_res, _plan.Band, _plan.BytesPerS, limit, _edited);
            _planText.Text = Describe(_plan, _res.Info);
            var built = await Task.Run(() => AnalysisPackage.Build(_src, _res, meta, _plan, dir, Packing, ct), ct);
            zip = built.ZipPath;
            // Paczka większa niż serwerowy limit bajtów — wybieramy krótszy fragment i kompresujemy jeszcze raz.
            if (built.Bytes > limit && _plan.Seconds > 60)
            {
                // Estimates real bytes per second from the first package, treating 65,536 bytes as
                // not scaling with length, and adds 3 %: 20,000,000 B over 600 s gives 33,224 B/s,
                // then 34,221 B/s if that beats the planned rate.
                double per = Math.Max(_plan.BytesPerS, (built.Bytes - 65536) / Math.Max(1.0, _plan.Seconds)) * 1.03;
                _plan = AnalysisTrim.Choose(_res, _plan.Band, per, limit, _edited);
                _planText.Text = Describe(_plan, _res.Info);
                // The oversized first package is removed before the rebuild because zip is
                // overwritten next; only one retry is made, and plans of 60 s or less are never
                // re-packed.
                try { File.Delete(zip); } catch { }
                Packing(0);
                built = await Task.Run(() => AnalysisPackage.Build(_src, _res, meta, _plan, dir, Packing, ct), ct);
                zip = built.ZipPath;
            }

            // The final size check runs on the built package whether or not a rebuild happened, so
            // a package still too large is refused here instead of being uploaded.
            var gate2 = AnalysisUploadRules.Check(col.Analysis, col.Tester, sdr, built.Bytes);
            if (gate2 != AnalysisGate.Ok)
            {
                string mb = $"{SampleQueue.Mb(built.Bytes, cul)}";
                string why = gate2 switch
                {
                    AnalysisGate.SdrOff => T("sdrOff", "Nagrania SDR są teraz wyłączone na serwerze — spróbuj później."),
                    AnalysisGate.SdrTestersOnly => string.Format(T("testersOnly", "Po kompresji {0} — nagrania SDR większe niż {1} MB mogą wysyłać tylko testerzy. Wytnij krótszy kawałek albo zostań testerem."), mb, col.Analysis.FreeMb),
                    _ => string.Format(T("tooBig", "Po kompresji {0} — to więcej niż {1} MB, które przyjmuje serwer. Wytnij krótszy kawałek."), mb,
                        col.Tester ? col.Analysis.TesterMaxMb : col.Analysis.MaxMb),
                };
                Say(why, Warn);
                // The tester button is offered only for the testers-only case and only when the
                // user has not already marked themselves as a tester.
                if (gate2 == AnalysisGate.SdrTestersOnly && !App.Settings.HelpTester)
                {
                    var link = new Button { Content = T("testerLink", "Zostań testerem…") };
                    link.Click += async (_, _) => await new TesterRequestWindow().ShowDialog(this);
                    _extra.Children.Add(link);
                }
                return;
            }

            _bar.Value = 0;
            // Created on the UI thread, so its callback is posted back there; a zero total shows
            // an empty bar instead of dividing by zero.
            Progress<SendProgress> pr = new(sp =>
            {
                _bar.Value = sp.Total > 0 ? (double)sp.Sent / sp.Total : 0;
                Say(string.Format(T("stage2", "2/2 wysyłam — {0} z {1}"), SampleQueue.Mb(sp.Sent, cul), SampleQueue.Mb(sp.Total, cul)));
            });
            Say(string.Format(T("stage2", "2/2 wysyłam — {0} z {1}"), SampleQueue.Mb(0, cul), SampleQueue.Mb(built.Bytes, cul)));
            // A non-null result is an error text that is shown translated; the pass then ends
            // without setting _done.
            var err = await HelpSender.Queue.SendAnalysisAsync(HelpSender.Http, col, zip, id, built.Seconds, HelpSender.UserAgent, pr, ct);
            if (err != null)
            {
                Say(App.Tc(err), Warn);
                return;
            }
            CwDecoder.Core.Settings.AppLog.Add("analiza", $"wysłana do nauki: {id}, {built.Bytes} B");
            _bar.Value = 1;
            _done = true;
            Say(string.Format(T("sent", "Dotarło — numer {0}. Dziękujemy!"), id), Good);
        }
        catch (OperationCanceledException) { Say(T("cancelled", "Przerwane — nic nie zostało wysłane."), Grey); }
        catch (Exception ex) { App.LogError("analiza-wysylka", ex); Say(T("failed", "Nie udało się:") + " " + App.Tc(ex.Message), Warn); }
        finally
        {
            // The package is deleted on every outcome, including after a successful upload, and
            // clearing _cts makes the close button close again.
            if (zip != null) try { File.Delete(zip); } catch { }
            _cts = null;
            _close.Content = T("close", "Zamknij");
            _consent.IsEnabled = !_done;
            _send.IsEnabled = !_done && _consent.IsChecked == true;
            // After success the bar stays visible at full; otherwise it is hidden so a new attempt
            // starts clean.
            if (!_done) _bar.IsVisible = false;
        }
    }
}
