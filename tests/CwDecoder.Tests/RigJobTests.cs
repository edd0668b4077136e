using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CwDecoder.App;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using CwApp = CwDecoder.App.App;

namespace CwDecoder.Tests;

/// <summary>A dummy radio: Hamlib's own <c>rigctld -m 1 -P RIG</c> (Debian libhamlib-utils) on a free local port.</summary>
sealed class Rigctld : IDisposable
{
    public int Port { get; }
    Process? _p;

    public Rigctld() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); Start(); }

    public void Start()
    {
        _p = Process.Start(Psi($"-m 1 -T 127.0.0.1 -t {Port} -P RIG"))!;
        Answers(Port);
    }

    /// <summary>rigctld with <see cref="Preload"/>.</summary>
    public static ProcessStartInfo Psi(string args) => new("rigctld", args) { UseShellExecute = false, Environment = { ["LD_PRELOAD"] = Preload } };

    /// <summary>rigctld 4.5 opens both FILEs of a client on one socket and closes it three times, so a connection
    /// accepted meanwhile gets that fd closed and is dropped at once ("fdopen … Bad file descriptor", Hamlib
    /// issue 760). This preload, built once with gcc, gives each FILE its own dup.</summary>
    public static readonly string Preload = Build();
    static string Build()
    {
        var dir = Directory.CreateTempSubdirectory("rigctld-fdopen").FullName;
        File.WriteAllText(Path.Combine(dir, "fdopen.c"), """
            #define _GNU_SOURCE
            #include <dlfcn.h>
            #include <stdio.h>
            #include <unistd.h>
            FILE *fdopen(int fd, const char *mode)
            {
                FILE *(*real)(int, const char *) = (FILE *(*)(int, const char *))dlsym(RTLD_NEXT, "fdopen");
                int d = dup(fd);
                FILE *f = real(d < 0 ? fd : d, mode);
                if (!f && d >= 0) close(d);
                return f;
            }
            """);
        using var gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o fdopen.so fdopen.c -ldl") { WorkingDirectory = dir })!;
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
        return Path.Combine(dir, "fdopen.so");
    }

    /// <summary>Waits until rigctld on the port answers <c>f</c>: on a loaded machine it may refuse or reset
    /// its first connections.</summary>
    public static void Answers(int port)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10_000 };
                c.GetStream().Write("f\n"u8);
                if (long.TryParse(new StreamReader(c.GetStream()).ReadLine(), out _)) return;
            }
            catch (Exception e) when (e is SocketException or IOException) { }
            if (sw.Elapsed.TotalSeconds > 120) throw new TimeoutException("rigctld did not answer");
            Thread.Sleep(100);
        }
    }

    public void Stop() { if (_p is { HasExited: false }) { _p.Kill(); _p.WaitForExit(); } _p?.Dispose(); _p = null; }

    /// <summary>What rigctl reads back (or sets): <c>rigctl -m 2 -r 127.0.0.1:port args</c>, one answer a line.</summary>
    public string[] Rigctl(params string[] args)
    {
        var psi = new ProcessStartInfo("rigctl") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-m", "2", "-r", $"127.0.0.1:{Port}" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return o.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public void Dispose() => Stop();
}

/// <summary>The window's settings pointed at the dummy radio; the file and App.Settings come back at the end.</summary>
sealed class RigSettings : IDisposable
{
    static readonly string Ini = Path.Combine(CwApp.DataDir, "settings.ini");
    readonly string? _was = File.Exists(Ini) ? File.ReadAllText(Ini) : null;

    public RigSettings(int port, Action<AppSettings>? more = null)
    {
        var s = CwApp.Settings;
        s.RigEnabled = s.TuneEnabled = true;
        s.RigHost = "127.0.0.1"; s.RigPort = port; s.RigBackend = RigBackend.Hamlib; s.CwPitchHz = 0;
        s.TxBackend = TxBackend.None;
        more?.Invoke(s);
    }

    public void Dispose()
    {
        if (_was is null) File.Delete(Ini); else File.WriteAllText(Ini, _was);
        typeof(CwApp).GetProperty("Settings")!.SetValue(null, AppSettings.Load(Ini));
    }
}

