/*
 * Saves the conversation text and a chosen stretch of audio, and renders the live transcript
 * incrementally. The audio for a save comes from the open file, the in-memory sample buffer or the
 * session recordings, whichever reaches furthest back. NowS and AudioBackS give the time bounds
 * that the save button, the save dialog and AudioFragment all depend on. Each engine update in
 * OnUpdate applies the live state to the transcript and calls Render. Render then reconciles rows
 * and words against signatures, so unchanged controls are kept. Decode timings from clean live
 * analyses are collected, and LearnFromSession folds their median into the stored hardware
 * profile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CwDecoder.App;

/// <summary>
/// Główne okno: nasłuch i dekodowanie (wodospad w kontrolce, transkrypt), plik WAV, model AI,
/// pomiar SNR i WPM z sygnału, zapis tekstu i dźwięku.
/// </summary>
public partial class MainWindow : Window
{
    // Bieżący czas dźwięku w sekundach (plik: długość; strumień: bufor albo licznik próbek).
    double NowS() => _fsn != null ? _fsn.Dur : (_sampleBuf?.NewestS ?? (_srcFs > 0 ? Interlocked.Read(ref _samplesIn) / (double)_srcFs : 0));

    // Od kiedy wstecz może sięgać zapis: plik = cały; strumień = bufor albo bieżąca sesja.
    // AudioBackS: ile sekund dźwięku da się zapisać w tej chwili.
    double AudioBackS() => _fsn != null ? _fsn.Dur : Math.Max(0, Math.Max(_sampleBuf is { } b0 ? b0.NewestS - b0.OldestS : 0,
        (_rec != null ? NowS() - _rec.OffsetS : 0)));

    /// <summary>
    /// Saving is allowed once any line has words, a file is open, or at least one second of audio
    /// can be saved.
    /// </summary>
    void UpdateSaveButton()
    {
        // Włączony od razu po uruchomieniu nasłuchu: do zapisu wystarczy tekst albo dźwięk w buforze na żywo.
        bool ok = ShownLines.Any(l => l.Words.Count > 0) || _fsn != null || AudioBackS() >= 1.0;
        // Returns early when the state is unchanged, so the tooltip is not set again on every
        // call.
        if (btnSave.IsEnabled == ok) return;
        btnSave.IsEnabled = ok;
        // Lets the tooltip show while the button is disabled, so the user can see why nothing can
        // be saved yet.
        ToolTip.SetShowOnDisabled(btnSave, true);
        ToolTip.SetTip(btnSave, ok
            ? T("btnSave_tip", "Zapisz tekst, a do wyboru także dźwięk tej rozmowy (WAV albo FLAC)")
            : T("saveNothing", "Nie ma jeszcze nic do zapisania — włącz „Nasłuch” albo otwórz plik."));
    }

    // Tekst + dźwięk wybranego przedziału — jednym okienkiem.
    async void OnSaveText(object? sender, RoutedEventArgs e)
    {
        TxStop();
        var lines = ShownLines;
        // Counts words across all shown lines; lines with no words, such as notes, do not count as
        // text.
        bool hasText = lines.Sum(l => l.Words.Count) > 0;

        // Zakres tekstu: cała rozmowa.
        var (c0, c1) = hasText ? Engine.SaveAudio.Range(lines) : (0.0, 0.0);
        double now = NowS();
        if (hasText) c1 = Math.Max(c1, Math.Min(now, c1));   // bez przyszłości

        // Dźwięk dostępny TERAZ z każdego źródła.
        double back = AudioBackS();
        double? audLen = null; bool cut = false;
        if (hasText)
        {
            // Clips the text range to the audio that exists now. For example, with c0=100, c1=400,
            // now=500 and back=300, fromT is 200 and t0t is 200. Then t1t is 400, so audLen is 200
            // and cut is true because the start was lost.
            double fromT = _fsn != null ? 0 : now - back;            // najstarszy dźwięk dostępny
            double t0t = Math.Max(c0, fromT);
            double t1t = _fsn != null ? Math.Min(c1, _fsn.Dur) : Math.Min(c1, now);
            if (t1t - t0t >= 1) { audLen = t1t - t0t; cut = t0t > c0 + 1; }
        }
        // Stops only when there is no text, under a second of buffered audio and no open file.
        if (!hasText && back < 1 && _fsn == null)
        {
            SetHealth(null, T("nothingToSave", "brak tekstu do zapisania")); return;
        }

        // This name only fills the path preview in the dialog; the files are written under the
        // name built again after the dialog closes.
        string baseName0 = NewBaseName("SAVE");
        var offer = new SaveWindow.Offer(hasText, c1 - c0,
            audLen, cut, back, _fsn != null, _fsn?.Dur ?? 0,
            $"{Path.GetRelativePath(App.DataDir, baseName0)} (.txt, .json, .wav / .flac)");
        var s = App.Settings;
        // The dialog opens with the stored preferences, and a null result means it was cancelled.
        var choice = await new SaveWindow(offer,
            new SaveWindow.Choice(s.SaveText, s.SaveAudio, s.SaveKind == "flac", s.SaveRangeMin)).ShowDialog<SaveWindow.Choice?>(this);
        if (choice is null) return;                                  // Anuluj — nic nie ruszaj

        // With no text on offer, the dialog's text choice does not clear a stored preference for
        // saving text.
        s.SaveText = choice.Text || (!hasText && s.SaveText);
        s.SaveAudio = choice.Audio;
        s.SaveKind = choice.Flac ? "flac" : "wav";
        // RangeMin -1 (whole recording) is never stored, so the previous range stays the default;
        // the range is only updated when audio was chosen.
        if (choice.Audio) s.SaveRangeMin = choice.RangeMin == -1 ? s.SaveRangeMin : choice.RangeMin;

        string baseName = NewBaseName("SAVE");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(baseName)!);
            string? audio = null; double off = 0; string note = "";

            if (choice.Audio)
            {
                // Turns the range choice into times. -1 means the whole file, or everything up to
                // now when live. 0 means the conversation's text range. Any N means the last N
                // minutes, for example 10 gives (now-600, now).
                var (t0, t1) = choice.RangeMin switch
                {
                    -1 => (0.0, _fsn?.Dur ?? now),       // Z całego nagrania
                    0 => (c0, c1),                       // Cała rozmowa
                    int mins => (now - mins * 60.0, now), // Ostatnie N minut
                };
                // Extraction and writing run on the thread pool so the window stays responsive
                // during large saves.
                var fr = await Task.Run(() => AudioFragment(t0, t1));
                string ext = choice.Flac ? "flac" : "wav";
                if (fr != null)
                {
                    await Task.Run(() => Engine.SaveAudio.Write(baseName + "." + ext, fr));
                    // The fragment's real start time is stored in the metadata, because the source
                    // may begin later than the requested t0.
                    audio = Path.GetFileName(baseName + "." + ext); off = fr.T0;
                    AppLog.Add("zapis", $"dźwięk {(double)fr.Pcm.Length / fr.Fs:0} s ({fr.Fs} Hz) z: {fr.From} → {audio}");
                }
                else note = " · " + T("saveNoAudio", "dźwięku tego tekstu już nie ma (starszy niż 30 min, bez nagrywania)");
            }

            // The model name is filled in only when model loading finished successfully, otherwise
            // it is empty.
            var meta = new SessionMeta("CwDecoder " + AppInfo.Version, _modelTask is { IsCompletedSuccessfully: true } m ? m.Result.Short : "",
                _sessionSource, _sessionStartUtc, _rig?.FreqHz, _rig?.Mode, audio, off, App.Settings.RecordingsConsent, App.Settings.MyCall);
            // Without text, only the .json is written, with no lines but full metadata, as UTF-8
            // without a byte-order mark.
            var saved = choice.Text ? lines : Array.Empty<TLine>();
            if (choice.Text)
                SessionData.Save(baseName, saved, meta);
            else
                File.WriteAllText(baseName + ".json", SessionData.Json(saved, meta), new System.Text.UTF8Encoding(false));
            AppLog.Add("zapis", baseName + (choice.Text ? " (.txt, " : " (") + ".json" + (audio != null ? ", " + Path.GetExtension(audio) : "") + ")");
            // Reports the audio file when one was written, otherwise the .txt or the .json.
            string what = (audio ?? Path.GetFileName(baseName + (choice.Text ? ".txt" : ".json")))!;
            SetHealth(Engine.Health.Ok, $"{T("saved", "zapisano")}: {what}{note}");
            // Odnośnik do tego, co właśnie powstało.
            ShowSavedLink(Path.Combine(Path.GetDirectoryName(baseName)!, what));
            FlashSaved();
        }
        catch (Exception ex) { App.LogError("okno", ex); SetHealth(Engine.Health.Overloaded, App.Tc(ex.Message)); }
    }

    /// <summary>Dźwięk przedziału [t0, t1]: z pliku, z pamięci programu albo z nagrania sesji — co sięga dalej wstecz.</summary>
    Engine.SaveAudio.Fragment? AudioFragment(double t0, double t1)
    {
        // An open file always wins and is sliced directly, since it holds the whole recording.
        if (_fsn is { } f)
            return Engine.SaveAudio.FromFile(f.X, f.Fs, t0, t1, Path.GetFileName(f.Path));

        Engine.SaveAudio.Fragment? mem = null;
        // The memory buffer is tried only when its newest sample lies after t0. The extract is
        // clipped to the buffer's own span.
        if (_sampleBuf is { } buf && buf.NewestS > t0)
        {
            double from = Math.Max(buf.OldestS, t0);
            short[] pcm = buf.Extract(from, Math.Min(t1, buf.NewestS));
            // Anything of 8000 samples or fewer is dropped, which is one second at the buffer's
            // 8000 Hz.
            if (pcm.Length > Core.Samples.SampleBuffer.Fs) mem = new Engine.SaveAudio.Fragment(pcm, Core.Samples.SampleBuffer.Fs, from, "pamięć programu");
            // If the buffer starts within a second of t0, it covers the range and the recordings
            // are not searched.
            if (mem != null && from <= t0 + 1) return mem;
        }

        // Looks up the recording part containing t0, trying the running recording before the
        // finished one.
        var part = (_rec ?? _recDone)?.PartFor(t0);
        string? path = part?.Item1;
        // Falls back to the last recording's .wav, with its offset taken from RecOffset.
        if (path == null)
            path = _lastRecBase is { } lb && File.Exists(lb + ".wav") ? lb + ".wav" : null;
        double offset = part.HasValue ? part.Value.Item2 : (_lastRecBase is { } lr ? RecOffset(lr) : 0);

        // The recording is used only when it starts earlier than the memory fragment, so the
        // result reaches further back; otherwise mem is returned, which may be null.
        if (path != null && Engine.SaveAudio.FromWav(path, offset, t0, t1) is { } wav && (mem == null || wav.T0 < mem.T0))
            return wav;
        return mem;
    }

    void NoteDecodeTime(EngineStats stats)
    {
        // Timings are only sampled for a live engine, never during replay.
        if (_engine is null || _replay is not null) return;   // szereg pomiarów = tylko na żywo
        int skipped = _engine.SkippedQuiet;
        // A sample counts only if no quiet intervals were skipped since the last update, so
        // skipped work cannot make analysis look faster.
        if (skipped == _lastSkipped && stats.DecodeS > 0)
            _observedMs.Add(stats.DecodeS * 1000 / (1 + 0.12 * (stats.IntervalS - 1)));
        _lastSkipped = skipped;
    }

    /// <summary>Czasy analizy z tej sesji — jeśli komputer okazał się szybszy niż zakładano, profil przejmuje tę wiedzę.
    /// Do profilu trafiają tylko próbki z analiz, przy których nic nie zostało pominięte.</summary>
    void LearnFromSession()
    {
        // At least 60 samples are needed before the median is trusted.
        if (_observedMs.Count < 60) return;                      // za mało, żeby był sens
        var hp = HardwareProfile.Parse(App.Settings.HwProfile);
        if (hp is null || _modelTask?.IsCompletedSuccessfully != true) return;
        var m = _modelTask.Result;                               // w tej sesji działał właśnie on
        // Sorting gives the median by index; with 61 samples it is the element at index 30.
        _observedMs.Sort();
        double p50 = _observedMs[_observedMs.Count / 2];
        var merged = hp.Learn(m.Tier, m.Gpu, m.Threads, p50, out bool stronger);
        // Learn reports whether the merged profile is stronger; only then is it stored.
        if (!stronger) return;                                   // nie ma czego zapisywać
        App.Settings.HwProfile = merged.Serialize();
        // A failed save is ignored, and the profile stays updated in the in-memory settings.
        try { App.Settings.Save(); } catch { }
        AppLog.Add("model", $"z pracy: {m.Tier} analiza {p50:0} ms (pomiar {m.LiveMs:0} ms) — komputer szybszy, od następnego startu");
    }

    void OnUpdate(LiveState st, EngineStats stats)
    {
        NoteDecodeTime(stats);
        _tr.Apply(st);
        if (MultiOn
            && _plan.FirstOrDefault(c => c.Slot == 1) is { } one)
            _mtext.AddReference(one.Hz, st.CommittedNew, st.CommittedNewChars);
        Render();
        if (ks.IsVisible) ks.SetKey(st.KeyTail);
        ShowListen(st.ListenHz);

        FillQso();

        // More than five waterfall frames dropped since the last update downgrades an Ok health to
        // Busy.
        long drops = wf.DroppedRows - _droppedSeen; _droppedSeen = wf.DroppedRows;
        if (drops > 5 && stats.Health == Engine.Health.Ok)
            stats = stats with { Health = Engine.Health.Busy, Reason = T("wfDrop", "wodospad gubi klatki") };

        ShowSnr(st.Conf90, $"SNR ≈ {st.Conf90:0} dB");
        string tail = $"{T("analysis", "analiza")} {stats.DecodeS:0.00} s / {stats.IntervalS:0} s";
        // A silent input overrides an Ok health, so the user is told there is no signal rather
        // than that all is well.
        if (_silent && stats.Health == Engine.Health.Ok)
            SetHealth(Engine.Health.Busy, T("noSignal", "brak sygnału na wejściu") + " · " + tail);
        else
            SetHealth(stats.Health, stats.Reason.Length > 0 ? App.Tc(stats.Reason) + " · " + tail : tail);
    }

    /// <summary>
    /// Counts as at the end within 24 pixels, so small layout shifts do not unpin the scroll.
    /// </summary>
    internal static bool AtEnd(ScrollViewer sv) => sv.Offset.Y >= sv.Extent.Height - sv.Viewport.Height - 24;
    void Render()
    {
        // While an edit flyout is open, rendering is deferred by flagging _renderPending, so the
        // row under the edit is not rebuilt.
        if (_editFly is not null) { _renderPending = true; return; }   // otwarta poprawka — nie rusz wiersza pod nią
        // The scroll position is read before syncing, because rebuilding the rows changes the
        // extent.
        bool atEnd = AtEnd(svText);
        SyncLines(spLines.Children, _tr!, ref _renderedLines, LinePanel);
        if (atEnd) svText.ScrollToEnd();               // przypiętuj do końca dopiero po zbudowaniu wiersza
        ShowLegend();
        ShowHide();
    }

    static void ShowWpm(LineRow row, double wpm)
    {
        var t = row.WpmText; if (t is null) return;
        // A NaN speed shows as empty text, and the text is assigned only when it changes.
        string s = double.IsNaN(wpm) ? "" : $"{wpm:0} WPM";
        if (t.Text != s) t.Text = s;
    }

    /// <summary>Sygnatura jest pamięcią słowa: pisze ją to, co pokazuje — inny tekst, inna pewność, inne
    /// oznaczenie. Na niej opiera się pomijanie słów niezmienionych (SyncWords); gdyby czegoś brakowało,
    /// zostałoby słowo nieaktualne.</summary>
    static WordItem ItemOf(TWord w) =>
        new($"W|{w.Text}|{w.Heard}|{w.Conf:R}|{w.Mark}|{w.Edited}|{w.FromContext}|{w.CallMark}", w, w.Text, w.Conf);
    /// <summary>
    /// A provisional signature holds only whether the word falls under the hide threshold, not its
    /// confidence. Confidence changes that stay on the same side of the threshold do not rebuild
    /// the word.
    /// </summary>
    static WordItem ProvisionalItem(string text, double conf) =>
        new($"T|{text}|{App.Settings.HideBelow > 0 && conf < App.Settings.HideBelow}", null, text, conf, true);

    /// <summary>Ogon ostatniego wiersza na żywo: niedokończone słowo i słowa tymczasowe, dokładane za gotowymi
    /// słowami tego samego wiersza.</summary>
    List<WordItem> TailItems(Transcript tr)
    {
        var list = new List<WordItem>();
        var provisional = ProvisionalText.Words(tr.Provisional, tr.ProvisionalChars);
        int skip = 0;
        // An unfinished word that continues into the first provisional word is merged into one
        // item with the product of their confidences. For example, "TE" at 0.9 and "ST" at 0.8
        // give "TEST" at 0.72.
        if (tr.Pending.Length > 0 && tr.ProvisionalContinues && provisional.Count > 0)
        {
            list.Add(ProvisionalItem(tr.Pending + provisional[0].Text,
                tr.PendingConf * provisional[0].Conf));
            skip = 1;
        }
        else if (tr.Pending.Length > 0)
        {
            // A lone pending word's signature uses the Readability bucket rather than the raw
            // confidence, so it is rebuilt only when that bucket changes.
            list.Add(new WordItem("P|" + tr.Pending + "|" + Readability(tr.PendingConf), null, tr.Pending, tr.PendingConf));
        }
        for (int i = skip; i < provisional.Count; i++)
            list.Add(ProvisionalItem(provisional[i].Text, provisional[i].Conf));
        return list;
    }

    /// <summary>Uzgadnia słowa wiersza z listą: wspólny początek (wg sygnatur) zostaje nietknięty,
    /// reszta jest budowana od nowa.</summary>
    void SyncWords(LineRow row, List<WordItem> want)
    {
        int same = 0;
        while (same < row.Sigs.Count && same < want.Count && row.Sigs[same] == want[same].Sig) same++;
        // Head counts the fixed leading children, the badge and the WPM text. With Head 2 and
        // three matching words, children from index 5 on are removed.
        for (int i = row.Children.Count - 1; i >= row.Head + same; i--)
            row.Children.RemoveAt(i);
        row.Sigs.RemoveRange(same, row.Sigs.Count - same);
        for (int i = same; i < want.Count; i++)
        {
            var item = want[i];
            if (item.Word != null)
                AddWord(row, item.Word);
            else
                AddWord(row, item.Text, item.Conf, null, item.Provisional, null);
            row.Sigs.Add(item.Sig);
        }
    }

    /// <summary>Uzgadnia wiersze z transkryptem: usuwa wiersze, które z niego wypadły, żywy ogon zawsze odświeża.</summary>
    void SyncLines(Avalonia.Controls.Controls kids, Transcript tr, ref int rendered, Func<int, LineRow> make)
    {
        void Trim(int index) { while (kids.Count > index) kids.RemoveAt(kids.Count - 1); }

        var lines = tr.Lines;
        int first = 0;
        // Removes leading rows that belong to lines the transcript has dropped, up to the row for
        // lines[0]. A row with no line stops the scan, and when there are no lines, every leading
        // row with a line goes.
        while (first < kids.Count && LineOf(kids[first]) is { } l0 &&
               (lines.Count == 0 || !ReferenceEquals(l0, lines[0]))) first++;
        if (first > 0) kids.RemoveRange(0, first);
        // The rendered count shrinks by the number of removed rows so it still indexes the
        // transcript.
        rendered = Math.Max(0, rendered - first);

        // Ogon najpierw: trafia do ostatniego wiersza z transkryptu albo do osobnego wiersza.
        var tail = TailItems(tr);
        // Restarts one line before the last rendered line, because that line may still grow. For
        // example, with rendered=5, 5 rows and 7 lines, the loop starts at index 4.
        int start = Math.Max(0, Math.Min(Math.Min(rendered, kids.Count), lines.Count) - 1);
        for (int i = start; i < lines.Count; i++)
        {
            var ln = lines[i];
            if (ln.Note is { } note)
            {
                // Wiersz noty: bez WPM, nadawcy i poprawek.
                if (i >= kids.Count || !ReferenceEquals(LineOf(kids[i]), ln))
                {
                    // Everything from this index on is removed, because later rows are rebuilt
                    // after it.
                    Trim(i);
                    Control cell;
                    // Notes starting with TxNote show the local start time and the sent text;
                    // other notes are shown as small italic text.
                    if (!note.StartsWith(TxNote))
                    {
                        cell = new TextBlock { Text = note, Tag = ln, FontSize = 11, FontStyle = FontStyle.Italic, Foreground = Faint, Margin = new Thickness(0, 4) };
                    }
                    else
                    {
                        var tx = new TextBlock { Tag = ln, FontSize = App.Settings.FontSize, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3) };
                        tx.Inlines = new InlineCollection
                        {
                            new Run($"{ln.StartUtc.ToLocalTime():HH:mm}  TX  ") { Foreground = Faint },
                            new Run(note[TxNote.Length..]) { Foreground = TxText },
                        };
                        cell = tx;
                    }
                    kids.Add(cell);
                }
                continue;
            }

            LineRow row;
            // A row is reused when it already shows this line, or when it is a standalone tail row
            // with the same operator; the second case lets a tail row become the line's row.
            if (i < kids.Count && kids[i] is LineRow old && (ReferenceEquals(old.Line, ln) || (old.Line is null && old.Op == ln.Op)))
                row = old;
            else { Trim(i); kids.Add(row = make.Invoke(ln.Op)); }
            row.Line = ln;
            ShowWpm(row, ln.Wpm);
            var want = ln.Words.Select(ItemOf).ToList();
            // The live tail is appended only to the last line.
            if (i == lines.Count - 1) want.AddRange(tail);
            SyncWords(row, want);
        }

        rendered = lines.Count;
        int ri = lines.Count;
        // Osobny wiersz na ogon tylko wtedy, gdy nie ma wierszy albo ostatni jest notą.
        if (ri == 0 || lines[ri - 1].Note != null)
        {
            if (tail.Count > 0)
            {
                LineRow r;
                // An existing standalone tail row is reused, so its unchanged words keep their
                // controls.
                if (ri < kids.Count && kids[ri] is LineRow { Line: null } old) r = old;
                else { Trim(ri); kids.Add(r = make.Invoke(0)); }
                SyncWords(r, tail);
                ri++;
            }
        }
        // Drops any rows left beyond the last one in use.
        Trim(ri);
    }

    /// <summary>Jeden wiersz na paragraf: znacznik operatora (gdy włączony), WPM i słowa.</summary>
    LineRow LinePanel(int op)
    {
        bool badge = App.Settings.ShowSenders;
        // Head is 2 with a badge and 1 without, covering the badge and the WPM text that SyncWords
        // must never remove.
        var p = new LineRow { Orientation = Orientation.Horizontal, Op = op, Head = badge ? 2 : 1 };
        if (badge) p.Children.Add(OpBadge(op));
        p.WpmText = new TextBlock { FontSize = 11, Foreground = LegendFg, MinWidth = 50, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Tag = "" };
        ToolTip.SetTip(p.WpmText, T("wpmTip", "Tempo nadawania tej stacji w słowach na minutę (WPM), zmierzone z sygnału"));
        p.Children.Add(p.WpmText);
        // Records the operator in a 26-bit mask for the sender legend, using the same op % 26 as
        // the badge letter.
        _lgOps |= 1 << (op % 26);                                    // do legendy nadawców
        return p;
    }

    /// <summary>Znacznik operatora: kolor + litera.</summary>
    static Border OpBadge(int op, bool small = false)
    {
        // The letter runs through A to Z by op % 26, while the colours cycle through their own
        // palette arrays.
        var letter = new TextBlock
        {
            Text = ((char)('A' + op % 26)).ToString(),
            Foreground = OpText[op % OpText.Length],
            FontWeight = Avalonia.Media.FontWeight.Medium,
        };
        if (small) letter.FontSize = 11;
        return new Border
        {
            Background = OpFill[op % OpFill.Length],
            CornerRadius = new CornerRadius(6),
            Padding = small ? new Thickness(5, 0) : new Thickness(8, 1),
            Margin = small ? new Thickness(0) : new Thickness(0, 2, 10, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = letter,
        };
    }

    /// <summary>
    /// Clears the rows together with the legend state, so the legend is rebuilt from the new rows.
    /// </summary>
    void ClearLines()
    {
        spLines.Children.Clear();
        _lg = Lg.None;
        _lgOps = 0;
    }
}
