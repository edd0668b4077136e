using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CwDecoder.App;
using CwDecoder.Core;

namespace CwDecoder.Tests;

/// <summary>QRZ lookups, spots near the radio's frequency and the tester card, against the stand-in
/// servers of stubs/qrz and stubs/spots (and a dummy rigctld), each started here on a free port.</summary>
[Collection("window")]
public class LookupJobTests : IDisposable
{
    static readonly string Root = FindRoot();
    static readonly string Data = Path.Combine(App.App.DataDir, "DATA");
    readonly string _tmp = Directory.CreateTempSubdirectory().FullName;
    /// <summary>The settings these tests set, put back after each.</summary>
    static readonly string[] Changed = ["QrzEnabled", "QrzUser", "QrzPasswordProtected", "QrzFlagsUrl", "ContestNoQrz", "SpotsEnabled",
        "SpotSources", "RigEnabled", "RigBackend", "RigHost", "RigPort", "HelpTester", "MyCall"];
    readonly Dictionary<PropertyInfo, object?> _settings;
    readonly byte[]? _ini;

    public LookupJobTests()
    {
        var ini = Path.Combine(App.App.DataDir, "settings.ini");
        _ini = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
        _settings = Ui(() => Task.FromResult(Changed.Select(n => typeof(Core.Settings.AppSettings).GetProperty(n)!)
            .ToDictionary(p => p, p => p.GetValue(App.App.Settings))));
        ClearStores();
    }

    public void Dispose()
    {
        Ui(() => { App.App.Settings.SetContest(false); return Task.FromResult(0); });
        foreach (var (p, v) in _settings) p.SetValue(App.App.Settings, v);
        var ini = Path.Combine(App.App.DataDir, "settings.ini");
        if (_ini != null) File.WriteAllBytes(ini, _ini); else File.Delete(ini);
        Environment.SetEnvironmentVariable("CWDECODER_QRZ_URL", null);
        Environment.SetEnvironmentVariable("CWDECODER_SPOTS_URL", null);
        ClearStores();
        Directory.Delete(_tmp, true);
    }

