using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using CwDecoder.App;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.Tests;

/// <summary>Transmitting CW from the window: the tape line, F-key macros, shortcuts, live typing, the keyers
/// chosen by TxBackend (rigctld, a WinKeyer on a pseudo-terminal, no key lines with the sidetone) and the TX state
/// to WSJT-X-protocol loggers. Hosts: Debian hamlib-utils (rigctld), socat, xvfb.</summary>
[Collection("window")]
public class TxJobTests
{
    static readonly string Repo = FindRepo();
    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
        return d!.FullName;
    }

    static int FreePort(SocketType st = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, st, st == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>rigctld's dummy radio on the port, its verbose log in <c>Out</c>, once it answers.</summary>
    internal static Host Rigctld(int port)
    {
        var h = new Host("env", "LD_PRELOAD=" + CwDecoder.Tests.Rigctld.Preload, "rigctld", "-m", "1", "-T", "127.0.0.1", "-t", port.ToString(), "-vvvvv");
        CwDecoder.Tests.Rigctld.Answers(port);
        return h;
    }

    internal static string Rig(int port, string cmd)
    {
        using var c = new TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        s.Write(Encoding.ASCII.GetBytes(cmd + "\n"));
        var b = new byte[256];
        return Encoding.ASCII.GetString(b, 0, s.Read(b)).Trim();
    }

    /// <summary>socat's pseudo-terminal pair and the WinKeyer stand-in on its far end; the program opens <c>Port</c>.</summary>
    sealed class WinKeyer : IDisposable
    {
        public readonly string Port, Dev;
        readonly Host _socat;
        public readonly Host Keyer;
        public WinKeyer(string dir)
        {
            Port = Path.Combine(dir, "wk"); Dev = Path.Combine(dir, "wkdev");
            _socat = new Host("socat", $"pty,raw,echo=0,link={Port}", $"pty,raw,echo=0,link={Dev}");
            for (int i = 0; i < 300 && !(File.Exists(Port) && File.Exists(Dev)); i++) Thread.Sleep(100);
            Keyer = new Host("python3", Path.Combine(Repo, "stubs", "winkeyer", "winkeyer.py"), Dev);
            for (int i = 0; i < 300 && !Keyer.Out.Contains("stand-in on"); i++) Thread.Sleep(100);
        }
        public void Dispose() { Keyer.Dispose(); _socat.Dispose(); }
    }

    static T? F<T>(MainWindow w, string name) => (T?)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w);

    static async Task Until(Func<bool> done, double seconds = 60, Func<string>? why = null)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed.TotalSeconds < seconds) await Task.Delay(50);
        Assert.True(done(), "timed out " + why?.Invoke());
    }

    static string State(MainWindow w) => $"field '{w.txTx.Text}' sent '{F<string>(w, "_tapeSent")}' run {F<bool>(w, "_tapeRun")} sending {F<bool>(w, "_tapeSending")} keyer {F<ICwKeyer>(w, "_keyer")?.GetType().Name} busy {F<ICwKeyer>(w, "_keyer")?.Busy} info '{w.tbTxInfo.Text}' focus {w.txTx.IsFocused}";

    static Task FocusTx(MainWindow w) => Until(() => { w.Activate(); w.txTx.Focus(); return w.txTx.IsFocused; }, 60);

    /// <summary>Types as the window's --tx-type automation does: the text box's text grows.</summary>
    static void Type(MainWindow w, string text) { w.txTx.Text = (w.txTx.Text ?? "") + text; w.txTx.CaretIndex = w.txTx.Text.Length; }

    static void Key(MainWindow w, Key k, RawInputModifiers m = RawInputModifiers.None)
    {
        w.KeyPress(k, m, PhysicalKey.None, null);
        w.KeyRelease(k, m, PhysicalKey.None, null);
    }

    /// <summary>Runs a window test with the given settings, putting every changed setting back afterwards.</summary>
    static void InWindow(Action<AppSettings> set, Func<MainWindow, Task> body)
    {
        HeadlessApp.Session.Dispatch(async () =>
        {
            var s = App.App.Settings;
            var props = typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite).ToList();
            var saved = props.Select(p => (p, v: p.GetValue(s) is string[] a ? a.ToArray() : p.GetValue(s))).ToList();
            s.WizardShown = true; s.TxShow = true; s.TxAirCheck = false; s.TxMacroListOnTx = false;
            s.TxLive = false; s.TxWpm = 30; s.MyCall = "SP9ABC";
            s.LogTargets = [];
            set(s);
            var w = new MainWindow();
            try
            {
                w.Show();
                w.Activate();
                await Task.Delay(300);
                await body(w);
            }
            finally
            {
                // Esc stops any tape still running: the closed window's Esc handler for other windows stays registered.
                Key(w, Avalonia.Input.Key.Escape);
                w.Close();
                await Task.Delay(300);
                foreach (var (p, v) in saved) p.SetValue(s, v);
                try { s.Save(); } catch { }
            }
            return 0;
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void TypedTextReachesRigctldAsBCommandsAtTheSetSpeedLoggersHearTxAndEscStopsIt()
    {
        int rigPort = FreePort(), udpPort = FreePort(SocketType.Dgram);
        using var rig = Rigctld(rigPort);
        Rig(rigPort, "M CW 500"); Rig(rigPort, "U SBKIN 1");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        var tx = new List<bool>();
        _ = Task.Run(async () =>
        {
            // WSJT-X Status: magic, schema, type 1, id, freq, mode, dx call, report, tx mode, then TX enabled, transmitting.
            try { while (true) { var d = (await udp.ReceiveAsync()).Buffer; if (d[11] != 1) continue;
                int o = 12; o += 4 + d[o + 3]; o += 8; for (int i = 0; i < 4; i++) o += 4 + d[o + 3];
                lock (tx) tx.Add(d[o + 1] == 1); } }
            catch { }
        });
        InWindow(s =>
        {
            s.TxBackend = TxBackend.Hamlib; s.RigHost = "127.0.0.1"; s.RigPort = rigPort; s.TxWpm = 28;
            s.LogTargets = [new LogTarget(true, "log", LogProtocol.Wsjtx, "127.0.0.1", udpPort)];
        }, async w =>
        {
            await FocusTx(w);
            Type(w, "CQ DE SP9ABC K");
            Key(w, Avalonia.Input.Key.Enter);
            await Until(() => rig.Out.Contains("b 'currVFO' ' CQ DE SP9ABC K'"));
            Assert.Matches("KEYSPD.{0,8}28", rig.Out);
            await Until(() => w.btnTxState.Content is string c && c.Contains("TX"));
            await Until(() => { lock (tx) return tx.Contains(true); }, 60);
            await Until(() => F<int>(w, "_txSent") >= 1, 60);
            Key(w, Avalonia.Input.Key.Escape);
            await Until(() => rig.Out.Contains("stop_morse"), 60);
            await Until(() => F<ICwKeyer>(w, "_keyer")?.Busy == false, 60);
            await Until(() => { lock (tx) return tx[^1] == false; }, 60);
            Assert.Equal("", w.txTx.Text);
            var ev = F<List<TxEvent>>(w, "_txLog")!.Last();
            Assert.True(ev.Aborted);
            Assert.StartsWith(ev.Text, "CQ DE SP9ABC K");
        });
    }

    [Fact]
    public void F1SendsItsMacroWithThePanelCallToTheWinKeyerWhichEchoesItBackAndEscClearsIt()
    {
        using var wk = new WinKeyer(Directory.CreateTempSubdirectory().FullName);
        InWindow(s =>
        {
            s.TxBackend = TxBackend.WinKeyer; s.TxWkPort = wk.Port; s.TxWpm = 16;
            s.TxMacroTexts[0] = "! DE * K";
        }, async w =>
        {
            w.txCall.Text = "DL1ABC";
            await FocusTx(w);
            Key(w, Avalonia.Input.Key.F1);
            // The first word goes out whole; Esc lands while the keyer keys the D of the second.
            // and the window has its echo
            await Until(() => wk.Keyer.Out.Split("keying 'D'").Length == 3 && F<int>(w, "_txSent") >= 0, 60, () => w.tbTxInfo.Text + "\n" + wk.Keyer.Out);
            Key(w, Avalonia.Input.Key.Escape);
            await Until(() => wk.Keyer.Out.Contains("clear buffer"), 60, () => State(w) + "\n" + wk.Keyer.Out);
            await Until(() => F<ICwKeyer>(w, "_keyer")?.Busy == false, 60);
            await Task.Delay(1000);
            var k = wk.Keyer.Out;
            Assert.Contains("speed 16 WPM", k);
            // The text bytes the keyer got: the first word, then the second until Esc; never the K after it.
            Assert.Equal("DL1ABCDE", string.Concat(System.Text.RegularExpressions.Regex.Matches(k, "text '(.)'").Select(m => m.Groups[1].Value)));
            var log = F<List<TxEvent>>(w, "_txLog")!;
            Assert.Equal("DL1ABC", log[^2].Text);
            // What the aborted word kept comes from the keyer's echo.
            Assert.True(log[^1].Aborted);
            Assert.Contains(log[^1].Text, new[] { "D", "DE" });
        });
    }

    [Fact]
    public void TxTypeAutomationSendsThroughNoKeyLinesAndTheSidetonePlays()
    {
        // The ALSA default device writes into a FIFO read here at a sound card's pace (44.1 kHz, 2 × float32).
        var dir = Directory.CreateTempSubdirectory().FullName;
        string fifo = Path.Combine(dir, "out.fifo"), png = Path.Combine(dir, "tx.png");
        Process.Start("mkfifo", fifo)!.WaitForExit();
        File.WriteAllText(Path.Combine(dir, ".asoundrc"),
            $"pcm.!default {{ type plug slave.pcm \"out\" }}\npcm.out {{ type file slave.pcm \"nul\" file \"{fifo}\" format \"raw\" }}\npcm.nul {{ type null }}\n");
        var ini = Path.Combine(AppContext.BaseDirectory, "settings.ini");
        var before = File.Exists(ini) ? File.ReadAllText(ini) : null;
        var s = AppSettings.Load(ini);
        s.TxBackend = TxBackend.None; s.TxShow = true; s.MonitorMuted = false; s.WizardShown = true; s.TxMacroListOnTx = false; s.TxWpm = 30;
        s.Save();
        try
        {
            var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-a", "-s", "-screen 0 1280x900x24", "dotnet", Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll"),
                "--screenshot", png, "--after", "1", "--tx-type", "TEST|", "--after-tx-ms", "500" }) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = dir;
            using var p = Process.Start(psi)!;
            _ = p.StandardOutput.ReadToEndAsync(); _ = p.StandardError.ReadToEndAsync();
            float peak = 0; long loud = 0;
            var reader = Task.Run(() =>
            {
                // PortAudio opens the device once to probe it, then for the stream: read each opening to its end.
                while (!p.HasExited)
                {
                    using var f = new FileStream(fifo, FileMode.Open, FileAccess.Read);
                    var buf = new byte[8 * 441];   // 10 ms
                    var sw = Stopwatch.StartNew(); long got = 0; int n;
                    while ((n = f.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i + 4 <= n; i += 4) { float v = Math.Abs(BitConverter.ToSingle(buf, i)); if (v > peak) peak = v; if (v > 0.1) loud++; }
                        got += n;
                        var ahead = got / (8 * 44.1) - sw.Elapsed.TotalMilliseconds;
                        if (ahead > 0) Thread.Sleep((int)ahead);
                    }
                }
            });
            Assert.True(p.WaitForExit(120_000));
            if (!reader.Wait(3000)) { using (new FileStream(fifo, FileMode.Open, FileAccess.Write)) { } reader.Wait(3000); }
            Assert.True(File.Exists(png));
            // 0.5 of full scale at the monitor's default volume 0.7² = 0.245; TEST at 30 WPM keys 9 dots of tone.
            Assert.InRange(peak, 0.2f, 0.3f);
            Assert.True(loud > 44100 * 0.15, $"{loud} loud samples");
        }
        finally { if (before is null) File.Delete(ini); else File.WriteAllText(ini, before); }
    }

    [Fact]
    public void LiveTypingSendsEachFinishedWordWithoutEnter()
    {
        InWindow(s => { s.TxBackend = TxBackend.None; s.TxLive = true; }, async w =>
        {
            await FocusTx(w);
            Type(w, "CQ DE");
            await Until(() => F<string>(w, "_tapeSent") == "CQ", 60, () => State(w));
            // The unfinished word waits for its space.
            Assert.EndsWith("DE", w.txTx.Text);
            Assert.False(F<bool>(w, "_tapeSending"));
            var sent = new List<string>();
            F<ICwKeyer>(w, "_keyer")!.Started += t => { lock (sent) sent.Add(t); };
            Type(w, " ");
            await Until(() => { lock (sent) return sent.Contains("DE"); }, 60, () => State(w));
        });
    }

    [Fact]
    public void ControlKeysInsertWordsAndProsignsAndAnEmptyFieldInsertsNothing()
    {
        InWindow(_ => { }, async w =>
        {
            w.txCall.Text = "DL1ABC"; w.txRstSent.Text = "";
            async Task Ctrl(Key k) { await FocusTx(w); Key(w, k, RawInputModifiers.Control); }
            await Ctrl(Avalonia.Input.Key.H);
            await Ctrl(Avalonia.Input.Key.D);
            await Ctrl(Avalonia.Input.Key.M);
            await Ctrl(Avalonia.Input.Key.S);
            Assert.Equal("DL1ABC DE SP9ABC <SK> ", w.txTx.Text);
            await Ctrl(Avalonia.Input.Key.R);
            Assert.Equal("DL1ABC DE SP9ABC <SK> ", w.txTx.Text);
            Assert.Contains("raport nadany", w.tbTxInfo.Text);
        });
    }

    [Fact]
    public void TheMacroListSendsAMacroAndAMissingCallStopsItWithAHint()
    {
        InWindow(s => s.TxBackend = TxBackend.None, async w =>
        {
            w.btnTxMacroList.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            var list = F<Window>(w, "_macroList")!;
            var use = list.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == "Użyj").ToList();
            Assert.Equal(12, use.Count);
            w.txCall.Text = "";
            use[2].RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));   // F3 "! DE * PSE K"
            Assert.Contains("znak rozmówcy", F<TextBlock>(w, "_macroErr")!.Text);
            Assert.Equal("", w.txTx.Text ?? "");
            w.txCall.Text = "DL1ABC";
            use[2].RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Until(() => (F<string>(w, "_tapeSent") ?? "").StartsWith("DL1ABC"), 60);
            F<Window>(w, "_macroList")!.Close();
        });
    }

    [Fact]
    public void SettingsTestCwAndTheLineButtonsReportWhyTheyCannotKey()
    {
        // A pseudo-terminal has no modem lines: the line tester's port cannot set DTR there.
        var pty = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tty");
        using var socat = new Host("socat", $"pty,raw,echo=0,link={pty}", "pty,raw,echo=0");
        for (int i = 0; i < 300 && !File.Exists(pty); i++) Thread.Sleep(100);
        HeadlessApp.Session.Dispatch(() =>
        {
            var s = App.App.Settings;
            var (backend, port) = (s.TxBackend, s.TxPort);
            try
            {
                s.TxBackend = TxBackend.Serial;
                foreach (var p in new[] { "", pty })
                {
                    s.TxPort = p;
                    var sw = new SettingsWindow(8);
                    sw.Show();
                    var buttons = sw.GetLogicalDescendants().OfType<Button>().ToList();
                    var test = buttons.First(b => b.Content as string == "Test CW");
                    var state = ((StackPanel)((WrapPanel)test.Parent!).Parent!).Children.OfType<TextBlock>().Single();
                    buttons.First(b => b.Content as string == "DTR ON").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                    if (p == "") Assert.Equal("Najpierw wybierz port COM klucza.", state.Text);
                    else Assert.StartsWith($"Nie da się otworzyć portu {pty}: ", state.Text);
                    test.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                    if (p == "") Assert.Equal("Najpierw wybierz port COM klucza.", state.Text);
                    Assert.True(test.IsEnabled);
                    sw.Close();
                }
            }
            finally { s.TxBackend = backend; s.TxPort = port; }
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void TheKeyerFollowsTxBackendAndRefusesWithoutAPort()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            var s = App.App.Settings;
            var (backend, port, wk) = (s.TxBackend, s.TxPort, s.TxWkPort);
            var w = new MainWindow();
            var ensure = typeof(MainWindow).GetMethod("EnsureKeyer", BindingFlags.Instance | BindingFlags.NonPublic)!;
            (ICwKeyer? K, string? Why) Ensure() { var a = new object?[] { null }; var k = (ICwKeyer?)ensure.Invoke(w, a); return (k, (string?)a[0]); }
            try
            {
                s.TxBackend = TxBackend.None;
                var none = Ensure().K;
                Assert.IsType<LineKeyer>(none);
                Assert.Same(none, Ensure().K);
                s.TxBackend = TxBackend.Hamlib;
                Assert.IsType<HamlibKeyer>(Ensure().K);
                s.TxBackend = TxBackend.WinKeyer; s.TxWkPort = "";
                var r = Ensure();
                Assert.Null(r.K);
                Assert.Contains("portu WinKeyera", r.Why);
                s.TxWkPort = "/nonexistent/ttyWK";
                Assert.Null(Ensure().K);
                s.TxBackend = TxBackend.Serial; s.TxPort = "";
                Assert.Contains("portu COM", Ensure().Why);
            }
            finally { s.TxBackend = backend; s.TxPort = port; s.TxWkPort = wk; w.Close(); }
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void MacrosNameTheFirstMissingFieldAndFillTheRest()
    {
        var c = new MacroContext { HisCall = "", MyCall = "", RstSent = "59", Utc = DateTime.UtcNow };
        Assert.Equal("HisCall", TxMacros.Expand("<CALL> DE <MY_CALL>", c).Missing);
        c = c with { HisCall = "dl1abc/p" };
        Assert.Equal("MyCall", TxMacros.Expand("<CALL> DE <MY_CALL>", c).Missing);
        c = c with { MyCall = "SP9ABC", StxString = "009", Cut = 1 };
        var r = TxMacros.Expand("<HIS_CLEAN_CALLSIGN> UR <RSTSEND> <STX_STRING> <NOPE> <AR>", c);
        Assert.Null(r.Missing);
        Assert.Equal("DL1ABC UR 5NN TTN <AR>", r.Text);
        Assert.Equal("RstRcvd", TxMacros.Expand("<STRX>", c).Missing);
    }

    [Fact]
    public void RigctldGetsLongTextInChunksCutAtSpacesAndNothingPastTheTimeLimit()
    {
        var text = string.Join(' ', Enumerable.Repeat("SP9ABC", 12));   // 83 characters
        var ch = HamlibKeyer.Chunks(text);
        Assert.Equal(text, string.Concat(ch));
        Assert.All(ch, x => Assert.True(x.Length <= HamlibKeyer.ChunkLen));
        Assert.EndsWith("SP9ABC", ch[0]);
        Assert.Equal(' ', ch[1][0]);
        // Too long for the limit: refused before any connection; no rigctld: refused, not busy.
        var k = new HamlibKeyer("127.0.0.1", FreePort(), maxTxS: 5);
        Assert.False(k.Send(text, 20, out var why));
        Assert.StartsWith("tekst za długi", why);
        Assert.False(k.Send("CQ", 20, out why));
        Assert.Equal("brak połączenia z rigctld", why);
        Assert.False(k.Busy);
    }
}
