using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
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

namespace CwDecoder.Tests;

/// <summary>The contact panel and logging: filling a QSO from decoded text, logging it to ADIF and to
/// logging programs (UDP listeners of the test's own, read as WSJT-X datagrams), the log-targets editor,
/// contest mode, the link to DalvoBex and the one running copy.</summary>
[Collection("window")]
public class LoggingJobTests : IDisposable
{
    static string DataDir => App.App.DataDir;
    static string Ini => Path.Combine(DataDir, "settings.ini");
    static string QueueFile => Path.Combine(DataDir, "LOGS", "qso_queue.jsonl");
    readonly string _tmp = Directory.CreateTempSubdirectory().FullName;
    readonly string _adi;
    /// <summary>settings.ini as it was: each dispatch to the window starts the App anew from it, and tests that
    /// change it get it back.</summary>
    readonly byte[]? _ini;

    public LoggingJobTests()
    {
        _ini = File.Exists(Ini) ? File.ReadAllBytes(Ini) : null;
        _adi = Path.Combine(_tmp, "log.adi");
        File.Delete(QueueFile);
    }

    public void Dispose()
    {
        if (_ini != null) File.WriteAllBytes(Ini, _ini); else File.Delete(Ini);
        File.Delete(QueueFile);
        Directory.Delete(_tmp, true);
    }

    /// <summary>The settings of the App of this dispatch, with the ADIF log in the test's folder, QRZ off and contest mode off.
    /// The window takes its held-measurement branch (a profile from the machine's fingerprint), so no hardware measurement
    /// runs on behind the test.</summary>
    AppSettings Setup(params LogTarget[] targets)
    {
        var s = App.App.Settings;
        (s.MeasureUnfinished, s.MeasureUnfinishedSig) = (3, MeasureGuard.BlockSignature(AppInfo.Version));
        s.AdifFile = _adi; s.AdifEnabled = true; s.UdpEnabled = true; s.AdifQrz = false;
        s.ContestName = ""; s.ContestSent = ""; s.ContestRal = true;
        s.SetContest(false);
        if (targets.Length > 0) s.LogTargets = [.. targets];
        return s;
    }

    static T Ui<T>(Func<Task<T>> f) => HeadlessApp.Session.Dispatch(f, CancellationToken.None).GetAwaiter().GetResult();
    static void Ui(Func<Task> f) => Ui(async () => { await f(); return 0; });

    static MainWindow Window(string call = "SP9ABC", string grid = "JO90")
    {
        App.App.Settings.MyCall = call;
        App.App.Settings.MyGrid = grid;
        var w = new MainWindow();
        w.Show();
        return w;
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static object? Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, args);

    /// <summary>Opens a recording the way "Decode audio file…" does and waits for the final text.</summary>
    static async Task Decode(MainWindow w, string wav)
    {
        var fast = Enum.Parse(typeof(MainWindow).GetNestedType("FMode", BindingFlags.NonPublic)!, "Fast");
        await (Task)Call(w, "OpenFile", wav, fast, 1.0)!;
        await ((TaskCompletionSource)Field(w, "_fileDone")!).Task.WaitAsync(TimeSpan.FromMinutes(3));
        await Task.Delay(100);  // the text boxes' TextChanged events, posted by the fills
    }

    string Wav(string text)
    {
        var pcm = Synth.Tone(text, 20).Select(v => (short)(v * 32767)).ToArray();
        string path = Path.Combine(_tmp, "qso.wav");
        KiwiRecorder.WriteWav(path, pcm, 8000);
        return path;
    }

    List<string> Records() => File.Exists(_adi)
        ? File.ReadAllLines(_adi).Where(l => l.EndsWith("<EOR>")).ToList() : [];

    static string Tag(string record, string tag) =>
        Regex.Match(record, $"<{tag}:\\d+>([^<]*)") is { Success: true } m ? m.Groups[1].Value : "";

    /// <summary>A logging program's UDP port on this machine.</summary>
    sealed class Logger : IDisposable
    {
        readonly UdpClient _u = new(new IPEndPoint(IPAddress.Loopback, 0));
        public int Port => ((IPEndPoint)_u.Client.LocalEndPoint!).Port;
        public byte[]? Next(int ms = 3000)
        {
            _u.Client.ReceiveTimeout = ms;
            try { IPEndPoint? from = null; return _u.Receive(ref from); }
            catch (SocketException) { return null; }
        }
        public void Dispose() => _u.Dispose();
    }