    static void ClearStores()
    {
        if (!Directory.Exists(Data)) return;
        foreach (var f in new[] { "qrz_cache.json", "spots.json" }) File.Delete(Path.Combine(Data, f));
        if (Directory.Exists(Path.Combine(Data, "qrz_img"))) Directory.Delete(Path.Combine(Data, "qrz_img"), true);
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "CwDecoder.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>A stand-in server of stubs/&lt;name&gt;/server.py on a free local port.</summary>
    sealed class Stub : IDisposable
    {
        readonly Process _p;
        public readonly string Url;
        public Stub(string name, params string[] args)
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(Root, "stubs", name, "server.py"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            _p = Process.Start(psi)!;
            _p.ErrorDataReceived += (_, _) => { };
            _p.BeginErrorReadLine();
            Url = "http://127.0.0.1:" + (_p.StandardOutput.ReadLine() ?? "stub did not start").Split(' ')[^1];
        }
        public void Dispose() { _p.Kill(true); _p.WaitForExit(); _p.Dispose(); }
    }

    /// <summary>Hamlib's dummy radio (rigctld -m 1) on a free port, tuned to the given frequency.</summary>
    sealed class Rig : IDisposable
    {
        readonly Process _p;
        public readonly int Port = FreePort();
        public Rig(long hz)
        {
            var psi = Rigctld.Psi($"-m 1 -T 127.0.0.1 -t {Port} -P RIG");
            psi.RedirectStandardError = true;
            _p = Process.Start(psi)!;
            Rigctld.Answers(Port);
            using var c = new TcpClient("127.0.0.1", Port);
            using var s = c.GetStream();
            s.Write(System.Text.Encoding.ASCII.GetBytes($"F {hz}\nM CW 500\n"));
            new StreamReader(s).ReadLine();
        }
        public void Dispose() { _p.Kill(true); _p.WaitForExit(); _p.Dispose(); }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static T Ui<T>(Func<Task<T>> f) => HeadlessApp.Session.Dispatch(f, CancellationToken.None).GetAwaiter().GetResult();

    static async Task Until(Func<bool> ok, int ms = 60000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok() && sw.ElapsedMilliseconds < ms) await Task.Delay(100);
    }

    /// <summary>The main window with a QRZ login saved as Settings saves it (password through Secret,
    /// whose key lives in a HOME of the test's own while the window reads it).</summary>
    MainWindow WindowWithQrz(string user, string password)
    {
        var s = App.App.Settings;
        s.QrzEnabled = true;
        s.QrzUser = user;
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", _tmp);
        try
        {
            s.QrzPasswordProtected = Secret.Protect(password);
            var w = new MainWindow();
            w.Show();
            return w;
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public void ATypedCallIsLookedUpOnQrzAndItsRecordFillsTheContactPanel()
    {
        using var qrz = new Stub("qrz");
        Environment.SetEnvironmentVariable("CWDECODER_QRZ_URL", qrz.Url + "/xml/current/");
        Ui(async () =>
        {
            var w = WindowWithQrz("SP9ABC", "tajne");
            w.txCall.Text = "DL1ABC";
            await Until(() => w.tbQrz.Text?.Contains("Klaus") == true);
            Assert.Equal("QRZ: Klaus, Hamburg, Germany, JO43xn", w.tbQrz.Text);
            // a click on the QRZ line opens the record; its fill button copies it into the empty fields
            var shown = new List<Button>();
            using (Control.LoadedEvent.AddClassHandler<Button>((b, _) => shown.Add(b)))
            {
                var at = w.tbQrz.TranslatePoint(new Point(5, 5), w)!.Value;
                w.MouseDown(at, MouseButton.Left);
                w.MouseUp(at, MouseButton.Left);
                await Until(() => shown.Count >= 3, 60000);
            }
            Click(shown.Single(b => ToolTip.GetTip(b) != null));
            Assert.Equal(("DL1ABC", "KLAUS", "HAMBURG", "JO43xn"), (w.txCall.Text, w.txName.Text, w.txQth.Text, w.txGrid.Text));

            // in a contest with "no QRZ" the lookups pause
            App.App.Settings.ContestNoQrz = true;
            App.App.Settings.SetContest(true);
            w.txCall.Text = "OK2XY";
            await Task.Delay(2600);
            Assert.StartsWith("QRZ: Klaus", w.tbQrz.Text);
            App.App.Settings.SetContest(false);

            w.txCall.Text = "SP1ZZZ";
            await Until(() => w.tbQrz.Text?.StartsWith("QRZ: SP1ZZZ — ") == true);
            Assert.StartsWith("QRZ: SP1ZZZ — ", w.tbQrz.Text);
            Assert.True(File.Exists(Path.Combine(Data, "qrz_cache.json")));
            w.Close();
            return 0;
        });
    }

    [Fact]
    public void SpotsNearTheRadiosFrequencyAreListedAndAClickTakesTheSpottedCall()
    {
        using var spots = new Stub("spots", "--fail", "DXHeat");
        using var rig = new Rig(14_025_000);
        Environment.SetEnvironmentVariable("CWDECODER_SPOTS_URL", spots.Url);
        Ui(async () =>
        {
            var s = App.App.Settings;
            (s.SpotsEnabled, s.SpotSources, s.QrzEnabled) = (true, "POTA,SOTA,DXSummit,DXHeat", false);
            (s.RigEnabled, s.RigBackend, s.RigHost, s.RigPort) = (true, RigBackend.Hamlib, "127.0.0.1", rig.Port);
            var w = new MainWindow();
            w.Show();
            Button[] Listed() => w.spSpots.Children.OfType<Button>().ToArray();
            await Until(() => Listed().Length > 0);
            // within ±3 kHz of 14.025 MHz, nearest first; the failing source is named, the others show
            Assert.Equal(["SP5XYZ", "OK2XY", "DL1ABC"], Listed().Select(b => ((string)b.Content!).Split(' ')[0]));
            Assert.True(w.tbSpotsInfo.IsVisible);
            Assert.Contains("DXHeat: ", w.tbSpotsInfo.Text);
            Click(Listed()[0]);
            Assert.Equal("SP5XYZ", w.txCall.Text);
            await Until(() => w.wpSpotHint.IsVisible, 60000);
            Assert.True(w.wpSpotHint.IsVisible);
            Assert.Contains("14025.0 kHz", ((TextBlock)w.wpSpotHint.Children[0]).Text);
            Assert.Contains("SP5XYZ", File.ReadAllText(Path.Combine(Data, "spots.json")));
            w.Close();
            return 0;
        });
    }

    [Fact]
    public void TheTesterCardShowsTheOwnCallsQrzRecordWithPhotoAndFlag()
    {
        using var qrz = new Stub("qrz");
        Environment.SetEnvironmentVariable("CWDECODER_QRZ_URL", qrz.Url + "/xml/current/");
        Ui(async () =>
        {
            var s = App.App.Settings;
            (s.HelpTester, s.MyCall, s.QrzFlagsUrl) = (true, "SP9ABC", qrz.Url + "/flags/");
            var w = WindowWithQrz("SP9ABC", "tajne");
            // as the About window builds it
            Assert.True(TesterCard.Wanted(out var call));
            var host = new Window { Content = TesterCard.Build(call) };
            host.Show();
            await Until(() => host.GetLogicalDescendants().OfType<Image>().Count(i => i.IsVisible && i.Source != null) == 2);
            var texts = host.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text).ToList();
            Assert.Contains("Jan Kowalski", texts);
            Assert.Contains("Kraków, Poland", texts);
            Assert.Contains("KN09aa", texts);
            Assert.True(File.Exists(Path.Combine(Data, "qrz_img", "flag_PL.img")));
            host.Close();
            w.Close();
            return 0;
        });
    }

    // ---- rules the jobs rest on ----

    QrzClient Client(string url, string user = "SP9ABC", string password = "tajne")
    {
        Environment.SetEnvironmentVariable("CWDECODER_QRZ_URL", url + "/xml/current/");
        return new QrzClient(Path.Combine(_tmp, "qrz.json")) { User = user, Password = password, MinGap = TimeSpan.Zero };
    }

    [Fact]
    public void QrzLoginTellsAPaidAccountFromAFreeOneAndPassesOnTheServersError()
    {
        using var qrz = new Stub("qrz");
        var paid = Client(qrz.Url);
        Assert.Null(paid.LoginAsync().Result);
        Assert.True(paid.Subscriber);
        var free = Client(qrz.Url, "SP9FREE", "wolne");
        Assert.Null(free.LoginAsync().Result);
        Assert.False(free.Subscriber);
        var wrong = Client(qrz.Url, "SP9ABC", "zle");
        Assert.Equal("Username/password incorrect", wrong.LoginAsync().Result);
        Assert.Null(wrong.Subscriber);
        Assert.Equal("brak loginu lub hasła", Client(qrz.Url, "SP9ABC", "").LoginAsync().Result);
        // a lookup with a wrong password fails with QRZ's error
        var e = Assert.Throws<AggregateException>(() => wrong.LookupAsync("DL1ABC").Result);
        Assert.Equal("QRZ: Username/password incorrect", e.InnerException!.Message);
    }

    [Fact]
    public void QrzLookupLogsInAgainAfterTheSessionEndsAndAPortableCallFallsBackToItsBaseCall()
    {
        using var qrz = new Stub("qrz", "--session-s", "1");
        var c = Client(qrz.Url);
        var dl = c.LookupAsync("dl1abc").Result!;
        Assert.Equal(("DL1ABC", "Klaus", "Becker", "Hamburg", "JO43XN", 230, "DE"), (dl.Call, dl.Name, dl.Surname, dl.Qth, dl.Grid.ToUpperInvariant(), dl.Dxcc, dl.Iso));
        Thread.Sleep(1300);
        Assert.Equal("Petr", c.LookupAsync("OK2XY").Result!.Name);
        var (rec, source) = c.Lookup2Async("SP5XYZ/P").Result;
        Assert.Equal(("SP5XYZ", "SP5XYZ"), (rec!.Call, source));
        Assert.Null(c.LookupAsync("SP1ZZZ").Result);
    }

    [Fact]
    public void QrzHitsAndMissesAreKeptOnDiskAndTheDailyCapStopsFurtherQueries()
    {
        using (var qrz = new Stub("qrz"))
        {
            var c = Client(qrz.Url);
            c.DailyMax = 2;
            Assert.NotNull(c.LookupAsync("DL1ABC").Result);
            Assert.Null(c.LookupAsync("SP1ZZZ").Result);
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => c.LookupAsync("OK2XY").Result).InnerException);
            Assert.Equal(2, c.QueriesToday);
        }
        // with the server gone, a new client answers both from the cache file
        var again = Client("http://127.0.0.1:" + FreePort());
        Assert.Equal("Klaus", again.LookupAsync("DL1ABC").Result!.Name);
        Assert.Null(again.LookupAsync("SP1ZZZ").Result);
    }

