/*
 * Renders decoded words as styled TextBlocks in wrap-panel rows, builds the colour legend from the
 * kinds of marks actually drawn, and handles recording and session saving. AddWord picks one
 * visual treatment per word, fills its tooltip, and ORs a flag into _lg for each kind of mark it
 * uses. ShowLegend later rebuilds wpLegend from _lg and the station bitmask _lgOps. The plain text
 * of each word is kept in its Tag, which the copy menu, RowWords and PrevWord read instead of the
 * shown text. Recording and saving share _lastRecBase and _recOffsets, so the transcript, metadata
 * and audio get one base name and one time offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CwDecoder.Core;
using CwDecoder.App.Engine;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the legend only when its inputs changed, and shows it only when at least one
    /// station has been heard and there is something to explain: help is on, or the
    /// grey-provisional switch applies. Each sample is a monospace run styled the way AddWord
    /// styles that kind of word, followed by its description, all as inlines of one wrapping
    /// TextBlock.
    /// </summary>
    private void ShowLegend()
    {
        var lang = App.Settings.Language;
        var help = App.Settings.LegendHelp;
        var senders = App.Settings.ShowSenders;

        // The cache key is the mark flags, the station bitmask, the language and the help switch,
        // plus the senders switch. A change in any of them, such as a new language changing every
        // T() text, forces a rebuild.
        if (_lgShown == (_lg, _lgOps, lang, help) && _lgSenders == senders)
            return;
        _lgShown = (_lg, _lgOps, lang, help);
        _lgSenders = senders;

        wpLegend.Children.Clear();
        wpLegend.IsVisible = _lgOps != 0 && (help || _lg.HasFlag(Lg.Grey));
        if (!wpLegend.IsVisible) return;

        // The samples use the same monospace fonts as the words.
        var mono = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");

        var tb = new TextBlock { FontSize = 12, Foreground = LegendFg, TextWrapping = TextWrapping.Wrap };
        var inlines = tb.Inlines!;

        var grey = _lg.HasFlag(Lg.Grey);
        if (grey)
        {
            // When grey provisionals are on, the box is filled and ticked; when off, it is an
            // empty outlined square, so the legend item also works as a checkbox.
            var sw = App.Settings.ProvisionalGrey;
            var box = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1),
                BorderBrush = sw ? GreyOn : LegendFg, Background = sw ? GreyOn : Brushes.Transparent,
                Child = sw ? new TextBlock
                {
                    Text = "✓", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0) // ✓ sits low in this font
                } : null,
                VerticalAlignment = VerticalAlignment.Center
            };
            var listed = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 5, Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand), Children =
                {
                    box,
                    new TextBlock { Text = T("lgGreyShow2", "Pokaż na szaro, co może się jeszcze zmienić"), FontSize = 12, Foreground = LegendFg, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            ToolTip.SetTip(listed, T("lgGreyTip", "Wyłączone: tekst tymczasowy ma ten sam kolor co pewny (łatwiej czytać, ale nie widać, co się jeszcze zmieni)."));
            // Clicking anywhere on the box or its label calls ToggleGrey, because the StackPanel
            // has a transparent background and so receives pointer presses across its whole area.
            listed.PointerPressed += ToggleGrey;
            inlines.Add(new InlineUIContainer(listed) { BaselineAlignment = BaselineAlignment.Center });
        }

        if (help)
        {
            if (grey && senders) AddSample();
            // Only the stations heard so far get a badge.
            var listed = 0;
            // _lgOps holds one bit per station, for up to 26 stations. Only set bits get a badge,
            // with a space before every badge but the first.
            for (int op = 0; op < 26 && senders; op++)
            {
                if ((_lgOps & (1 << op)) == 0) continue;
                if (listed++ > 0) inlines.Add(new Run(" "));
                inlines.Add(new InlineUIContainer(OpBadge(op, true)) { BaselineAlignment = BaselineAlignment.Center });
            }
            // The wording depends on how many badges were drawn: with one station it says the next
            // one will get B; with two or more it explains the lettering.
            if (senders) inlines.Add(new Run(" " + (listed > 1
                ? T("lgOps", "kolejne stacje w łączności — każda swoją literą i kolorem")
                : T("lgOp", "stacja (następna dostanie literę B i inny kolor)"))));
            if (_lg.HasFlag(Lg.Call))
            {
                var sample = AddSample("VE3ABC");
                sample.FontWeight = FontWeight.Bold;
                ShowAs(sample, T("lgCall", "znak wywoławczy"));
            }
            if (_lg.HasFlag(Lg.Fixed))
            {
                var sample = AddSample("QTH");
                sample.FontStyle = FontStyle.Italic;
                ShowAs(sample, T("lgFixed", "poprawione z tej łączności albo słownikiem (co było w sygnale — w podpowiedzi)"));
            }
            if (_lg.HasFlag(Lg.Weak))
            {
                var sample = AddSample("RST");
                sample.TextDecorations = [new TextDecoration
                {
                    Location = TextDecorationLocation.Underline, Stroke = Warn, StrokeThickness = 2,
                    StrokeDashArray = [1, 2]
                }];
                ShowAs(sample, T("rdWeak", "słabo czytelne"));
            }
        }

        // Hidden words are described only with help on, like the other samples, but in a separate
        // block.
        if (help && _lg.HasFlag(Lg.Hidden))
        {
            var hidden = AddSample("…");
            hidden.Foreground = Faint;
            ShowAs(hidden, T("lgHidden", "niepewne słowo — kliknij, by pokazać"));
        }

        wpLegend.Children.Add(tb);

        // Adds a monospace run two points larger than the window font. With no text it leaves an
        // empty run in place.
        Run AddSample(string? text = null)
        {
            var run = new Run(text ?? "a") { FontFamily = mono, FontSize = FontSize + 2 };
            if (text == null) { run.Text = ""; }
            inlines.Add(run);
            return run;
        }

        // The sample run is already in the inlines; this only appends the dash and the description
        // after it.
        void ShowAs(Run sample, string name) =>
            inlines.Add(new Run($" — {name}"));
    }

    /// <summary>
    /// Final transcript words are never provisional; their own confidence, heard text and marks
    /// come from the TWord.
    /// </summary>
    private void AddWord(WrapPanel panel, TWord w) => AddWord(panel, w.Text, w.Conf, w.Heard, false, word: w);

    /// <summary>
    /// Builds one word and adds it to the end of panel. Provisional words get only optional grey.
    /// Final words go through a precedence chain: a user mark, then a context correction, then a
    /// user edit, then a dictionary correction, then call-sign bolding. Only the first match
    /// applies. The weak underline and hiding are applied separately from that chain.
    /// </summary>
    private void AddWord(WrapPanel panel, string text, double conf, string? heard, bool provisional,
        TWord? word = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            Tag = text, // the plain text alongside what is shown — a hidden word shows as an ellipsis
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace"),
            FontSize = App.Settings.FontSize,
            Margin = new Thickness(0, 2, 10, 2),
            Background = Brushes.Transparent // follow the mouse across a line, not one letter at a time
        };
        // The tooltip text is built up from this readability note. Later branches put their notes
        // in front of it or after it.
        var readability = Readability(conf);
        if (provisional)
        {
            // Optional: provisionals (running unconfirmed text) shown grey.
            if (App.Settings.ProvisionalGrey)
                tb.Foreground = Faint; // grey = provisional (see legend)
            readability = T("provisional", "tymczasowe — może się jeszcze zmienić");
            _lg |= Lg.Grey;
        }
        else
        {
            // A weak final word is underlined with a dotted line. A mark replaces that underline
            // with a strikethrough, but a correction or a call keeps it.
            if (conf < App.Settings.UncertainBelow) _lg |= Lg.Weak; // legend says how it's marked
            if (conf < App.Settings.UncertainBelow)
                tb.TextDecorations = [new TextDecoration
                {
                    Location = TextDecorationLocation.Underline,
                    Stroke = Warn,
                    StrokeThickness = 2,
                    StrokeDashArray = [1, 2]
                }];
            var mark = word?.Mark;
            if (mark != null)
            {
                // Struck through and grey. Its tip says what you did.
                tb.Tag = ""; // left out of copies
                tb.Foreground = Faint;
                tb.TextDecorations = TextDecorations.Strikethrough;
                readability = (mark == "noise" ? T("markedNoise", "oznaczone przez Ciebie: tylko szum")
                    : T("markedOther", "oznaczone przez Ciebie: inna stacja")) + " · " + readability;
            }
            else if (word is { FromContext: true, Edited: false })
            {
                // The decoder heard something else; the word was corrected from this QSO.
                tb.FontStyle = FontStyle.Italic; // a correction rather than a plain reading
                _lg |= Lg.Fixed;
                readability = $"{T("fromContext", "poprawione z tej łączności (pewne słowo wcześniej)")} · {T("heard", "w sygnale:")} {heard} · " +
                              readability;
            }
            else if (word is { Edited: true })
            {
                // heard is null when what was typed agrees with the receiver
                readability = (T("userFixed", "poprawione przez Ciebie") + (heard is { } h && h != "?" ? " · " + T("heard", "w sygnale:") + " " + h : "")) + " · " + readability;
            }
            else if (heard != null)
            {
                tb.FontStyle = FontStyle.Italic;
                _lg |= Lg.Fixed;
                // A heard value of "?" means the dictionary changed the word without a known
                // original, so the tip names the dictionary instead of quoting the signal.
                readability = (heard == "?" ? T("corrected", "poprawione słownikiem") : $"{T("heard", "w sygnale:")} {heard}") + " · " + readability;
            }
            else if (word?.CallMark == true ||
                     (word?.CallMark != false &&
                      conf >= App.Settings.UncertainBelow && text.Length >= 3 && Calls.IsCall(text) &&
                      !Calls.GluedAbbrev(text)))
            {
                // Marked as a call, or reads as one and is not a glued abbreviation.
                tb.FontWeight = FontWeight.Bold;
                _lg |= Lg.Call;
            }

            // A HideBelow of zero or less turns hiding off. This check runs after the chain, so a
            // marked or corrected word can still be shown as an ellipsis.
            if (App.Settings.HideBelow > 0 && conf < App.Settings.HideBelow)
            {
                // Shown as an ellipsis; a click shows the word.
                _lg |= Lg.Hidden;
                tb.Text = "…";
                tb.Foreground = Faint;
                tb.MinWidth = HiddenWordWidth;
                tb.Cursor = new Cursor(StandardCursorType.Hand);
                readability = $"{T("hidden", "ukryte niepewne — kliknij, by pokazać")} · {readability}";
            }
        }

        // Provisional words are hidden by the same threshold. Their colour is left to the
        // provisional-grey setting.
        if (provisional && App.Settings.HideBelow > 0 && conf < App.Settings.HideBelow)
        {
            _lg |= Lg.Hidden;
            tb.Text = "…";
            tb.MinWidth = HiddenWordWidth;
            tb.Cursor = new Cursor(StandardCursorType.Hand);
            readability = $"{T("hidden", "ukryte niepewne — kliknij, by pokazać")} · {readability}";
        }
        // Abbreviation and cut-number notes are added only for words that are visible and not
        // marked by the user. For a hidden word, the note would explain text the reader cannot
        // see.
        if (App.Settings.AbbrevTips && tb.Text != "…" && word?.Mark == null)
        {
            var abbr = Abbrev.Explain(text);
            if (abbr != null)
                readability = abbr + Environment.NewLine + readability;
            else if (!provisional && QsoExtractor.CutNumber(PrevWord(panel), text) is { } cut)
            {
                // Contest cut numbers; a letter after the last digit is usually the start of the next word.
                var (full, local) = cut;
                // Finds the last digit in the word as received. For "T17T" it is at index 2, so
                // when the number is not local, shown is the first three characters of full
                // followed by full in brackets with a question mark. With no digit at all, shown
                // is full with a question mark.
                var lastDigit = text.ToUpperInvariant().LastIndexOfAny("0123456789".ToCharArray());
                var note = local ? "" : lastDigit >= 0
                    ? " · " + T("cutNumGlued", "litera po cyfrze — zwykle doklejony początek następnego słowa (T17 TU)")
                    : " · " + T("cutNumMaybe", "same litery — może to jednak kod regionu albo słowo");
                var shown = local ? full : lastDigit >= 0 ? full[..(lastDigit + 1)] + $" ({full}?)" : full + "?";
                readability = $"{text} = {shown} — {T("cutNum", "skrócone cyfry w zawodach (T = 0, N = 9, A = 1, E = 5)")}{note}{Environment.NewLine}" + readability;
            }
        }

        // Copy is in the word's own menu.
        tb.ContextRequested += (_, e) => { CopyMenu(tb).Open(tb); e.Handled = true; };

        if (word != null)
        {
            tb.Cursor = new Cursor(StandardCursorType.Hand);
            readability = $"{readability} · {T("clickToFix", "kliknij, aby poprawić")} · {T("rightCopy", "prawy klik — kopiuj")}";
            // The first click on a hidden word restores its text and its normal colour. Only a
            // later left click opens the editor.
            tb.PointerPressed += (_, e) =>
            {
                // A hidden word is shown on its first click rather than opening the editor.
                if (tb.Text == "…")
                {
                    tb.Text = text;
                    tb.ClearValue(TextBlock.ForegroundProperty); // back to its own colour from grey
                    return;
                }
                if (e.GetCurrentPoint(tb).Properties.IsLeftButtonPressed) ShowWordEditor(tb, word);
            };
        }
        else if (tb.Text == "…")
        {
            // A hidden provisional word has no editor, so each click toggles between the ellipsis
            // and its text.
            tb.PointerPressed += (_, _) => tb.Text = tb.Text == "…" ? text : "…";
        }

        ToolTip.SetTip(tb, readability);
        panel.Children.Add(tb);
    }

    /// <summary>The plain words of a row — only its TextBlocks, and none with an empty text.</summary>
    private static List<string> RowWords(Panel row) =>
        [.. row.Children.OfType<TextBlock>().Select(t => t.Tag as string).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!)];

    /// <summary>Right-click a word: word / line / from word to end / all.</summary>
    private ContextMenu CopyMenu(TextBlock tb)
    {
        // The menu assumes the word sits in a row panel inside a container panel. The rest-of-text
        // item uses both without a null check.
        var row = tb.Parent as Panel;   // the row the word is on …
        var box = row?.Parent as Panel; // … and the panel holding it
        // A marked word has an empty Tag, so copying it falls back to its displayed text.
        var word = tb.Tag is string { Length: > 0 } tag ? tag : tb.Text ?? "";
        ContextMenu m = new();
        m.Items.Add(CopyItem(T("cpWord", "Kopiuj słowo"), () => word));
        // Copy line joins each TextBlock's displayed Text, unlike the other items, which use the
        // plain text in Tag.
        m.Items.Add(CopyItem(T("cpLine", "Kopiuj linię"), () => string.Join(' ', row?.Children.OfType<TextBlock>().Select(t => t.Text) ?? [])));
        m.Items.Add(CopyItem(T("cpRest", "Kopiuj od tego słowa do końca"), () =>
        {
            var ws = RowWords(row!);
            // IndexOf finds the first equal word, so with a repeated word the copy starts at its
            // first occurrence. If the word is missing, as a marked word is, the whole row is
            // copied.
            var i = ws.IndexOf(word);
            // After the row's words come the words of the rows that follow it.
            return string.Join(' ', (i < 0 ? ws.AsEnumerable() : ws.Skip(i))
                .Concat(CompletedLines(box!).SkipWhile(l => l != row).Skip(1).SelectMany(RowWords)));
        }));
        m.Items.Add(CopyItem(T("cpAll", "Kopiuj cały tekst"), () => PlainText()));
        return m;
    }

    /// <summary>Wiersze tekstu w panelu, w kolejności wyświetlania.</summary>
    private static IEnumerable<Panel> CompletedLines(Panel box) => box.Children.OfType<Panel>();

    // The minimum width of a hidden word's ellipsis.
    private static double HiddenWordWidth => App.Settings.FontSize * 1.2;

    /// <summary>The plain text of the panel's last word, if any.</summary>
    private static string? PrevWord(WrapPanel panel)
    {
        // Only the last child counts. It gives null if that child is not a TextBlock or its Tag is
        // empty, as for a marked word.
        if (panel.Children.Count == 0) return null;
        var last = panel.Children[^1];
        return last is TextBlock tb && tb.Tag is string s && s.Length > 0 ? s : null;
    }

    /// <summary>The recording folder.</summary>
    private string RecFolder() => AppSettings.Resolve(App.DataDir, App.Settings.RecordingsFolder);

    private string NewBaseName(string kind = "REC", DateTime? at = null)
    {
        // The frequency is given in kHz with one decimal, so 7030000 Hz becomes "_7030.0kHz".
        // Without a rig, the name has no frequency part.
        var freq = _rig is { } r ? $"_{r.FreqHz / 1000.0:0.0}kHz" : "";
        var t = at ?? DateTime.UtcNow;
        // The name has the form RecFolder/kind/yyyy-MM-dd/yyyyMMdd_HHmmss plus the frequency, with
        // the time in UTC by default. The comma-to-point replacement keeps the name the same in
        // cultures whose decimal mark is a comma. UniquePath is given a dummy ".x" extension, and
        // the last two characters are cut off again, so the result has no extension.
        return SessionRecorder.UniquePath(Path.Combine(RecFolder(), kind, t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            $"{t:yyyyMMdd_HHmmss}{freq}".Replace(',', '.') + ".x"))[..^2];
    }

    private void StartRecording()
    {
        // Starting while a recording is already running, or while the engine is stopped, only
        // unticks the toggle again.
        if (_rec != null || _engine?.Running != true) { tgRec.IsChecked = false; return; }
        // The carried-over time is reset unless this start resumes an earlier recording.
        if (!_recResumeStart) _recCarryS = 0;
        try
        {
            // "REC" folder, with frequency + time in the name
            var baseName = NewBaseName();
            var freq = _rig is { } r ? $"_{r.FreqHz / 1000.0:0.0}kHz".Replace(',', '.') : "";
            // The recorder builds each file path from a time, in the same layout as NewBaseName.
            // Its start offset is the number of samples received so far divided by the source
            // rate: 480000 samples at 48000 Hz start it at 10 s into the session.
            _rec = new SessionRecorder(t => Path.Combine(RecFolder(), "REC",
                t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), $"{t:yyyyMMdd_HHmmss}{freq}.wav"), _srcFs,
                Interlocked.Read(ref _samplesIn) / (double)_srcFs);
            // The recorder's first path replaces the name from NewBaseName, with ".wav" cut off,
            // so the transcript saved later sits next to the actual audio file.
            baseName = _rec.FirstPath[..^4];
            AppLog.Add("nagranie", $"START: {baseName}.wav");
            _lastRecBase = baseName;
            ShowRecState();
            _recTimer.Start();
            SetHealth(Health.Ok, $"{T("recStarted", "nagrywam")}: {Path.GetFileName(baseName)}.wav");
        }
        catch (Exception ex)
        {
            // On failure, no half-made recorder is kept, and the toggle is shown off again.
            _rec = null;
            tgRec.IsChecked = false;
            SetHealth(Health.Overloaded, App.Tc(ex.Message));
        }
    }

    private void StopRecording()
    {
        var rec = _rec;
        if (rec == null) return;
        // _rec is cleared before Dispose, so nothing that checks _rec treats the closing recorder
        // as still recording.
        _rec = null;
        _recDone = rec; // the transcript's pause markers need the same mapping a while after the file is closed
        _recTimer.Stop();
        rec.Dispose();
        AppLog.Add("nagranie", $"STOP: {rec.Path} ({rec.DurationS:0} s)");
        lbRec.Text = "REC";
        ShowRecState();
        // Stopping always saves the session, even with no words, because the empty-text check
        // applies only to manual saves.
        SaveSession(manual: false, rec);
        ShowSavedLink(rec.Path);
    }

    private void SaveSession(bool manual, SessionRecorder? rec = null)
    {
        var lines = ShownLines;
        // A manual save with no words at all only shows a message and writes nothing.
        if (manual && lines.Sum(l => l.Words.Count) == 0)
        {
            SetHealth(null, T("nothingToSave", "brak tekstu do zapisania"));
            return;
        }

        try
        {
            // Reusing the last recording's base name keeps the transcript, metadata and any audio
            // together under one name.
            var baseName = _lastRecBase ?? NewBaseName();
            _lastRecBase = baseName;
            Directory.CreateDirectory(Path.GetDirectoryName(baseName)!);
            // Without a recording, the audio still in memory is cut from shortly before the first word.
            string? audio = rec != null || File.Exists(baseName + ".wav") ? Path.GetFileName(baseName + ".wav") : _sessionAudio;
            // The offset comes from the live recorder or, failing that, from RecOffset for this
            // base name.
            var offset = rec?.OffsetS ?? RecOffset(baseName);
            if (rec == null && audio == null && _sampleBuf is { } buf && lines.Count > 0)
            {
                // The cut starts 5 s before the earliest word, but not before the oldest buffered
                // sample. A first word at 12.3 s with the buffer reaching back to 10 s gives a
                // start of 10 s. Lines without words count as double.MaxValue, so they never win
                // the minimum.
                var start = Math.Max(buf.OldestS, lines.Min(l => l.Words.Count > 0 ? l.Words.Min(w => w.T0) : double.MaxValue) - 5);
                var slice = buf.Extract(start, buf.NewestS);
                // The samples are treated as 8000 Hz audio, so more than 8000 samples means more
                // than one second. Anything shorter is not written.
                if (slice.Length > Core.Samples.SampleBuffer.Fs) // at least a second
                {
                    Core.Kiwi.KiwiRecorder.WriteWav(baseName + ".wav", slice, Core.Samples.SampleBuffer.Fs);
                    audio = Path.GetFileName(baseName + ".wav");
                    offset = start;
                    // Storing the cut start as the offset makes later pause markers line up with
                    // this file, as they do for a recorded one.
                    _recOffsets[baseName] = start; // same mapping for the pause column as for a recording
                    AppLog.Add("sesja", $"dźwięk z pamięci: {slice.Length / (double)Core.Samples.SampleBuffer.Fs:0} s od {start:0.0} s → {audio}");
                }
            }
            SessionData.Save(baseName, lines, new SessionMeta(
                "CwDecoder " + AppInfo.Version,
                _modelTask is { IsCompletedSuccessfully: true, Result: var c } ? c.Short : "",
                _sessionSource, _sessionStartUtc, _rig?.FreqHz, _rig?.Mode, audio, offset, App.Settings.RecordingsConsent,
                MyCall: App.Settings.MyCall));
            AppLog.Add("sesja",
                $"zapisana: {baseName} (.txt, .json), słów {lines.Sum(l => l.Words.Count)}, poprawek {lines.Sum(l => l.Words.Count(w => w.Edited))}");
            // The recorder's offset is remembered for this base name after a successful save, for
            // the pause markers that are written later.
            if (rec != null) _recOffsets[baseName] = rec.OffsetS;
            SetHealth(Health.Ok,
                $"{T("sessionSaved", "sesja zapisana")}: {Path.GetFileName(baseName)} (.txt, .json{(File.Exists(baseName + ".wav") ? ", .wav" : "")}) · {RecFolder()}");
            if (manual) FlashSaved();
        }
        catch (Exception ex)
        {
            App.LogError("okno", ex);
            SetHealth(Health.Overloaded, App.Tc(ex.Message));
        }
    }

    /// <summary>Button flashes ✓ after a successful manual save — width pinned so
    /// the short flash doesn't shrink the button and jump the layout.</summary>
    private void FlashSaved()
    {
        var old = lbSave.Text ?? "";
        // If the tick is already showing, a second save does not capture the tick as the label to
        // restore.
        if (old.StartsWith('✓')) return;
        // Pinning the current width stops the shorter text from shrinking the button. The pin is
        // cleared when the label is restored 3 s later.
        btnSave.MinWidth = btnSave.Bounds.Width;
        lbSave.Text = "✓ " + T("sessionSavedShort", "Zapisano");
        DispatcherTimer.RunOnce(() =>
        {
            lbSave.Text = old;
            btnSave.ClearValue(MinWidthProperty);
        }, TimeSpan.FromSeconds(3));
    }

    /// <summary>Shows the link to the saved file for a minute, unless another file replaced it.</summary>
    private void ShowSavedLink(string path)
    {
        _savedPath = path;
        btnShowSaved.IsVisible = true;
        // A newer save replaces _savedPath, so this timer hides the link only if it still belongs
        // to the same file, leaving the newer link its own full minute.
        DispatcherTimer.RunOnce(() => { if (_savedPath == path) btnShowSaved.IsVisible = false; }, TimeSpan.FromSeconds(60));
    }
}
