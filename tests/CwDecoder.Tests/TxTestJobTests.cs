using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CwDecoder.App;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;
using Prog = CwDecoder.App.App;

namespace CwDecoder.Tests;

/// <summary>
/// The on-air transmit test: the button the collector allows, the choice and preview windows, the Hamlib keyer, the
/// KiwiSDR receivers recorded while sending (stubs/kiwi) and the report with its FLAC recordings on the collector's
/// share (stubs/collector); the rules of the receivers' protocol, their list and the rig check. Hosts: Debian
/// hamlib-utils (rigctld), openssl (the collector's certificate), python3.
/// </summary>
[Collection("window")]
public class TxTestJobTests
{
    static readonly string Stubs = Path.Combine(Path.GetDirectoryName(Synth.ModelDir)!, "stubs");

    /// <summary>stubs/kiwi: receivers ringing lat,lon, each on its own port, and the list on the first.</summary>
    sealed class Kiwi : IDisposable
    {
        readonly Host _p;
        public readonly List<int> Ports = [];
        public readonly string ListUrl;
        public Kiwi(string wav, params string[] args)
        {
            _p = new Host("python3", [Path.Combine(Stubs, "kiwi", "kiwi.py"), wav, .. args]);
            var lines = _p.Wait("list ");
            Ports.AddRange(lines.Where(l => l.StartsWith("receiver ")).Select(l => int.Parse(l.Split(' ')[^1])));
            ListUrl = lines.First(l => l.StartsWith("list ")).Split(' ')[1];
        }
        public string Out => _p.Out;
        public KiwiReceiver At(int i) => new($"rx{i}", "127.0.0.1", Ports[i], 0, 0, 0, 30e6, 0, 4);
        public void Dispose() => _p.Dispose();
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    static async Task Until(Func<bool> done, double seconds, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed.TotalSeconds < seconds) await Task.Delay(100);
        Assert.True(done(), "timed out: " + what);
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Forgets the collector's answer, so the next question goes to the stub that is up now.</summary>
    static void ForgetCollector()
    {
        foreach (var (f, v) in new (string, object?)[] { ("_collector", null), ("_collectorAt", DateTime.MinValue), ("_offlineTries", 0) })
            typeof(HelpSender).GetField(f, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, v);
    }

    /// <summary>The 6-hour question to the collector, as the window's timer asks it.</summary>
    static Task AskTxTest() => (Task)typeof(MainWindow).GetMethod("AskTxTest", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null)!;

    /// <summary>A frequency sweep 400-1000 Hz (CW pitches) over 2 s at 12 kHz, a whole number of cycles so its loop
    /// joins smoothly: every stretch of it is found in one place only.</summary>
    static short[] Sweep()
    {
        var x = new short[24000];
        for (int i = 0; i < x.Length; i++)
        {
            double t = i / 12000.0;
            x[i] = (short)(12000 * Math.Sin(2 * Math.PI * (400 * t + 150 * t * t)));
        }
        return x;
    }

    // ---------- the job ----------

