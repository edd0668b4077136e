using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CwDecoder.App;
using CwDecoder.App.Analysis;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;
using Prog = CwDecoder.App.App;

namespace CwDecoder.Tests;

/// <summary>
/// Help samples, tester requests, analysis uploads and crash reports through the sample collector
/// (stubs/collector): the window's own dialogs on Avalonia.Headless, the plain start and the
/// automation as a process under Xvfb (Debian xvfb, xdotool), the queue's and gate's rules.
/// </summary>
[Collection("window")]
public class CollectorJobTests : IDisposable
{
    const string Text = "CQ CQ CQ DE SP5XYZ SP5XYZ SP5XYZ K DL1ABC DE SP5XYZ GM OM K";
    readonly string _dir = Directory.CreateTempSubdirectory("cwdec-collector-test").FullName;
    static readonly string DataDir = AppContext.BaseDirectory;
    static readonly string Ini = Path.Combine(DataDir, "settings.ini");
    /// <summary>The settings these tests or the jobs change; the rest (a hardware measurement) stays.</summary>
    static readonly string[] Touched =
    [
        "HelpContactUrl", "HelpersUrl", "HelpAuthorUrl", "HelpTester", "HelpClosed", "HelpHidden", "HelpRequestUtc",
        "HelpersCache", "RecordingsConsent", "RecordingsFolder", "HelpThanks", "HelpName", "HelpTx", "WizardShown",
        "AboutShown", "UpdLastCheckUtc", "HwCrashNoAsk", "GpuBlocked", "GpuBlockedSig",
    ];
    readonly AppSettings _before = AppSettings.Load(Ini);
    readonly string? _url = Environment.GetEnvironmentVariable("CWDECODER_COLLECTOR_URL");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", _url);
        Fresh();
        var now = AppSettings.Load(Ini);
        foreach (var p in Touched.Select(typeof(AppSettings).GetProperty)) p!.SetValue(now, p.GetValue(_before));
        now.Save();
        try { Directory.Delete(CrashReport.PendingDir(DataDir), true); } catch (DirectoryNotFoundException) { }
        CrashReport.DeleteMarker(DataDir);
        File.Delete(MeasureGuard.MarkerPath(DataDir));
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    string Wav(string text, string name = "rec.wav")
    {
        var path = Path.Combine(_dir, name);
        KiwiRecorder.WriteWav(path, Synth.Tone(text, 20).Select(v => (short)(v * 32767)).ToArray(), 8000);
        return path;
    }

    // ---------- jobs ----------

    [Fact]
    public async Task AQueuedSampleWaitsWhileTheCollectorIsBusyOrDownAndGoesOutWhenItIsOpen()
    {
        using var stub = new CollectorStub(new { state = "busy" });
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", stub.ConfigUrl);
        using var http = new HttpClient();
        var q = new SampleQueue(Path.Combine(_dir, "pomoc"));
        var zip = new byte[5000];
        q.Enqueue(zip, new SampleInfo { Id = "P-1", Install = "I-TEST", AudioS = 30, Corrections = 3 });

        var busy = await SampleQueue.ResolveCollectorAsync(http, "I-TEST", default);
        Assert.Equal((true, CollectorState.Busy), (busy.FromNetwork, busy.State));
        Assert.Equal(0, (await q.SendAsync(http, busy, "t", default, null, wait: true)).Sent);
        Assert.InRange(q.Pending().Single().SentUtc - DateTime.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));

        stub.Stop();
        var down = await SampleQueue.ResolveCollectorAsync(http, "I-TEST", default);
        Assert.Same(Collector.Offline, down);
        Assert.Equal(0, (await q.SendAsync(http, down, "t", default, null, wait: true)).Sent);

