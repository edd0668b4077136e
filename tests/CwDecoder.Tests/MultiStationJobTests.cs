using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CwDecoder.App;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Settings;

namespace CwDecoder.Tests;

/// <summary>The main window's several-stations mode, its machine-rhythm reader and its model choice,
/// on the real MainWindow (Avalonia headless) and the built program.</summary>
[Collection("window")]
public class MultiStationJobTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>8 kHz mono WAV of keyed overs (text, speed, tone, start s), 1 s after the last.</summary>
    string Wav(string name, params (string Text, double Wpm, double Hz, double At)[] overs) => Synth.Overs(Path.Combine(_dir, name), 1, overs);

    const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Own)!.GetValue(o)!;
    static object? Call(object o, string method, params object?[] a) => o.GetType().GetMethod(method, Own)!.Invoke(o, a);
    static Task Open(MainWindow w, string path, double speed) =>
        (Task)Call(w, "OpenFile", path, Enum.Parse(typeof(MainWindow).GetNestedType("FMode", BindingFlags.NonPublic)!, "Play"), speed)!;
    static string Text(Transcript tr) => string.Join(" ", tr.Lines.SelectMany(l => l.Words).Select(x => x.Text));

    static async Task Until(Func<bool> done, int seconds = 90)
    {
        for (var t = DateTime.UtcNow; !done(); await Task.Delay(200))
            if (DateTime.UtcNow - t > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
    }

    /// <summary>A measured profile for this machine (so no measurement runs), the monitor muted; every
    /// setting is put back and saved when the test ends.</summary>
    static IDisposable Setup(Action<AppSettings> set)
    {
        // a measurement another window started would write its profile over this one
        if (typeof(MainWindow).GetField("_measureRun", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null) is Task { IsCompleted: false } run)
        { run.ContinueWith(_ => { }).Wait(); Thread.Sleep(500); }
        var s = App.App.Settings;
        var kept = typeof(AppSettings).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
            .Select(p => (p, v: p.GetValue(s))).ToList();
        s.HwProfile = new HardwareProfile(HardwareProfile.CurrentFingerprint(MainWindow.ModelDir()!), "2026-01-01 00:00",
            [new LiveCost(ModelTier.Max, false, 2, 300), new LiveCost(ModelTier.Eko, false, 2, 200)])
            { Multi = new MultiCaps(false, 2, 1, [2, 3, 4]) }.Serialize();
        s.Model = ModelTier.Auto; s.Accel = Acceleration.Auto; s.NetThreads = 0; s.UpdateIntervalS = 1;
        s.MultiMode = true; s.MultiMax = 0; s.MonitorMuted = true; s.MachineButton = false; s.MachineMode = false;
        set(s);
        return new Restore(() => { foreach (var (p, v) in kept) p.SetValue(s, v); s.Save(); });
    }

    sealed class Restore(Action a) : IDisposable { public void Dispose() => a(); }

    [Fact]
    public void TwoStationsReplayedInMultiModeGetTwoPanesAndAClosedPaneStaysClosedUntilFullAuto()
    {
        string wav = Wav("two.wav", [.. new[] { 1.0, 10, 19 }.SelectMany(t => new[] { ("CQ DE SP5XYZ K", 20.0, 550.0, t), ("TEST DL1ABC TEST", 22, 900, t + 0.5) })]);
        HeadlessApp.Session.Dispatch(async () =>
        {
            using var _ = Setup(_ => { });
            var w = new MainWindow();
            w.Show();
            await Open(w, wav, 1.5);
            var panes = (System.Collections.IDictionary)Get<object>(w, "_panes");
            object? Pane() => panes.Values.Cast<object>().FirstOrDefault(p => Math.Abs((double)p.GetType().GetField("Hz")!.GetValue(p)! - 900) < 30);
            Transcript PaneText() => (Transcript)Pane()!.GetType().GetField("Tr")!.GetValue(Pane())!;
            await Until(() => Pane() is { } && Text(PaneText()).Contains("DL1ABC"));
            await Until(() => Text(Get<Transcript>(w, "_tr")).Contains("SP5XYZ"));
            Assert.DoesNotContain("SP5XYZ", Text(PaneText()));
            Assert.DoesNotContain("DL1ABC", Text(Get<Transcript>(w, "_tr")));

            // the pane's station made the main one (right click on its number): the two swap places and texts
            var pane2 = Pane()!;
            Call(w, "MakeMain", pane2);
            Assert.InRange(Get<IReadOnlyList<Channel>>(w, "_plan").Single(c => c.Slot == 1).Hz, 870, 930);
            Assert.Contains("DL1ABC", Text(Get<Transcript>(w, "_tr")));
            Assert.Contains("SP5XYZ", Text((Transcript)pane2.GetType().GetField("Tr")!.GetValue(pane2)!));
            Call(w, "MakeMain", pane2);
            Assert.Contains("SP5XYZ", Text(Get<Transcript>(w, "_tr")));

            // the pane's close button drops the station, "Full auto" lets it back
            var head = (StackPanel)Pane()!.GetType().GetField("Head")!.GetValue(Pane())!;
            head.Children.OfType<Button>().Single(b => (string?)b.Content == "×").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Null(Pane());
            Assert.Contains(Get<List<double>>(w, "_ignored"), hz => Math.Abs(hz - 900) < 30);
            w.btnAuto.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Empty(Get<List<double>>(w, "_ignored"));
            w.Close();
            return 0;
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void MachineButtonShowsTheRhythmReadingOfAMachineKeyedStation()
    {
        string wav = Wav("beacon.wav", ("VVV DE DB0ABC DB0ABC BEACON JO31 VVV DE DB0ABC DB0ABC BEACON JO31", 20, 600, 1));
        HeadlessApp.Session.Dispatch(async () =>
        {
            using var _ = Setup(s => s.MachineButton = true);
            var w = new MainWindow();
            w.Show();
            Assert.True(w.tgMachine.IsVisible);
            w.tgMachine.IsChecked = true;
            Assert.True(App.App.Settings.MachineMode);
            await Open(w, wav, 4);
            await Until(() => (w.tbMachine.Text ?? "").Contains("DB0ABC"));
            Assert.Contains("20 WPM", w.tbMachine.Text);
            w.Close();
            return 0;
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void PickingEkoThenClassicRestartsListeningOnThatTierFromTheSavedProfileAndASlowEngineStepsDown()
    {
        HeadlessApp.Session.Dispatch(async () =>
        {
            using var _ = Setup(s => s.AudioDevice = "none:");
            string profile = App.App.Settings.HwProfile;
            var w = new MainWindow();
            w.Show();
            var m = await (Task<ModelChoice>)Call(w, "ModelTask")!;
            Assert.Equal((ModelTier.Max, 300.0), (m.Tier, m.LiveMs));          // chosen from the saved profile
            Call(w, "OnStart", null, new RoutedEventArgs());
            DecoderEngine Engine() => Get<DecoderEngine>(w, "_engine");
            await Until(() => Get<object?>(w, "_engine") is DecoderEngine { Running: true });

            // an engine that can't keep up steps down: Max → Eko, then the classic decoder, listening goes on
            Call(w, "StepDownModel");
            await Until(() => w.tbModel.Text == "Eko");
            Assert.Equal(ModelTier.Eko, (await (Task<ModelChoice>)Call(w, "ModelTask")!).Tier);
            Call(w, "StepDownModel");
            await Until(() => Engine().Classic);
            Assert.True(Engine().Running);
            Assert.Equal(ModelTier.Auto, App.App.Settings.Model);

            Call(w, "SetModel", ModelTier.Eko);
            await Until(() => Get<object?>(w, "_engine") is DecoderEngine { Running: true } && w.tbModel.Text == "Eko");
            Assert.Equal(ModelTier.Eko, (await (Task<ModelChoice>)Call(w, "ModelTask")!).Tier);
            Assert.False(Engine().Classic);

            var eko = Engine();
            Call(w, "SetModel", ModelTier.Classic);
            await Until(() => Get<object?>(w, "_engine") is DecoderEngine { Running: true } e && e != eko);
            Assert.True(Engine().Classic);
            Assert.Equal(ModelTier.Classic, App.App.Settings.Model);
            Assert.Equal(profile, App.App.Settings.HwProfile);                   // no new measurement
            w.Close();
            return 0;
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void TheHardwareMeasureChildWritesItsResultFile()
    {
        string result = Path.Combine(_dir, "pomiar_wynik.txt");
        var r = Cli.Run("--zmierz-sprzet", Synth.ModelDir, "1", "0", result);
        Assert.Equal(0, r.Code);
        var lines = File.ReadAllText(result).TrimStart('\uFEFF').Split('\n');
        Assert.Equal("ok", lines[0]);
        // a card part only where ONNX Runtime offers DirectML (Windows); it holds card costs alone
        Assert.True(lines[1].Length == 0 || HardwareProfile.Parse(lines[1])!.Costs.All(c => c.Gpu));
    }

    [Fact]
    public void PaneLayoutIsReadFromTheSettingsClampedAndWrittenBack()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            using var _ = Setup(s => s.MultiLayout = "2B3R4X;0.95;0.20");
            var w = new MainWindow();
            Assert.Equal('B', Get<Dictionary<int, char>>(w, "_zone")[2]);
            Assert.Equal('R', Get<Dictionary<int, char>>(w, "_zone")[4]);
            Assert.Equal((0.8, 0.2), (Get<double>(w, "_rightFrac"), Get<double>(w, "_belowFrac")));
            Call(w, "SavePaneLayout");
            Assert.Equal("2B3R4R;0.80;0.20", App.App.Settings.MultiLayout);
            w.Close();
        }, CancellationToken.None).Wait();
    }

    [Fact]
    public void MeasuredCapsSetHowManyStationsAreSoughtAndWhichSlotsRunOnEko()
    {
        var caps = MultiCaps.Parse("cpu/2/1/2,1,0")!;
        Assert.Equal("cpu/2/1/2,1,0", caps.Serialize());
        Assert.Null(MultiCaps.Parse("cpu/2/1/2,1"));
        Assert.Equal((3, 2), caps.Limits(ModelTier.Auto, false));     // 3 by clicks, 2 found by the program
        Assert.Equal((2, 2), caps.Limits(ModelTier.Max, false));      // Max never runs a slot on Eko
        Assert.Equal((4, 4), caps.Limits(ModelTier.Eko, false));
        Assert.Equal(ModelTier.Max, caps.TierFor(1, 3, ModelTier.Auto, false));
        Assert.Equal(ModelTier.Eko, caps.TierFor(2, 3, ModelTier.Auto, false));
        Assert.Equal(ModelTier.Eko, caps.TierFor(1, 2, ModelTier.Auto, true));

        // a station takes a channel when seen twice within 7 s; a forgotten one starts from nothing
        var plan = new MultiPlanner();
        var st = new[] { new KeyedStations.Station(700, 20) };
        Assert.Empty(plan.Tick(0, new Dictionary<int, double>(), st, 4, 250));
        Assert.Equal(700, Assert.Single(plan.Tick(2, new Dictionary<int, double>(), st, 4, 250)).Hz);
        plan.Forget(700);
        Assert.Empty(plan.Current);
        Assert.Equal(double.NegativeInfinity, plan.LastSeen(700));
    }

    [Fact]
    public void TheSameWordHeardOnANeighbourChannelIsShownOnceOnTheLouderOne()
    {
        var mt = new MultiText();
        LiveChar[] Chars(double t) => [new LiveChar('T', 1, 0, t), new LiveChar('U', 1, 0, t + 0.2)];
        mt.Add(1, 2, 700, 20, 0, "TU ", Chars(1), 2);     // loud station
        mt.Add(2, 3, 780, 5, 0, "TU ", Chars(1.05), 2);   // its leak on the next channel
        mt.Add(3, 4, 1200, 20, 0, "TU ", Chars(1), 2);    // another station far off
        Assert.Empty(mt.Release(3, false));                // held for copies from other channels
        var shown = mt.Release(5.5, false).ToList();
        Assert.Equal([2, 4], shown.Select(x => x.Slot).Order());
    }

    [Fact]
    public void WordsAfterAChannelNoteStartTheirOwnLineInTheLogWithSendersNotSplit()
    {
        bool split = Transcript.SplitSenders;
        Transcript.SplitSenders = false;
        try
        {
            var tr = new Transcript(null, new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc));
            var log = new List<string>();
            tr.LineFinished += l => log.Add(Transcript.LogLine(l, 0));
            LiveState Heard(string s, double t) => new(s, s, "", 0, [.. s.Where(c => c != ' ').Select((c, i) => new LiveChar(c, 1, 0, t + i * 0.1))], []);
            tr.Apply(Heard("TU ", 1));
            tr.AddNote("— SP5XYZ → 700 Hz —", 1.5);
            tr.Apply(Heard("73", 2));                       // under 3 s after the note
            tr.Close();
            Assert.Equal(["2026-01-01 12:00:01Z  A  TU", "2026-01-01 12:00:01Z  — SP5XYZ → 700 Hz —", "2026-01-01 12:00:02Z  A  73"], log);
        }
        finally { Transcript.SplitSenders = split; }
    }

    [Fact]
    public void TheSavedProfileIsUsedUntilTheHardwareOrTheSettingsCallForANewMeasurement()
    {
        var p = new HardwareProfile("FP", "2026-01-01 00:00",
            [new LiveCost(ModelTier.Max, false, 2, 500), new LiveCost(ModelTier.Eko, false, 2, 150)]) { Multi = new MultiCaps(false, 2, 2, [1, 2, 3]) };
        Assert.Equal(p.Serialize(), HardwareProfile.Parse(p.Serialize())!.Serialize());
        string? Why(HardwareProfile? x, string fp = "FP", int net = 0, bool multi = true) =>
            HardwareProfile.MeasureReason(x, fp, Acceleration.Auto, false, false, net, 3, multi);
        Assert.Null(Why(p));
        Assert.Equal("brak zapisanego pomiaru", Why(null));
        Assert.Equal("inny sprzęt, system albo pliki modeli", Why(p, "OTHER"));
        Assert.NotNull(Why(p, net: 4));                                         // threads set by hand
        Assert.NotNull(Why(p with { Multi = null }));
        Assert.Null(Why(p with { Multi = null }, multi: false));

        // Auto: Max 500 ms misses 400 ms at 1 s but fits at 2 s; manual Eko keeps Eko every 1 s; too slow: fastest every 3 s
        (ModelTier, double) Plan(HardwareProfile x, ModelTier t) { var l = LivePlan.Choose(x, t, Acceleration.Auto); return (l.Cost.Tier, l.IntervalS); }
        Assert.Equal((ModelTier.Max, 2.0), Plan(p, ModelTier.Auto));
        Assert.Equal((ModelTier.Eko, 1.0), Plan(p, ModelTier.Eko));
        var slow = new HardwareProfile("FP", "", [new LiveCost(ModelTier.Max, false, 2, 1500), new LiveCost(ModelTier.Eko, false, 2, 1400)]);
        Assert.Equal((ModelTier.Eko, 3.0), Plan(slow, ModelTier.Auto));
        // the menu offers Max only when one analysis fits 1200 ms at 3 s
        Assert.Equal([ModelTier.Auto, ModelTier.Eko, ModelTier.Classic], ModelText.Allowed(slow, Acceleration.Auto));
        Assert.Equal([ModelTier.Auto, ModelTier.Max, ModelTier.Eko, ModelTier.Classic], ModelText.Allowed(p, Acceleration.Auto));
    }

    [Fact]
    public void TheRhythmLocksOnMachineTimingAndNotOnAHand()
    {
        const string text = "CQ CQ DE DB0ABC DB0ABC BEACON";
        var (key, _, freq) = Synth.Rows(text, 20);
        var lk = TimingLock.Decode([], key, freq)!;
        Assert.True(lk.Locked);
        Assert.Equal(text, lk.Text);
        Assert.InRange(lk.Wpm, 19, 21);

        // the same text keyed by hand: every element and gap ±25 % off
        var rnd = new Random(7);
        var hand = new double[key.Length];
        double t = 1.0, dot = 0.06;
        foreach (var word in text.Split(' '))
        {
            foreach (var ch in word)
            {
                foreach (var e in Morse.Table[ch])
                {
                    double len = (e == '-' ? 3 : 1) * dot * (0.75 + 0.5 * rnd.NextDouble());
                    for (int i = (int)(t / 0.002); i < Math.Min(hand.Length, (int)((t + len) / 0.002)); i++) hand[i] = 1;
                    t += len + dot * (0.75 + 0.5 * rnd.NextDouble());
                }
                t += 2 * dot * (0.75 + 0.5 * rnd.NextDouble());
            }
            t += 4 * dot;
        }
        Assert.False(TimingLock.Decode([], hand, freq) is { Locked: true });
    }
}