    [Fact]
    public void SpotSourcesReadEachServiceKeepOnlyCwInCwSegmentsAndSkipBadEntries()
    {
        using var spots = new Stub("spots");
        Environment.SetEnvironmentVariable("CWDECODER_SPOTS_URL", spots.Url);
        var errors = new List<string>();
        var got = SpotSources.FetchAsync(SpotSources.All.Append("Cluster"), errors).Result;
        // SSB on POTA and FT8 on DXSummit are dropped; SOTA's MHz become kHz; DXHeat's date and time are read
        Assert.Equal(["DL1ABC", "G4CCC", "HB9FFF", "JA1DDD", "OH2GGG", "OK2XY", "SP5XYZ"], got.Select(x => x.Call).Order());
        Assert.Equal(10118, got.Single(x => x.Call == "HB9FFF").FreqKhz, 3);
        Assert.InRange((DateTime.UtcNow - got.Single(x => x.Call == "JA1DDD").TimeUtc).TotalMinutes, 10, 100);
        Assert.Equal(["Cluster: Cluster"], errors);
        var parsed = SpotSources.Parse("POTA", """
            [{"activator":"sp1aaa","frequency":"x","mode":"CW","spotTime":"2026-01-01T10:00:00"},
             {"activator":"sp2bbb","frequency":"7025.5","mode":"cw","reference":"SP-0001","spotTime":"2026-01-01T10:00:00"}]
            """).ToList();
        Assert.Equal(new Spot("SP2BBB", 7025.5, new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), "POTA", "POTA SP-0001"), parsed.Single());
    }

    [Fact]
    public void SpotStoreMergesRepeatsAndHintsOnlyAtSimilarCallsNearTheFrequency()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var st = new SpotStore();
        st.Add([new Spot("SP5XYZ", 14025.0, now.AddMinutes(-10), "POTA"), new Spot("SP5XYZ", 14026.0, now.AddMinutes(-2), "DXSummit"),
                new Spot("SP5XYZ", 14027.1, now.AddMinutes(-20), "SOTA"), new Spot("DL1ABC", 14024.0, now.AddMinutes(6), "DXHeat")], now);
        Assert.Equal([("SP5XYZ", 14026.0), ("SP5XYZ", 14027.1)], st.All().Select(x => (x.Call, x.FreqKhz)).Order());
        Assert.Equal("DXSummit", st.Near(14025.5, 3, TimeSpan.FromMinutes(30), now)[0].Source);
        Assert.Equal(("SP5XYZ", 0d), st.Hint("SP5XYZ", 14025.5, now) is { } h ? (h.Spot.Call, h.Dist) : default);
        Assert.Equal("SP5XYZ", st.Hint("SP5XYG", 14025.5, now)?.Spot.Call);
        Assert.Null(st.Hint("SP5XYZ", 14030.0, now));
        Assert.Null(st.Hint("K1ABC", 14025.5, now));
        Assert.Null(st.Hint("SP", 14025.5, now));
    }
}