    [Fact]
    public void ARunKeysTheTextThroughHamlibRecordsTheKiwisAndPutsReportAndFlacsOnTheShareAndLimitZeroHidesTheButton()
    {
        var dir = Directory.CreateTempSubdirectory("cwdec-txtest").FullName;
        var wav = Path.Combine(dir, "air.wav");
        KiwiRecorder.WriteWav(wav, Synth.Tone("CQ CQ DE SP5XYZ K", 20).Select(v => (short)(v * 30000)).ToArray(), 8000);
        var (la, lo) = Maidenhead.Center("KO02md");
        int rigPort = FreePort();
        using var rig = TxJobTests.Rigctld(rigPort);
        // The radio in CW on 40 m with break-in on, as the keyer wants it.
        foreach (var cmd in new[] { "F 7030000", "M CW 500", "U SBKIN 1" }) TxJobTests.Rig(rigPort, cmd);
        using var coll = new CollectorStub(new { txtest = new { allowed = true, limit = 5, languages = "en" } });
        using var kiwi = new Kiwi(wav, "--receivers", "2", "--near", FormattableString.Invariant($"{la},{lo}"), "--km", "500");
        var env = new[] { "CWDECODER_COLLECTOR_URL", "CWDECODER_KIWILIST_URL" }.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", coll.ConfigUrl);
        Environment.SetEnvironmentVariable("CWDECODER_KIWILIST_URL", kiwi.ListUrl);
        var ranking = Path.Combine(AppContext.BaseDirectory, "kiwi_ranking.json");
        var listCopy = Path.Combine(Prog.DataDir, "kiwi_list.js");
        int today = -1;
        try
        {
            HeadlessApp.Session.Dispatch(async () =>
            {
                var s = Prog.Settings;
                var props = typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite).ToList();
                var saved = props.Select(p => (p, v: p.GetValue(s) is string[] a ? a.ToArray() : p.GetValue(s))).ToList();
                s.WizardShown = true; s.TxShow = true; s.TxAirCheck = false; s.TxMacroListOnTx = false; s.TxLive = false;
                s.TxBackend = TxBackend.Hamlib; s.RigHost = "127.0.0.1"; s.RigPort = rigPort; s.RigEnabled = false; s.TxWpm = 35;
                s.MyCall = "SP5XYZ"; s.MyGrid = "KO02md"; s.LogTargets = [];
                s.TxTestShow = true; s.TxTestKiwi = true; s.TxTestKiwiCount = 2; s.TxTestKiwiHosts = ""; s.TxTestKiwiSkip = "";
                s.TxTestDay = ""; s.TxTestCount = 0; s.TxTestUsed = "";
                var w = new MainWindow();
                try
                {
                    w.Show();
                    ForgetCollector();
                    await AskTxTest();
                    await Until(() => w.btnTxTest.IsVisible, 60, "the button the collector allows");

                    Click(w.btnTxTest);
                    await Until(() => w.OwnedWindows.OfType<TxTestWindow>().Any(), 60, "the choice window");
                    var pick = w.OwnedWindows.OfType<TxTestWindow>().Single();
                    F<List<RadioButton>>(pick, "_bands").Single(b => ((SydanixBand)b.Tag!).Name == "40 m").IsChecked = true;
                    F<TextBox>(pick, "_freq").Text = "7030.0";
                    F<CheckBox>(pick, "_free").IsChecked = true;
                    var shortTest = F<Button>(pick, "_short");
                    Assert.True(shortTest.IsEnabled, F<TextBlock>(pick, "_why").Text);
                    Click(shortTest);

                    await Until(() => w.OwnedWindows.OfType<TxTestPreviewWindow>().Any(), 60, "the preview");
                    var preview = w.OwnedWindows.OfType<TxTestPreviewWindow>().Single();
                    Click(preview.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == Prog.Lang.Get("TxTestWindow", "send", "Nadaj")));
                    await Until(() => Directory.GetFiles(coll.Share, "test_*.json").Length == 1, 120, "the report on the share: " + F<TextBlock>(preview, "_state").Text);
                    await Until(() => !F<bool>(w, "_txTestRunning") && w.btnTxTest.IsEnabled, 60, "the end of the run");
                    today = HelpSender.TxTestToday;

                    coll.Set(new { txtest = new { allowed = true, limit = 0 } });
                    ForgetCollector();
                    await AskTxTest();
                    await Until(() => !w.btnTxTest.IsVisible, 60, "the button hidden by limit 0");
                }
                finally
                {
                    foreach (var o in w.OwnedWindows.ToList()) o.Close();
                    w.Close();
                    await Task.Delay(300);
                    foreach (var (p, v) in saved) p.SetValue(s, v);
                    try { s.Save(); } catch { }
                    ForgetCollector();
                }
                return 0;
            }, CancellationToken.None).Wait();