        stub.Set(new { state = "open" });
        stub.Start();
        var open = await SampleQueue.ResolveCollectorAsync(http, "I-TEST", default);
        // The background retry takes only what is due; the package is due 15 minutes on.
        Assert.Equal(0, (await q.SendAsync(http, open, "t", default, null, wait: false)).Sent);
        var sent = await q.SendAsync(http, open, "t", default, null, wait: true);
        Assert.Equal((1, 0, (string?)null), (sent.Sent, sent.Waiting, sent.Error));
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(stub.Share, "P-1.zip")));
        Assert.Equal("P-1", q.Sent().Single().Id);
        Assert.Contains("/cw/zbieracz.php?i=I-TEST&t=", stub.Log);
    }

    [Fact]
    public async Task HelpSampleFromTheWindowLandsOnTheShareAsFlacInfoAndText()
    {
        using var stub = new CollectorStub(new { state = "open" });
        var wav = Wav(Text);
        await Ui(async () =>
        {
            var restore = Keep(Prog.Settings);
            try
            {
                Point(stub);
                Prog.Settings.RecordingsConsent = true;
                var w = new MainWindow();
                w.Show();
                var fmode = typeof(MainWindow).GetNestedType("FMode", BindingFlags.NonPublic)!;
                await (Task)typeof(MainWindow).GetMethod("OpenFile", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(w, [wav, Enum.Parse(fmode, "Fast"), 1.0])!;
                await Get<TaskCompletionSource>(w, "_fileDone").Task;
                // Three corrections, made as the word editor marks them.
                var lines = (IReadOnlyList<TLine>)typeof(MainWindow).GetProperty("ShownLines", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
                foreach (var word in lines.SelectMany(l => l.Words).Take(3)) { word.Heard ??= word.Text; word.Edited = true; }

                var sw = new SampleWindow(w);
                sw.Show(w);
                var send = Get<Button>(sw, "_send");
                await Until(() => send.IsEnabled, 60, "Send enabled");
                Click(send);
                await Until(() => Directory.GetFiles(stub.Share, "P-*.zip").Length == 1 && HelpSender.Queue.Pending().Count == 0, 60, "sample on the share");
                sw.Close();
                w.Close();
            }
            finally { restore(); }
            return true;
        });
        using var z = ZipFile.OpenRead(Directory.GetFiles(stub.Share, "P-*.zip").Single());
        var names = z.Entries.Select(e => e.Name).ToList();
        Assert.Contains("paczka.json", names);
        Assert.Single(names, n => n.EndsWith(".flac"));
        using var txt = new StreamReader(z.Entries.Single(e => e.Name.EndsWith(".txt")).Open());
        Assert.Contains("SP5XYZ", txt.ReadToEnd());
        using var info = JsonDocument.Parse(z.GetEntry("paczka.json")!.Open());
        Assert.Equal(3, info.RootElement.GetProperty("corrections").GetInt32());
        Assert.Equal(8000, info.RootElement.GetProperty("audio_rate").GetInt32());
    }

    [Fact]
    public async Task TesterRequestReachesTheCollectorAndItsTesterFlagShowsInTheTitle()
    {
        using var stub = new CollectorStub(new { state = "open" });
        await Ui(async () =>
        {
            var restore = Keep(Prog.Settings);
            try
            {
                Point(stub);
                Prog.Settings.HelpRequestUtc = "";
                Prog.Settings.HelpTester = false;
                var main = new MainWindow();
                main.Show();
                var title = main.Title;
                var tw = new TesterRequestWindow();
                tw.Show(main);
                Get<TextBox>(tw, "_msg").Text = "many samples";
                Click(Get<Button>(tw, "_send"));
                await Until(() => Directory.GetFiles(stub.Share, "tester_*.json").Length == 1, 60, "request on the share");
                await Until(() => !Get<Button>(tw, "_send").IsEnabled, 60, "sent once");
                // the 24 h wait starts once the program has the collector's answer, a moment after the file lands
                await Until(() => !HelpSender.CanRequest, 60, "the next request waits a day");

                // The collector's operator adds the install; the next config carries tester: true.
                stub.Set(new { state = "open", testers = new[] { HelpSender.InstallId } });
                Fresh();
                var c = await HelpSender.CollectorAsync();
                Assert.True(c.Tester);
                Assert.Equal(SampleLimits.Tester, c.Limits);
                await Until(() => Prog.Settings.HelpTester && main.Title != title && main.Title!.StartsWith(title!), 60, "tester in the title");
                tw.Close();
                main.Close();
            }
            finally { restore(); }
            return true;
        });
        using var req = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(stub.Share, "tester_*.json").Single()));
        Assert.Equal("many samples", req.RootElement.GetProperty("message").GetString());
        Assert.False(req.RootElement.GetProperty("consent").GetBoolean());
    }

    [Fact]
    public async Task AnalysisUploadFromTheAnalysisWindowLandsAsFlacJsonAndReport()
    {
        using var stub = new CollectorStub(new { state = "open" });
        var wav = Wav(Text);
        await Ui(async () =>
        {
            var restore = Keep(Prog.Settings);
            try
            {
                Point(stub);
                Prog.Settings.RecordingsConsent = true;
                var aw = new AnalysisWindow(Synth.ModelDir)
                    { Auto = (new AnalysisRequest(wav, null, null, 0, 0, AnalysisAccuracy.Fast), null, 0) };
                aw.Show();
                var item = Get<MenuItem>(aw, "_miSend");
                await Until(() => item.IsEnabled, 120, "analysis and its upload plan");
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                var up = aw.OwnedWindows.OfType<AnalysisUploadWindow>().Single();
                Click(Get<Button>(up, "_send"));
                await Until(() => Get<bool>(up, "_done"), 60, "analysis on the share");
                up.Close();
                aw.Close();
            }
            finally { restore(); }
            return true;
        });
        using var z = ZipFile.OpenRead(Directory.GetFiles(stub.Share, "A-*.zip").Single());
        Assert.Equal(["analiza.json", "nagranie.flac", "raport.txt"], z.Entries.Select(e => e.Name).Order());

        // An SDR WAV too wide for FLAC goes whole even when the plan cut it in time: the JSON times count from its start.
        const int rate = 2_400_000;
        var iq = Path.Combine(_dir, "iq.wav");
        using (var w = new BinaryWriter(File.Create(iq)))
        {
            w.Write("RIFF"u8); w.Write(36 + rate * 4); w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
            w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16); w.Write("data"u8); w.Write(rate * 4); w.Write(new byte[rate * 4]);
        }
        var line = new ScanLine(0.8, 1, [new ScanWord("TEST", 0.9, 0.8, 0.9, 1)]);
        var res = new FileScan.Result(new IqInfo(7_000_000, rate, rate, null, "podany", true), [],
            [new("40m", 6_500_000, 0.8, 0.9, 20, 20, [], [line]), new("40m", 7_500_000, 0.8, 0.9, 20, 20, [], [line])]);
        var built = AnalysisPackage.Build(iq, res, new AnalysisPackage.Meta("A-iq", "x", "x", "Fast", 0, 0, null, null, _ => false),
            new AnalysisTrim.Plan(AnalysisTrim.BandFor(res), 0.6, 1, 1, 0, 0, 0, 0), _dir, null, CancellationToken.None);
        using var pkg = ZipFile.OpenRead(built.ZipPath);
        using var json = JsonDocument.Parse(pkg.GetEntry("analiza.json")!.Open());
        var src = json.RootElement.GetProperty("source");
        Assert.Equal((1.0, 0.0, rate), (built.Seconds, src.GetProperty("trim").GetProperty("t0").GetDouble(), src.GetProperty("sample_rate").GetInt32()));
        Assert.Equal(0.8, json.RootElement.GetProperty("conversations")[0].GetProperty("lines")[0].GetProperty("words")[0].GetProperty("t0").GetDouble());
    }

    [Fact]
    public async Task CrashReportWindowSendsWhatItShowsOrSendsToTheFormWhenTheCollectorSaysSo()
    {
        using var stub = new CollectorStub(new { state = "open" });
        var marker = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\nCwDecoder {AppInfo.Version}\nSystem.InvalidOperationException: test\n";
        await Ui(async () =>
        {
            var restore = Keep(Prog.Settings);
            try
            {
                Point(stub);
                var w = new CrashReportWindow(marker);
                w.Show();
                var preview = Get<SelectableTextBlock>(w, "_preview").Text;
                Click(Get<Button>(w, "_send"));
                await Until(() => Directory.GetFiles(stub.Share, "awaria_*.txt").Length == 1, 60, "report on the share");
                Assert.Equal(preview, File.ReadAllText(Directory.GetFiles(stub.Share, "awaria_*.txt").Single()));
                w.Close();

                stub.Set(new { state = "open", crash = "form" });
                Fresh();
                var f = new CrashReportWindow(marker);
                f.Show();
                Click(Get<Button>(f, "_send"));
                var status = Get<TextBlock>(f, "_status");
                await Until(() => status.Text?.Contains("form") == true, 60, "the form");
                Assert.Single(Directory.GetFiles(stub.Share, "awaria_*.txt"));
                f.Close();
            }
            finally { restore(); }
            return true;
        });
    }

    [Fact]
    public async Task HelpersListComesFromTheSiteAndStaysInTheSettings()
    {
        using var stub = new CollectorStub(new { state = "open", helpers = new[] { new { name = "Jan", call = "SP5STUB" } } });
        await Ui(async () =>
        {
            var restore = Keep(Prog.Settings);
            try
            {
                Point(stub);
                // a download started by an earlier window of this run is not this test's
                typeof(HelpersList).GetField("_task", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
                var list = await HelpersList.FetchAsync();
                Assert.Equal([("Jan", "SP5STUB")], list!);
                Assert.Equal(list, HelpersList.Current());
                Assert.True(await HelpSender.SiteReachableAsync());
                stub.Stop();
                Assert.False(await HelpSender.SiteReachableAsync());
            }
            finally { restore(); }
            return true;
        });
    }

    [Fact]
    public void AutomationSavesTheHelpSampleAndItsWindow()
    {
        using var stub = new CollectorStub(new { state = "open" });
        using var screen = new Screen();
        string zip = Path.Combine(_dir, "s.zip"), png = Path.Combine(_dir, "s.png");
        using var p = screen.Run(stub, "--decode", Wav("CQ CQ DE SP5XYZ SP5XYZ K"), "--help-fix", "2", "--sample-save", zip, "--sample-screenshot", png);
        Assert.True(p.WaitForExit(300_000));
        using var z = ZipFile.OpenRead(zip);
        Assert.Equal(4, z.Entries.Count);
        Assert.Single(z.Entries, e => e.Name.EndsWith(".flac"));
        using var info = JsonDocument.Parse(z.GetEntry("paczka.json")!.Open());
        Assert.Equal(2, info.RootElement.GetProperty("corrections").GetInt32());
        Assert.True(new FileInfo(png).Length > 1000);
        Assert.Contains("/cw/zbieracz.php?i=", stub.Log);
    }

    [Fact]
    public void CrashMarkerOpensTheReportOnThePlainStartAndAReportThatCouldNotGoWaitsForTheNext()
    {
        using var stub = new CollectorStub(new { state = "open" });
        using var screen = new Screen();
        var s = AppSettings.Load(Ini);
        s.WizardShown = true;
        s.UpdLastCheckUtc = DateTime.UtcNow.ToString("o");
        s.HwCrashNoAsk = false;
        s.HelpContactUrl = stub.Url + "kontakt/";
        s.Save();
        var pending = CrashReport.PendingDir(DataDir);
        if (Directory.Exists(pending)) Directory.Delete(pending, true);

        // The collector is down: Send keeps the report on disk.
        stub.Stop();
        CrashReport.WriteMarker(DataDir, AppInfo.Version, new InvalidOperationException("crash for the test"));
        using (var p = screen.Run(stub))
        {
            screen.WaitLog("pytanie o raport", p);
            screen.Key("Return");
            WaitFor(() => Directory.Exists(pending) && Directory.GetFiles(pending).Length == 1, 30, "queued report");
            screen.Key("Escape");
            WaitFor(() => CrashReport.ReadMarker(DataDir) == null, 10, "marker gone");
            p.Kill(true);
        }
        Assert.Contains("crash for the test", File.ReadAllText(Directory.GetFiles(pending).Single()));

        // Up again, after a crashed hardware measurement: the next plain start shows that report
        // first, sends it, then sends the waiting one.
        stub.Start();
        MeasureGuard.Begin(DataDir, AppInfo.Version);
        using (var p = screen.Run(stub))
        {
            screen.WaitLog("okno z pytaniem o raport", p);
            screen.Key("Return");
            WaitFor(() => Directory.GetFiles(stub.Share).Any(f => File.ReadAllText(f).Contains("pomiar sprzętu nie dokończył się")), 30, "hardware report");
            screen.Key("Escape");
            WaitFor(() => Directory.GetFiles(pending).Length == 0, 30, "waiting report sent");
            p.Kill(true);
        }
        Assert.Contains(Directory.GetFiles(stub.Share), f => File.ReadAllText(f).Contains("crash for the test"));
    }

    // ---------- rules ----------

    [Fact]
    public void CollectorAnswerRules()
    {
        const string share = "\"type\":\"nextcloud\",\"url\":\"https://h\",\"token\":\"t\"";
        Assert.Null(Collector.Parse("{\"type\":\"nextcloud\",\"url\":\"http://h\",\"token\":\"t\"}"));   // open needs https
        Assert.Null(Collector.Parse("{oops"));
        var open = Collector.Parse("{" + share + ",\"max_mb\":500,\"tester\":true,\"crash\":\"form\"}")!;
        Assert.Equal((CollectorState.Open, true, 100, true), (open.State, open.Enabled, open.MaxMb, open.CrashForm));
        Assert.Equal(SampleLimits.Tester, open.Limits);
        Assert.Equal("https://h/public.php/dav/files/t/a%20b.zip", open.DavUrl("a b.zip"));
        var busy = Collector.Parse("{" + share + ",\"state\":\"busy\",\"tester\":true}")!;
        Assert.Equal((CollectorState.Busy, false, "https://h", false), (busy.State, busy.Enabled, busy.Url, busy.Tester));
        var closed = Collector.Parse("{" + share + ",\"state\":\"closed\",\"message\":\"dość\"}")!;
        Assert.Equal((CollectorState.Closed, "", "dość"), (closed.State, closed.Url, closed.Message));
        Assert.Equal(CollectorState.Blocked, Collector.Parse("{" + share + ",\"enabled\":false}")!.State);
        Assert.Equal(64, Collector.Sign("I-X", 1).Length);
        Assert.NotEqual(Collector.Sign("I-X", 1), Collector.Sign("I-X", 2));
    }

    [Fact]
    public async Task QueueHoldsTheSpacingTheSizeCapAndABlockedSender()
    {
        using var stub = new CollectorStub(new { state = "open", max_mb = 1, sinks = new[] { "I-SINK" } });
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", stub.ConfigUrl);
        using var http = new HttpClient();
        var q = new SampleQueue(Path.Combine(_dir, "pomoc"));
        q.Enqueue(new byte[2 << 20], new SampleInfo { Id = "P-3", Install = "I-A" });
        q.Enqueue(new byte[100], new SampleInfo { Id = "P-1", Install = "I-A" });
        q.Enqueue(new byte[100], new SampleInfo { Id = "P-2", Install = "I-A" });
        var c = await SampleQueue.ResolveCollectorAsync(http, "I-A", default);
        var r = await q.SendAsync(http, c, "t", default, null, wait: true);
        // P-3 is over the 1 MB cap and is dropped, P-1 goes, P-2 waits out the 2-minute gap.
        Assert.Equal(1, r.Sent);
        Assert.Contains("P-3", r.Error);
        Assert.Equal(["P-1.zip"], Directory.GetFiles(stub.Share).Select(Path.GetFileName));
        Assert.InRange(q.Pending().Single(p => p.Id == "P-2").SentUtc - DateTime.UtcNow, TimeSpan.FromMinutes(1.9), TimeSpan.FromMinutes(2));
        Assert.Equal(2, q.Pending().Count + q.Sent().Count);

        // A blocked sender's package counts as sent but never reaches the share.
        var sink = new SampleQueue(Path.Combine(_dir, "sink"));
        sink.Enqueue(new byte[100], new SampleInfo { Id = "P-9", Install = "I-SINK" });
        var cs = await SampleQueue.ResolveCollectorAsync(http, "I-SINK", default);
        Assert.Equal(1, (await sink.SendAsync(http, cs, "t", default, null, wait: true)).Sent);
        Assert.False(File.Exists(Path.Combine(stub.Share, "P-9.zip")));

        // Nothing goes to a share without https.
        Assert.Equal(0, (await sink.SendAsync(http, c with { Url = "http://127.0.0.1:1" }, "t", default, null, true)).Sent);
        Assert.NotNull(await SampleQueue.SendRequestAsync(http, c with { Url = "http://127.0.0.1:1" }, "I-A", "", "", "", false, "a", "t", default));
    }

    [Fact]
    public async Task WaitingCrashReportsStopAtTheFirstFailureStayForTheFormAndKeepTheNewestTen()
    {
        using var stub = new CollectorStub(new { state = "open" });
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", stub.ConfigUrl);
        using var http = new HttpClient();
        var c = await SampleQueue.ResolveCollectorAsync(http, "I-A", default);
        CrashReport.SavePending(_dir, "20260101_000000_I-A_E-AAAAAAAA", "one");
        CrashReport.SavePending(_dir, "20260101_000001_I-A_E-BBBBBBBB", "two");
        stub.Stop();
        Assert.Equal((0, 2), await CrashReport.SendPendingAsync(http, c, _dir, "t"));
        stub.Start();
        Assert.Equal((0, 2), await CrashReport.SendPendingAsync(http, c with { CrashForm = true }, _dir, "t"));
        Assert.Equal((2, 0), await CrashReport.SendPendingAsync(http, c, _dir, "t"));
        Assert.Equal("two", File.ReadAllText(Path.Combine(stub.Share, "awaria_20260101_000001_I-A_E-BBBBBBBB.txt")));

        for (int i = 0; i < 12; i++) CrashReport.SavePending(_dir, $"2026010{i / 10}_{i % 10:000000}", "x");
        var kept = CrashReport.PrunePending(_dir, DateTime.UtcNow).Select(Path.GetFileNameWithoutExtension).ToList();
        Assert.Equal(10, kept.Count);
        Assert.DoesNotContain("20260100_000000", kept);
    }

    [Fact]
    public void GateRules()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var l = SampleLimits.Default;   // gap 2 min, 30 a day, 3 corrections, 20 s, 10 words
        Assert.Equal(GateKind.FewCorrections, SampleGate.Check(l, 2, 10, 5, [], now).Kind);
        Assert.Equal(GateKind.TooShort, SampleGate.Check(l, 3, 19, 50, [], now).Kind);
        Assert.Equal(GateKind.FewWords, SampleGate.Check(l, 3, 20, 9, [], now).Kind);
        var soon = SampleGate.Check(l, 3, 20, 10, [now.AddSeconds(-30)], now);
        Assert.Equal((GateKind.TooSoon, TimeSpan.FromSeconds(90)), (soon.Kind, soon.Wait));
        var day = Enumerable.Range(0, 30).Select(i => now.AddHours(-23).AddMinutes(i * 5)).ToList();
        var full = SampleGate.Check(l, 3, 20, 10, day, now);
        Assert.Equal((GateKind.DayLimit, TimeSpan.FromHours(1)), (full.Kind, full.Wait));
        Assert.Equal(GateKind.Ok, SampleGate.Check(l, 3, 20, 10, [now.AddMinutes(-2)], now).Kind);
        // Without corrections: tags or a note, and 5 a day.
        Assert.Equal(GateKind.NeedTags, SampleGate.CheckNoFix(l, 30, 20, false, [], [], now).Kind);
        var five = Enumerable.Range(1, 5).Select(i => now.AddHours(-i)).ToList();
        Assert.Equal(GateKind.DayLimit, SampleGate.CheckNoFix(l, 30, 20, true, five, five, now).Kind);
        Assert.Equal(GateKind.Ok, SampleGate.CheckNoFix(SampleLimits.Tester, 30, 20, true, five, five, now).Kind);
    }

    // ---------- helpers ----------

    static Task<bool> Ui(Func<Task<bool>> f) => HeadlessApp.Session.Dispatch(f, CancellationToken.None);

    /// <summary>Points the in-process program at the stub (the settings this run restores) and forgets the last collector answer.</summary>
    void Point(CollectorStub stub)
    {
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", stub.ConfigUrl);
        Prog.Settings.HelpContactUrl = stub.Url + "kontakt/";
        Prog.Settings.HelpersUrl = stub.Url + "pomogli.json";
        Prog.Settings.HelpAuthorUrl = stub.Url;
        Prog.Settings.RecordingsFolder = Path.Combine(_dir, "RECORDINGS");
        Fresh();
    }

    /// <summary>The collector answer is cached for 30 minutes; a test that changes the stub's answer asks again.</summary>
    static void Fresh() => typeof(HelpSender).GetField("_collector", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    static Action Keep(AppSettings o)
    {
        var values = Touched.Select(n => typeof(AppSettings).GetProperty(n)!).Select(p => (p, p.GetValue(o))).ToList();
        return () => { foreach (var (p, v) in values) p.SetValue(o, v); };
    }

    static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Until(Func<bool> ok, int seconds, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    static void WaitFor(Func<bool> ok, int seconds, string what) => Until(ok, seconds, what).Wait();
}

/// <summary>stubs/collector on a free local port, in a folder of its own. Every stub of a test run
/// serves one certificate, which this process trusts through SSL_CERT_DIR and the program through SSL_CERT_FILE.</summary>
sealed class CollectorStub : IDisposable
{
    static readonly string CertDir = Directory.CreateTempSubdirectory("cwdec-trust").FullName;
    static readonly string KeyDir = Directory.CreateTempSubdirectory("cwdec-key").FullName;

    [DllImport("libc", SetLastError = true)] static extern int setenv(string name, string value, int overwrite);

    // .NET reads the trusted roots from the process's native environment the first time it checks
    // a certificate, so it is set before any https call of this run.
    static CollectorStub()
    {
        setenv("SSL_CERT_DIR", CertDir, 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var d in new[] { CertDir, KeyDir }) try { Directory.Delete(d, true); } catch (IOException) { }
        };
    }

    public readonly string Dir = Directory.CreateTempSubdirectory("cwdec-collector").FullName;
    Process? _p;
    public int Port { get; private set; }

    public CollectorStub(object settings)
    {
        Set(settings);
        Start();
    }

    public string Share => Path.Combine(Dir, "share");
    public string Url => $"https://127.0.0.1:{Port}/";
    public string ConfigUrl => Url + "cw/zbieracz.php";
    public string CertFile => Path.Combine(CertDir, "cert.pem");
    public string Log => File.Exists(Path.Combine(Dir, "requests.log")) ? File.ReadAllText(Path.Combine(Dir, "requests.log")) : "";

    public void Set(object settings) => File.WriteAllText(Path.Combine(Dir, "settings.json"), JsonSerializer.Serialize(settings));

    public void Start()
    {
        bool made = File.Exists(Path.Combine(KeyDir, "key.pem"));
        if (made)
        {
            File.Copy(CertFile, Path.Combine(Dir, "cert.pem"), true);
            File.Copy(Path.Combine(KeyDir, "key.pem"), Path.Combine(Dir, "key.pem"), true);
        }
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Path.GetDirectoryName(Synth.ModelDir)!, "stubs", "collector", "collector.py"));
        psi.ArgumentList.Add(Dir);
        if (Port > 0) { psi.ArgumentList.Add("--port"); psi.ArgumentList.Add(Port.ToString()); }
        _p = Process.Start(psi)!;
        var line = _p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(_p.StandardError.ReadToEnd());
        Port = int.Parse(line.Split(' ')[1]);
        if (!made)
        {
            File.Copy(Path.Combine(Dir, "cert.pem"), CertFile, true);
            File.Copy(Path.Combine(Dir, "key.pem"), Path.Combine(KeyDir, "key.pem"), true);
        }
    }

    public void Stop()
    {
        if (_p is { HasExited: false }) { _p.Kill(); _p.WaitForExit(); }
        _p?.Dispose();
        _p = null;
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>An X server of its own (Debian xvfb) for the program started as a process, keys through xdotool.</summary>
sealed class Screen : IDisposable
{
    readonly Process _x;
    public readonly string Display;
    static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "LOGS", DateTime.Now.ToString("yyyy_MM_dd") + ".log");
    long _logFrom;

    public Screen()
    {
        var psi = new ProcessStartInfo("Xvfb") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-displayfd", "1", "-screen", "0", "1600x1000x24", "-nolisten", "tcp" }) psi.ArgumentList.Add(a);
        _x = Process.Start(psi)!;
        _x.ErrorDataReceived += (_, _) => { };
        _x.BeginErrorReadLine();
        Display = ":" + _x.StandardOutput.ReadLine()!.Trim();
    }

    /// <summary>The built program on this screen, pointed at the stub.</summary>
    public Process Run(CollectorStub stub, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = Display;
        psi.Environment["SSL_CERT_FILE"] = stub.CertFile;
        psi.Environment["CWDECODER_COLLECTOR_URL"] = stub.ConfigUrl;
        _logFrom = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Waits for a line of the program's log written since the last start.</summary>
    public void WaitLog(string text, Process p, int seconds = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            using (var fs = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(Math.Min(_logFrom, fs.Length), SeekOrigin.Begin);
                if (new StreamReader(fs).ReadToEnd().Contains(text)) break;
            }
            if (p.HasExited || DateTime.UtcNow > end) throw new TimeoutException(text);
            Thread.Sleep(200);
        }
        Thread.Sleep(1500);   // the dialog draws and takes the keyboard
    }

    public void Key(string key)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("key");
        psi.ArgumentList.Add(key);
        psi.Environment["DISPLAY"] = Display;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
    }

    public void Dispose()
    {
        if (!_x.HasExited) _x.Kill();
        _x.WaitForExit();
        _x.Dispose();
    }
}
