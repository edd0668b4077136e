/*
 * Reads the process command-line arguments and, depending on which options are present, puts the
 * main window or a secondary window into a chosen state, waits fixed delays so rendering can
 * settle, and saves a snapshot of the window's composition visual as a PNG. The option checks run
 * in a fixed order. The early steps (window size, replay, decode, help, live start) can combine
 * with a later screenshot. Most screenshot branches save their image, close their window and the
 * main window, then return, so only the first matching branch runs. Shared state read or changed
 * here includes _fileDone, _exitOnClose, the tape fields and App.Settings.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Tx;
using CwDecoder.App.Analysis;
using CwDecoder.App.Engine;
using QRCoder;
using A = Avalonia;
using AP = Avalonia.Controls.Primitives;
using Media = Avalonia.Media;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    // --- Automatyka: zrzuty okien do PNG sterowane argumentami wiersza poleceń ---

    async Task AutomationAsync()
    {
        // The argument array is read once, and every option below is looked up in it; which branch
        // wins depends on the order of the checks in this method, not on the order of the
        // arguments.
        var av = Environment.GetCommandLineArgs();
        // rozmiar okna z parametrów
        if (double.TryParse(av.V("--width"), CultureInfo.InvariantCulture, out var winW)) Width = winW;
        if (double.TryParse(av.V("--height"), CultureInfo.InvariantCulture, out var winH)) Height = winH;
        // soft comes from --soft, or from --wide when --soft yields null, and stays null when the
        // value does not parse.
        var soft = double.TryParse(av.V("--soft") ?? av.V("--wide"), CultureInfo.InvariantCulture, out var wsoft) ? (double?)wsoft : null;

        // odtwarzanie / dekodowanie pliku
        var replay = av.V("--replay");
        // Replay opens the file in Play mode; --speed defaults to 1 when it is absent or not a
        // number.
        if (replay is not null)
        { await OpenFile(replay, FMode.Play, double.TryParse(av.V("--speed"), CultureInfo.InvariantCulture, out var spd) ? spd : 1); av.C(); }
        var decode = av.V("--decode");
        if (decode is not null)
        {
            // Decoding opens the file in Fast mode; --fix-word can then open the editor for one
            // decoded word.
            await OpenFile(decode, FMode.Fast); av.C();
            if (int.TryParse(av.V("--fix-word"), out var wi))
            {
                // Waiting on _fileDone first means the word list reflects the finished decode;
                // when _fileDone is null, the lines are read as they currently stand.
                if (_fileDone is not null) await _fileDone.Task;
                // Words and their TextBlocks are paired by position: the n-th word across all
                // shown lines goes with the n-th string-tagged TextBlock across the WrapPanels in
                // spLines.
                var words = ShownLines.ToList().SelectMany(l => l.Words).ToList();
                var wordTbs = spLines.Children.OfType<WrapPanel>().SelectMany(p => p.Children.OfType<TextBlock>()).Where(t => t.Tag is string).ToList();
                // Both counts are checked, so an index past either list opens nothing; for
                // example, --fix-word 5 with only 4 words does nothing.
                if (wi < words.Count && wi < wordTbs.Count) ShowWordEditor(wordTbs[wi], words[wi]);
            }
        }
        // After the help automation runs, the window closes and the method ends unless
        // --screenshot is also given, in which case control falls through to the later checks.
        if (int.TryParse(av.V("--help-fix"), out var hf))
        {
            await HelpAutomationAsync(hf, av.V("--sample-screenshot"), av.V("--sample-save"));
            if (av.V("--screenshot") is null) { Close(); return; }
        }
        // Calls the Start handler as if it had been clicked, with a null sender.
        if (av.Contains("--live"))
        { OnStart(null, new RoutedEventArgs()); av.C(); }
        // samotesty (MainWindow.SelfTests.cs): nadawanie „none” / „serial-then-none”, zapis ustawień RAL „host:port”
        if (av.V("--selftest-tx") is { } stx) { SelfTestTx(stx); return; }
        if (av.V("--selftest-ral") is { } sral) { SelfTestDalvoBex(sral); return; }
        // --- WIZARD USTAWIEŃ, każdy krok do PNG (--wizard-screenshot) ---
        var wshot = av.V("--wizard-screenshot");
        if (wshot is not null)
        {
            // The wizard gets the device names, the current device selection and delegates it can
            // call to await the model task or re-measure noise.
            var wctx = new WizardContext
            {
                Devices = _devices.Select(d => d.Name).ToList(),
                DeviceIndex = cbDevice.SelectedIndex,
                WaitModel = () => ModelTask(),
                Remeasure = () => MeasureNoiseAsync()
            };
            var wiz = new WizardWindow(wctx); OffScreen(wiz); wiz.Show(this);
            // Each page is saved under the target name with ".png" replaced by "_{i+1}.png", so
            // "wiz.png" becomes wiz_1.png, wiz_2.png and so on; Replace affects every ".png" in
            // the path.
            for (var i = 0; i < wiz.PageCount; i++)
            {
                wiz.GoPage(i);
                // On page index 2 (the third page), the model task is awaited and any exception is
                // swallowed, so a failed model load still produces an image.
                if (i == 2) try { await ModelTask(); } catch { }
                await Task.Delay(1000);
                // The snapshot is taken at scale 1 from the window's composition visual; when that
                // visual is null, no file is written for this page.
                var vis = ElementComposition.GetElementVisual(wiz);
                if (vis != null)
                { using var bmp = await vis.Compositor.CreateCompositionVisualSnapshot(vis, 1); bmp.Save(wshot.Replace(".png", $"_{i + 1}.png")); }
            }
            wiz.Close();
            Close();
            return;
        }
        // --- INSTRUKCJA WPINANIA RADIA, strona po stronie do PNG (--radioguide-screenshot) ---
        var rshot = av.V("--radioguide-screenshot") ?? av.V("--qsoguide-screenshot") ?? av.V("--cliguide-screenshot");
        if (rshot is not null)
        {
            // In the window choice, --qsoguide wins over --cliguide, and RadioGuideWindow is the
            // default; for example, --radioguide-screenshot together with --qsoguide-screenshot
            // saves a QsoGuideWindow to the radioguide path.
            Window guide = av.V("--qsoguide-screenshot") is not null ? new QsoGuideWindow()
                : av.V("--cliguide-screenshot") is not null ? new CliGuideWindow() : new RadioGuideWindow();
            OffScreen(guide);
            guide.Show(this);
            await Task.Delay(1200);
            var gv = ElementComposition.GetElementVisual(guide);
            if (gv != null)
            { using var bmp = await gv.Compositor.CreateCompositionVisualSnapshot(gv, 1); bmp.Save(rshot); }
            guide.Close();
            Close();
            return;
        }
        // --- O PROGRAMIE / POMOC / TESTER CW / PODGLĄD CRASH REPORTU do obrazka ---
        var ashot = av.V("--about-screenshot") ?? av.V("--tester-screenshot") ?? av.V("--crash-screenshot")
            ?? av.V("--txtest-screenshot") ?? av.V("--txtest2-screenshot")
            ?? av.V("--txtestkiwi-screenshot") ?? av.V("--analyzeopen-screenshot");
        if (ashot is not null)
        {
            // --txtest-long: przykładowy test, którego pełna treść NIE mieści się w oknie → przewijane pole
            var txChoice = new TxTestChoice(TxTestTexts.Default, 7021.5, av.V("--txtest-long") is not null);
            // CAT w tej prezentacji: znany/nieznany zakres, stały Kx i pytanie o zakres
            var fakeKhz = double.TryParse(av.V("--txtest-rig"), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var fk) ? fk : 7021.5;
            // fakeKhz and fakeMode are captured by the rig and control lambdas: after the control
            // callback sets a frequency, the rig delegate reports that frequency with mode "CW".
            var fakeMode = av.V("--txtest-mode") ?? "CW";
            // With --txtest-norig, TxTestWindow gets a null frequency, a rig delegate returning
            // (null, null) and false as its last argument; --txtest-noctl passes no control
            // callback; an empty MyCall falls back to "N0CALL".
            Window dialog = av.V("--analyzeopen-screenshot") is not null
                ? new CwDecoder.App.Analysis.AnalysisOpenDialog(av.V("--analyzeopen-file"))
                : av.V("--txtestkiwi-screenshot") is not null ? new TxTestKiwiWindow(av.V("--txtest-grid") ?? "KO13")
                : av.V("--tester-screenshot") is not null ? new TesterRequestWindow()
                : av.V("--txtest-screenshot") is not null ? new TxTestWindow(av.V("--txtest-norig") is null ? 7021.5 : null, App.Settings.MyCall.Length > 0 ? App.Settings.MyCall : "N0CALL", App.Settings.TxWpm, 1, 5,
                    av.V("--txtest-norig") is not null ? (Func<(double?, string?)>)(() => (null, null)) : () => (fakeKhz, fakeMode),
                    av.V("--txtest-noctl") is not null ? null : khz => { fakeKhz = khz; fakeMode = "CW"; return Task.FromResult<string?>(null); },
                    av.V("--txtest-grid") ?? "", av.V("--txtest-norig") is null)
                : av.V("--txtest2-screenshot") is not null ? new TxTestPreviewWindow(txChoice, App.Settings.MyCall.Length > 0 ? App.Settings.MyCall : "N0CALL", App.Settings.TxWpm, "en", Array.Empty<string>())
                : av.V("--crash-screenshot") is not null ? new CrashReportWindow($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\nCwDecoder {AppInfo.Version}\nSystem.NullReferenceException: przykład\n   at CwDecoder.App.MainWindow.Replan()")
                : new AboutWindow();
            // The dialog is moved off-screen before it is shown, so the capture does not cover the
            // user's screen.
            OffScreen(dialog);
            dialog.Show(this);
            // --txtest-propose: okno w stanie „Szukam propozycji…"
            if (dialog is TxTestWindow txdw && av.V("--txtest-propose") is not null) txdw.ProposeNow();
            // --crash-queued: okno w stanie „będzie załączony w raporcie" / „…gdy będzie sieć"
            if (dialog is CrashReportWindow cr && av.V("--crash-queued") is { } q) cr.ShotQueued(q != "down");
            // --txtest2-state: pole TX w stanach żywego paska (nadawanie, oczekiwanie na raport, błąd, gotowe)
            if (dialog is TxTestPreviewWindow tp && av.V("--txtest2-state") is { } st)
            {
                // The 300 ms pause lets the preview window lay out before its TX state is changed.
                await Task.Delay(300);
                // The "sending" progress is two-fifths of the text length in integer arithmetic,
                // so a 50-character text gives 50 * 2 / 5 = 20.
                if (st == "sending") tp.ShowSending(tp.Text.Length * 2 / 5, 21, 52);
                else if (st == "report") { tp.ShowSending(0, 0, 52); tp.ShowReporting(); }
                else if (st == "bkin") tp.ShowDone(T("txTestNotSent", "Nie udało się zacząć nadawania:") + " " + T("txNoBkin2", "Radio nie przejdzie na nadawanie: ma wyłączone nadawanie z klucza (BK-IN). Kliknij „Włącz w radiu” — program włączy je za Ciebie."), true, (T("txFixBkin", "Włącz w radiu"), () => null));
                else tp.ShowDone(st == "done" ? "Dziękujemy! Raport z testu wysłany, przetwarzamy." : "Raport z testu nie poszedł: serwer nie odpowiada", st != "done");
            }
            // --after-ms sets the settle time before capture and defaults to 1200 ms.
            await Task.Delay(int.TryParse(av.V("--after-ms"), out var am) ? am : 1200);
            var dv = ElementComposition.GetElementVisual(dialog);
            if (dv != null)
            { using var bmp = await dv.Compositor.CreateCompositionVisualSnapshot(dv, 1); bmp.Save(ashot); }
            dialog.Close(); // dialog wcześniejszy niż MainWindow → zamyka bez kończenia apki
            Close();
            return;
        }
        var mshot = av.V("--macrolist-screenshot");
        if (mshot is not null)
        {
            ShowMacroList();
            // When ShowMacroList leaves _macroList null, no image is saved and only the main
            // window closes.
            if (_macroList is { } ml)
            {
                // Moving the list to -20000, -20000 places it off any screen while it still
                // renders.
                ml.Position = new A.PixelPoint(-20000, -20000);
                await Task.Delay(1200);
                // --macrolist-err: wykonuje makro z „!” przed zrzutem listy makr
                if (av.V("--macrolist-err") is not null) { TapeMacro(App.Settings.TxMacroTexts.FirstOrDefault(m => m.Contains('!')) ?? ""); await Task.Delay(300); }
                var mv = ElementComposition.GetElementVisual(ml);
                if (mv != null)
                { using var bmp = await mv.Compositor.CreateCompositionVisualSnapshot(mv, 1); bmp.Save(mshot); }
                ml.Close();
            }
            Close();
            return;
        }
        // --- Konfiguracja głębokiej analizy AI do PNG (--deep-config-shot) ---
        var cshot = av.V("--deep-config-shot");
        // The deep-analysis configuration window is captured the same way as the other dialogs.
        if (cshot is not null)
        {
            var cfg = new DeepAiConfigWindow();
            // The window is moved off-screen only when --settings-page is also given; otherwise it
            // appears at its default position.
            if (av.V("--settings-page") is not null) cfg.Position = new A.PixelPoint(-20000, -20000);
            cfg.Show(this);
            await Task.Delay(1200);
            var cfv = ElementComposition.GetElementVisual(cfg);
            if (cfv != null)
            { using var bmp = await cfv.Compositor.CreateCompositionVisualSnapshot(cfv, 1); bmp.Save(cshot); }
            cfg.Close();
            Close();
            return;
        }
        // --- GŁĘBOKA ANALIZA (ASR) na podanym nagraniu, postęp/wynik do Pliku deep-shot (--deep-file / --deep-hz / --deep-t0 / --deep-t1 / --deep-ai) ---
        var dshot = av.V("--deep-shot");
        // This branch acts only when --deep-file is also given; with --deep-shot alone, nothing
        // happens here and the checks continue with the settings window.
        if (dshot is not null)
        {
        var dfile = av.V("--deep-file");
        if (dfile is not null)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // The recording stays open for the whole analysis and is disposed after the analysis
            // window closes.
            using (var iq = IqFile.Open(dfile, null, null, false))
            {
                var info = iq.Info;
                // The center frequency is passed only for IQ files; the two time bounds in the
                // request are left at 0.
                var req = new AnalysisRequest(dfile, info.IsIq ? info.CenterHz : null, info.StartUtc, 0, 0, AnalysisAccuracy.Full, false);
                // --deep-hz and --deep-t1 must be present and numeric in the invariant culture,
                // and --deep-t0 defaults to 0.
                var dst = new Conversation("", double.Parse(av.V("--deep-hz")!, ci), double.Parse(av.V("--deep-t0") ?? "0", ci), double.Parse(av.V("--deep-t1")!, ci), 0, 0, new(), new());
                var aiArg = av.V("--deep-ai");
                // --deep-ai writes the AI flag, path and asked state into the shared App.Settings
                // object before the window is created.
                if (aiArg is not null)
                { App.Settings.DeepAi = true; App.Settings.DeepAiPath = aiArg; App.Settings.DeepAiAsked = true; }
                var dw = new DeepWindow(ModelDir(), req, info, dst);
                if (av.V("--settings-page") is not null) dw.Position = new A.PixelPoint(-20000, -20000);
                dw.Show(this);
                if (av.V("--deep-progress-shot") is { } dwp)
                {
                    await Task.Delay(2500); // w trakcie analizy (klatki/RMS)
                    var gv = ElementComposition.GetElementVisual(dw);
                    if (gv != null)
                    { using var bmp = await gv.Compositor.CreateCompositionVisualSnapshot(gv, 1); bmp.Save(dwp); }
                }
                // Polls every 500 ms, up to 600 times (about five minutes), then continues even if
                // the analysis has not finished.
                for (var w = 0; w < 600 && !dw.Finished; w++) await Task.Delay(500);
                if (av.V("--deep-explain") is not null)
                {
                    // The explanation run gets its own wait with the same five-minute cap, after a
                    // short pause.
                    dw.ExplainForTest();
                    await Task.Delay(500);
                    for (var w = 0; w < 600 && !dw.Finished; w++) await Task.Delay(500);
                }
                await Task.Delay(800);
                var dv = ElementComposition.GetElementVisual(dw);
                if (dv != null)
                { using var bmp = await dv.Compositor.CreateCompositionVisualSnapshot(dv, 1); bmp.Save(dshot); }
                // --deep-text also writes the window's exported text to the given file.
                if (av.V("--deep-text") is { } textOut) System.IO.File.WriteAllText(textOut, dw.Export());
                dw.Close();
            }
            Close();
            return;
        }
        } // --- KONIEC GŁĘBOKIEJ ANALIZY ---
        // --- OKNO USTAWIEŃ do PNG (--settings-screenshot) ---
        var sshot = av.V("--settings-screenshot");
        if (sshot is not null)
        {
            // --settings-page selects the starting page and defaults to 0; the same option also
            // serves the off-screen checks in the deep branches.
            var sw = new SettingsWindow(int.TryParse(av.V("--settings-page"), out var sp) ? sp : 0);
            OffScreen(sw); sw.Show(this);
            await Task.Delay(1500);
            // The walk selects each item of the first ListBox found, in two passes, with 120 ms
            // per item; for example, 6 items give 12 selections, about 1.4 s.
            if (av.Contains("--settings-walk"))
                foreach (var box in sw.GetLogicalDescendants().OfType<ListBox>().Take(1))
                    for (var pass = 0; pass < 2; pass++)
                        for (var k = 0; k < box.ItemCount; k++)
                        { box.SelectedIndex = k; await Task.Delay(120); }
            if (av.Contains("--settings-end"))
            {
                // Every ScrollViewer in the visual tree is scrolled to its end, not only the first
                // one.
                foreach (var box in sw.GetVisualDescendants().OfType<ScrollViewer>())
                    box.ScrollToEnd();
                await Task.Delay(400);
            }
            if (double.TryParse(av.V("--settings-scroll"), CultureInfo.InvariantCulture, out var so)) // "--settings-scroll 1500" = pozycja w pikselach
            {
                // The pixel offset is applied vertically to every ScrollViewer, with the
                // horizontal offset set to 0.
                foreach (var bar in sw.GetVisualDescendants().OfType<ScrollViewer>())
                    bar.Offset = new A.Vector(0, so);
                await Task.Delay(400);
            }
            var sv = ElementComposition.GetElementVisual(sw);
            if (sv != null)
            { using var bmp = await sv.Compositor.CreateCompositionVisualSnapshot(sv, 1); bmp.Save(sshot); }
            sw.Close();
            Close();
            return;
        }
        // --- ANALIZA (--analyze "plik.wav" / --analyze-range A-B s / --analyze-acc fast|max) ---
        var an = av.V("--analyze");
        if (an is not null)
        {
            var accS = av.V("--analyze-acc");
            // Any value other than "fast", including a missing option, selects Full accuracy.
            var acc = accS == "fast" ? AnalysisAccuracy.Fast : AnalysisAccuracy.Full;
            double t0 = 0, t1 = 0; // sekundy → ms
            if (av.V("--analyze-range") is { } rng)
            {
                // The range "A-B" in seconds becomes milliseconds; for example, "1.5-3" gives t0 =
                // 1500 and t1 = 3000; anything that does not split into exactly two numbers leaves
                // both at 0.
                var parts = rng.Split('-');
                if (parts.Length == 2
                    && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a)
                    && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b))
                { t0 = a * 1000; t1 = b * 1000; }
            }
            // Auto carries the request, the optional shot path and the pick index, which defaults
            // to 0.
            var w = new AnalysisWindow(ModelDir())
            {
                Auto = (new AnalysisRequest(an, null, null, t0, t1, acc), av.V("--analyze-shot"),
                        int.TryParse(av.V("--analyze-pick"), out var pk) ? pk : 0)
            };
            // The width defaults to 1400 when --analyze-w does not parse; the height is fixed at
            // 900.
            w.Width = double.TryParse(av.V("--analyze-w"), System.Globalization.CultureInfo.InvariantCulture, out var aw) ? aw : 1400;
            w.Height = 900;
            // Only with --analyze-shot does closing the analysis window close the main window, and
            // only while _exitOnClose is set; the flag is cleared first.
            if (av.V("--analyze-shot") is not null)
                w.Closed += (_, _) => { if (_exitOnClose) { _exitOnClose = false; Close(); } };
            w.Show(this);
            // Unlike the other screenshot branches, this one returns without closing the main
            // window.
            return;
        }
        var png = av.V("--screenshot");
        // Without --screenshot, the method ends here and the main window stays open.
        if (png == null) return;
        if (av.V("") is not null) Position = new A.PixelPoint(-20000, -20000); // poza ekranem — nie „kradnie” ekranu (test / macOS)
        // --after is in seconds and defaults to 1.0.
        await Task.Delay(TimeSpan.FromSeconds(double.TryParse(av.V("--after"), CultureInfo.InvariantCulture, out var s) ? s : 1.0));
        // --tx-type "tekst": wpisuje do pola Nadaj znak po znaku co --tx-type-ms, potem czeka,
        // aż skończy nadawać, i dopiero robi zrzut.
        // |  Enter · ~  Stop · @  makro nr 1 · #  makro z „!” · _  nic · <  backspace
        if (av.V("--tx-type") is { } txt)
        {
            // --tx-type-ms sets the pause after each typed character and defaults to 200 ms.
            var gap = int.TryParse(av.V("--tx-type-ms"), out var tms) ? tms : 200;
            foreach (var ch in txt)
            {
                if (ch == '|') { TapeEnter(); }
                else if (ch == '~') { TapeStop(); }
                else if (ch == '@') { TapeMacro(App.Settings.TxMacroTexts[0]); } // makro nr 1
                else if (ch == '#') TapeMacro(App.Settings.TxMacroTexts.FirstOrDefault(m => m.Contains('!')) ?? "");
                else if (ch == '_') { }
                else if (ch == '<') { if ((txTx.Text ?? "").Length > 0) txTx.Text = txTx.Text![..^1]; }
                else { txTx.Text = txTx.Text + ch; txTx.CaretIndex = txTx.Text.Length; } // automat wpisuje też spacje
                // The pause follows every character, including control characters and '_'.
                await Task.Delay(gap);
                // After each character, a log entry records the locked and editable text, the
                // overlay text and size, the field size and limit, and the tape and TX state.
                CwDecoder.Core.Settings.AppLog.Add("test taśmy", $"po „{ch}”: zablokowane „{_lock}” | edytowalne „{Ed}” | nakładka „{string.Concat(tbTapeOverlay.Inlines?.OfType<Run>().Select(x => x.Text) ?? [])}” {tbTapeOverlay.Bounds.Width:0}x{tbTapeOverlay.Bounds.Height:0} pole {txTx.Bounds.Width:0}x{txTx.Bounds.Height:0} max {txTx.MaxLength} | jedzie {_tapeRun}, nadaje {TxBusy}, wierszy TX {_tr.Lines.Count(l => l.Note?.StartsWith(TxNote) == true)}");
            }
            if (av.V("--tx-type-nowait") is null)
            {
                // Waits while a transmission is busy, or while the tape runs with non-blank text
                // left, polling every LiveLineMax up to 600 times.
                for (var w = 0; w < 600 && (TxBusy || (_tapeRun && !string.IsNullOrWhiteSpace(txTx.Text))); w++) await Task.Delay(LiveLineMax);
                await Task.Delay(int.TryParse(av.V("--after-tx-ms"), out var atx) ? atx : 1500); // odstęp po końcu nadawania
            }
        }
        // The main window's own visual is captured with the same snapshot call as the dialogs,
        // then the window closes.
        var v = ElementComposition.GetElementVisual(this);
        if (v != null)
        {
            using var bmp = await v.Compositor.CreateCompositionVisualSnapshot(v, 1);
            bmp.Save(png);
        }
        Close();
    }
}
