/*
 * Sends typed text and macros in Morse and ties each transmission into the receive side of the
 * window. A keypress or call expands the text with the panel and settings values and, for Hamlib
 * setups, checks on a background thread that the radio is ready. It then gets a keyer that is
 * cached under a signature of its settings and starts sending. The keyer's Started, Progress and
 * Finished events are posted to the UI thread, where they mute the decoder, feed the sidetone,
 * check the radio really transmits, and trim and log the transmission. Shared fields carry state
 * across these steps: _txPreparing and _txCancelPrep cover the await gap before sending, _txGen
 * marks each new transmission, and _txNotes and _txLog hold the transcript notes and the timeline.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Audio;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Tx;
namespace CwDecoder.App;

public partial class MainWindow
{
    // —— Klawisze nadawania: Esc przerywa, F1–F12 nadają makra ——
    private void OnTxKey(object? sender, KeyEventArgs e)
    {
        // Tryb na żywo: Esc przerywa, Backspace cofa, inny klawisz wznawia nadawanie.
        if (_liveHold)
        {
            // While live sending is held, this branch takes every key, so the shortcut, Esc and
            // macro handling below never runs in that mode.
            if (e.Key == Key.Escape)
            {
                LiveAbort();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Back)
            {
                LiveBackspace();
                e.Handled = true;
                return;
            }
            // Same modyfikatory (Shift, Ctrl, Alt, Win, CapsLock) NIE kończą nadawania.
            if (e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin
                or Key.CapsLock or Key.System)
                return;
            // Każdy inny klawisz = dalsze nadawanie.
            LiveResume();
            _liveSwallowUntil = DateTime.UtcNow.AddMilliseconds(300);
            e.Handled = true;
            return;
        }
        // TxShortcut gets the first chance at the key; if it reports handling it, nothing else
        // here runs.
        if (TxShortcut(e)) { e.Handled = true; return; }

        // <Esc> podczas nadawania = PRZERWIJ.
        if (e.Key == Key.Escape && (TxBusy || _tapeRun
            || (bdTx.IsVisible && Ed.Length > 0)))
        {
            // Esc aborts through TapeStop in every one of these cases: keyer busy, tape running,
            // or the send panel visible with text in Ed.
            TapeStop();
            e.Handled = true;
            return;
        }
        // Function keys send macros only when the send panel is visible or a macro list is open.
        if (!bdTx.IsVisible && _macroList is null) return;
        // Any held modifier (for example Shift+F3) leaves the key to other handlers.
        if (e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key is < Key.F1 or > Key.F12)   // F1–F12 = makra
        {
            return;
        }
        // F1 to F12 are consecutive key values, so F1 gives index 0 and F12 gives 11 into
        // TxMacroTexts.
        int i = e.Key - Key.F1;
        if (i < TxMacros.Count)
        {
            TapeMacro(App.Settings.TxMacroTexts[i]);
            e.Handled = true;
        }
    }

    // —— Nadawanie CW: makro → tekst → klucz (+PTT) ——
    private CwDecoder.Core.Tx.MacroContext TxContext()
    {
        // Takes a snapshot of the panel and settings for macro expansion. Own call and grid typed
        // in the panel win over the settings only when non-empty. Cut is ContestCut only with
        // contest mode on, else 0, and FreqHz is 0 with no rig.
        var s = App.Settings;
        return new CwDecoder.Core.Tx.MacroContext
        {
            HisCall = txCall.Text ?? "",
            HisName = txName.Text ?? "",
            RstSent = txRstSent.Text ?? "",
            RstRcvd = txRstRcvd.Text ?? "",
            MyCall = (txMyCall.Text ?? "").Length > 0 ? txMyCall.Text! : s.MyCall,
            MyGrid = (txMyGrid.Text ?? "").Length > 0 ? txMyGrid.Text! : s.MyGrid,
            MyName = s.TxMyName, MyQth = s.TxMyQth, MyRig = s.TxMyRig,
            MyAntenna = s.TxMyAntenna, MyPower = s.TxMyPower, MyCountry = s.TxMyCountry,
            MyAddInfo = s.TxMyAddInfo,
            FreqHz = _rig?.FreqHz ?? 0,
            Utc = DateTime.UtcNow,
            StxString = txStx.Text ?? "", SrxString = txSrx.Text ?? "",
            Cut = s.ContestOn ? s.ContestCut : 0
        };
    }

    // Nadaje tekst (makro albo wszystko wpisane w pole) przez wybrany nadajnik. false = odmowa.
    private async Task<bool> TxSend(string macro, bool fromMacro, string? source = null, bool quick = false,
        int? wpmOverride = null, bool even = false)
    {
        // Refuses while the keyer is busy or while another TxSend is still awaiting the radio
        // check, so two sends never overlap.
        if ((_keyer?.Busy ?? false) || _txPreparing)
        {
            TxInfo(T("txBusy", "Trwa nadawanie — poczekaj albo ESC."), false);
            return false;
        }
        // Expand returns the final text plus the name of the first field a macro needed but found
        // empty.
        var r = TxMacros.Expand(macro, TxContext());
        if (r.Missing is { } miss)
        {
            // Maps the missing field to the control to highlight; any name not listed, such as the
            // received report, falls to the RST R field.
            var (ctl, msg) = miss switch
            {
                "HisCall" => ((Control)txCall, T("txNoHisCall", "Uzupełnij znak rozmówcy (panel po prawej) — makro go używa (!).")),
                "MyCall" => ((Control)txMyCall, T("txNoMyCall", "Uzupełnij swój znak (panel po prawej) — makro go używa (*).")),
                "RstSent" => ((Control)txRstSent, T("txNoRstSent", "Uzupełnij raport wysłany (RST S).")),
                "Stx" => ((Control)txStx, T("txNoStx", "Uzupełnij „Wysł.” — makro wysyła naszą wymianę (<STX_STRING>).")),
                "Srx" => ((Control)txSrx, T("txNoSrx", "Uzupełnij „Odebr.” — makro używa odebranej wymiany (<SRX_STRING>).")),
                _ => ((Control)txRstRcvd, T("txNoRstRcvd", "Uzupełnij raport odebrany (RST R)."))
            };
            TxInfo(msg, true);
            Flash(ctl);
            return false;
        }
        // Expansion can leave nothing sendable, because only letters, digits and . , ? / = + - can
        // be keyed.
        if (r.Text.Length == 0)
        {
            TxInfo(T("txEmpty", "Nic do nadania — tylko litery, cyfry i znaki . , ? / = + -"), false);
            return false;
        }

        // Set before the first await so a second call during the radio check is refused at the
        // top. The cancel flag is cleared so an earlier Esc does not cancel this send. The finally
        // below resets _txPreparing on every exit.
        _txPreparing = true;
        _txCancelPrep = false;
        try
        {
            // Najpierw sprawdź gotowość radia i dopiero potem otwieraj port klucza:
            // w razie braku gotowości radio nie tknie klucza.
            bool hl = UsesHamlib() && !quick;
            // A quick send skips the readiness check. Otherwise TxNotReady queries the radio
            // through HamlibKeyer on a pool thread, keeping the UI responsive.
            if (hl) TxInfo(T("txChecking", "Sprawdzam radio…"), false);
            string? why = hl ? await Task.Run(TxNotReady) : null;
            // TxStop may have run during the await; stopping here means the key port is never
            // opened.
            if (_txCancelPrep)
            {
                TxInfo(T("txStopped", "Nadawanie przerwane:") + " " + App.Tc("przerwane"), false);
                return false;
            }
            if (why is not null)
            {
                // _txFix, set by TxNotReady, is passed as the button action that can put the radio
                // right.
                TxInfo(why, true, _txFix);
                return false;
            }
            string? keyErr;
            var k = EnsureKeyer(out keyErr);
            if (k is null)
            {
                TxInfo(T("txNoKeyer", "Nadawanie niedostępne:") + " " + App.Tc(keyErr!), true);
                return false;
            }
            // The sidetone must exist before Send, because the keyer's Key event drives it from
            // the first element.
            StartSidetone();
            var text = r.Text;
            // An explicit speed overrides the configured TxWpm.
            int wpm = wpmOverride ?? App.Settings.TxWpm;
            switch (k)
            {
                // Only line and WinKeyer keyers take ForceEven; other keyers ignore the even flag.
                case LineKeyer lk: lk.ForceEven = even; break;
                case WinKeyerKeyer wk: wk.ForceEven = even; break;
            }
            // Hamlib i WinKeyer: Send czeka na odpowiedzi radia/klucza, więc idzie w tle.
            bool async = k is HamlibKeyer || k is WinKeyerKeyer;
            bool sent;
            string? why2;
            // Hamlib and WinKeyer sends run on the pool; the line keyer's Send is called directly
            // on the UI thread.
            if (async)
            {
                (sent, why2) = await Task.Run(() => { var ok = k.Send(text, wpm, out var w2); return (ok, w2); });
            }
            else
                sent = k.Send(text, wpm, out why2);
            // A failed send stops the sidetone. A pending cancel or the "przerwane" reason is
            // shown as a plain stop, and anything else as an error.
            if (!sent)
            {
                StopSidetone();
                if (_txCancelPrep || why2 == "przerwane")
                    TxInfo(T("txStopped", "Nadawanie przerwane:") + " " + App.Tc("przerwane"), false);
                else
                    TxInfo(App.Tc(why2!), true);
                return false;
            }
            // If Esc arrived while Send was starting, the keyer is stopped, but true is returned
            // because the send was accepted.
            if (_txCancelPrep) { TxStop(); return true; }
        }
        finally { _txPreparing = false; }
        AppLog.Add("nadawanie", $"{(fromMacro ? "makro" : "tekst")}: {r.Text} ({App.Settings.TxWpm} WPM, {App.Settings.TxBackend})");
        // Oś czasu dla analizatora: jeden wpis na nadanie, z UTC startu.
        if (App.Settings.TxBackend != TxBackend.None)
        {
            // One timeline entry per send, not for NoKeyLines. TDec places the start in decoder
            // audio time, for example 480000 samples at 48000 Hz gives 10.0 s.
            _txCur = new TxEvent
            {
                Utc = DateTime.UtcNow, Text = r.Text,
                Wpm = wpmOverride ?? App.Settings.TxWpm,
                FreqHz = _rig?.FreqHz, Mode = _rig?.Mode,
                Keyer = App.Settings.TxBackend.ToString(),
                TDec = (double)Interlocked.Read(ref _samplesIn) / _srcFs,
                Source = !fromMacro ? source ?? "pole tekstu" : "makro"
            };
            _txLog.Add(_txCur);
            // The timeline keeps at most 500 entries, dropping the oldest.
            if (_txLog.Count > 500)
                _txLog.RemoveAt(0);
        }
        return true;
    }

    /// <summary>
    /// True for the Hamlib backend, or for a serial-line or WinKeyer keyer when rig control is on
    /// and uses Hamlib.
    /// </summary>
    private static bool UsesHamlib()
    {
        var s = App.Settings;
        return s.TxBackend == TxBackend.Hamlib
            || ((s.TxBackend == TxBackend.Serial || s.TxBackend == TxBackend.WinKeyer)
                && s.RigEnabled && s.RigBackend == RigBackend.Hamlib);
    }

    // Uzasadnienie blokady (null = wszystko gotowe).
    private string? TxNotReady()
    {
        // Runs on a pool thread from TxSend and returns a message, or null when sending may go
        // ahead.
        var s = App.Settings;
        if (!UsesHamlib()) return null;
        // PTT must come from the radio itself with the Hamlib backend, or with a serial keyer that
        // has no PTT line.
        bool wantsPtt = s.TxBackend == TxBackend.Hamlib || (s.TxBackend == TxBackend.Serial && s.TxPttLine == KeyLine.None);
        // Cleared first so a fix from an earlier check never shows with a new result.
        _txFix = null;
        string host = s.RigHost; int port = s.RigPort;               // lokalnie — bez dostępu z wątku w tle
        // NotReady yields a reason code and detail, or null; the second argument is true only for
        // the Hamlib backend.
        var nr = new HamlibKeyer(host, port).NotReady(wantsPtt, s.TxBackend == TxBackend.Hamlib);
        if (nr is not null)
        {
            var (reason, detail) = nr.Value;
            switch (reason)
            {
                // For "mode", detail holds the current mode. The fix closure switches the radio to
                // CW with the captured host and port, and returns null on success or an error
                // text.
                case "mode":
                    _txFix = (T("txFixCw", "Przełącz radio na CW"), () =>
                    {
                        var r = RigTuner.SetMode(host, port, "CW");
                        return r.Ok ? null : App.Tc(r.Message);
                    });
                    return string.Format(T("txNotCw2", "Radio nie przejdzie na nadawanie CW: jest w trybie {0}."), detail);
                // For "bkin", the fix asks a fresh HamlibKeyer to enable break-in and returns a
                // message if the radio refuses.
                case "bkin":
                    _txFix = (T("txFixBkin", "Włącz w radiu"), () =>
                        new HamlibKeyer(host, port).EnableBreakIn()
                            ? null : T("txFixBkinFail", "radio nie przyjęło — włącz BK-IN w radiu ręcznie"));
                    return T("txNoBkin2", "Radio nie przejdzie na nadawanie: ma wyłączone nadawanie z klucza (BK-IN). Kliknij „Włącz w radiu” — program włączy je za Ciebie.");
            }
        }
        // Any reason not handled above counts as ready.
        return null;
    }

    /// <summary>
    /// Only text boxes are flashed: red border and focus for 2 s, then the earlier brush is
    /// restored.
    /// </summary>
    private static void Flash(Control c)
    {
        if (c is not TextBox tb)
        {
            return;
        }
        var old = tb.BorderBrush;
        tb.BorderBrush = TxRed;
        tb.Focus();
        DispatcherTimer.RunOnce(() => { tb.BorderBrush = old; }, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Builds a string from every setting the chosen keyer is built from, prefixed by a backend
    /// letter. A changed value gives a new signature and EnsureKeyer rebuilds. For example,
    /// changing TxLeadMs alters only the S form, so only serial keyers are rebuilt.
    /// </summary>
    private string KeyerSig()
    {
        var s = App.Settings;
        return s.TxBackend == TxBackend.None
            ? $"N|{s.TxHand}|{s.TxMaxS}"
            : s.TxBackend == TxBackend.Hamlib
            ? $"H|{s.RigHost}|{s.RigPort}|{s.TxMaxS}"
            : s.TxBackend == TxBackend.WinKeyer
            ? $"W|{s.TxWkPort}|{s.TxMaxS}|{s.TxWkOwn}|{s.TxHand}"
            : $"S|{s.TxPort}|{s.TxKeyLine}|{s.TxPttLine}|{s.TxLeadMs}|{s.TxTailMs}|{s.TxHand}|{s.TxMaxS}";
    }

    // Tworzy (albo zwraca) klucz dla bieżących ustawień; przy błędzie zwraca null i powód.
    private ICwKeyer? EnsureKeyer(out string? why)
    {
        why = null;
        var s = App.Settings;
        string sig = KeyerSig();
        // An unchanged signature reuses the open keyer and its event handlers.
        if (_keyer is not null && sig == _keyerSig)
            return _keyer;
        DisposeKeyer();   // synchronicznie: port musi być zwolniony, zanim otworzymy go ponownie
        try
        {
            // The keyer with no key lines gets a fixed 150 and 0 in the places where the serial
            // keyer takes TxLeadMs and TxTailMs.
            if (s.TxBackend == TxBackend.None)
                _keyer = new LineKeyer(new NoKeyLines(),
                    150, 0, s.TxHand, s.TxMaxS);
            else if (s.TxBackend == TxBackend.Hamlib)
                _keyer = new HamlibKeyer(s.RigHost, s.RigPort, s.TxMaxS);
            else if (s.TxBackend == TxBackend.WinKeyer)
            {
                // With no port chosen, null is returned and _keyer stays null after DisposeKeyer,
                // so the next call tries again.
                if (string.IsNullOrWhiteSpace(s.TxWkPort))
                {
                    why = T("txNoWkPort", "nie wybrano portu WinKeyera (Ustawienia → Nadawanie)");
                    return null;
                }
                // Hand goes to the WinKeyer only when TxWkOwn is set, otherwise 0.
                _keyer = new WinKeyerKeyer(new SerialWinKeyerPort(s.TxWkPort.Trim()), s.TxMaxS)
                {
                    AskOwn = s.TxWkOwn,
                    Hand = s.TxWkOwn ? s.TxHand : 0
                };
            }
            else
            {
                if (string.IsNullOrWhiteSpace(s.TxPort))
                {
                    why = T("txNoPort", "nie wybrano portu COM (Ustawienia → Nadawanie)");
                    return null;
                }
                // HoldPtt reads _liveMore with Volatile so the keyer sees the latest live-sending
                // state.
                _keyer = new LineKeyer(new SerialKeyLines(s.TxPort.Trim(),
                    s.TxKeyLine, s.TxPttLine), s.TxLeadMs, s.TxTailMs, s.TxHand, s.TxMaxS)
                {
                    // PTT trzymane, dopóki nadawanie na żywo ma ciąg dalszy.
                    HoldPtt = () => System.Threading.Volatile.Read(ref _liveMore),

                };
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied is reported as a busy port, naming the trimmed port of the WinKeyer or
            // serial backend.
            why = string.Format(T("txPortBusy", "port {0} jest zajęty przez inny program (np. rigctld albo OmniRig) — to zwykle port CAT radia. Wybierz port klucza."), (s.TxBackend == TxBackend.WinKeyer ? s.TxWkPort : s.TxPort).Trim());
            AppLog.Add("nadawanie", "keyer: " + ex.Message);
            return null;
        }
        catch (Exception e)
        {
            why = e.Message;
            AppLog.Add("nadawanie", "keyer: " + e.Message);
            return null;
        }
        // The signature is stored only after a successful build, so a failed build is retried on
        // the next send.
        _keyerSig = sig;
        // Each handler captures this keyer and compares it with _keyer, so events from a replaced
        // keyer cannot drive the current window state.
        var kb = _keyer;
        kb.Started += t => Dispatcher.UIThread.Post(() => { if (ReferenceEquals(kb, _keyer)) OnTxStarted(t); });
        kb.Progress += i => Dispatcher.UIThread.Post(() => { if (ReferenceEquals(kb, _keyer)) { _txSent = i; ShowTxProgress(); } });
        // Timing is logged only for a line keyer that actually switched. For the current keyer,
        // OnTxFinished runs only if it has not started again. For a replaced keyer, cleanup runs
        // only when the current one is idle.
        kb.Finished += w => Dispatcher.UIThread.Post(() =>
        {
            if (kb is LineKeyer lk && lk.LastTiming is { Switches: > 0 } tm)
            {
                AppLog.Add("nadawanie", "klucz: " + tm);
            }   // tylko jak klucz coś nadawał
            if (ReferenceEquals(kb, _keyer))
            {
                if (!kb.Busy)
                    OnTxFinished(w);
            }
            else if (_keyer?.Busy != true) // spóźnione zakończenie starego klucza — posprzątaj teraz
                OnStaleTxFinished();
        });
        // Not posted: the sidetone follows key changes on the raising thread with no dispatcher
        // delay. _sidetone is read once because StopSidetone can null it meanwhile.
        kb.Key += on =>
        {
            if (!ReferenceEquals(kb, _keyer)) return;   // przeterminowane TX
            var st = _sidetone;
            if (st is not null) st.Key = on;
            _txKeyTap?.Invoke(on);
        };
        return _keyer;
    }

    // Zamyka kluczera. Hamlibowy Dispose może czekać parę sekund na odpowiedź rigctld —
    // wtedy robimy to w tle, żeby zmiana Ustawień czy nowe nadanie nie zatrzymywały UI.
    private void DisposeKeyer(bool wait = false)
    {
        // The fields are cleared first so no signature matches a disposed keyer. Hamlib disposal
        // moves to the pool unless wait is set, and errors from Dispose are ignored.
        var old = _keyer;
        _keyer = null;
        _keyerSig = "";
        if (old is HamlibKeyer && !wait)
            Task.Run(() => { try { old.Dispose(); } catch { } });
        else
            try { old?.Dispose(); } catch { }
    }

    /// <summary>
    /// Safe to call before a keyer exists: during preparation it only sets the flag that TxSend
    /// checks after its await.
    /// </summary>
    private void TxStop()
    {
        // Podczas przygotowania klucza jeszcze nie ma — anulowanie zapamiętujemy, TxSend je sprawdzi.
        if (_txPreparing) _txCancelPrep = true;
        var kb = _keyer;
        // A Hamlib stop runs on the pool; other keyers stop at once. Errors are ignored in both
        // cases.
        if (kb is HamlibKeyer) Task.Run(() => { try { kb.Stop(); } catch { } });
        else try { kb?.Stop(); } catch { }
    }

    // —— Główny wątek: blokada panelu, podgląd, wyciszenie odbioru ——
    private void OnTxStarted(string text)
    {
        // Runs on the UI thread from the Started event. The generation bump makes any running
        // VerifyOnAir loop for an earlier send give up.
        TxLockBegin();
        Interlocked.Increment(ref _txGen);
        _txSending = text;
        // -1 means nothing sent yet; OnTxFinished keeps _txSent + 1 characters, so an abort now
        // keeps none.
        _txSent = -1;
        // Receive audio is muted during sending except with NoKeyLines.
        bool suppress = App.Settings.TxBackend != TxBackend.None;
        _txMuted = suppress;
        if (_engine is not null) _engine.Mute = suppress;
        double t = (DateTime.UtcNow - _sessionStartUtc).TotalSeconds;
        // Live sending appends to the last note and moves its due time on. Tape sending adds no
        // note. Otherwise a new note falls due CommitDelayS + 1 s later, for example 4 s with a
        // delay of 3.
        if (_liveSending && _txNotes.Count > 0)
        {
            var (due, t0, txt) = _txNotes[^1];
            _txNotes[^1] = (DateTime.UtcNow.AddSeconds(App.Settings.CommitDelayS + 1),
                t0, txt + _liveJoin + text);
        }
        else if (!_tapeSending)
            _txNotes.Add((DateTime.UtcNow.AddSeconds(App.Settings.CommitDelayS + 1), t, text));
        ShowTxState(true);
        ShowTxProgress();
        VerifyOnAir();
    }

    // —— Podsłuch nadawania: sidetone CW z klucza ——
    private static bool WantsTxMonitor()
    {
        // The monitor is wanted when TX display is on and the monitor is unmuted, and either there
        // are no key lines or sidetone is enabled.
        var s = App.Settings;
        return s.TxShow && !s.MonitorMuted
            && (s.TxBackend == TxBackend.None || s.TxSidetone);
    }

    // Głośnik budujemy w tle, żeby otwieranie urządzenia audio nie blokowało interfejsu;
    // awaria dostaje komunikat.
    private void EnsureTxMonitorInBackground()
    {
        // Building the audio device on the pool can race with another build or window close. The
        // result is kept only if no monitor exists yet and the window stays open, else it is
        // disposed.
        if (_monitor is not null) return;
        float vol = (float)App.Settings.MonitorVolume;
        Task.Run(() => new AudioMonitor { Volume = vol })
            .ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                if (t.IsFaulted)
                {
                    TxInfo(T("noSpeaker", "brak głośnika") + ": " + t.Exception?.GetBaseException().Message,
                        true);
                }
                else if (_monitor is not null || _closing)
                {
                    t.Result.Dispose(); // już jest inny albo okno się zamyka
                }
                else
                {
                    _monitor = t.Result;
                    // Volume and mute are read again, since the settings may have changed while
                    // the device opened.
                    _monitor.Volume = (float)App.Settings.MonitorVolume;
                    _monitor.Muted = App.Settings.MonitorMuted;
                }
            }));
    }

    // Synchroniczna wersja startu.
    private bool EnsureTxMonitor()
    {
        // A missing audio device is reported but returns false, so sending still goes on without
        // sidetone.
        if (_monitor is not null) return true;
        try
        {
            _monitor = new AudioMonitor
            {
                Volume = (float)App.Settings.MonitorVolume,
                Muted = App.Settings.MonitorMuted
            };
            return true;
        }
        catch (Exception e) // brak urządzenia audio — nie blokuj nadawania
        {
            TxInfo(T("noSpeaker", "brak głośnika") + ": " + e.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Any earlier sidetone is stopped first. NoKeyLines always gets sidetone unless muted, and
    /// other backends only with TxSidetone on. Pitch defaults to 600 Hz when CwPitchHz is not
    /// positive.
    /// </summary>
    private void StartSidetone()
    {
        var s = App.Settings;
        _sidetone?.Stop();
        _sidetone = null;
        if (s.MonitorMuted || (s.TxBackend != TxBackend.None && !s.TxSidetone) || !EnsureTxMonitor())
        {
            return;
        }

        var mon = _monitor;
        if (mon is null)
        {
            return;
        }

        AppLog.Debug("[nadawanie] podsłuch start");
        var st = new TxSidetone(s.CwPitchHz > 0 ? s.CwPitchHz : 600,
                                (x, fs) => mon.Push(x, fs));
        _sidetone = st;
        st.Start();
    }

    // Sprawdza, czy radio rzeczywiście nadaje: jeśli przez 7 odczytów co 200 ms nie nadaje,
    // przerywa nadawanie, zapisuje log i zgłasza to przy końcu nadania.
    private void VerifyOnAir()
    {
        // Captures the keyer and generation, waits 250 ms plus the serial lead, then reads TX
        // state up to 7 times 200 ms apart. Only seven definite false readings abort; true or
        // unknown ends the check. With a 50 ms lead the reads fall from 300 to 1500 ms.
        var s = App.Settings;
        if (!UsesHamlib() || !s.TxAirCheck) return;
        string host = s.RigHost;
        int port = s.RigPort;
        // Przy linii COM PTT wyprzedza klucz o LeadMs — doliczamy to do oczekiwania.
        int wait = s.TxBackend == TxBackend.Serial ? s.TxLeadMs : 0;
        var k = _keyer;
        int gen = Volatile.Read(ref _txGen);
        _txNoAir = false;
        Task.Run(() =>
        {
            var rk = new HamlibKeyer(host, port);
            Thread.Sleep(250 + wait);
            for (int i = 0; i < 7; i++)
            {
                if (k?.Busy != true || !ReferenceEquals(k, _keyer) || Volatile.Read(ref _txGen) != gen)
                    return;
                if (rk.IsTransmitting() != false)
                {
                    return;
                }
                Thread.Sleep(200);
            }
            if (Volatile.Read(ref _txGen) != gen)
                return; // tymczasem zaczęło się inne nadanie
            AppLog.Add("nadawanie", "radio nie przeszło na nadawanie (stan „t” = 0 przez 7 odczytów) — przerywam; BK-IN: " + rk.BreakInState());
            // Set before posting the stop so OnTxFinished reports no-air instead of a plain abort.
            _txNoAir = true;
            // Checked again on the UI thread, since a new keyer or send may have started
            // meanwhile.
            Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_keyer, k) && _txGen == gen) TxStop(); });
        });
    }

    /// <summary>
    /// Undoes what OnTxStarted did for a replaced keyer: lock, state display, mute and sidetone.
    /// </summary>
    private void OnStaleTxFinished()   // przeterminowane nadawanie: dźwięk i okno muszą po nim sprzątnąć
    {
        TxLockEnd(false);
        ShowTxState(false);
        _txMuted = false;
        if (_engine is not null) _engine.Mute = false;
        StopSidetone();
    }

    private void StopSidetone()
    {
        _sidetone?.Stop();
        _sidetone = null;
    }

    private void OnTxFinished(string? why)
    {
        // "przerwane" marks a user abort, which ends the lock differently and shows no error.
        bool userAbort = why == "przerwane";
        TxLockEnd(userAbort);
        AppLog.Debug($"[nadawanie] koniec TX ({why ?? "zwykły"}), keyer zajęty {_keyer?.Busy}");
        // Oś czasu dla tego nadania: ile faktycznie poszło w eter (częściowe przy przerwaniu).
        if (_txCur is { } ev)
        {
            _txCur = null;
            if (why is not null)
            {
                // Keeps only what was keyed. For example, text "CQ TEST" with _txSent 2 keeps "CQ
                // ", trimmed to "CQ".
                ev.Text = ev.Text.Substring(0, Math.Clamp(_txSent + 1, 0, ev.Text.Length)).TrimEnd();
                ev.Aborted = true;
            }
            // Entries that never reached air, or were cut before any character, leave the
            // timeline.
            if (_txNoAir || ev.Text.Length == 0) _txLog.Remove(ev); // nie poszło w eter albo przerwane zaraz po starcie
            else { ev.TDecEnd = (double)Interlocked.Read(ref _samplesIn) / _srcFs; ev.Done = true; }
        }
        ShowTxState(false);
        StopSidetone();
        var s = App.Settings;
        // Waiting for RX applies only to serial or WinKeyer keying under Hamlib rig control, not
        // to the Hamlib backend.
        bool ask = (s.TxBackend == TxBackend.Serial || s.TxBackend == TxBackend.WinKeyer)
                   && s.RigEnabled && s.RigBackend == RigBackend.Hamlib;
        string host = s.RigHost; int port = s.RigPort;   // lokalnie — bez dostępu z wątku w tle
        // Odbiór odmutowujemy, gdy radio wróci na RX (albo po chwili) — w tle, bez blokowania UI.
        _ = Task.Run(() =>
        {
            // If the radio reports RX within 5, unmute after 300 ms more, otherwise after 800 ms.
            Thread.Sleep(ask && new HamlibKeyer(host, port).WaitRx(5) ? 300 : 800);
            Dispatcher.UIThread.Post(() =>   // trwa nowe nadanie — zostaw wyciszenie
            {
                // A send that began during the wait keeps receive muted.
                if (_keyer?.Busy ?? false) return;
                _txMuted = false;
                if (_engine is not null) _engine.Mute = false;
            });
        });
        // The tape is told whether this send reached the air.
        if (_tapeSending) TapeFinished(why, !_txNoAir);
        // The no-air flag is cleared here so the next send starts clean; the offered fix turns the
        // air check off and saves the settings, ignoring save errors.
        if (_txNoAir)
        {
            _txNoAir = false;
            var s2 = App.Settings;
            (string, Func<string?>) fix = (T("txFixNoCheck", "Radio nadaje, nie sprawdzaj"), () =>
            {
                App.Settings.TxAirCheck = false;
                try { App.Settings.Save(); } catch { }
                return null;
            });
            // With a serial PTT line the message names that line in upper case; otherwise it
            // points to BK-IN and CW mode.
            TxInfo(s2.TxBackend == TxBackend.Serial && s2.TxPttLine != KeyLine.None
                ? string.Format(T("txNoAirPtt", "Radio nie przeszło na nadawanie — przerwane. Sprawdź w radiu: PTT z portu ({0}) albo włącz BK-IN."),
                    s2.TxPttLine.ToString().ToUpperInvariant())
                : T("txNoAir", "Radio nie przeszło na nadawanie — przerwane. Sprawdź w radiu BK-IN i tryb CW."),
                true, fix);
        }
        else if (why is not null && !userAbort) TxInfo(T("txStopped", "Nadawanie przerwane:") + " " + App.Tc(why), true);
        else if (!_liveSending && !_txErrShown) ShowTxReady();
        // Live-mode follow-up runs after every finish, whatever the outcome.
        LiveOnFinished(why);
    }

    // Notatki z nadań wchodzą do dziennika, gdy minie ich termin (`due` — patrz `OnTxStarted`).
    // `all` = zrzut wszystkiego (Stop i zamknięcie okna — audio już umilkło).
    private void FlushTxNotes(bool all)
    {
        // Notes whose due time has passed, or all of them, go to the transcript prefixed with
        // TxNote. A note that fails to add is still removed, and i-- keeps the index right after
        // each removal. Render and TxLineFlushed run only when something was added.
        if (_txNotes.Count == 0) return;
        var now = DateTime.UtcNow;
        bool added = false;
        for (int i = 0; i < _txNotes.Count; i++)
        {
            var (due, tDec, text) = _txNotes[i];
            if (!all && due > now) continue;
            try { _tr.AddNote(TxNote + text, tDec); added = true; } catch { }
            _txNotes.RemoveAt(i--);
        }
        if (added)
        {
            Render();
            TxLineFlushed();
        }
    }
}
