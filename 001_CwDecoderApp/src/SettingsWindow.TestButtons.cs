/*
 * Handlers for the settings window's test and maintenance controls, each taking the controls it
 * reads and writes as arguments. Most are async void event handlers that show a placeholder, do
 * slow work off the UI thread or over the network, then write a result or error into a TextBlock.
 * The serial key-line tests share one field, _lineTester, which holds an open port. It is reused
 * while the same port stays selected, replaced when another is chosen, and released before a test
 * transmission and on close so the port is free.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.Core;
using CwDecoder.Core.Samples;
using CwDecoder.App.Audio;
using CwDecoder.App.Engine;
using CwDecoder.Core.Tx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TextBox = Avalonia.Controls.TextBox;
using CheckBox = Avalonia.Controls.CheckBox;
using Button = Avalonia.Controls.Button;
using ComboBox = Avalonia.Controls.ComboBox;

namespace CwDecoder.App;

public sealed partial class SettingsWindow : Window
{
    // ===== RIG: test połączenia rigctld / OmniRig =====
    private async void TestRigConnection(TextBlock testResult, TextBox host, NumericUpDown port,
        ComboBox backend, ComboBox omniNo)
    {
        testResult.Text = "…";
        var h = host.Text ?? "";
        // An empty port box falls back to 4532.
        var p = (int)(port.Value ?? 4532);
        // OmniRig is used only when the second backend entry is chosen and the OS is Windows; on
        // any other system the same choice still tests the Hamlib host and port.
        bool omni = backend.SelectedIndex == 1 && OperatingSystem.IsWindows();
        // The combo index is zero-based, so the first entry gives rig number 1.
        int no = omniNo.SelectedIndex + 1;
        IRigSource src = omni
            ? new OmniRigSource(() => OmniRigCom.Connect(no), no)
            : new HamlibSource(h, p);
        // The read runs on the thread pool so a slow or silent rig does not freeze the window; a
        // null result means no answer.
        var r = await Task.Run(() => src.TryRead());
        testResult.Text = r != null ? $"✓ {r}"
            : omni ? T("omniFail", "brak odpowiedzi — czy OmniRig jest skonfigurowany, a radio włączone?")
            : T("rigFail", "brak odpowiedzi — czy rigctld działa i port się zgadza?");
    }

    // ===== QRZ: test logowania =====
    private async void TestQrzLogin(TextBlock qRes, TextBox qUser, TextBox qPass)
    {
        qRes.Text = "…";
        // The test client gets its own file in the temp folder and no second argument, so only the
        // typed credentials are checked.
        var qrz = new QrzClient(Path.Combine(Path.GetTempPath(), "cwdec_qrz_test.json"), null)
        {
            User = qUser.Text?.Trim() ?? "",
            Password = qPass.Text ?? "",
        };
        try
        {
            var err = await qrz.LoginAsync();
            qRes.Text = err != null
                ? "✗ " + err
                : "✓ " + T("qrzOk", "logowanie poprawne") + " · "
                  + (qrz.Subscriber == true
                      ? T("qrzPaid", "subskrypcja XML — dane w okienku programu")
                      : T("qrzFree", "konto darmowe — „Sprawdź w QRZ.com” otworzy stronę"));
        }
        catch (Exception ex) { qRes.Text = "✗ " + ex.Message; }
    }

    // POMOC W ROZWOJU PROGRAMU
    private async Task RefreshHelpState(TextBlock helpState, IBrush stOk, IBrush stOff)
    {
        try
        {
            var c = await HelpSender.CollectorAsync();
            var brush = stOff;
            string txt;
            // The checks run from the broadest cause down: no server answer, collection closed,
            // sending disabled on the server, then the user's own hide option. Only the last
            // branch gets the OK brush.
            if (!c.FromNetwork)
                txt = T("helpStateOffline", "Nie udało się sprawdzić stanu (brak połączenia z serwerem) — spróbuj później.");
            else if (c.State == CollectorState.Closed)
                txt = T("helpStateClosed", "Zbieranie nagrań zakończone — dziękujemy.");
            else if (!c.TxTest.Allowed)
                txt = T("helpStateOff", "⏸ „Nadaj test do nauki”: teraz wyłączone na serwerze (np. w czasie zawodów). Przycisk wróci sam, gdy zbieranie ruszy.");
            else if (!_s.TxTestShow)
                txt = T("helpStateHidden", "„Nadaj test do nauki” jest czynne, ale przycisk schowany, bo odznaczyłeś opcję niżej.");
            else
            {
                txt = string.Format(T("helpStateOn", "✓ „Nadaj test do nauki”: czynne, limit {0} nadań dziennie (dziś {1})."),
                    c.TxTest.Limit, HelpSender.TxTestToday);
                brush = stOk;
            }
            helpState.Text = txt;
            helpState.Foreground = brush;
        }
        catch (Exception ex)
        {
            // Any exception shows the same text as an unreachable server and is logged.
            helpState.Text = T("helpStateOffline", "Nie udało się sprawdzić stanu (brak połączenia z serwerem) — spróbuj później.");
            App.LogError("pomoc", ex);
        }
    }

    private void RefreshSent(StackPanel sent, CultureInfo c, StackPanel pendRow, TextBlock pend)
    {
        sent.Children.Clear();
        // Newest first; only the first 30 become rows, so with 45 sent items 30 lines appear
        // followed by "…i starsze (15)".
        var rows = HelpSender.Queue.Sent().OrderByDescending(x => x.SentUtc).ToList();
        // An empty history gets a note instead of rows and skips the loop.
        if (rows.Count == 0) sent.Children.Add(Note(T("helpSentNone", "Jeszcze nic nie wysłano.")));
        foreach (var r in rows.Take(30))
        {
            sent.Children.Add(new SelectableTextBlock
            {
                FontSize = 12,
                Text = $"{r.Id}  ·  {r.SentUtc.ToLocalTime().ToString("g", c)}  ·  {SampleQueue.Mb(r.Bytes, c)}  ·  "
                     + $"{TimeSpan.FromSeconds(r.AudioS).ToString(@"m\:ss", c)}  ·  "
                     + string.Format(c, T("helpSentFix", "poprawek: {0}"), r.Corrections)
            });
        }
        if (rows.Count > 30) sent.Children.Add(Note(string.Format(c, T("helpSentMore", "…i starsze ({0})"), rows.Count - 30)));
        int pen = HelpSender.Queue.Pending().Count;
        // The pending row is hidden when nothing waits, but its text is still updated.
        pendRow.IsVisible = pen > 0;
        pend.Text = string.Format(c, T("helpPending", "Czeka na wysłanie: {0} (serwer nie odpowiadał — program ponawia co 15 min)"), pen);
    }

    private async void SendNow(Button now, StackPanel sent, CultureInfo c, StackPanel pendRow, TextBlock pend)
    {
        // The button stays disabled until the send finishes, in the finally block.
        now.IsEnabled = false;
        pend.Text = T("helpSending", "Wysyłam…");
        // RefreshSent rewrites pend.Text, so any error is appended after the refresh or it would
        // be overwritten.
        try { var r = await HelpSender.SendNowAsync(null, CancellationToken.None); RefreshSent(sent, c, pendRow, pend);
            if (r.Error != null) pend.Text += " — " + App.Tc(r.Error); }
        catch (Exception ex) { App.LogError("pomoc", ex); pend.Text = App.Tc(ex.Message); }
        finally { now.IsEnabled = true; }
    }

    // ===== skrót w menu programów (Linux) =====
    private async void AddMenuShortcut(Button menuBtn, TextBlock menuInfo)
    {
        menuBtn.IsEnabled = false;
        try
        {
            // The script path is quoted so a base folder with spaces reaches the shell as one
            // argument.
            var psi = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(App.BaseDir, "install.sh") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = Process.Start(psi)!;
            await proc.WaitForExitAsync();
            // A nonzero exit code shows the script's error output, trimmed, after the failure
            // message.
            menuInfo.Text = proc.ExitCode == 0
                ? T("menuDone", "Gotowe — „CW Dekoder” jest w menu programów (tylko dla Ciebie, bez hasła).")
                : T("menuFail", "Nie udało się dodać skrótu.") + " " + (await proc.StandardError.ReadToEndAsync()).Trim();
        }
        catch (Exception ex)
        {
            menuInfo.Text = T("menuFail", "Nie udało się dodać skrótu.") + " " + ex.Message;
        }
        finally { menuBtn.IsEnabled = true; }
    }

    // SPRZĘT: pomiar we własnym procesie — program zawsze wraca
    private HardwareProfile MeasureInProcess(string dir, int th, int mx, MainWindow main, Action<string> progress) =>
        MainWindow.MeasureChecked(_s, dir, th, mx, progress,
            reason => Dispatcher.UIThread.Post(async () =>
            {
                // Runs on the UI thread via Post; when no main window was passed, the crash reason
                // is not shown.
                if (main != null) await main.ShowHwCrash(reason, this);
            }));

    // ===== LOG: zapis edytowanego celu =====
    private void SaveLogTarget(List<LogTarget> edited, int idx, TextBox name, CheckBox en, ComboBox proto,
        TextBox thost, NumericUpDown tport)
    {
        // A blank or whitespace-only name counts as empty, and such a target is saved disabled
        // even if its box is ticked.
        var n = (name.Text ?? "").Trim();
        // Index 1 is ADIF and 2 is DalvoBex; 0, no selection (-1) and anything else fall back to
        // WSJT-X.
        var protocol = proto.SelectedIndex switch
        {
            1 => LogProtocol.Adif,
            2 => LogProtocol.DalvoBex,
            _ => LogProtocol.Wsjtx,
        };
        edited[idx] = new LogTarget(en.IsChecked == true && n.Length > 0, n, protocol,
            string.IsNullOrWhiteSpace(thost.Text) ? "127.0.0.1" : thost.Text.Trim(),
            (int)(tport.Value ?? 2237));
        if (idx == 2) _s.LogTargets = edited.ToList();
    }

    // ===== MACRO: dostęp do pola bieżącego zestawu =====
    private static (Func<string> get, Action<string> set) MacroSlot(IReadOnlyList<IList<string>> bufC, Func<int> curSet, int idx) =>
        (() => bufC[curSet()][idx], v => bufC[curSet()][idx] = v);

    // ===== test podłączenia klucza: aktywność linii DTR / RTS =====
    private void DrawLines(TextBlock state)
    {
        var lt = _lineTester;
        // With no open tester the status line is cleared.
        state.Text = lt == null ? "" : $"{lt.Port}: DTR {OnOff(lt.Dtr)} · RTS {OnOff(lt.Rts)}";
    }

    // Otwiera tester linii dla wybranego portu albo zwraca już otwarty.
    private LineTester? OpenTester(Func<string> port, TextBlock state)
    {
        var p = port();
        // The same port keeps the existing tester, so the line states set so far are preserved.
        if (_lineTester is { } lt0 && lt0.Port == p) return lt0;
        // The previous tester is disposed before opening another so only one port is ever held.
        _lineTester?.Dispose(); _lineTester = null;
        if (p.Length == 0) { state.Text = T("txLinesNoPort", "Najpierw wybierz port COM klucza."); return null; }
        try
        {
            var lt = new LineTester(p);
            // Line changes may be reported off the UI thread, so redraws are posted to it.
            lt.Changed += () => Dispatcher.UIThread.Post(() => DrawLines(state));
            _lineTester = lt;
            return lt;
        }
        catch (Exception ex) { state.Text = string.Format(T("txLinesErr", "Nie da się otworzyć portu {0}: {1}"), p, ex.Message); return null; }
    }
    /// <summary>
    /// Posts the redraw so it can be called from any thread.
    /// </summary>
    private void RefreshLines(TextBlock state) => Dispatcher.UIThread.Post(() => DrawLines(state));

    // ===== pomiar DTR/RTS i test nadawania =====
    private Button Tb(string text, Action act, TextBlock state)
    {
        Button b = new();
        b.Content = text; b.Padding = new Avalonia.Thickness(8, 3);
        b.Margin = new Avalonia.Thickness(0, 0, 6, 6);
        b.MinWidth = 0;
        // The status is redrawn right after the action so the new DTR/RTS state shows at once; with no
        // open tester the action's own message (no port, port error) stays.
        b.Click += (_, _) => { act(); if (_lineTester != null) DrawLines(state); };
        return b;
    }

    /// <summary>
    /// Each line button opens the tester on demand; if the port cannot be opened the call returns
    /// null and the line is left unchanged.
    /// </summary>
    private void DtrOn(Func<string> port, TextBlock state) => OpenTester(port, state)?.Set(KeyLine.Dtr, true);
    private void DtrOff(Func<string> port, TextBlock state) => OpenTester(port, state)?.Set(KeyLine.Dtr, false);
    private void RtsOn(Func<string> port, TextBlock state) => OpenTester(port, state)?.Set(KeyLine.Rts, true);
    private void RtsOff(Func<string> port, TextBlock state) => OpenTester(port, state)?.Set(KeyLine.Rts, false);

    private void TestCw(Func<string> port, Func<KeyLine> keyLine, Func<KeyLine> pttLine, TextBlock state, Button test)
    {
        // The tester is disposed first so the keyer can open the same port.
        _lineTester?.Dispose(); _lineTester = null; // port zwolniony dla klucza
        var p = port();
        if (p.Length == 0) { state.Text = T("txLinesNoPort", "Najpierw wybierz port COM klucza."); return; }
        KeyLine k, pt;
        try
        {
            // PTT na tej samej linii co klucz — nadawanie bez osobnego PTT
            k = keyLine(); pt = pttLine() == k ? KeyLine.None : pttLine();
            // Without a separate PTT line the lead and tail delays are zero.
            var keyer = new LineKeyer(new SerialKeyLines(p, k, pt),
                pt == KeyLine.None ? 0 : _s.TxLeadMs, pt == KeyLine.None ? 0 : _s.TxTailMs, 0, 15);
            // The keyer is disposed and the button re-enabled only when sending ends, on the UI
            // thread; a null message means success.
            keyer.Finished += msg => Dispatcher.UIThread.Post(() =>
            {
                keyer.Dispose();
                test.IsEnabled = true;
                state.Text = msg ?? T("txTestCwDone", "TEST wysłany.");
            });
            string? expl = null;
            // When Send refuses, expl carries the reason and the keyer is disposed at once, so the
            // button never gets disabled.
            if (!keyer.Send("TEST", Math.Clamp(_s.TxWpm, 10, 40), out expl))
            {
                keyer.Dispose(); state.Text = expl ?? ""; return;
            }
            test.IsEnabled = false;                 // blokada tylko podczas nadawania
            state.Text = T("txTestCwRun", "Nadaję TEST…");
        }
        catch (Exception ex)
        {
            // Errors here come from creating the port or keyer, so they are shown as a port-open
            // failure.
            state.Text = string.Format(T("txLinesErr", "Nie da się otworzyć portu {0}: {1}"), p, ex.Message);
        }
    }

    /// <summary>
    /// Releases any port held by the line tester; with none open it only resets the field.
    /// </summary>
    private void CloseLineTester(object? sender, EventArgs e)
    {
        _lineTester?.Dispose();
        _lineTester = null;
    }
}