    /// <summary>A WSJT-X datagram read field by field (QDataStream, big-endian): Status (1), QSO Logged (5), Logged ADIF (12).</summary>
    static Dictionary<string, object> Wsjtx(byte[]? d)
    {
        Assert.NotNull(d);
        int o = 0;
        uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o)); o += 4; return v; }
        ulong U64() { var v = BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(o)); o += 8; return v; }
        string S() { int n = (int)U32(); var s = Encoding.UTF8.GetString(d, o, n); o += n; return s; }
        bool B() => d[o++] != 0;
        DateTime T()
        {
            long jd = (long)U64(); uint ms = U32();
            Assert.Equal(1, d[o++]);                                    // Qt::UTC
            return new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(jd - 2451545).AddMilliseconds(ms);
        }
        Assert.Equal(0xADBCCBDAu, U32());
        Assert.Equal(2u, U32());
        var m = new Dictionary<string, object> { ["type"] = U32(), ["id"] = S() };
        switch (m["type"])
        {
            case 5u:
                m["off"] = T(); m["call"] = S(); m["grid"] = S(); m["freq"] = U64(); m["mode"] = S(); m["sent"] = S(); m["rcvd"] = S();
                m["power"] = S(); m["comment"] = S(); m["name"] = S(); m["on"] = T(); m["operator"] = S(); m["mycall"] = S();
                m["mygrid"] = S(); m["exsent"] = S(); m["exrcvd"] = S(); m["prop"] = S();
                break;
            case 12u:
                m["adif"] = S();
                break;
            case 1u:
                m["freq"] = U64(); m["mode"] = S(); m["call"] = S(); m["report"] = S(); m["txmode"] = S(); m["txen"] = B(); m["tx"] = B();
                m["decoding"] = B(); U32(); U32(); m["decall"] = S(); m["degrid"] = S(); m["grid"] = S(); B(); S(); B(); o++; U32(); U32();
                m["config"] = S(); S();
                break;
        }
        Assert.Equal(d.Length, o);
        return m;
    }

    [Fact]
    public void ADecodedContactFillsThePanelAndWhatTheUserSetsStays()
    {
        string wav = Wav("SP9ABC DE SP5XYZ SP5XYZ UR RST 579 579 NAME JAN JAN QTH WARSZAWA WARSZAWA LOC KO02MF KO02MF K");
        Ui(async () =>
        {
            Setup().UdpEnabled = false;
            var w = Window();
            await Decode(w, wav);
            Assert.Equal(["SP5XYZ", "579", "JAN", "WARSZAWA", "KO02mf"],
                new[] { w.txCall, w.txRstRcvd, w.txName, w.txQth, w.txGrid }.Select(t => t.Text));
            Assert.True(w.tbDistance.IsVisible);
            Assert.StartsWith("239 km", w.tbDistance.Text);
            Assert.Contains(w.wpRepeats.Children.OfType<Button>(), b => (string)b.Content! == "SP5XYZ");

            // The start comes from the line where the call was heard (live or final text), to the second.
            var heard = new[] { (IReadOnlyList<TLine>)Field(w, "_fileLines")!, ((Transcript)Field(w, "_tr")!).Lines }
                .Select(l => MainWindow.StartFromLines(l, (int)Field(w, "_qsoLine")!, "SP5XYZ", "SP9ABC")?.ToString("HHmmss"));
            Click(w.btnLog);
            Assert.Contains(Tag(Records()[^1], "TIME_ON"), heard);
            // A typed HH:mm sets it; "now" sets it to the click.
            w.txStart.Text = "12:34";
            Click(w.btnLog);
            var typed = MainWindow.ParseStart("12:34", DateTime.UtcNow)!.Value;
            Assert.Equal(typed.ToString("yyyyMMdd") + "123400", Tag(Records()[^1], "QSO_DATE") + Tag(Records()[^1], "TIME_ON"));
            var before = DateTime.UtcNow.AddSeconds(-1);
            Click(w.btnNow);
            Click(w.btnLog);
            var now = DateTime.ParseExact(Tag(Records()[^1], "QSO_DATE") + Tag(Records()[^1], "TIME_ON"), "yyyyMMddHHmmss", null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            Assert.InRange(now, before, DateTime.UtcNow);

            // A value the user typed is kept when the text is decoded again; the others follow the text.
            w.txName.Text = "ZOFIA";
            w.txQth.Text = "";
            await Task.Delay(100);
            var old = Field(w, "_fileLines");
            Click(w.btnFast);
            for (int i = 0; i < 1200 && Field(w, "_fileLines") is var now2 && (now2 == null || ReferenceEquals(old, now2)); i++) await Task.Delay(100);
            await Task.Delay(100);
            Assert.Equal(["SP5XYZ", "579", "ZOFIA", "", "KO02mf"],
                new[] { w.txCall, w.txRstRcvd, w.txName, w.txQth, w.txGrid }.Select(t => t.Text));

            // A chip picks the call: the locator filled for the last call goes, the typed name stays.
            Click(w.wpRepeats.Children.OfType<Button>().First(b => (string)b.Content! == "SP5XYZ"));
            await Task.Delay(100);
            Assert.Equal(["SP5XYZ", "ZOFIA", ""], new[] { w.txCall, w.txName, w.txGrid }.Select(t => t.Text));
            Assert.False(w.tbDistance.IsVisible);

            // New QSO: empty fields, default report, no chips.
            Click(w.btnNewQso);
            Assert.All(new[] { w.txCall, w.txRstRcvd, w.txName, w.txQth, w.txGrid, w.txComment, w.txStart }, t => Assert.Equal("", t.Text));
            Assert.Equal("599", w.txRstSent.Text);
            Assert.Empty(w.wpRepeats.Children);
            // Contest mode on and off again (menu): no distance for an empty locator.
            w.SetContestMode(true, null);
            w.SetContestMode(false, null);
            Assert.False(w.tbDistance.IsVisible);
            w.Close();
        });
    }

    [Fact]
    public void LogWritesOneAdifRecordAndSendsEachEnabledLoggerItsDatagrams()
    {
        using var wsjtx = new Logger();
        using var adif = new Logger();
        using var off = new Logger();
        Ui(async () =>
        {
            Setup(new(true, "WSJT", LogProtocol.Wsjtx, "127.0.0.1", wsjtx.Port), new(true, "ADIF", LogProtocol.Adif, "127.0.0.1", adif.Port),
                new(false, "Off", LogProtocol.Wsjtx, "127.0.0.1", off.Port));
            var w = Window();
            w.txCall.Text = "sp5xyz";
            w.txRstRcvd.Text = "579";
            w.txName.Text = "Ewa";
            w.txQth.Text = "Łódź";
            w.txGrid.Text = "ko02MF";
            w.txComment.Text = "tnx";
            await Task.Delay(100);
            w.txStart.Text = "10:15";
            var start = MainWindow.ParseStart("10:15", DateTime.UtcNow)!.Value;
            Click(w.btnLog);

            var rec = Assert.Single(Records());
            foreach (var t in new[] { "<CALL:6>SP5XYZ", "<RST_SENT:3>599", "<RST_RCVD:3>579", "<NAME:3>Ewa", "<QTH:7>Łódź", "<GRIDSQUARE:6>KO02mf",
                "<MY_GRIDSQUARE:4>JO90", "<COMMENT:3>tnx", "<STATION_CALLSIGN:6>SP9ABC", "<MODE:2>CW", "<TIME_ON:6>101500" })
                Assert.Contains(t, rec);
            var logged = Wsjtx(wsjtx.Next());
            Assert.Equal((5u, "SP5XYZ", "KO02mf", "599", "579", "Ewa", "tnx", start, "SP9ABC", "JO90"),
                ((uint)logged["type"], logged["call"], logged["grid"], logged["sent"], logged["rcvd"], logged["name"], logged["comment"],
                 (DateTime)logged["on"], logged["mycall"], logged["mygrid"]));
            var both = Wsjtx(wsjtx.Next());
            Assert.Equal(12u, both["type"]);
            Assert.EndsWith("<EOH>\n" + rec, (string)both["adif"]);
            Assert.Equal(rec, Encoding.UTF8.GetString(adif.Next()!));
            Assert.Null(wsjtx.Next(300));
            Assert.Null(off.Next(300));

            // Nothing ticked: nothing written, nothing sent.
            w.chAdif.IsChecked = false;
            w.chUdp.IsChecked = false;
            Click(w.btnLog);
            Assert.Single(Records());
            Assert.Null(wsjtx.Next(300));
            Assert.Null(adif.Next(300));
            // No call: nothing is logged.
            w.chAdif.IsChecked = true;
            w.txCall.Text = " ";
            Click(w.btnLog);
            Assert.Single(Records());
            w.Close();
        });
    }

    [Fact]
    public void ShowInLoggerPutsTheCallIntoWsjtxAndDalvoBexTargetsAsAStatus()
    {
        using var ral = new Logger();
        using var adif = new Logger();
        Ui(async () =>
        {
            Setup(new(true, "Ral", LogProtocol.DalvoBex, "127.0.0.1", ral.Port), new(true, "ADIF", LogProtocol.Adif, "127.0.0.1", adif.Port),
                new(false, "", LogProtocol.Adif, "127.0.0.1", 2239));
            var w = Window();
            Assert.True(w.btnShowInRal.IsVisible);
            w.txCall.Text = "dl1abc";
            w.txGrid.Text = "JO62qm";
            Click(w.btnShowInRal);
            var st = Wsjtx(ral.Next());
            Assert.Equal((1u, "DL1ABC", "JO62qm", "SP9ABC", "JO90", "CW", false),
                ((uint)st["type"], st["call"], st["grid"], st["decall"], st["degrid"], st["mode"], (bool)st["tx"]));
            Assert.Null(adif.Next(300));
            // Fewer than three characters is no call: nothing goes out.
            w.txCall.Text = "DL";
            Click(w.btnShowInRal);
            Assert.Null(ral.Next(300));
            w.Close();
            // With no WSJT-X or DalvoBex target the button is not there.
            App.App.Settings.LogTargets = [new(true, "ADIF", LogProtocol.Adif, "127.0.0.1", adif.Port)];
            var w2 = Window();
            Assert.False(w2.btnShowInRal.IsVisible);
            w2.Close();
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void TheLogbookPageStoresItsRowsAsTargetLines()
    {
        Ui(async () =>
        {
            // The page's update row reads a cached answer, so no request leaves the machine.
            typeof(UpdateCheck).GetField("_task", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, Task.FromResult<string?>(AppInfo.Version));
            Setup([.. AppSettings.DefaultTargets("127.0.0.1", 2237)]);
            var sw = new SettingsWindow(SettingsWindow.PageLogbook);
            sw.Show();
            var rows = (List<(CheckBox On, TextBox Name, ComboBox Proto, TextBox Host, NumericUpDown Port)>)Field(sw, "_logRows")!;
            Assert.Equal(3, rows.Count);
            rows[0].On.IsChecked = false;
            (rows[1].On.IsChecked, rows[1].Name.Text, rows[1].Proto.SelectedIndex, rows[1].Host.Text, rows[1].Port.Value) = (true, "Log4OM", 0, "localhost", 2240);
            (rows[2].On.IsChecked, rows[2].Name.Text, rows[2].Proto.SelectedIndex, rows[2].Host.Text, rows[2].Port.Value) = (true, "Ral", 2, "LOCALHOST", 2240);
            var ok = sw.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault);
            // Two enabled programs on one address and port: refused, nothing stored.
            Click(ok);
            Assert.NotEqual("", ((TextBlock)Field(sw, "_err")!).Text);
            Assert.Equal(AppSettings.DefaultTargets("127.0.0.1", 2237), App.App.Settings.LogTargets);
            // A ticked row without a name is stored off; an empty address is this machine.
            (rows[2].Name.Text, rows[2].Host.Text, rows[2].Port.Value) = ("", "", 2241);
            Click(ok);
            await Task.Delay(100);
            Assert.Equal([new LogTarget(false, "Log (WSJT-X UDP)", LogProtocol.Wsjtx, "127.0.0.1", 2237),
                new LogTarget(true, "Log4OM", LogProtocol.Wsjtx, "localhost", 2240), new LogTarget(false, "", LogProtocol.DalvoBex, "127.0.0.1", 2241)],
                App.App.Settings.LogTargets);
            var ini = File.ReadAllText(Ini);
            Assert.Contains("Target2=1|Log4OM|Wsjtx|localhost|2240", ini);
            Assert.Contains("Target3=0||DalvoBex|127.0.0.1|2241", ini);
            sw.Close();
        });
    }

    [Fact]
    public void ContestModeQueuesTheExchangeCountsTheSerialAndMarksARepeatAsADupe()
    {
        using var logger = new Logger();
        Ui(async () =>
        {
            var s = Setup(new LogTarget(true, "WSJT", LogProtocol.Wsjtx, "127.0.0.1", logger.Port));
            s.ContestName = "SPDX";
            s.ContestSent = "001";
            var w = Window();
            w.SetContestMode(true, null);                       // menu → Zawody
            Assert.True(w.gdExchange.IsVisible);
            Assert.Equal(("001", "599"), (w.txStx.Text, w.txRstRcvd.Text));
            w.txCall.Text = "SP5XYZ";
            w.txSrx.Text = "12";
            Click(w.btnLog);
            var rec = Assert.Single(Records());
            foreach (var t in new[] { "<CALL:6>SP5XYZ", "<CONTEST_ID:4>SPDX", "<SRX_STRING:2>12", "<SRX:2>12", "<STX_STRING:3>001", "<STX:3>001", "<RST_RCVD:3>599" })
                Assert.Contains(t, rec);
            var q = Wsjtx(logger.Next());
            Assert.Equal(("001", "12"), (q["exsent"], q["exrcvd"]));
            Assert.Equal(12u, Wsjtx(logger.Next())["type"]);
            Assert.False(File.Exists(QueueFile));
            Assert.Equal(("", ""), (w.txCall.Text, w.txSrx.Text));  // the next contact

            // DalvoBex counts the serial on: the macros send the new number, cut.
            w.OnContestMsg(ContestMsg.Parse("SENT:002")!);
            Assert.Equal("002", w.txStx.Text);
            w.txCall.Text = "SP6ABC";
            await Task.Delay(100);
            Assert.False(w.tbDupe.IsVisible);
            Assert.Equal("SP6ABC 5NN TT2", TxMacros.Expand("! 5NN <STX_STRING>", (MacroContext)Call(w, "TxContext")!).Text);
            w.OnContestMsg(ContestMsg.Parse("SENT:003")!);
            Assert.Equal("SP6ABC 5NN TT3", TxMacros.Expand("! 5NN <STX_STRING>", (MacroContext)Call(w, "TxContext")!).Text);

            // The worked call on this band is a dupe, now and after a new start (from the ADIF log).
            w.txCall.Text = "sp5xyz";
            await Task.Delay(100);
            Assert.True(w.tbDupe.IsVisible);
            w.Close();
            var w2 = Window();
            w2.txCall.Text = "SP5XYZ";
            await Task.Delay(100);
            Assert.True(w2.tbDupe.IsVisible);
            w2.Close();
        });
    }

    [Fact]
    public void AContestContactWithoutANumberWaitsAndAQueueLeftOnDiskGoesOutInOrderAtStart()
    {
        using var logger = new Logger();
        Ui(async () =>
        {
            Setup(new LogTarget(true, "WSJT", LogProtocol.Wsjtx, "127.0.0.1", logger.Port)).ContestName = "SPDX";
            var w = Window();
            w.SetContestMode(true, null);
            w.txCall.Text = "SP5XYZ";
            Click(w.btnLog);
            Assert.True(w.spIncomplete.IsVisible);
            Assert.Empty(Records());
            Assert.Null(logger.Next(300));
            Click(w.btnSaveAnyway);
            Assert.Equal("SP5XYZ", Tag(Assert.Single(Records()), "CALL"));
            Assert.Equal("", Tag(Records()[0], "SRX_STRING"));
            Assert.Equal(5u, Wsjtx(logger.Next())["type"]);
            Assert.Equal(12u, Wsjtx(logger.Next())["type"]);
            w.Close();

            // Contacts still queued when the program ended are delivered first thing, oldest first.
            var left = new QsoQueue(QueueFile);
            left.Enqueue(new Qso { MyCall = "SP9ABC", Call = "DL1AAA", SrxString = "7", ContestId = "SPDX" });
            left.Enqueue(new Qso { MyCall = "SP9ABC", Call = "DL2BBB", SrxString = "8", ContestId = "SPDX" });
            var w2 = Window();
            Assert.Equal(["SP5XYZ", "DL1AAA", "DL2BBB"], Records().Select(r => Tag(r, "CALL")));
            var calls = new List<object>();
            for (int i = 0; i < 4; i++) if (Wsjtx(logger.Next()) is { } m && (uint)m["type"] == 5) calls.Add(m["call"]);
            Assert.Equal(["DL1AAA", "DL2BBB"], calls);
            Assert.False(File.Exists(QueueFile));
            w2.Close();
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void TheDalvoBexAddressBecomesItsOwnEnabledLoggerTarget()
    {
        using var ral = new Logger();
        Ui(async () =>
        {
            var s = Setup([.. AppSettings.DefaultTargets("127.0.0.1", 2237)]);
            s.UdpEnabled = false;
            App.App.LogTargetsNeverSaved = true;
            var w = Window();
            await w.ApplyDalvoBex("no-port");
            Assert.Equal(AppSettings.DefaultTargets("127.0.0.1", 2237), s.LogTargets);
            await w.ApplyDalvoBex($"127.0.0.1:{ral.Port}");
            // A free slot takes it; on a first run the unchanged default 2237 goes off.
            Assert.Equal([new LogTarget(false, "Log (WSJT-X UDP)", LogProtocol.Wsjtx, "127.0.0.1", 2237),
                new LogTarget(true, "DalvoBex", LogProtocol.DalvoBex, "127.0.0.1", ral.Port), new LogTarget(false, "", LogProtocol.Adif, "127.0.0.1", 2239)],
                s.LogTargets);
            Assert.True(w.chUdp.IsChecked);
            Assert.True(w.btnShowInRal.IsVisible);
            Assert.EndsWith($"DalvoBex (DalvoBex 127.0.0.1:{ral.Port})", (string)ToolTip.GetTip(w.chUdp)!);   // the panel's list of loggers
            Assert.Contains($"Target2=1|DalvoBex|DalvoBex|127.0.0.1|{ral.Port}", File.ReadAllText(Ini));
            w.txCall.Text = "SP5XYZ";
            Click(w.btnLog);
            Assert.Equal("SP5XYZ", Wsjtx(ral.Next())["call"]);
            w.Close();

            // A target already on that address is turned into the DalvoBex one.
            s.LogTargets = [new(true, "Log4OM", LogProtocol.Wsjtx, "127.0.0.1", 2240), new(false, "", LogProtocol.Wsjtx, "127.0.0.1", 2238),
                new(false, "", LogProtocol.Adif, "127.0.0.1", 2239)];
            var w2 = Window();
            await w2.ApplyDalvoBex("127.0.0.1:2240");
            Assert.Equal(new LogTarget(true, "Log4OM", LogProtocol.DalvoBex, "127.0.0.1", 2240), s.LogTargets[0]);
            w2.Close();
        });
    }

    // ---- the built program as a process: one running copy, and a logger that starts it ----

    /// <summary>The window as its own process under Xvfb; its program log is read from where it stood at the start.</summary>
    sealed class Running : IDisposable
    {
        readonly Process _p;
        readonly string _log = Path.Combine(DataDir, "LOGS", DateTime.Now.ToString("yyyy_MM_dd") + ".log");
        readonly long _from;
        public Running(params string[] args)
        {
            _from = File.Exists(_log) ? new FileInfo(_log).Length : 0;
            var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-a", "-s", "-screen 0 1280x800x24", "dotnet", Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll") }.Concat(args))
                psi.ArgumentList.Add(a);
            _p = Process.Start(psi)!;
            _p.OutputDataReceived += (_, _) => { };
            _p.ErrorDataReceived += (_, _) => { };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }
        public string Log()
        {
            if (!File.Exists(_log)) return "";
            using var f = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            f.Position = Math.Min(_from, f.Length);
            return new StreamReader(f).ReadToEnd();
        }
        public void Wait(string text, int ms = 90_000)
        {
            var sw = Stopwatch.StartNew();
            while (!Log().Contains(text))
            {
                if (sw.ElapsedMilliseconds > ms) Assert.Fail($"no „{text}” in the program log:\n{Log()}");
                Thread.Sleep(200);
            }
        }
        public void Dispose() { try { _p.Kill(true); } catch { } _p.WaitForExit(); _p.Dispose(); }
    }

    /// <summary>settings.ini for a window process: no first-run wizard.</summary>
    static string ProcessIni(string more = "") => "[UI]\nWizardShown=True\n" + more;

    [Fact]
    public void OneCopyRunsASecondStartRaisesItAndASpotReachesItsPanel()
    {
        File.WriteAllText(Ini, ProcessIni());
        using (var first = new Running("--width", "1000"))
        {
            first.Wait("STATE?");                               // listening for other programs
            // its pipe may come up a moment later on a busy machine: the spot goes once it answers
            for (var sw = Stopwatch.StartNew(); Cli.Run("--spot", "sp5xyz", "ko02").Code != 0; )
                Assert.True(sw.Elapsed.TotalSeconds < 120, "the running copy never took the spot:\n" + first.Log());
            first.Wait("spot: SP5XYZ KO02");
            Assert.Equal(1, Cli.Run("--spot", "12").Code);     // not a call
            Assert.Equal(0, Cli.Run().Code);
            first.Wait("poprosiła o okno");
        }
        Assert.Equal(1, Cli.Run("--spot", "SP5XYZ").Code);     // no copy runs
    }

    [Fact]
    public void ALoggerStartsTheDecoderWithItsAddressAndStationDataAndDrivesItsContestMode()
    {
        using var ral = new Logger();
        TcpListener? state = null;
        try { state = new TcpListener(IPAddress.Loopback, SingleInstance.RalTcpPort); state.Start(); } catch (SocketException) { state = null; }
        try
        {
            File.WriteAllText(Ini, ProcessIni("[QSO]\nMyCall=SP9ABC\n"));
            string json = Path.Combine(_tmp, "station.json");
            File.WriteAllText(json, """{"myCall":"SP1XX","myGrid":"KO02","myName":"ADAM","myQth":"LODZ","cwWpm":25}""");
            using var first = new Running("--dalvobex-config", json, "--dalvobex", $"127.0.0.1:{ral.Port}", "--width", "1000");
            first.Wait("dane startowe przejęte: myGrid, myName, myQth, cwWpm");
            first.Wait($"adres 127.0.0.1:{ral.Port} z parametru — nowy cel");
            var ini = File.ReadAllText(Ini);
            foreach (var t in new[] { "MyCall=SP9ABC", "MyGrid=KO02", "MyName=ADAM", "MyQth=LODZ", "Wpm=25", $"|DalvoBex|127.0.0.1|{ral.Port}" })
                Assert.Contains(t, ini);
            if (state != null)
            {
                using var c = state.AcceptTcpClient();
                Assert.Equal("STATE?", new StreamReader(c.GetStream()).ReadLine());
            }
            // The logger's lines reach the window.
            Assert.True(SingleInstance.Send(DataDir, "CONTEST:ON SPDX"));
            first.Wait("tryb zawodów WŁĄCZONY „SPDX”");
            Assert.True(SingleInstance.Send(DataDir, "SENT:007"));
            first.Wait("DalvoBex: wysyłamy „007”");
            Assert.True(SingleInstance.Send(DataDir, "DUPE:SP7QQQ"));
            first.Wait("DalvoBex: dublet SP7QQQ");
            // Started again by the logger with the same address: the running copy keeps its target.
            Assert.Equal(0, Cli.Run("--dalvobex", $"127.0.0.1:{ral.Port}").Code);
            first.Wait($"adres 127.0.0.1:{ral.Port} z parametru — bez zmian");
        }
        finally { state?.Stop(); }
    }

    // ---- rules the jobs rest on ----

    [Fact]
    public void TargetLinesAndHostPortReadOnlyWhatTheyWrite()
    {
        var t = new LogTarget(true, "My|Log", LogProtocol.DalvoBex, "10.0.0.2", 2237);
        Assert.Equal("1|My/Log|DalvoBex|10.0.0.2|2237", t.Serialize());
        Assert.Equal(t with { Name = "My/Log" }, LogTarget.Parse(t.Serialize()));
        Assert.Equal(new LogTarget(false, "", LogProtocol.Adif, "h", 1), LogTarget.Parse("0||adif|h|1"));
        Assert.All(new[] { "1|a|Wsjtx|h", "1|a|N1mm|h|2237", "1|a|Wsjtx|h|x", "" }, s => Assert.Null(LogTarget.Parse(s)));
        Assert.Equal(("localhost", 2237), LogTarget.ParseHostPort(" localhost:2237"));
        Assert.Equal(("::1", 52), LogTarget.ParseHostPort("::1:52"));
        Assert.All(new[] { "localhost", ":2237", "h:0", "h:65536", "a|b:1", " :1", "" }, s => Assert.Null(LogTarget.ParseHostPort(s)));
    }

    [Fact]
    public void AdifRecordsCountBytesWriteNumbersOnlyForDigitsAndAppendWithCrlf()
    {
        var q = new Qso { MyCall = "sp9abc", Call = "sp5xyz", Qth = "Århus", Grid = "xx99", FreqHz = 7030000, Band = "40m",
            StartUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), EndUtc = new DateTime(2026, 1, 2, 3, 9, 0, DateTimeKind.Utc),
            SrxString = " 042 ", StxString = "5NN 14" };
        var r = q.ToAdif();
        foreach (var t in new[] { "<CALL:6>SP5XYZ", "<QTH:6>Århus", "<FREQ:8>7.030000", "<TIME_ON:6>030405", "<TIME_OFF:6>030900",
            "<SRX_STRING:3>042<SRX:3>042", "<STX_STRING:6>5NN 14<STATION" })
            Assert.Contains(t, r);
        Assert.DoesNotContain("<GRIDSQUARE", r);                    // not a locator
        Assert.DoesNotContain("<RST_RCVD", r);                      // empty fields are left out
        Assert.DoesNotContain("<STX:", r);
        // The default log is LOGS/cwdecoder.adi beside the program.
        Assert.Equal(Path.Combine(_tmp, "LOGS", "cwdecoder.adi"), AppSettings.Resolve(_tmp, AppSettings.Load(Path.Combine(_tmp, "none.ini")).AdifFile));
        string adi = Path.Combine(_tmp, "a", "log.adi");
        q.AppendToAdif(adi);
        File.AppendAllText(adi, "<CALL:3>OLD<EOR>\n");              // a line another program wrote
        q.AppendToAdif(adi);
        var text = File.ReadAllText(adi);
        Assert.StartsWith(Qso.AdifHeader, text);
        Assert.Single(Regex.Matches(text, "<EOH>"));
        Assert.Equal(3, Regex.Matches(text, "<EOR>\r\n").Count);
        Assert.DoesNotMatch("[^\r]\n", text);
    }

    [Fact]
    public void TheWorkedListHoldsOnlyThisContestByCallAndBand()
    {
        string adi = Path.Combine(_tmp, "c.adi");
        foreach (var (call, band, id) in new[] { ("sp5xyz", "40m", "SPDX"), ("DL1AAA", "", "spdx"), ("OK1BBB", "20m", "OTHER") })
            new Qso { Call = call, Band = band, ContestId = id }.AppendToAdif(adi);
        File.AppendAllText(adi, "<CALL:6>G4CCC<BAND:3>80M<EOR>\r\n");
        Assert.Equal(["DL1AAA|", "SP5XYZ|40M"], ContestLog.Worked(adi, " SPDX ").Order());
        Assert.Contains(ContestLog.Key(" sp5xyz", "40m"), ContestLog.Worked(adi, "spdx"));
        Assert.Empty(ContestLog.Worked(adi, ""));
        Assert.Empty(ContestLog.Worked(Path.Combine(_tmp, "none.adi"), "SPDX"));
    }

    [Fact]
    public void TheQueueKeepsItsOrderOnDiskAndSetsADamagedFileAside()
    {
        string path = Path.Combine(_tmp, "LOGS", "q.jsonl");
        var q = new QsoQueue(path);
        q.Enqueue(new Qso { Call = "A1A", SrxString = "1" });
        q.Enqueue(new Qso { Call = "B2B", SrxString = "2" });
        var again = new QsoQueue(path);
        Assert.Equal(["A1A", "B2B"], again.Items.Select(x => x.Call));
        again.RemoveHead();
        Assert.Equal("B2B", new QsoQueue(path).Head!.Call);
        again.RemoveHead();
        Assert.False(File.Exists(path));
        Assert.Null(again.Head);
        File.WriteAllText(path, "{\"Call\":\"C3C\"}\nnot json\n");
        Assert.Equal(0, new QsoQueue(path).Count);
        Assert.True(File.Exists(path + ".bad"));
    }

    [Fact]
    public void LinesFromOtherProgramsParseOnlyWhenWellFormed()
    {
        Assert.Equal(("SP5XYZ", "KO02mf"), SingleInstance.ParseSpot("spot: sp5xyz, ko02MF")!.Value);
        Assert.Equal(("DL/SP5XYZ/P", (string?)null), SingleInstance.ParseSpot("SPOT:DL/SP5XYZ/P 12")!.Value);
        Assert.All(new[] { "SPOT:", "SPOT:ABC", "SPOT:123", "SPOT:SP5-XY", "SP5XYZ KO02", "SPOT:SP5XYZABCDEFGHIJ" }, s => Assert.Null(SingleInstance.ParseSpot(s)));
        Assert.Equal(new ContestMsg(ContestMsg.Kinds.On, "SP DX Contest"), ContestMsg.Parse(" contest: on SP DX Contest"));
        Assert.Equal(new ContestMsg(ContestMsg.Kinds.Off, ""), ContestMsg.Parse("CONTEST:OFF now"));
        Assert.Equal(new ContestMsg(ContestMsg.Kinds.Sent, "5NN 001"), ContestMsg.Parse("SENT: 5nn 001"));
        Assert.Equal(new ContestMsg(ContestMsg.Kinds.Dupe, "SP5XYZ"), ContestMsg.Parse("DUPE:sp5xyz 40m"));
        Assert.All(new[] { "CONTEST:", "CONTEST:MAYBE", "SENT:", "SENT:" + new string('1', 31), "DUPE:AB", "DUPE:SP5-XY", ":ON", "HELLO" },
            s => Assert.Null(ContestMsg.Parse(s)));
        Assert.Equal([true, true, false, false, true], new[] { "001", "05", "12", "5NN", "123" }.Select(s => ContestMsg.LooksSerial(s)));
    }

    [Fact]
    public void StationDataFromTheLoggerFillsOnlyWhatIsEmpty()
    {
        AppSettings Fresh() => AppSettings.Load(Path.Combine(_tmp, "none.ini"));
        var s = Fresh();
        s.MyCall = "SP9ABC";
        var got = DalvoBexShare.Apply(s, """
            {"myCall":"SP1XX","myGrid":"ko02mf","myName":" Adam ","cwWpm":60,"language":"de-DE","rigSource":"hamlib","rigctldHost":"127.0.0.1:4533",
             "cwKeyPort":"COM3","cwKeyPortUnix":"/dev/ttyUSB0","cwKeyLine":"RTS","cwPttLine":"none"}
            """, l => l == "de-DE", windows: false);
        Assert.Equal(["myGrid", "myName", "language", "rigctld", "cwKeyPortUnix"], got);
        Assert.Equal(("SP9ABC", "KO02mf", "Adam", 20, "de-DE", true, "127.0.0.1", 4533, "/dev/ttyUSB0", KeyLine.Rts, KeyLine.None),
            (s.MyCall, s.MyGrid, s.TxMyName, s.TxWpm, s.Language, s.RigEnabled, s.RigHost, s.RigPort, s.TxPort, s.TxKeyLine, s.TxPttLine));
        var w = Fresh();
        Assert.Equal(["cwKeyPort"], DalvoBexShare.Apply(w, """{"cwKeyPort":"COM3","rigSource":"hamlib","rigctldHost":"bad host:1","language":"xx-XX"}""", _ => false, windows: true));
        Assert.Equal("COM3", w.TxPort);
        Assert.Empty(DalvoBexShare.Apply(Fresh(), "[1,2]", _ => true));
        Assert.Empty(DalvoBexShare.Apply(Fresh(), "{not json", _ => true));
    }

    [Fact]
    public void ExtractionTakesValuesAfterTheirAnchorsAndSkipsOurOwnNumber()
    {
        var vocab = Vocab.Load(Path.Combine(Synth.ModelDir, "vocab.json"));
        List<(string, double)> W(string text) => text.Split(' ').Select(w => (w, 0.9)).ToList();
        var g = QsoExtractor.Extract(W("SP9ABC DE SP5XYZ SP5XYZ UR RST 5NN NAME IS EWA QTH KO02MF NAME TNX QTH LODZ"), "sp9abc", vocab);
        Assert.Equal(("SP5XYZ", "599", "EWA", "KO02mf", "LODZ"), (g["Call"].Value, g["RstRcvd"].Value, g["Name"].Value, g["Grid"].Value, g["Qth"].Value));
        Assert.False(QsoExtractor.Extract(W("DE SP9ABC UR RST 9NN"), "SP9ABC", vocab).ContainsKey("Call"));
        Assert.False(QsoExtractor.Extract(W("UR RST 9NN"), "", vocab).ContainsKey("RstRcvd"));
        Assert.Equal("012", QsoExtractor.Exchange(W("5NN 001 TU 5NN 012"), "001")!.Value);
        Assert.Null(QsoExtractor.Exchange(W("5NN 1"), "001"));
        Assert.Equal(new QsoGuess("10", 0.5), QsoExtractor.Exchange(W("NR AT"), ""));
        Assert.Equal(["100", "TEN", "15"], new[] { "1tt", "TEN", "A5" }.Select(QsoExtractor.UncutNumber));
    }
}