/// <summary>Radio control in the real window (Avalonia.Headless) against a real rigctld.</summary>
[Collection("window")]
public class RigWindowJobTests
{
    static object? Call(object o, string name, params object?[] a) =>
        o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == name && m.GetParameters().Length == a.Length).Invoke(o, a);

    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    static async Task Until(Func<bool> ok, int ms = 60000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok() && DateTime.UtcNow < end) await Task.Delay(100);
        Assert.True(ok(), "timed out");
    }

    /// <summary>The saved [RIG] section's lines.</summary>
    static string[] RigIni() => File.ReadAllLines(Path.Combine(CwApp.DataDir, "settings.ini"))
        .SkipWhile(l => l != "[RIG]").Skip(1).TakeWhile(l => !l.StartsWith('[')).ToArray();

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static Task InWindow(Rigctld rig, Func<MainWindow, Task> job, Action<AppSettings>? more = null, bool read = true) =>
        HeadlessApp.Session.Dispatch(async () =>
        {
            using var _ = new RigSettings(rig.Port, more);
            var w = new MainWindow();
            w.Show();
            // The first window of a run also measures the computer, which can hold the first read back.
            try { if (read) await Until(() => w.fdRig.Frequency > 0, 60000); await job(w); }
            finally { w.Close(); }
            return true;
        }, CancellationToken.None);

    [Fact]
    public async Task ReadsTheRigEverySecond_SaysWhyWhenRigctldStops_AndRecovers()
    {
        using var rig = new Rigctld();
        await InWindow(rig, async w =>
        {
            Assert.Equal(145_000_000, w.fdRig.Frequency);
            Assert.Equal("FM", w.tbRigMode.Text);
            Assert.Equal("2m", w.tbRigBand.Text);
            Assert.Equal("VFO A", w.tbRigVfo.Text);
            Assert.Contains("15", w.tbRigFilter.Text);
            Assert.Equal(CwDecoder.App.Controls.Led.Green, w.ledRig.Color);

            rig.Rigctl("F", "7030000", "M", "CW", "500");
            await Until(() => w.fdRig.Frequency == 7_030_000 && w.tbRigMode.Text == "CW-U" && w.tbRigBand.Text == "40m");

            // Lost: three missed reads, then (after the 8 s start-up grace) red and the reason.
            rig.Stop();
            await Until(() => w.ledRig.Color == CwDecoder.App.Controls.Led.Red, 60000);
            Assert.Contains("rigctld nie działa", w.tbRigName.Text);
            Assert.Equal(-1, w.fdRig.Frequency);

            rig.Start();
            await Until(() => w.ledRig.Color == CwDecoder.App.Controls.Led.Green);
            Assert.Equal(145_000_000, w.fdRig.Frequency);
        });
    }

    [Fact]
    public async Task HamlibChipPicksTheBackend_SavesIt_AndTheProbeSeesRigctld()
    {
        using var rig = new Rigctld();
        await InWindow(rig, async w =>
        {
            Assert.False(w.chRig1.IsVisible || w.chRig2.IsVisible);   // OmniRig: Windows only
            Click(w.chHamlib);
            Assert.Equal(RigBackend.Hamlib, CwApp.Settings.RigBackend);
            Assert.Contains("Backend=Hamlib", RigIni());
            Assert.Contains("current", w.chHamlib.Classes);
            await Until(() => w.fdRig.Frequency > 0);

            await (Task)Call(w, "ProbeChips")!;
            Assert.True(Field<bool?[]>(w, "_chipOk")[2]);
            rig.Stop();
            await (Task)Call(w, "ProbeChips")!;
            Assert.False(Field<bool?[]>(w, "_chipOk")[2]);
        }, s => s.RigBackend = RigBackend.OmniRig);
    }

    [Fact]
    public async Task TunePutsTheSignalAtTheCwPitch_AndFindTunesToTheKeyedTone()
    {
        using var rig = new Rigctld();
        rig.Rigctl("F", "7020000", "M", "CW", "500");
        await InWindow(rig, async w =>
        {
            await Until(() => w.fdRig.Frequency == 7_020_000);
            // btnTune: a clicked signal at 750 Hz goes to the pitch (the dummy says CWPITCH 0, so 600 Hz).
            Call(w, "SetSelection", (double?)750.0);
            Click(w.btnTune);
            await Until(() => rig.Rigctl("f")[0] == "7020150");

            // btnFind: the keyed tone in the audio, then the same tuning.
            var x = Synth.Tone("CQ CQ DE SP5XYZ", 20, 8000, 820);
            var found = KeyedTone.Find(x, 8000, 300, 2800, 6);
            Assert.NotNull(found);
            Call(w, "SetSelection", (double?)Math.Round(found!.Value.Hz, 1));
            await (Task)Call(w, "TuneTo", (double?)found.Value.Hz)!;
            Assert.InRange(double.Parse(rig.Rigctl("f")[0]), 7020150 + 220 - 20, 7020150 + 220 + 20);
        });
    }

    [Fact]
    public async Task LcdModeBandVfoAndFilterReachTheRig()
    {
        using var rig = new Rigctld();
        rig.Rigctl("F", "7020000", "M", "CW", "2400");
        await InWindow(rig, async w =>
        {
            await Until(() => w.fdRig.Frequency == 7_020_000);
            Assert.True(w.fdRig.Tunable);
            Call(w, "OnLcdTune", 7_021_000L);                           // fdRig.TuneRequested
            await Until(() => rig.Rigctl("f")[0] == "7021000" && !Field<bool>(w, "_cmdBusy"));

            await (Task)Call(w, "RigCommand", (Func<IRigSource, TuneResult>)(s => s.SetMode("USB")), "Tryb: USB")!;  // a chip of btnRigMode
            Assert.Equal("USB", rig.Rigctl("m")[0]);
            await (Task)Call(w, "RigCommand", (Func<IRigSource, TuneResult>)(s => s.TuneTo(14_030_000, bandJump: true)), "Pasmo 20m")!;  // btnRigBand
            Assert.Equal("14030000", rig.Rigctl("f")[0]);
            await Until(() => w.tbRigBand.Text == "20m" && w.tbRigMode.Text == "USB");

            Click(w.btnRigVfo);
            await Until(() => rig.Rigctl("v")[0] == "Sub" && w.tbRigVfo.Text == "VFO B");
            Click(w.btnRigVfo);
            await Until(() => rig.Rigctl("v")[0] == "Main" && w.tbRigVfo.Text == "VFO A");

            // btnRigFilter: the rig's own filter list (\dump_caps), then one width.
            var src = MainWindow.RigSource();
            var filters = src.Filters("USB");
            Assert.Contains(filters, f => f.Hz == 2400 && f.Name == "Normal");
            Assert.True(src.SetPassband(1800).Ok);
            Assert.Equal(["USB", "1800"], rig.Rigctl("m"));
            await Until(() => Field<RigStatus?>(w, "_rig")?.PassbandHz == 1800);
        });
    }

    [Fact]
    public async Task InEnglishTheRigsResultReadsEnglishWithItsNumber()
    {
        using var rig = new Rigctld();
        rig.Rigctl("F", "7020000");
        await InWindow(rig, async w =>
        {
            await Until(() => w.fdRig.Frequency == 7_020_000);
            CwApp.LoadLanguage("en-EN");
            try
            {
                Call(w, "OnLcdTune", 14_030_000L);                      // fdRig.TuneRequested: over 1 MHz is refused
                Assert.Equal($"Tuning: step too large ({7010.0:+0.0;-0.0} kHz)", w.tbHealth.Text);
            }
            finally { CwApp.LoadLanguage(CwApp.Settings.Language); }
        });
    }

    [Fact]
    public async Task RigIsLeftAloneWhileTransmitting()
    {
        using var rig = new Rigctld();
        rig.Rigctl("F", "7020000", "M", "CW", "500", "U", "SBKIN", "1", "T", "1");   // a rig that keys
        await InWindow(rig, async w =>
        {
            var k = (ICwKeyer)Call(w, "EnsureKeyer", new object?[] { null })!;
            Assert.True(k.Send("CQ CQ CQ DE SP5XYZ SP5XYZ K", 10, out var why), why);
            try
            {
                Click(w.btnRigVfo);
                await (Task)Call(w, "TuneTo", (double?)750.0)!;
                Call(w, "OnLcdTune", 7_021_000L);
                await Task.Delay(1500);
                Assert.True(k.Busy);
                Assert.Equal(["7020000", "CW", "500", "VFOA"], rig.Rigctl("f", "m", "v"));
                Assert.Contains("trwa nadawanie", w.tbHealth.Text);
            }
            finally { k.Stop(); rig.Rigctl("T", "0"); }
        }, s => s.TxBackend = TxBackend.Hamlib);
    }

    [Fact]
    public async Task SettingsRigPageTestsTheConnection()
    {
        using var rig = new Rigctld();
        await HeadlessApp.Session.Dispatch(async () =>
        {
            using var _ = new RigSettings(rig.Port);
            var sw = new SettingsWindow(3);                     // "Radio (CAT)"
            sw.Show();
            try
            {
                var btn = sw.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Sprawdź połączenie");
                var result = ((StackPanel)btn.Parent!).Children.OfType<TextBlock>().Single();
                var port = sw.GetLogicalDescendants().OfType<NumericUpDown>().First(n => n.Value == rig.Port);
                Click(btn);
                await Until(() => result.Text != "…");
                Assert.Equal("✓ 145.0000 MHz FM", result.Text);

                port.Value = rig.Port + 1 == 65536 ? rig.Port - 1 : rig.Port + 1;
                Click(btn);
                await Until(() => result.Text != "…");
                Assert.Contains("czy rigctld działa", result.Text);
            }
            finally { sw.Close(); }
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task WizardRigChoiceIsSaved_AndTheWindowReadsTheRig()
    {
        using var rig = new Rigctld();
        await InWindow(rig, async w =>
        {
            await Task.Delay(1500);
            Assert.False(w.bdRadio.IsVisible);
            Assert.Equal("CAT wyłączony", w.tbRig.Text);
            var shown = (Task)Call(w, "ShowWizard")!;
            await Until(() => w.OwnedWindows.OfType<WizardWindow>().Any());
            var wiz = w.OwnedWindows.OfType<WizardWindow>().Single();
            wiz.GoPage(1);
            var boxes = wiz.GetLogicalDescendants().ToList();
            boxes.OfType<CheckBox>().First(c => (c.Content as string ?? "").Contains("(CAT)")).IsChecked = true;
            Assert.Equal("Hamlib (rigctld)", boxes.OfType<ComboBox>().Single(c => c.ItemsSource is string[] a && a[0].StartsWith("Hamlib")).SelectedItem);
            wiz.Close();
            await shown;
            var rigIni = RigIni();
            Assert.Contains("Enabled=1", rigIni);
            Assert.Contains("Backend=Hamlib", rigIni);
            await Until(() => w.fdRig.Frequency == 145_000_000 && w.bdRadio.IsVisible);
        }, s => s.RigEnabled = false, read: false);
    }
}

/// <summary>The rules the radio jobs rest on, through the core's HamlibSource / RigReader / RigTuner against a real rigctld.</summary>
public class RigRuleTests
{
    [Fact]
    public void ReaderSaysWhichSilence_AndNamesTheVfo()
    {
        using var rig = new Rigctld();
        var src = new HamlibSource("127.0.0.1", rig.Port);
        Assert.Equal(new RigStatus(145_000_000, "FM", 15000) { Vfo = "A" }, src.TryRead());
        Assert.Equal(RigWhy.None, src.Why);
        rig.Rigctl("V", "VFOB");                                           // the dummy then says "Sub"
        Assert.Equal("B", src.TryRead()!.Vfo);

        // Something listens but never answers: NotResponding; nothing listens: NoService.
        var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
        try
        {
            Assert.Null(RigReader.TryRead("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, out var why, 300));
            Assert.Equal(RigWhy.NotResponding, why);
        }
        finally { silent.Stop(); }
        rig.Stop();
        Assert.Null(src.TryRead());
        Assert.Equal(RigWhy.NoService, src.Why);
    }

    [Fact]
    public void TunerRefusesWhatItMustNot_AndLeavesTheRigAlone()
    {
        using var rig = new Rigctld();
        var src = new HamlibSource("127.0.0.1", rig.Port);
        // FM at 145 MHz: no tuning to a tone, no filter.
        Assert.False(src.Tune(750, 600).Ok);
        Assert.Contains("filtr radia program ustawia tylko w CW i SSB", src.SetPassband(500).Message);
        Assert.Contains("tylko CW / SSB / AM / FM", src.SetMode("PKTUSB").Message);
        Assert.Contains("za duży skok", src.TuneTo(7_020_000).Message);           // > 1 MHz without a band jump
        Assert.Contains("poza pasmem amatorskim", src.TuneTo(7_400_000, bandJump: true).Message);
        Assert.False(src.SetVfo("C").Ok);
        Assert.Equal(["145000000", "FM", "15000", "VFOA"], rig.Rigctl("f", "m", "v"));

        // CW at the top of 40 m: a 3 kHz+ shift and a shift out of the band are refused, a small one is done.
        rig.Rigctl("F", "7299000", "M", "CW", "500");
        Assert.Contains("za duże przesunięcie", src.Tune(4000, 600).Message);
        Assert.Equal("poza pasmem", src.Tune(2600, 600).Message);
        Assert.Equal("już dostrojone", src.Tune(602, 600).Message);
        Assert.True(src.Tune(700, 600).Ok);
        Assert.Equal("7299100", rig.Rigctl("f")[0]);
        Assert.Contains("już w tym trybie", src.SetMode("CW").Message);
        Assert.True(src.SetPassband(4000).Ok);
        Assert.Contains("poza zakresem", src.SetPassband(4500).Message);

        // The rig's CW pitch is taken only within 200–1200 Hz.
        Assert.Null(src.ReadPitch());                                                // the dummy says 0
        rig.Rigctl("L", "CWPITCH", "600");
        Assert.Equal(600, src.ReadPitch());
    }

    [Fact]
    public void FilterListComesFromTheRigsCaps()
    {
        using var rig = new Rigctld();
        var caps = RigTuner.ReadCaps("127.0.0.1", rig.Port);
        Assert.NotNull(caps);
        var t = RigFilterTable.Parse(caps!);
        Assert.Equal([new RigFilter(50, "Narrow"), new RigFilter(500, "Normal"), new RigFilter(2400, "Wide")], t.For("cw"));
        Assert.Empty(t.For("FM"));                                                   // 15 kHz is no CW/SSB width

        // "Any" modes fall back to the typical widths; a mode's own list wins; odd widths are dropped.
        var any = RigFilterTable.Parse("Filters:\n\tAny: CW USB\n\t6 kHz: AM\n\t2.7 kHz: USB\n");
        Assert.Equal(RigFilterTable.Typical("CW"), any.For("CW"));
        Assert.Equal([new RigFilter(2700)], any.For("USB"));
        Assert.Empty(any.For("AM"));
        Assert.Empty(new HamlibSource("127.0.0.1", 1).Filters("CW"));
    }

    /// <summary>The Windows OmniRig path can't run here; its source's rules run over a port that says what OmniRig says.</summary>
    sealed class Port(int status, int freq, int mode = OmniRigSource.PmCwU) : IOmniRigPort
    {
        public int Status => status;
        public int Freq { get => freq; set => freq = value; }
        public int Mode { get => mode; set => mode = value; }
        public int Pitch => 0;
        public string RigType => "IC-7300";
    }

    [Fact]
    public void OmniRigSourceSaysWhyAndRefusesWhatItCannotDo()
    {
        var none = new OmniRigSource(() => null, 1);
        Assert.Null(none.TryRead());
        Assert.Equal(RigWhy.NoProgram, none.Why);
        foreach (var (st, why) in new[] { (0, RigWhy.NotConfigured), (1, RigWhy.Disabled), (2, RigWhy.PortBusy), (3, RigWhy.NotResponding) })
        {
            var s = new OmniRigSource(() => new Port(st, 7_020_000), 1);
            Assert.Null(s.TryRead());
            Assert.Equal(why, s.Why);
        }
        var starting = new OmniRigSource(() => new Port(OmniRigSource.StOnline, 0), 2);
        Assert.Null(starting.TryRead());
        Assert.Equal(RigWhy.Starting, starting.Why);
        var on = new OmniRigSource(() => new Port(OmniRigSource.StOnline, 7_020_000), 2);
        Assert.Equal(new RigStatus(7_020_000, "CW") { Rig = "IC-7300" }, on.TryRead());
        Assert.False(on.SetPassband(500).Ok);
        Assert.Empty(on.Filters("CW"));
        Assert.Null(on.ReadPitch());
    }
}
