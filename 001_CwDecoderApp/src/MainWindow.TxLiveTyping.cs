/*
 * Sends text typed into the TX field live as Morse, and tells WSJT-X-protocol log targets over UDP
 * while sending goes on. Typed text is split into committed text, already handed to a queue of
 * words, single characters and " " gap markers, and an uncommitted tail that stays editable in the
 * field. LivePump takes one item at a time, waiting out the 3- or 7-dot gap after the previous
 * one, and hands it to TxSend. LiveOnFinished moves the sent position along and calls LivePump
 * again, so each send drives the next. _liveLine holds the upper-cased text for the TX: status
 * line, and _livePos marks how much of it has gone out.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CwDecoder.App
{
    public partial class MainWindow
    {
        // Edycja pola TX = użytkownik pisze ręcznie (jazda zdejmowana, przyszłe wyrazy do kosza).
        // Program ustawiający tekst (_liveSetting) NIE kasuje kolejki — inaczej każdy wyraz
        // z kolejki kasowałby drugi, czekający (i znaków nie pokazywało, a czas się wydłużał).
        private void LiveTextChanged()
        {
            // Changes made by LiveSetText itself, or while live mode is off, are ignored so the
            // queue is not touched.
            if (_liveSetting || !LiveOn()) return;
            string t = txTx.Text ?? "";
            if (!t.StartsWith(_liveCommitted, StringComparison.Ordinal))
            {
                // committed text cannot be edited: restore it and keep what was typed after the first difference
                int k = 0; while (k < Math.Min(t.Length, _liveCommitted.Length) && t[k] == _liveCommitted[k]) k++;
                // Example: committed "CQ " and field "CX DE" share only "C", so k is 1 and the
                // field becomes "CQ " + "X DE"; the committed part comes back and the rest is
                // kept.
                LiveSetText(_liveCommitted + t.Substring(k).TrimStart());
                return;
            }
            string inc = t.Substring(_liveCommitted.Length);
            // In character mode everything after the committed part goes to the queue at once,
            // spaces included.
            if (App.Settings.TxLiveChars) { LiveCommit(inc); return; }
            // words only: send full words already typed (with the trailing separator);
            // unfinished last word waits until space or Enter
            int c = inc.LastIndexOf(' ');
            // Example: uncommitted "DE SP" commits "DE " and leaves "SP" in the field until a
            // space or Enter follows.
            if (c >= 0) LiveCommit(inc.Substring(0, c + 1));
        }

        /// <summary>
        /// Sets the field with the guard flag up, so LiveTextChanged does not treat the change as
        /// typing, and moves the caret to the end; the finally block lowers the flag even if
        /// setting the text throws.
        /// </summary>
        private void LiveSetText(string t)
        {
            _liveSetting = true;
            try { txTx.Text = t; txTx.CaretIndex = t.Length; } finally { _liveSetting = false; }
        }

        /// <summary>
        /// Adds a segment to the committed text, the status line and the queue, cut to the
        /// 250-character limit, and then starts the pump.
        /// </summary>
        private void LiveCommit(string seg)
        {
            if (seg.Length == 0) return;
            // the whole queue holds up to 250 characters,
            // so pasted text goes only up to the limit;
            // the rest waits in the field
            int queued = _liveQueue.Where(x => x != " ").Sum(x => x.Length);
            // Only non-space characters count toward the limit, both in the queue and in the
            // segment below.
            int room = 250 - queued;
            // pos ends on the index of the first character that no longer fits, or stays at the
            // full length when everything fits.
            int cnt = 0, pos = seg.Length;
            for (int i = 0; i < seg.Length; i++)
                if (seg[i] != ' ' && ++cnt > room) { pos = i; break; }
            if (pos < seg.Length)
            {
                // cut: WORDS — at the last whole space inside the room;
                // CHARS — mid-word at the last character.
                if (!App.Settings.TxLiveChars)
                {
                    // Example: 240 queued, seg "HELLO WORLD": room 10, the 11th non-space
                    // character is at index 10, and the last space at or before 9 is at 5, so pos
                    // becomes 6 and "HELLO " is sent. Character mode would keep "HELLO WORL"
                    // instead.
                    int sp = seg.LastIndexOf(' ', Math.Max(0, pos - 1));
                    // With no space inside the room, nothing from this segment is committed.
                    pos = sp >= 0 ? sp + 1 : 0;
                }
                seg = seg.Substring(0, pos);
                _liveOverflowUntil = DateTime.UtcNow.AddSeconds(4);   // warning above the field (4 s)
                // The field loses the part that did not fit, so the committed text and the field
                // stay in step.
                LiveSetText(_liveCommitted + seg);                    // box keeps the cut version
                if (seg.Length == 0) { ShowLiveLine(); return; }
            }
            // a key pressed on an idle keyer in character mode waits briefly for more keystrokes
            if (App.Settings.TxLiveChars && queued == 0 && !_liveSending && !LiveBusy())
                _liveBurstAt = DateTime.UtcNow;
            // _liveBurstAt is set above only when nothing was waiting, so LivePump can hold back
            // this first character for a short moment.
            _liveCommitted += seg;
            _liveLine += seg.ToUpperInvariant();
            // Typing again cancels any running idle count, so the TX line is not cleared while new
            // text comes in.
            _liveIdleSince = DateTime.MaxValue;
            if (App.Settings.TxLiveChars)
            {
                // character mode: one queue item = one character;
                // a space item marks a word gap
                foreach (char c in seg) _liveQueue.Enqueue(c == ' ' ? " " : c.ToString());
            }
            else
            {
                // whole words: every word with a trailing word gap
                foreach (string w in seg.Split(' '))
                {
                    // Split on " " gives empty strings for repeated spaces; they add only gap
                    // markers. In this mode every word is followed by a " " marker, including the
                    // last one sent by Enter.
                    if (w.Length > 0) _liveQueue.Enqueue(w);
                    _liveQueue.Enqueue(" ");
                }
            }
            ShowLiveLine();
            LivePump();
        }

        // Enter: send the unfinished word, the pad is cleared when everything went out
        private void LiveEnter()
        {
            string t = txTx.Text ?? "";
            // Without the trailing space a word-mode commit would hold back the last word, so the
            // whole tail is committed here.
            if (t.StartsWith(_liveCommitted, StringComparison.Ordinal)) LiveCommit(t.Substring(_liveCommitted.Length));
            // LivePump clears the field once the queue is empty and the field holds nothing beyond
            // the committed text.
            _liveClearWhenDone = true;
            LivePump();
        }

        // ESC pauses live sending; it is resumed afterwards

        private bool LiveCanHold() => LiveOn() && !_liveHold && (_liveSending || _liveQueue.Any(x => x != " "));

        /// <summary>
        /// Hold first, so that LiveSyncMore reports nothing more to send and a held PTT on a line
        /// keyer is released.
        /// </summary>
        private void LiveHoldNow()
        {
            _liveHold = true;
            LiveSyncMore();
            // After TxStop, LiveOnFinished is called with a reason while _liveHold is set, and
            // puts the unsent rest of the current item back at the queue head.
            if (_liveSending) TxStop();      // the keyer cuts the rest; the callback lands in the hold branch
            AppLog.Add("nadawanie", "pisanie: wstrzymane (ESC)");
            ShowLiveLine();
        }

        private void LiveResume()
        {
            _liveHold = false;
            // The next item waits a full gap counted from the moment of resuming, not from the end
            // of the last item before the pause.
            _liveLastEnd = DateTime.UtcNow;  // no mid-word gaps after the pause
            AppLog.Add("nadawanie", "pisanie: wznowione");
            ShowLiveLine();
            LivePump();
        }

        // Backspace at the field end: take back the last queued item before it is sent.
        // The rest of the queue stays to be sent.
        private bool LiveBackspace()
        {
            // Returning false leaves Backspace to the text box as normal editing.
            if (!LiveOn() || _liveQueue.Count == 0) return false;
            string t = txTx.Text ?? "";
            // Only when the field holds nothing beyond the committed text and the caret sits at
            // its end without a selection does Backspace take back a queued item.
            if (t.Length != _liveCommitted.Length || txTx.SelectionStart != txTx.SelectionEnd ||
                txTx.CaretIndex != t.Length) return false;       // selection / caret mid-field: native edit
            var items = _liveQueue.ToList();
            if (App.Settings.TxLiveChars)
            {
                // character mode: the last queue item is the last committed character
                items.RemoveAt(items.Count - 1);
                // In character mode the last queue item is the last committed character, space
                // included, so both are cut by one.
                _liveCommitted = _liveCommitted[..^1];
                // shorten the line only if that character is not sent yet
                if (_liveLine.Length > _livePos) _liveLine = _liveLine[..^1];
                LiveSetText(_liveCommitted);
            }
            else
            {
                // word mode: remove the last queued word with its trailing gaps and put it back
                // into the field. GUARD: if the committed text does not end with that word,
                // leave the edit to the text box
                int i = items.Count - 1;
                while (i >= 0 && items[i] == " ") i--;
                // Only gap markers are left: there is no word to take back.
                if (i < 0) return false;
                string word = items[i];
                items.RemoveRange(i, items.Count - i);
                string newCommitted = _liveCommitted.TrimEnd(' ');
                // Example: queue "CQ"," ","DE"," " and committed "CQ DE ": the word is "DE", the
                // queue becomes "CQ"," ", committed becomes "CQ " and the field shows "CQ DE" with
                // "DE" editable again. The case-insensitive test is needed because the committed
                // text keeps the case as typed.
                if (!newCommitted.EndsWith(word, StringComparison.OrdinalIgnoreCase)) return false;
                _liveCommitted = newCommitted[..^word.Length];
                string linTrim = _liveLine.TrimEnd(' ');
                // never cut below the already sent part
                if (linTrim.Length - word.Length >= _livePos)
                    _liveLine = linTrim[..^word.Length];
                // The removed word goes back into the field as uncommitted text, without its
                // trailing space.
                LiveSetText(_liveCommitted + newCommitted[(newCommitted.Length - word.Length)..]);
            }
            // The queue is rebuilt from the edited list in the same order.
            _liveQueue.Clear();
            foreach (var x in items) _liveQueue.Enqueue(x);
            LiveSyncMore();                  // queue empty -> unkey the line (PttHeld)
            ShowLiveLine();
            return true;
        }

        // Sending failed or was stopped: drop the queue, mark a gap
        // before the next word, clear the field.
        private void LiveAbort()
        {
            _liveHold = false;
            // Checked before the reset, so the field is left alone when nothing was typed or
            // queued.
            bool any = _liveQueue.Count > 0 || _liveCommitted.Length > 0;   // anything typed or queued
            _liveLine = ""; _livePos = 0; _liveCur = -1;
            _liveQueue.Clear();
            LiveSyncMore();
            _liveClearWhenDone = false;
            _liveGap = true;                 // after an abort a separator before what follows
            if (!any) return;                // nothing committed, nothing to clear in the field
            _liveCommitted = "";
            LiveSetText("");
        }

        // TX keyer busy or preparing a macro send.
        private bool LiveBusy() => _keyer?.Busy == true || _txPreparing;

        /// <summary>
        /// _liveMore is written with Volatile.Write, so the flag is published to code that may read
        /// it off the UI thread; it is true only while live mode is on, not held, and a non-space
        /// item is waiting.
        /// </summary>
        private void LiveSyncMore()
        {
            bool more = LiveOn() && !_liveHold && _liveQueue.Any(x => x != " ");
            Volatile.Write(ref _liveMore, more);
            if (!more && _keyer is LineKeyer lk && lk.PttHeld) lk.ReleasePtt();   // nothing left to send: release a held PTT
        }

        // Send the next queued item once the gap after the previous one has passed;
        // when the queue runs dry, tidy up the pad and the TX line.
        private void LivePump()
        {
            if (!LiveOn())
            {
                // With live mode off, any queued items are dropped.
                if (_liveQueue.Count > 0) _liveQueue.Clear();
                LiveSyncMore();
                return;
            }
            LiveSyncMore();
            // The pump is called again from LiveOnFinished or from later typing, so returning here
            // just waits for that.
            if (LiveBusy() || _liveHold) return;
            double dot = CwSchedule.DotMs(App.Settings.TxWpm);
            // leading space items only mark a word gap before the next item
            while (_liveQueue.Count > 0 && _liveQueue.Peek() == " ") { _liveQueue.Dequeue(); _liveGap = true; }
            if (_liveQueue.Count == 0)
            {
                // queue empty: tidy up the pad and the TX line
                string all = txTx.Text ?? "";
                // the committed part already went out: leave only the uncommitted rest in the pad
                if (_liveCommitted.Length > 0 && all.StartsWith(_liveCommitted, StringComparison.Ordinal))
                { string rest = all[_liveCommitted.Length..]; _liveCommitted = ""; LiveSetText(rest); }
                // clear the TX line after 3 s of idle
                if (_liveLine.Length > 0 && !_liveSending && _liveIdleSince == DateTime.MaxValue)
                    _liveIdleSince = DateTime.UtcNow;
                // The idle time set here is checked on later calls to LivePump, so the line clears
                // only when LivePump runs again more than 3 s later.
                if (_liveLine.Length > 0 && DateTime.UtcNow - _liveIdleSince > TimeSpan.FromSeconds(3))
                {
                    // only when nothing new is typed in the pad:
                    // then TX: goes back to the ready information
                    if ((txTx.Text ?? "").Length == _liveCommitted.Length)
                    {
                        _liveLine = ""; _livePos = 0; _liveCur = -1; ShowTxReady();
                    }
                }
                // Set by LiveEnter; the field is cleared only if nothing new was typed after it.
                if (_liveClearWhenDone)
                {
                    // after Enter: clear the pad once everything went out
                    if ((txTx.Text ?? "") == _liveCommitted)
                    { _liveClearWhenDone = false; _liveCommitted = ""; LiveSetText(""); }
                }
                return;
            }
            // 7 dots before a new word, 3 between characters
            DateTime due = _liveLastEnd.AddMilliseconds((_liveGap ? 7 : 3) * dot);
            // Example: if DotMs returns 60 for the set speed, a new word waits 420 ms and a new
            // character 180 ms after _liveLastEnd.
            if (DateTime.UtcNow < due) return;
            // A single waiting character is held back for LiveLazyS seconds from the first
            // keystroke; once a second non-space item is queued, it goes out at once.
            if (_liveBurstAt is { } b && _liveQueue.Count(x => x != " ") == 1 && DateTime.UtcNow < b.AddSeconds(LiveLazyS))
                return;                                                // a first keystroke waits briefly for more
            _liveBurstAt = null;
            string item = _liveQueue.Dequeue();
            _liveItem = item;                                 // co idzie (do uzupełnienia przerwanego)
            // Set before the send starts, so the flag tells whether anything follows this item.
            Volatile.Write(ref _liveMore, _liveQueue.Any(x => x != " "));   // margines: Hold widzi, że coś jeszcze jest
            // _liveCur marks where this item starts in _liveLine; ShowLiveLine adds the keyer's
            // progress to it.
            int cur = _livePos;               // start of the item in the line: skip spaces after the sent part
            while (cur < _liveLine.Length && _liveLine[cur] == ' ') cur++;
            _liveCur = cur;
            // _liveJoin keeps whether this item follows a word gap; _liveGap is then reset for the
            // item after.
            _liveJoin = _liveGap ? " " : "";
            _liveGap = false;
            _liveSending = true;
            // quick is true when the last successful send ended less than 15 s ago; it is passed
            // on to TxSend.
            bool quick = (DateTime.UtcNow - _liveLastOk).TotalSeconds < 15;  // last successful send less than 15 s ago
            string src = App.Settings.TxLiveChars ? "pisanie: znaki (możliwy rozjazd wyrazów)" : "pisanie: wyrazy";
            // Not awaited: the pump returns at once, and the end of the send comes back through
            // LiveOnFinished.
            _ = LiveSend(item, src, quick);
        }

        private async Task LiveSend(string item, string src, bool quick)
        {
            // On failure the queue, the committed text and the Enter request are dropped, and
            // _liveMore is refreshed so a hold is no longer possible.
            if (!await TxSend(item, false, src, quick)) { _liveSending = false; _liveQueue.Clear(); LiveSyncMore(); _liveCommitted = ""; _liveClearWhenDone = false; return; }   // a failed send clears the queue and unlocks Hold
            _liveLastOk = DateTime.UtcNow;
        }

        // End of a send: advance the sent position in the line and move on to the next item
        private void LiveOnFinished(string why)
        {
            // Ends that come when no live item is being sent are ignored.
            if (!_liveSending) return;
            _liveSending = false;
            _liveLastEnd = DateTime.UtcNow;
            if (why != null && _liveHold)
            {
                // ESC pause: what was sent stays committed, the rest returns to the queue head
                // (so the backspace logic still finds it)
                int off = Math.Clamp(_txSent + 1, 0, _liveItem.Length);   // characters already sent in TX:
                string rest = _liveItem[off..];
                if (_liveCur >= 0) _livePos = Math.Min(_liveLine.Length, _liveCur + off);
                _liveCur = -1;
                if (rest.Length > 0)
                {
                    var q2 = _liveQueue.ToList(); q2.Insert(0, rest);
                    _liveQueue.Clear(); foreach (var x2 in q2) _liveQueue.Enqueue(x2);
                    _liveGap = false;                // no extra gap before the remainder
                }
                ShowLiveLine();
                return;
            }
            // Any other reason for the end drops the queue and clears the field through LiveAbort.
            if (why != null) { LiveAbort(); return; } // failure or stop: clear, mark a gap
            // The sent position moves past the item by the length of _txSending, capped at the
            // line length.
            if (_liveCur >= 0) _livePos = Math.Min(_liveLine.Length, _liveCur + _txSending.Length);
            _liveCur = -1;
            LiveTrim();
            ShowLiveLine();
            if (_liveQueue.Count == 0) _liveIdleSince = DateTime.UtcNow;   // idle from now: the TX line clears after 3 s
            LivePump();
        }

        // Trim the displayed and memorized TX line from the beginning when it is too long for a panel.
        // It must never cut more than the already sent fragment: otherwise pacing and status are wrong.
        private void LiveTrim()
        {
            // Cuts whole leading words up to the first space. Example: "CQ CQ DE" with 6
            // characters sent loses "CQ " and the sent position drops from 6 to 3. It stops when
            // the first word is not fully sent or there is no space.
            while (_liveLine.Length > LiveLineMax)
            {
                int k = _liveLine.IndexOf(' ');
                int cut = k < 0 ? -1 : k + 1;
                if (cut <= 0) break;
                if (cut > _livePos) break;   // safety limit: never strip more than the already sent fragment
                _liveLine = _liveLine[cut..];
                _livePos -= cut; if (_liveCur >= 0) _liveCur -= cut;
            }
        }

        // TX: line: the sent part bright, the rest dim; notices for a pause and for an overflow.
        private bool ShowLiveLine()
        {
            if (_liveLine.Length == 0) return false;
            // While an item is sending, the bright part reaches the keyer's progress within that
            // item, never below _livePos and never past the line end.
            int cur = _liveCur >= 0 ? Math.Clamp(_liveCur + _txSent + 1, _livePos, _liveLine.Length) : _livePos;
            tbTxInfo.Text = null;
            tbTxInfo.Foreground = TxDim;
            // The info field moves from its idle place once, on the first live update.
            if (_txInfoIdle) { _txInfoIdle = false; PlaceTxInfo(); }
            btnTxFix.IsVisible = false;
            tbTxInfo.Inlines ??= [];
            tbTxInfo.Inlines.Clear();
            tbTxInfo.Inlines.Add(new Avalonia.Controls.Documents.Run("TX: ") { Foreground = TxRed });
            string before = _liveLine[..cur], after = _liveLine[cur..];
            // The sent part shows only its last 15 characters after an ellipsis; the unsent part
            // shows its first 44 characters and then an ellipsis.
            if (before.Length > 16) before = "…" + before[^15..];
            if (after.Length > 45) after = after[..44] + "…";
            tbTxInfo.Inlines.Add(new Avalonia.Controls.Documents.Run(before) { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold });
            tbTxInfo.Inlines.Add(new Avalonia.Controls.Documents.Run(after) { Foreground = TxDim });
            if (_liveHold)
                tbTxInfo.Inlines.Add(new Avalonia.Controls.Documents.Run("   " + T("txLiveHold", "WSTRZYMANE: dowolny klawisz wznawia, ESC jeszcze raz kasuje kolejkę")) { Foreground = TxRed });
            // The overflow notice shows for 4 s after LiveCommit cut a segment.
            if (DateTime.UtcNow < _liveOverflowUntil)
                tbTxInfo.Inlines.Add(new Avalonia.Controls.Documents.Run("  " + T("txLiveTooMuch", "za dużo naraz (kolejka do 250 znaków)")) { Foreground = TxRed });
            return true;
        }

        // Receiver lock while TX is running (run in progress, playlist, F-keys).
        private static string TxLockConfig()
        {
            var s = App.Settings;
            // With Hamlib rig control on, the host and port are added after a "|" to the program
            // name sent as the lock's configuration.
            return s.RigEnabled && s.RigBackend == RigBackend.Hamlib ? $"CW Dekoder|{s.RigHost}:{s.RigPort}" : "CW Dekoder";
        }

        private static void TxLockSend(bool on)
        {
            var s = App.Settings;
            foreach (var t in s.LogTargets.Where(t => t.Enabled && t.Protocol == LogProtocol.Wsjtx))
            {
                // Each target is tried on its own: a failing send is logged and the loop goes on
                // to the next target.
                try { WsjtxUdp.SendTxStatus(t.Host, t.Port, on, TxLockConfig(), s.MyCall, s.MyGrid); }
                catch (Exception ex) { AppLog.Add(DalvoBexName, "blokada TX (" + (on ? "start" : "koniec") + "): " + ex.Message); }
            }
        }

        // While the keyer sends (other than over TCI) the rig is not retuned.
        private bool TxBlocksRig()
        {
            // Returns false, letting the retune go ahead, when the keyer is idle or sending goes
            // over TCI; otherwise it shows a notice and logs the refusal.
            if (_keyer?.Busy != true || App.Settings.TxBackend == TxBackend.Tci) return false;
            tbHealth.Text = T("txNoTune", "trwa nadawanie — radio nie jest przestrajane (zmień po zakończeniu)");
            AppLog.Add("strojenie", "odmowa: trwa nadawanie");
            return true;
        }

        /// <summary>
        /// Sends the start status once per lock; later calls only restart the timer. TCI sending
        /// never takes the lock.
        /// </summary>
        private void TxLockBegin()
        {
            if (App.Settings.TxBackend == TxBackend.Tci) return;
            if (!_txLockSent) TxLockSend(true);
            _txLockSent = true; _txLockIdle = null;
            // A 500 ms timer keeps the lock alive while sending goes on and ends it afterwards.
            _txLockTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, (_, _) =>
            {
                if (!_txLockSent) { _txLockTimer?.Stop(); return; }
                if (TxStillGoing()) { _txLockIdle = null; Heartbeat(); return; }
                // live typing: keep the lock for 2 s after the last keystroke or send
                if (App.Settings.TxLive && DateTime.UtcNow - (_tapeTyped > _tapeLastEnd ? _tapeTyped : _tapeLastEnd) < TimeSpan.FromSeconds(2))
                { Heartbeat(); return; }
                TxLockEnd(now: true);
            });
            _txLockTimer.Start();
        }

        // Repeat the lock status at most about once a second
        private void Heartbeat()
        {
            // The 500 ms timer calls this on every tick, so with the 0.9 s threshold the status
            // goes out about every second tick.
            if (_txLockBeat is { } b && DateTime.UtcNow - b < TimeSpan.FromSeconds(0.9)) return;
            _txLockBeat = DateTime.UtcNow;
            TxLockSend(true);
        }

        // Anything still being sent or waiting to be sent
        private bool TxStillGoing() =>
            _keyer?.Busy == true
            || _tapeSending
            || (_tapeRun && Ed.Trim().Length > 0)
            || _liveSending || _liveQueue.Any(x => x != " ");

        // Release the receive lock; without now only a no longer needed timer is stopped.
        private void TxLockEnd(bool now = false)
        {
            // Without an active lock only the timer is stopped; with one, a call without now does
            // nothing and the timer ends the lock later.
            if (!_txLockSent) { _txLockTimer?.Stop(); return; }
            if (!now) return;
            _txLockTimer?.Stop(); _txLockSent = false; _txLockIdle = null;
            TxLockSend(false);
        }

        private void SetTxMacroListOnTx(bool on)
        {
            // Save errors are ignored; the new value is still set in memory.
            App.Settings.TxMacroListOnTx = on;   // zapis od razu: kolejność parametrów przy wyjściu niepewna
            try { App.Settings.Save(); } catch { }
        }

        private void SetTxShowFKeys(bool on)
        {
            App.Settings.TxShowFKeys = on;
            ugTxMacros.IsVisible = on;
            // The field layout is placed again because showing or hiding the F-key row changes the
            // room below the TX field.
            PlaceTxInfo(); // pole pod textboxem TX kończy się przy dolnej krawędzi
            try { App.Settings.Save(); } catch { }
        }
    }
}
