/*
 * Drives the transmit line through a single TextBox. Its start is a frozen prefix (_lock) showing
 * sent and in-flight text, and the rest is the editable queue, read through Ed. Typing and the
 * tape timer call TapePump, which moves the next finished word, or single letter in letter mode,
 * from the field into _tapeFlight and starts TapeSend. TapeFinished adds what was keyed to
 * _tapeSent and puts any unsent tail back, and TapeCommit turns _tapeSent into a delayed log note.
 * TapeRender rebuilds the prefix after each step and writes the box through TapeSetText, whose
 * _tapeSetting flag keeps the text and caret handlers from reacting to it.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using CwDecoder.Core.Settings;
namespace CwDecoder.App;

public partial class MainWindow
{
    /// <summary>
    /// Switches the send button between its idle and on-air look; clearing the values when idle
    /// hands background and foreground back to the theme instead of leaving the red colours set.
    /// </summary>
    private void ShowTxState(bool busy)
    {
        btnTxState.Content = busy ? T("txOnAir", "● TX · ESC = stop") : T("txSendBtn", "Nadaj (Enter)");
        if (busy)
        {
            btnTxState.Background = TxRedBg;
            btnTxState.Foreground = TxRed;
        }
        else
        {
            btnTxState.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
            btnTxState.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
        }
        ToolTip.SetTip(btnTxState, busy
            ? T("txStopTip", "Przerwij nadawanie i wyczyść pole (ESC)")
            : T("txSendTip", "Nadaj tekst z pola obok (to samo co Enter). Makra: F1–F12. ESC przerywa nadawanie."));
    }
    /// <summary>
    /// Builds the status line for the chosen backend: with no radio it shows the speaker-only text
    /// and returns; otherwise `where` is a short label with the full text as tooltip, but when the
    /// port is still empty `where` is null and the full hint asking for a port is shown directly.
    /// </summary>
    private void ShowTxReady()
    {
        var s = App.Settings;
        var esc = " · " + T("txShortEsc", "ESC = stop");
        if (s.TxBackend == CwDecoder.Core.Tx.TxBackend.None)
        {
            TxInfo((s.MonitorMuted ? T("txShortNoneMuted", "TX: bez radia, głośnik wyłączony (ikona na górze)") : T("txShortNone", "TX: ton w głośniku")) + esc,
                tip: T("txViaNone", "Bez radia: nadawanie tylko jako ton w głośniku komputera (nauka, próba). Radio: Ustawienia → Nadawanie.") + " " +
                     T("txEscHint", "ESC przerywa nadawanie i czyści pole."));
            return;
        }
        // Hamlib always gets a label; the WinKeyer and serial branches give null when their port
        // name is empty.
        string? where = s.TxBackend == CwDecoder.Core.Tx.TxBackend.Hamlib
            ? T("txShortHamlib", "TX: keyer radia (Hamlib)")
            : s.TxBackend == CwDecoder.Core.Tx.TxBackend.WinKeyer
                ? (s.TxWkPort.Length == 0 ? null : string.Format(T("txShortWk", "TX: WinKeyer na {0}"), s.TxWkPort))
                : (s.TxPort.Length == 0 ? null : string.Format(T("txShortSerial", "TX: {0} na {1}"), s.TxKeyLine.ToString().ToUpperInvariant(), s.TxPort));
        // A PTT line of None prints the break-in text instead of a line name.
        string full = s.TxBackend == CwDecoder.Core.Tx.TxBackend.Hamlib
            ? string.Format(T("txViaHamlib", "Kluczuje radio przez Hamlib ({0}:{1})."), s.RigHost, s.RigPort)
            : s.TxBackend == CwDecoder.Core.Tx.TxBackend.WinKeyer
                ? (s.TxWkPort.Length == 0 ? T("txNoWkPortYet", "Wybierz port WinKeyera: Ustawienia → Nadawanie.") : string.Format(T("txViaWk", "Kluczuje WinKeyer na {0}."), s.TxWkPort))
                : (s.TxPort.Length == 0 ? T("txNoPortYet", "Wybierz port COM klucza: Ustawienia → Nadawanie.")
                    : string.Format(T("txViaSerial", "Klucz {0} na {1}, PTT {2}."), s.TxKeyLine.ToString().ToUpperInvariant(), s.TxPort,
                        s.TxPttLine == CwDecoder.Core.Tx.KeyLine.None ? T("txPttNone", "bez PTT (break-in radia)") : s.TxPttLine.ToString().ToUpperInvariant()));
        full += " " + T("txEscHint", "ESC przerywa nadawanie i czyści pole.");
        if (where == null)
            TxInfo(full, false);
        else
            TxInfo(where + esc, tip: full);
    }
    /// <summary>
    /// Single place that sets the status text; it records _txLastMsg, _txInfoIdle (no error and no
    /// fix) and _txErrShown, which TapeEnter and TapeMacroNow check to restore ShowTxReady after an
    /// error. Passing a fix shows btnTxFix and stores its action for OnTxFix.
    /// </summary>
    private void TxInfo(string text, bool error = false, (string Label, Func<string?> Do)? fix = null, string? tip = null)
    {
        tbTxInfo.Inlines?.Clear();
        tbTxInfo.Text = text;
        ToolTip.SetTip(tbTxInfo, tip);
        _txLastMsg = text;
        tbTxInfo.Foreground = error ? TxRed : TxDim;
        btnTxFix.IsVisible = fix != null;
        _txInfoIdle = !error && fix == null;
        _txErrShown = error;
        PlaceTxInfo();
        // The macro panel's error label mirrors only errors and is emptied otherwise, and its TX
        // line is hidden while an error is shown.
        if (_macroErr != null)
        {
            _macroErr.Text = error ? text : "";
            ToolTip.SetTip(_macroErr, error ? text : null);
        }
        if (_macroTx != null)
            _macroTx.IsVisible = !error;
        // Label and action change only when a fix is given; without one the button is just hidden
        // and _txFixDo keeps its previous action.
        if (fix is { } f)
        {
            btnTxFix.Content = f.Label;
            _txFixDo = f.Do;
        }
    }
    /// <summary>
    /// Runs the stored fix action off the UI thread with the button disabled until it ends; a null
    /// result means success, while a returned string or an exception message is shown as an error.
    /// </summary>
    private async void OnTxFix()
    {
        if (_txFixDo is not { } action) return;
        btnTxFix.IsEnabled = false;
        string? result = null;
        try { result = await Task.Run(action); }
        catch (Exception ex) { result = ex.Message; }
        finally { btnTxFix.IsEnabled = true; }
        AppLog.Add("nadawanie", "naprawa w radiu: " + (result ?? "zrobione"));
        if (result != null)
            TxInfo(result, true);
        else
            TxInfo(T("txFixDone", "Zrobione — możesz nadawać."));  // widać co się stało mimo braku ostrzeżenia
    }
    private void ShowTxProgress()
    {
        // The live-line view wins when it is sending or queued and ShowLiveLine reports it drew;
        // otherwise the tape is redrawn only while an item is in flight.
        if ((_liveSending || _liveQueue.Count > 0) && ShowLiveLine())
            return;
        if (_tapeSending)
            TapeRender();
    }
    /// <summary>
    /// Reapplies settings; the keyer is disposed only when idle and its KeyerSig differs from the
    /// stored _keyerSig, so a running transmission is never torn down, and the status line is
    /// refreshed only when not busy.
    /// </summary>
    private void ApplyTxSettings()
    {
        BuildTxMacros();
        ugTxMacros.IsVisible = App.Settings.TxShowFKeys;
        PlaceTxInfo();
        nuTxWpm.Value = App.Settings.TxWpm;
        if (_keyer?.Busy != true)
        {
            if (KeyerSig() != _keyerSig)
                DisposeKeyer(false);
        }
        if (_keyer?.Busy != true)
            ShowTxReady();
        if (WantsTxMonitor())
            EnsureTxMonitor();
    }
    // pole edycyjne bez zamrożonego ogona (to, co faktycznie poleci jako kolejka)
    private string Ed
    {
        // The prefix is stripped only when the text still begins with it exactly (ordinal);
        // otherwise the whole text counts as editable.
        get { string t = txTx.Text ?? ""; return t.StartsWith(_lock, StringComparison.Ordinal) ? t[_lock.Length..] : t; }
    }
    /// <summary>
    /// Caret measured from the end of the prefix, clamped to 0 when it sits inside it.
    /// </summary>
    private int EdCaret => Math.Max(0, txTx.CaretIndex - _lock.Length);
    /// <summary>
    /// Busy also covers _txPreparing, so callers treat the time before the keyer reports Busy as
    /// sending too.
    /// </summary>
    private bool TxBusy => (_keyer?.Busy ?? false) || _txPreparing;
    private static bool TapeAuto => App.Settings.TxLive;
    /// <summary>
    /// Letter-by-letter sending needs both live settings and is never used with Hamlib, which
    /// TapeNext feeds whole words instead.
    /// </summary>
    private static bool TapeChars => App.Settings.TxLive && App.Settings.TxLiveChars && App.Settings.TxBackend != CwDecoder.Core.Tx.TxBackend.Hamlib;

    // --- start/stop, makra i ESC ---
    private void InitTxLine()
    {
        bdTxLine.IsVisible = bdTx.IsVisible;
        lbTxLine.Foreground = TxDim;
        // Starting limit only; TapeRender and TapeLayout later set it to prefix length plus
        // TapeEdMax.
        txTx.MaxLength = 250;
        txTx.TextChanged += (_, _) =>
        {
            // Skips writes made by TapeSetText itself.
            if (_tapeSetting) return;
            string nt = txTx.Text ?? "";
            if (!nt.StartsWith(_lock, StringComparison.Ordinal))
            {
                // naruszony zamrożony ogon: w polu zostaje tylko to, co wpisano za wspólnym początkiem
                int c = 0; while (c < Math.Min(nt.Length, _lock.Length) && nt[c] == _lock[c]) c++;
                // Example: prefix "AB " and text "A K" share one character, so rest is " K" and
                // becomes the new editable text.
                string rest = nt[c..];
                TapeSetText(rest, rest.Length);
            }
            string ed = Ed;
            // Forces uppercase while keeping the caret where it was.
            if (ed != ed.ToUpperInvariant())
                TapeSetText(ed.ToUpperInvariant(), EdCaret);
            _tapeTyped = DateTime.UtcNow;                          // chwila ostatniego pisania (leniwa końcówka)
            // In auto mode any non-blank typing starts the run unless it is held after an error.
            if (TapeAuto && !_tapeHold && !string.IsNullOrWhiteSpace(Ed))
                _tapeRun = true;
            RenderOverlay();
            TapePump();
        };
        // kursor w polu edycyjnym, nie w zamrożonej linii wysyłania
        txTx.PropertyChanged += (_, e) =>
        {
            // Reacts only to user caret moves, not to TapeSetText's own write.
            if (_tapeSetting || e.Property != TextBox.CaretIndexProperty) return;
            if (txTx.CaretIndex < _lock.Length)
            {
                // A bare caret inside the prefix snaps to its end.
                if (txTx.SelectionStart == txTx.SelectionEnd)
                    txTx.CaretIndex = _lock.Length;
                // zaznaczenie wychodzi swoim końcem poza linię: zostaw, inaczej Del/BS dotknęłyby zamrożonego ogona
            }
        };
        _tapeTimer.Tick += (_, _) => TapePump();   // czasy (pusty podkład) i „nadaj dalej, gdy kończysz pisać"
        bdTxLine.SizeChanged += (_, e) => TapeLayout(e.NewSize.Width);
        _tapeTimer.Start();
    }
    // zamrożona linia+edycja → nakładka może rysować kolory jako bloki nad polem
    private void TapeSetText(string ed, int caret)
    {
        // The flag is cleared in finally so the handlers are never left blocked; the caret is
        // clamped into the editable part.
        _tapeSetting = true;
        try { txTx.Text = _lock + ed; txTx.CaretIndex = _lock.Length + Math.Clamp(caret, 0, ed.Length); }
        finally { _tapeSetting = false; }
        RenderOverlay();
    }
    // Enter: nadaje wpisany tekst; przy pustym polu tylko podpowiada
    private void TapeEnter()
    {
        string ed = Ed;
        // A blank field does nothing while sending and only shows a hint when idle.
        if (ed.Trim().Length == 0)
        {
            if (TxBusy) return;
            TxInfo(T("txTypeFirst", "Wpisz tekst w polu obok albo użyj makra F1–F12."));
            txTx.Focus();
            return;
        }
        // The trailing space marks the last word as finished, since outside letter mode TapeNext
        // only takes words followed by a space.
        if (!ed.EndsWith(' '))
            TapeSetText(ed + " ", EdCaret);
        _tapeRun = true;
        _tapeHold = false;
        if (_txErrShown)
            ShowTxReady();
        TapePump();
    }
    // makro: rozwinięty tekst dochodzi na koniec linii i nadaje się po tym, co już w niej czeka
    private void TapeMacro(string macro)
    {
        // When NeedSentBeforeMacro says so, the expansion is deferred through SentThenMacro.
        if (NeedSentBeforeMacro(macro))
        {
            SentThenMacro(() => TapeMacroNow(macro));
            return;
        }
        TapeMacroNow(macro);
    }
    private void TapeMacroNow(string macro)
    {
        var r = CwDecoder.Core.Tx.TxMacros.Expand(macro, TxContext());
        // Missing names a field the macro needs but that is empty; it selects the control to flash
        // and the hint, and any unlisted name falls to the received-report box.
        if (r.Missing != null)
        {
            var (box, what) = r.Missing switch
            {
                "HisCall" => ((Control)txCall, T("txNoHisCall", "Uzupełnij znak rozmówcy (panel po prawej) — makro go używa (!).")),
                "MyCall" => (txMyCall, T("txNoMyCall", "Uzupełnij swój znak (panel po prawej) — makro go używa (*).")),
                "RstSent" => (txRstSent, T("txNoRstSent", "Uzupełnij raport wysłany (RST S).")),
                "Stx" => (txStx, T("txNoStx", "Uzupełnij „Wysł.” — makro wysyła naszą wymianę (<STX_STRING>).")),
                "Srx" => (txSrx, T("txNoSrx", "Uzupełnij „Odebr.” — makro używa odebranej wymiany (<SRX_STRING>).")),
                _ => (txRstRcvd, T("txNoRstRcvd", "Uzupełnij raport odebrany (RST R)."))
            };
            TxInfo(what, true);   // (!) bez znaku/raportu NIE nadaje i uczy, co uzupełnić
            Flash(box);
            return;
        }
        // An empty expansion adds nothing and starts nothing.
        if (r.Text.Length == 0) return;
        string ed = Ed;
        // Example: field "TU" and text "73" give " 73 ", so the macro starts a new word and ends
        // as a finished one.
        string add = (ed.Length > 0 && !ed.EndsWith(' ') ? " " : "") + r.Text + " ";
        // When it does not fit, an error is shown and nothing is appended.
        if (ed.Length + add.Length > TapeEdMax())   // bez zawijania: taśma mieści się w linii
        {
            TxInfo(T("txLiveTooMuch", "za dużo naraz (kolejka do 250 znaków)"), true);
            return;
        }
        int caret = EdCaret;
        // A caret at the end follows the added text; one inside the field stays put.
        TapeSetText(ed + add, caret >= ed.Length ? ed.Length + add.Length : caret);
        AppLog.Add("nadawanie", "makro do linii: " + r.Text);
        if (_txErrShown)
            ShowTxReady();
        _tapeRun = true;
        _tapeHold = false;
        TapePump();
    }
    private void TapeStop()
    {
        // Used only to decide whether the clear is worth logging.
        bool hadSomething = _tapeRun || Ed.Trim().Length > 0;
        _tapeRun = false;
        _tapeHold = false;                                     // ESC jawnie czyści, bez blokowania
        // Set while something is keying, so TapeSend and TapeFinished drop the unsent text instead
        // of putting it back.
        _tapeEscClear = TxBusy || _tapeSending;
        TapeSetText("", 0);
        // With the field now empty this may release a held PTT, but only when not busy.
        TapeSyncMore();
        if (TxBusy)
            TxStop();
        else if (hadSomething)
            AppLog.Add("nadawanie", "ESC: pole nadawania wyczyszczone");
        TapeRender();
    }
    // następny wyraz (albo znak) do nadania, reszta pola i czy przed nim był odstęp
    private (string Item, string Remainder, bool Gap)? TapeNext(string f)
    {
        // Leading spaces are skipped; gap records that at least one preceded the item.
        int i = 0; while (i < f.Length && f[i] == ' ') i++;
        bool gap = i > 0;
        if (i >= f.Length) return null;                        // same odstępy: czekaj na resztę wyrazu
        if (TapeChars)
        {
            // A single last letter typed under LiveLazyS seconds ago is held back.
            if (f.Length - i == 1 && DateTime.UtcNow - _tapeTyped < TimeSpan.FromSeconds(LiveLazyS) && !_tapeSending)
                return null;                                   // świeża litera — poczekaj, zobaczysz błąd i poprawisz
            return (f[i].ToString(), f[(i + 1)..], gap);       // każdy znak po kolei; leniwe: świeżą końcówkę zostaw
        }
        if (Core.Tx.TxBackend.Hamlib == App.Settings.TxBackend)
        {
            // Example: "  CQ CQ DE" gives item "CQ CQ" and rest " DE", so the unfinished last word
            // stays in the field.
            int en = f.LastIndexOf(' ');                       // wszystkie zakończone wyrazy naraz, świeżą końcówkę zostaw
            if (en < i) return null;
            return (f[i..en].Trim(), f[en..], gap);
        }
        // Example: "AB CD" gives item "AB" and rest " CD"; the leading space becomes the next
        // item's gap.
        int end = f.IndexOf(' ', i);                           // tylko zakończony wyraz
        if (end < 0) return null;
        return (f[i..end], f[end..], gap);
    }
    private void TapeSyncMore()
    {
        bool more = _tapeRun && TapeNext(Ed) != null;
        // Written with Volatile.Write so other threads read the current value.
        Volatile.Write(ref _liveMore, more);
        // nie ma co nadawać dalej: zwolnij trzymane PTT
        if (!more && _keyer is Core.Tx.LineKeyer lk && lk.PttHeld && !TxBusy)
            lk.ReleasePtt();
    }

    private void TapePump()
    {
        // wysyłanie utknęło (brak zdarzenia keyera): po 3 s od startu wyrazu zakończ
        if (_tapeSending && !TxBusy && DateTime.UtcNow - _tapeSendAt > TimeSpan.FromSeconds(3))
            if (_tapeSendAt != default)
            {
                AppLog.Add("nadawanie", "taśma: koniec „" + _tapeFlight + "” bez zdarzenia keyera — zakończone");
                TapeFinished(null, true);
                return;
            }
        // Only one item is in flight at a time.
        if (TxBusy || _tapeSending) return;
        string ed = Ed;
        var next = _tapeRun ? TapeNext(ed) : null;
        if (next == null)
        {
            // A blank field ends the run.
            if (ed.Trim().Length == 0) _tapeRun = false;
            TapeSyncMore();
            if (_tapeSent.Length > 0)
            {
                double since = (DateTime.UtcNow - _tapeLastEnd).TotalSeconds;
                // Commits after 0.6 s with a blank field, or after 3 s while running but with
                // nothing ready to send.
                if (ed.Trim().Length == 0 ? since >= 0.6 : _tapeRun && since >= 3)
                    TapeCommit();     // pauza >0,6 s: nie łącz przyszłego wyrazu w duplikat
            }
            return;
        }
        var (item, rest, gap) = next.Value;
        double dot = Core.Tx.CwSchedule.DotMs(App.Settings.TxWpm);
        // odstęp między wyrazami 7 kropek, między znakami 3
        bool joinGap = gap || _tapeGap;
        // Example: if DotMs gives 60 ms, a new word waits 420 ms after the last end and a letter
        // 180 ms.
        if (DateTime.UtcNow < _tapeLastEnd.AddMilliseconds((joinGap ? 7 : 3) * dot))
            return;
        // Caret shifts left by the removed characters; "AB CD" with caret 5 and rest " CD" gives
        // 3.
        int caret = Math.Max(0, EdCaret - (ed.Length - rest.Length));
        TapeSetText(rest, caret);                             // reszta wraca do pola tekstu
        _tapeFlight = item.ToUpperInvariant();
        _tapeJoin = joinGap ? " " : "";
        _tapeGap = false;
        // _tapeT below 0 means no pending line, so the first item records session and wall time
        // for the log note.
        if (_tapeT < 0) { _tapeT = (DateTime.UtcNow - _sessionStartUtc).TotalSeconds; _tapeStartUtc = DateTime.UtcNow; }
        _tapeSending = true;
        _tapeSendAt = DateTime.UtcNow;
        // -1 means nothing of the item keyed yet, so TapeRender shows all of it as draft.
        _txSent = -1;
        TapeSyncMore();
        TapeRender();
        // Not awaited; a failed send is handled inside TapeSend, a finished one through
        // TapeFinished.
        TapeSend(_tapeFlight);
    }
    private async Task TapeSend(string item)
    {
        // dense is true when the last successful item went out under 15 s ago.
        bool dense = (DateTime.UtcNow - _tapeLastOk).TotalSeconds < 15;   // poprzedni wyraz poszedł niedawno
        string mode = TapeChars ? "pisanie: znaki (możliwy rozjazd wyrazów)"
                    : TapeAuto ? "pisanie: wyrazy" : "pole tekstu";
        // On success _tapeSending stays true here; TapeFinished clears it.
        if (await TxSend(item, false, mode, dense))
            { _tapeLastOk = DateTime.UtcNow; return; }
        _tapeSending = false;
        _tapeRun = false;
        _tapeHold = !_tapeEscClear;        // po błędzie wstrzymaj, po ESC nie
        string ed = Ed;
        if (_tapeEscClear)
        {
            _tapeEscClear = false;
        }
        else
        {
            // Puts the failed item back at the front of the field with the caret at 0.
            TapeSetText(item + (ed.StartsWith(' ') || ed.Length == 0 ? "" : " ") + ed, 0);
        }
        _tapeFlight = "";
        TapeSyncMore();                       // zwalnia PTT, jeśli zostało trzymane
        TapeRender();
    }
    // koniec wyrazu: nadana część trafia do linii, nienadana (po błędzie) wraca do pola
    private void TapeFinished(string? why, bool onAir)
    {
        _tapeSending = false;
        _tapeLastEnd = DateTime.UtcNow;
        string flight = _tapeFlight;
        // Example: flight "TEST" failing with _txSent 1 keeps "TE" and returns "ST" to the field.
        int keptReal = why == null ? flight.Length : Math.Clamp(_txSent + 1, 0, flight.Length);
        if (!onAir) keptReal = 0;
        string kept = flight[..keptReal];
        if (kept.Length > 0)
            _tapeSent = _tapeSent + (_tapeSent.Length > 0 ? _tapeJoin : "") + kept;
        _tapeFlight = "";
        if (why != null)
        {
            _tapeRun = false;
            _tapeHold = true;                 // po błędzie nie ruszaj od razu; Enter wznawia
            string tail = flight[keptReal..];                       // ostatni tekst wraca (inaczej gubiłby się po cichu)
            if (_tapeEscClear) { tail = ""; _tapeEscClear = false; _tapeHold = false; }  // świadomy Stop chce wyzerować
            if (tail.Length > 0)
            {
                string ed = Ed;
                TapeSetText(tail + (ed.Length == 0 || ed.StartsWith(' ') ? "" : " ") + ed, tail.Length);
                // A gap is owed to the returned text when none of the item went out and it was to
                // follow a space.
                _tapeGap = kept.Length == 0 && _tapeJoin == " ";
            }
            // Logs what went out now, without keeping it in the line.
            TapeCommit(false);
            txTx.Focus();
        }
        TapeSyncMore();
        TapeRender();
        TapePump();
    }
    // nadany tekst → notatka w dzienniku (z opóźnieniem), linia pokazuje go do tej chwili
    private void TapeCommit(bool showInLine = true)
    {
        string sentText = _tapeSent.Trim();
        double txT = _tapeT >= 0 ? _tapeT : (DateTime.UtcNow - _sessionStartUtc).TotalSeconds;
        DateTime txWall = _tapeT >= 0 ? _tapeStartUtc : DateTime.UtcNow;   // czas z chwili wysyłania, nie z commita
        _tapeSent = "";
        _tapeT = -1;
        _tapeGap = true;
        if (Ed.Trim().Length == 0)
            _tapeHold = false;         // na pustym polu blokada odpuszcza
        if (sentText.Length == 0) { TapeRender(); return; }
        // The note is due CommitDelayS plus 1 s after the send started, never earlier than now;
        // without showInLine it is due at once and the line is not kept.
        DateTime at = showInLine ? txWall.AddSeconds(App.Settings.CommitDelayS + 1.0) : DateTime.UtcNow;
        _txNotes.Add((at > DateTime.UtcNow ? at : DateTime.UtcNow, txT, sentText));
        _tapeShown = showInLine ? sentText : "";
        TapeRender();
        FlushTxNotes(false);
    }
    private void TxLineFlushed()
    {
        // notatki jeszcze czekają: linia zostaje
        if (_txNotes.Count > 0) return;
        _tapeShown = "";
        TapeRender();
    }
    private void TapeRender()
    {
        string sent = _tapeSent;
        if (_tapeShown.Length > 0 && sent.Length == 0 && _tapeFlight.Length == 0)
            sent = _tapeShown;
        // caret counts the in-flight characters already keyed.
        int caret = _tapeFlight.Length == 0 ? 0 : Math.Clamp(_txSent + 1, 0, _tapeFlight.Length);
        string fin = _tapeFlight.Length == 0 ? "" : (sent.Length > 0 ? _tapeJoin : "") + _tapeFlight;
        // Example: sent "CQ", join " ", flight "DE", _txSent 0 gives fin " DE", k 2, locked "CQ D"
        // and draft "E".
        int k = fin.Length - (_tapeFlight.Length - caret);
        string locked = sent + fin[..k], draft = fin[k..];
        // za długa linia: skracaj jej czoło wyrazami
        int fit = TapeFitChars();
        // Drops leading words behind "…" until everything fits or no space is left to cut at.
        while (locked.Length + draft.Length + Ed.Length > fit)
        {
            string s = locked.StartsWith('…') ? locked[1..] : locked;
            if (s.Length < 2) break;
            int i = s.IndexOf(' ', 1);
            if (i < 0) break;
            locked = "…" + s[(i + 1)..];
        }
        string newLock = locked + draft;
        if (newLock.Length > 0 && Ed.Length > 0 && !Ed.StartsWith(' ') && !newLock.EndsWith(' ')
            && _tapeFlight.Length == 0 && _tapeGap)
            newLock += " ";    // bez tego następny wyraz dokleiłby się bez spacji do wysłanego
        // The box is rewritten only when the prefix or its sent part changed; TapeSetText keeps
        // the editable text and caret.
        if (newLock != _lock || _lockSent != locked.Length)
        {
            string ed = Ed; int ed0 = EdCaret;
            _lock = newLock;
            _lockSent = Math.Min(locked.Length, newLock.Length);
            txTx.MaxLength = _lock.Length + TapeEdMax();
            TapeSetText(ed, ed0);
        }
        else
        {
            RenderOverlay();
        }
        if (_macroTx is { } tbTx)
        {
            tbTx.Inlines ??= new();
            tbTx.Inlines.Clear();
            tbTx.Inlines.Add(new Avalonia.Controls.Documents.Run(TxNote) { Foreground = TxDim });
            if (locked.Length > 0)
                tbTx.Inlines.Add(new Avalonia.Controls.Documents.Run(locked) { Foreground = TxText });
            tbTx.Inlines.Add(new Avalonia.Controls.Documents.Run(draft + " " + Ed.Trim()) { Foreground = TxDraft, FontStyle = Avalonia.Media.FontStyle.Italic });
            tbTx.Inlines.Add(new Avalonia.Controls.Documents.Run("   " + T("txEscStop", "ESC = stop")) { Foreground = TxDim, FontSize = 11 });
            // Nothing sent, pending or typed: the panel line is left empty.
            if (locked.Length == 0 && draft.Length == 0 && string.IsNullOrWhiteSpace(Ed))
                tbTx.Inlines.Clear();
        }
    }
    // nakładka koloruje pole blokami: wysłane, oczekujące w linii i edytowalne
    private void RenderOverlay()
    {
        string full = txTx.Text ?? "";
        // If the text no longer begins with the prefix, all of it is coloured as editable.
        int pre = full.StartsWith(_lock, StringComparison.Ordinal) ? _lock.Length : 0;
        int sent = Math.Min(_lockSent, pre);
        tbTapeOverlay.Inlines ??= new();
        tbTapeOverlay.Inlines.Clear();
        if (sent > 0)
            tbTapeOverlay.Inlines.Add(new Avalonia.Controls.Documents.Run(full[..sent]) { Foreground = TxText });
        if (pre > sent)
            tbTapeOverlay.Inlines.Add(new Avalonia.Controls.Documents.Run(full[sent..pre]) { Foreground = TxPending });
        if (full.Length > pre)
            tbTapeOverlay.Inlines.Add(new Avalonia.Controls.Documents.Run(full[pre..]) { Foreground = TxEditable });
    }

    private int TapeFitChars()
    {
        double width = txTx.Bounds.Width;
        // Before layout gives a real width, a fixed 120 is used.
        if (width < 50) return 120;
        double charW = Math.Max(5, txTx.FontSize * 0.56);
        // Example: width 400 and font 14 give charW 7.84, 51 characters, times 3 minus 6, so 147.
        return Math.Max(40, (int)(width / charW) * 3 - 6);
    }
    /// <summary>
    /// Kept between 20 and 250; 147 fitting characters give 143.
    /// </summary>
    private int TapeEdMax() => Math.Min(250, Math.Max(20, TapeFitChars() - 4));

    // wąskie okno: pole na pełną szerokość, przyciski pod spodem
    private void TapeLayout(double width)
    {
        // Below 760 px the buttons move under the field.
        bool narrow = width < 760;
        var dk = narrow ? Dock.Bottom : Dock.Right;
        if (Avalonia.Controls.DockPanel.GetDock(spTxCtl) != dk)
        {
            Avalonia.Controls.DockPanel.SetDock(spTxCtl, dk);
            spTxCtl.Margin = narrow ? new Avalonia.Thickness(0, 6, 0, 0) : new Avalonia.Thickness(0);
        }
        // limit pola zależy od szerokości
        txTx.MaxLength = _lock.Length + TapeEdMax();
    }
}