            Assert.Equal(1, today);
            var report = Directory.GetFiles(coll.Share, "test_*.json").Single();
            using var doc = JsonDocument.Parse(File.ReadAllText(report));
            var r = doc.RootElement;
            var text = r.GetProperty("text").GetString()!;
            Assert.StartsWith("VVV TEST DE SP5XYZ", text);
            Assert.Equal(("40 m", 7030.0, "Hamlib", "SP5XYZ"), (r.GetProperty("band").GetString(), r.GetProperty("freq_khz").GetDouble(), r.GetProperty("keyer").GetString(), r.GetProperty("call").GetString()));
            // The keyer hands the text to rigctld in chunks of up to 50 characters.
            var keyed = string.Concat(Regex.Matches(rig.Out, @"rigctl\(d\): b 'currVFO' '(.*?)' '' ''").Select(m => m.Groups[1].Value));
            Assert.Equal(text, Regex.Replace(keyed, " +", " ").Trim());
            var kiwis = r.GetProperty("kiwi").EnumerateArray().ToList();
            Assert.Equal(2, kiwis.Count);
            var sent = (DateTime.Parse(r.GetProperty("end_utc").GetString()!) - DateTime.Parse(r.GetProperty("start_utc").GetString()!)).TotalSeconds;
            foreach (var k in kiwis)
            {
                Assert.Equal(12000, k.GetProperty("sample_rate").GetDouble());
                // Recording began before keying (the receivers settle first) and lasted past its end.
                Assert.True(k.GetProperty("samples").GetInt32() / 12000.0 > sent, $"{k} shorter than the {sent} s sent");
                var flac = File.ReadAllBytes(report[..^5] + k.GetProperty("file_suffix").GetString());
                Assert.Equal("fLaC"u8.ToArray(), flac[..4]);
            }
            Assert.Contains("tuned usb 7029.000 kHz", kiwi.Out);
            Assert.Contains("\"Ok\":{\"40m/", File.ReadAllText(ranking));
        }
        finally
        {
            foreach (var (k, v) in env) Environment.SetEnvironmentVariable(k, v);
            File.Delete(ranking); File.Delete(listCopy);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    // ---------- rules ----------

    [Fact]
    public async Task KiwiRecorderReadsSixteenBitFramesExactlyAndAdpcmFramesClosely()
    {
        var dir = Directory.CreateTempSubdirectory("cwdec-kiwi").FullName;
        var air = Sweep();
        var wav = Path.Combine(dir, "air.wav");
        KiwiRecorder.WriteWav(wav, air, 12000);
        try
        {
            foreach (var adpcm in new[] { false, true })
            {
                using var kiwi = new Kiwi(wav, adpcm ? ["--receivers", "1", "--adpcm"] : ["--receivers", "1"]);
                await using var rec = new KiwiRecorder(kiwi.At(0));
                await rec.StartAsync(7_030_000, default);
                await Task.Delay(1500);
                var got = await rec.StopAsync();
                Assert.Null(rec.Error);
                Assert.Equal(12000, rec.SampleRate);
                Assert.InRange(got.Length, 9000, 30000);
                Assert.Contains("tuned usb 7029.000 kHz", kiwi.Out);
                short At(int i) => air[i % air.Length];
                if (!adpcm)
                {
                    // Big-endian 16-bit once the client has asked for no compression (the first frames may still be
                    // ADPCM): from there on the recording is the receiver's audio sample for sample.
                    var tail = got[^8000..];
                    int o = Enumerable.Range(0, air.Length).First(o => Enumerable.Range(0, 32).All(i => tail[i] == At(o + i)));
                    Assert.All(Enumerable.Range(0, tail.Length), i => Assert.Equal(At(o + i), tail[i]));
                }
                else
                {
                    // IMA ADPCM: once the step has grown, the decoded audio follows the heard one within a few percent.
                    double Err(int o) { double e = 0; for (int i = 400; i < 1400; i++) e += Math.Pow(got[i] - At(o + i), 2); return e; }
                    int o = Enumerable.Range(0, air.Length).MinBy(Err);
                    double err = 0, sig = 0;
                    for (int i = 400; i < got.Length; i++) { err += Math.Pow(got[i] - At(o + i), 2); sig += Math.Pow(At(o + i), 2); }
                    Assert.InRange(Math.Sqrt(err / sig), 0, 0.05);
                }
            }
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    [Fact]
    public async Task KiwiConnectSkipsABusyReceiverForAFreeOneAndARefusedPasswordIsAnError()
    {
        var dir = Directory.CreateTempSubdirectory("cwdec-kiwi").FullName;
        var wav = Path.Combine(dir, "air.wav");
        KiwiRecorder.WriteWav(wav, Sweep(), 12000);
        try
        {
            using (var kiwi = new Kiwi(wav, "--receivers", "2", "--users-max", "1"))
            {
                await using var first = new KiwiRecorder(kiwi.At(0));
                await first.StartAsync(7_030_000, default);
                var failed = new List<(KiwiReceiver, string)>();
                var ok = await KiwiConnect.ConnectAsync([(kiwi.At(0), 500), (kiwi.At(1), 600)], 7_030_000, 1, null,
                    (r, why) => failed.Add((r, why)), default, settleS: 1.5);
                try
                {
                    Assert.Equal(kiwi.At(1), ok.Single().Rec.Receiver);
                    Assert.Equal(600, ok.Single().Km);
                    Assert.True(ok.Single().Rec.SampleCount > 0);
                    Assert.Equal((kiwi.At(0), "odbiornik zajęty (too_busy=1)"), failed.Single());
                }
                finally { foreach (var (rec, _) in ok) await rec.DisposeAsync(); }
            }
            using (var kiwi = new Kiwi(wav, "--receivers", "1", "--password", "secret"))
            {
                await using var rec = new KiwiRecorder(kiwi.At(0));
                await rec.StartAsync(7_030_000, default);
                await Task.Delay(1000);
                Assert.Equal("odbiornik wymaga hasła (badp)", rec.Error);
                Assert.Empty(await rec.StopAsync());
            }
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    [Fact]
    public void TheReceiversListParsesTheJsFileAndNearestKeepsFreeCoveringOnes()
    {
        const string js = """
            var kiwisdr_com =
            [
            {"name": "A 24kHz-18MHz", "url": "http://a.example:8074/", "gps": "(52.0, 21.0)", "bands": "0-30000000",
             "users": "1", "users_max": "4", "snr": "12,31", "status": "active", "offline": "no", "antenna": "loop",},
            {"name": "B", "url": "b.example", "gps": "(50.0, 20.0)", "bands": "0-30000000", "users": "4",
             "users_max": "4", "snr": "28", "status": "active", "offline": "no"},
            {"name": "C", "url": "http://c.example:8073", "gps": "(51.0, 20.0)", "bands": "0-30000000", "status": "inactive", "offline": "no"},
            {"name": "D", "url": "http://d.example:8073", "gps": "(51.0, 20.0)", "bands": "0-30000000", "status": "active", "offline": "yes"},
            {"name": "E", "url": "http://e.example:8073", "gps": "nowhere", "bands": "0-30000000", "status": "active", "offline": "no"},
            {"name": "F", "url": "ws://f.example:8075", "gps": "(52.5, 21.5)", "bands": "0-30000000", "users": "0",
             "snr": "x", "ext_api": "0", "status": "active", "offline": "no"},
            ];
            """;
        var l = KiwiList.Parse(js);
        Assert.Equal(["A 24kHz-18MHz", "B", "F"], l.Select(r => r.Name));
        var a = l[0];
        Assert.Equal(("a.example", 8074, 52.0, 21.0, 24e3, 18e6, 1, 4, 31), (a.Host, a.Port, a.Lat, a.Lon, a.LoHz, a.HiHz, a.Users, a.UsersMax, a.Snr));
        Assert.Equal(("b.example", 8073, 28, false), (l[1].Host, l[1].Port, l[1].Snr, l[1].Free));
        Assert.Equal(("f.example", 8075, -1, 4, false), (l[2].Host, l[2].Port, l[2].Snr, l[2].UsersMax, l[2].Free));
        // Only A covers 14 MHz with a free slot (B is full, F refuses programs); 21 MHz is past A's own range.
        Assert.Equal(["A 24kHz-18MHz"], KiwiList.Nearest(l, "KO02md", 14_030_000).Select(x => x.R.Name));
        Assert.Empty(KiwiList.Nearest(l, "KO02md", 21_030_000));
        Assert.Empty(KiwiList.Nearest(l, "XX", 14_030_000));
        Assert.Empty(KiwiList.Parse("no list here"));
    }

    [Fact]
    public void TheRigCheckAndTheBandSuggestionFollowTheirRules()
    {
        Assert.Equal(TxTestCheck.Problem.Unknown, TxTestCheck.Rig(null, "CW", 7030));
        Assert.Equal(TxTestCheck.Problem.Unknown, TxTestCheck.Rig(0, "CW", 7030));
        Assert.Equal(TxTestCheck.Problem.OtherBand, TxTestCheck.Rig(14030, "USB", 7030));
        Assert.Equal(TxTestCheck.Problem.Away, TxTestCheck.Rig(7031.5, "CW", 7030));
        Assert.Equal(TxTestCheck.Problem.NotCw, TxTestCheck.Rig(7030.5, "USB", 7030));
        Assert.Equal(TxTestCheck.Problem.None, TxTestCheck.Rig(7029.2, "CWR", 7030));
        Assert.Equal(TxTestCheck.Problem.None, TxTestCheck.Rig(7030, "", 7030));
        Assert.Equal("40 m", TxTestCheck.BandOfRig(7021.5)?.Name);
        Assert.Equal("20 m", TxTestCheck.BandOfRig(14055)?.Name);
        Assert.Null(TxTestCheck.BandOfRig(145000));
        Assert.Null(TxTestCheck.Suggest("nonsense", DateTime.UtcNow));
        // KO02md is about 130 km from KO13ae: 80 m by night, 40 m by day; a far station gets 20 m by day.
        var noon = new DateTime(2025, 6, 21, 11, 0, 0, DateTimeKind.Utc);
        var midnight = new DateTime(2025, 12, 21, 23, 0, 0, DateTimeKind.Utc);
        Assert.Equal((false, "40 m"), TxTestCheck.Suggest("KO02md", noon) is { } d ? (d.Night, d.Band) : default);
        Assert.Equal((true, "80 m"), TxTestCheck.Suggest("KO02md", midnight) is { } n ? (n.Night, n.Band) : default);
        Assert.Equal("20 m", TxTestCheck.Suggest("IN80dk", noon)?.Band);
        Assert.Equal(7035, TxTestCheck.SuggestKhz("40 m"));
    }
}
