using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using CwDecoder.App;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Settings;

namespace CwDecoder.Tests;

/// <summary>The main window's receive side, driven through its own controls: listening, the demo, files (drop,
/// recent list, player), the waterfall, the transcript tools, recording, saving and the daily text log; then the
/// window's automation flags and the live start through the built program under Xvfb.</summary>
[Collection("window")]
public class MainWindowJobTests : IDisposable
{
    const string Cq = "CQ CQ DE SP5XYZ SP5XYZ K";
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly Dictionary<PropertyInfo, object?> _kept = [];

    public MainWindowJobTests()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            foreach (var n in new[] { "AudioDevice", "AudioChannel", "AutoStartLive", "WideToneHz", "WideFilterHz", "HideBelow", "MonitorMuted",
                         "MonitorVolume", "RecentFiles", "TextLogEnabled", "HwProfile", "WizardShown", "UpdLastCheckUtc",
                         "SaveText", "SaveAudio", "SaveKind", "SaveRangeMin", "Starts" })
            {
                var p = typeof(AppSettings).GetProperty(n)!;
                _kept[p] = p.GetValue(App.App.Settings);
            }
            // A stored hardware profile, so no window measures the computer first.
            string fp = HardwareProfile.CurrentFingerprint(MainWindow.ModelDir()!);
            if (HardwareProfile.Parse(App.App.Settings.HwProfile)?.Fingerprint != fp)
                App.App.Settings.HwProfile = fp + ";test;Max/cpu/2/600.0,Eko/cpu/2/400.0;cpu/2/2/-1,-1,-1";
            App.App.Settings.Save();
        }, CancellationToken.None).Wait();
    }

    public void Dispose()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            foreach (var (p, v) in _kept) p.SetValue(App.App.Settings, v);
            App.App.Settings.Save();
        }, CancellationToken.None).Wait();
        try { Directory.Delete(_dir, true); } catch { }
    }

    string Wav(string name, string text, double wpm = 20, double hz = 600)
    {
        var pcm = Synth.Tone(text, wpm, 8000, hz).Select(v => (short)(v * 32767)).ToArray();
        string path = Path.Combine(_dir, name);
        KiwiRecorder.WriteWav(path, pcm, 8000);
        return path;
    }

    // ---- driving the real window ----

    static void Window(Func<MainWindow, Task> job)
    {
        HeadlessApp.Session.Dispatch(async () =>
        {
            var w = _w = new MainWindow();
            w.Show();
            try { await job(w); }
            finally { w.Close(); }
            return true;
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    static T F<T>(MainWindow w, string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;

    /// <summary>A left click in the middle of a control, through the window's pointer input.</summary>
    static void Click(Control c, double fx = 0.5, double fy = 0.5)
    {
        var top = TopLevel.GetTopLevel(c)!;
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();                 // hit tests see the newest layout
        var p = c.TranslatePoint(new Point(c.Bounds.Width * fx, c.Bounds.Height * fy), top)!.Value;
        top.MouseDown(p, MouseButton.Left);
        top.MouseUp(p, MouseButton.Left);
    }

    static MainWindow? _w;

    static async Task Until(Func<bool> ok, double seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        while (!ok())
        {
            if (sw.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException(_w is { } w ? $"{w.tbFileName.Text} | {w.tbProgress.Text} | {w.tbHealth.Text} | {w.tbFileError.Text} | {string.Join(" / ", Lines(w))}" : "");
            await Task.Delay(50);
        }
    }

    /// <summary>The words the transcript shows, line by line.</summary>
    static List<string> Lines(MainWindow w) =>
        w.spLines.Children.OfType<WrapPanel>().Select(p => string.Join(" ", p.Children.OfType<TextBlock>()
            .Where(t => t.Tag is string { Length: > 0 }).Select(t => t.Text))).ToList();

    static TextBlock WordBlock(MainWindow w, string word) =>
        w.spLines.Children.OfType<WrapPanel>().SelectMany(p => p.Children.OfType<TextBlock>()).First(t => t.Tag as string == word);

    /// <summary>Drops a file on a control as a file manager does.</summary>
    static async Task Drop(Control c, string path)
    {
        var top = TopLevel.GetTopLevel(c)!;
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        var file = await top.StorageProvider.TryGetFileFromPathAsync(path)
                   ?? (IStorageFile)Activator.CreateInstance(typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        top.DragDrop(p, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        top.DragDrop(p, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        top.DragDrop(p, RawDragEventType.Drop, data, DragDropEffects.Copy);
    }

    /// <summary>Waits for the file's final pass (its name in the player, the lamp's "decoded").</summary>
    static Task FileDone(MainWindow w, string name) =>
        Until(() => w.tbFileName.Text == name && w.tbHealth.Text?.StartsWith("plik zdekodowany") == true);

    // ---- the built program under Xvfb ----

    /// <summary>Runs the built window under Xvfb (HOME in the test folder: no user sound setup) until it closes
    /// itself, or stops it once <paramref name="done"/> holds; gives its exit code.</summary>
    int Gui(Func<bool>? done, params string[] args)
    {
        var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-a", "-s", "-screen 0 1600x1000x24", "dotnet", Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll") }.Concat(args))
            psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = _dir;
        using var p = Process.Start(psi)!;
        _ = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        var sw = Stopwatch.StartNew();
        while (!p.WaitForExit(200))
        {
            if (done?.Invoke() == true) { p.Kill(true); p.WaitForExit(); return -1; }
            if (sw.Elapsed.TotalSeconds > 120) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        }
        return p.ExitCode;
    }

    static string LogDir => Path.Combine(AppContext.BaseDirectory, "LOGS");

    /// <summary>The program's own log, from a length read before.</summary>
    static string AppLogFrom(long from)
    {
        var f = new DirectoryInfo(LogDir).GetFiles("????_??_??.log").MaxBy(f => f.LastWriteTimeUtc);
        if (f == null || f.Length <= from) return "";
        using var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        s.Position = from;
        return new StreamReader(s).ReadToEnd();
    }

    static long AppLogLength() => new DirectoryInfo(LogDir) is { Exists: true } d
        ? d.GetFiles("????_??_??.log").MaxBy(f => f.LastWriteTimeUtc)?.Length ?? 0 : 0;

    static string TextLogTail()
    {
        string log = Path.Combine(LogDir, $"cw_{DateTime.UtcNow:yyyy-MM-dd}.txt");
        return File.Exists(log) ? File.ReadAllLines(log).LastOrDefault() ?? "" : "";
    }

    static bool IsPng(string path) => File.Exists(path) && File.ReadAllBytes(path).Take(4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });

    // ---- one test a job ----

    [Fact]
    public void ListenStartsOnTheChosenInputTheChannelChipsPickAChannelAndASecondClickStops()
    {
        Window(async w =>
        {
            var names = (IList<string>)w.cbDevice.ItemsSource!;
            Assert.StartsWith("BRAK", names[^1]);                       // the silent "none:" input is always listed last
            w.cbDevice.SelectedIndex = names.Count - 1;
            Click(w.btnStart);
            await Until(() => w.tbHealth.Text == "nasłuch");
            Assert.StartsWith("BRAK: tylko podsłuch nadawania · 8000 Hz", w.tbSource.Text);
            Assert.True(w.tgRec.IsEnabled);
            Assert.Equal("none:", App.App.Settings.AudioDevice);
            Click(w.chChR);
            Assert.Equal(AudioChannel.Right, App.App.Settings.AudioChannel);
            Assert.True(w.chChR.Classes.Contains("current") && !w.chChAuto.Classes.Contains("current"));
            Click(w.btnStart);
            Assert.Equal("stop", w.tbHealth.Text);
            Assert.False(w.tgRec.IsEnabled);
        });
    }

    [Fact]
    public void TheDemoButtonPlaysTheSampleOfTheUiLanguageThroughTheDecoder()
    {
        Window(async w =>
        {
            Click(w.btnDemo);
            await Until(() => w.tbFileName.Text == "demo_PL.wav" && w.tbProgress.Text?.StartsWith("odtwarzam") == true);
            Assert.False(w.btnPlay.IsEnabled);                           // playing in real time
            Click(w.btnFast);                                            // the rest at full speed
            await FileDone(w, "demo_PL.wav");
            Assert.Equal(["CQ DE SP5XYZ K"], Lines(w));
        });
    }

    [Fact]
    public void AFileDroppedOnThePanesIsDecodedAndTheRecentListOpensItAgain()
    {
        string a = Wav("a.wav", Cq), b = Wav("b.wav", "TEST DE SP9ABC K", 22, 700);
        Window(async w =>
        {
            await Drop(w.pnPanes, a);
            await FileDone(w, "a.wav");
            Assert.Equal([Cq], Lines(w));
            await Drop(w.pnPanes, b);
            await FileDone(w, "b.wav");
            Assert.Equal(["TEST DE SP9ABC K"], Lines(w));
            Assert.Equal([('D', b), ('D', a)], RecentFiles.List().Take(2));
            // File menu → Ostatnie pliki → a.wav
            var items = new List<MenuItem>();
            var sub = Control.LoadedEvent.AddClassHandler<MenuItem>((mi, _) => items.Add(mi));
            Click(w.btnFile);
            await Until(() => items.Any(i => i.Header as string == "Ostatnie pliki"));
            Click(items.First(i => i.Header as string == "Ostatnie pliki"));
            await Until(() => items.Any(i => (i.Header as string)!.StartsWith("a.wav")));
            sub.Dispose();
            Click(items.First(i => (i.Header as string)!.StartsWith("a.wav")));
            await FileDone(w, "a.wav");
            Assert.Equal([Cq], Lines(w));
        });
    }

    [Fact]
    public void AFileDroppedOnTheWaterfallPlaysAndThePlayerPausesSeeksFinishesStopsAndCloses()
    {
        string a = Wav("a.wav", Cq);
        Window(async w =>
        {
            await Drop(w.pnWf, a);
            await Until(() => w.tbProgress.Text?.StartsWith("odtwarzam 0:01") == true);
            Assert.False(w.btnPlay.IsEnabled);
            Click(w.tgPause);
            Assert.Equal("pauza", w.tbProgress.Text);
            await Task.Delay(300);
            Click(w.env, 0.75);                                          // seek to 3/4 of the file
            await Until(() => w.tbProgress.Text?.StartsWith("pauza 0:1") == true);
            Click(w.tgPause);
            Click(w.btnRestart);                                         // from the start again
            await Until(() => w.tbProgress.Text?.StartsWith("odtwarzam 0:0") == true);
            Click(w.btnFast);
            await FileDone(w, "a.wav");
            Assert.Equal([Cq], Lines(w));
            Click(w.btnStopFile);
            Assert.Empty(Lines(w));
            Assert.StartsWith("0:00 / ", w.tbProgress.Text);
            Click(w.btnCloseFile);
            Assert.False(w.spPlayer.IsVisible);
        });
    }

    [Fact]
    public void ClickingAToneOnTheWaterfallFiltersAroundItAndTheFilterChipsChangeOrDropIt()
    {
        string a = Wav("a.wav", Cq, 20, 700);
        Window(async w =>
        {
            await Drop(w.pnPanes, a);
            await FileDone(w, "a.wav");
            Click(w.wf, w.wf.XOf(690) / w.wf.Bounds.Width, 0.5);
            Assert.Equal(700, App.App.Settings.WideToneHz);                // snapped to the tone's peak
            Assert.True(w.bdSoft.IsVisible);
            Assert.Contains("700 Hz", w.tbSoft.Text);
            var items = new List<MenuItem>();
            var sub = Control.LoadedEvent.AddClassHandler<MenuItem>((mi, _) => items.Add(mi));
            Click(w.tbSoft);
            await Until(() => items.Any(i => (i.Header as string)!.EndsWith("150 Hz")));
            sub.Dispose();
            Click(items.First(i => (i.Header as string)!.EndsWith("150 Hz")));
            Assert.Equal(150, App.App.Settings.WideFilterHz);
            Assert.Contains("150 Hz", w.tbSoft.Text);
            string view = w.btnView.Content as string ?? "";
            Click(w.btnView);
            Assert.NotEqual(view, w.btnView.Content as string);
            Click(w.btnSoftOff);
            Assert.False(w.bdSoft.IsVisible);
        });
    }

    [Fact]
    public void TheTranscriptToolsHideUncertainWordsCopyTheTextEditAWordAndClear()
    {
        string a = Wav("a.wav", Cq);
        Window(async w =>
        {
            await Drop(w.pnPanes, a);
            await FileDone(w, "a.wav");
            // An uncertain reading (the stand-in network reads a clean tone with full confidence).
            var shown = (IReadOnlyList<TLine>)typeof(MainWindow).GetProperty("ShownLines", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!;
            shown[0].Words[1].Conf = 0.5;
            w.slHide.Value = 3;                                          // "tylko czytelne": under 60 % hidden
            Assert.Equal(0.6, App.App.Settings.HideBelow);
            Assert.Equal("CQ … DE SP5XYZ SP5XYZ K", Lines(w)[0]);
            Assert.Equal("tylko czytelne · 1 jako „…”", w.tbHide.Text);
            Click(w.btnCopy);                                            // plain words only, a hidden one in full
            await Until(() => w.Clipboard!.TryGetTextAsync().Result == Cq, 60);
            // A click shows the hidden word; its editor hides it again.
            var hidden = w.spLines.Children.OfType<WrapPanel>().SelectMany(p => p.Children.OfType<TextBlock>()).Single(t => t.Text == "…");
            Click(hidden);
            Assert.Equal("CQ CQ DE SP5XYZ SP5XYZ K", Lines(w)[0]);
            var hideAgain = new List<Button>();
            using (Control.LoadedEvent.AddClassHandler<Button>((b, _) => hideAgain.Add(b)))
                Click(hidden);
            Click(hideAgain.First(b => b.Content as string == "Schowaj z powrotem"));
            Assert.Equal("CQ … DE SP5XYZ SP5XYZ K", Lines(w)[0]);

            // The word editor: typing replaces the whole word.
            var boxes = new List<TextBox>(); var buttons = new List<Button>();
            using (Control.LoadedEvent.AddClassHandler<TextBox>((t, _) => boxes.Add(t)))
                Click(WordBlock(w, "SP5XYZ"));
            var box = boxes.Single();
            Assert.Equal((0, 6), (box.SelectionStart, box.SelectionEnd));
            TopLevel.GetTopLevel(box)!.KeyTextInput("SP5ABC");
            TopLevel.GetTopLevel(box)!.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Assert.Equal("CQ … DE SP5ABC SP5XYZ K", Lines(w)[0]);
            // … marks a word as noise (struck, left out of copies) …
            using (Control.LoadedEvent.AddClassHandler<Button>((b, _) => buttons.Add(b)))
                Click(WordBlock(w, "SP5XYZ"));
            Click(buttons.First(b => b.Content as string == "To tylko szum"));
            Click(w.btnCopy);
            await Until(() => w.Clipboard!.TryGetTextAsync().Result == "CQ CQ DE SP5ABC K", 60);
            // … and merges a word cut in two with the next one.
            buttons.Clear();
            using (Control.LoadedEvent.AddClassHandler<Button>((b, _) => buttons.Add(b)))
                Click(WordBlock(w, "DE"));
            Click(buttons.First(b => b.Content as string == "Połącz z następnym (SP5ABC)"));
            Assert.StartsWith("CQ … DESP5ABC", Lines(w)[0]);
            Click(w.btnClear);
            Assert.Empty(Lines(w));
            Assert.True(w.spEmpty.IsVisible);
        });
    }

    [Fact]
    public void RecordWritesTheInputToAWavUnderRecordingsRecUntilClickedAgain()
    {
        var before = DateTime.Now.AddSeconds(-1);
        string day = Path.Combine(AppContext.BaseDirectory, "RECORDINGS", "REC", DateTime.UtcNow.ToString("yyyy-MM-dd"));
        Window(async w =>
        {
            Click(w.tgRec);                                              // only while listening: it unticks itself
            Assert.False(w.tgRec.IsChecked);
            w.cbDevice.SelectedIndex = w.cbDevice.ItemCount - 1;         // the silent input
            Click(w.btnStart);
            await Until(() => w.tbHealth.Text == "nasłuch");                // listening: REC is enabled before that too
            Click(w.tgRec);
            Assert.StartsWith("nagrywam: ", w.tbHealth.Text);
            await Task.Delay(1500);
            Click(w.tgRec);
            Assert.True(w.btnShowSaved.IsVisible);
            Click(w.btnStart);
        });
        var wav = new DirectoryInfo(day).GetFiles("*.wav").Single(f => f.LastWriteTime > before);
        try
        {
            var (x, fs) = AudioFile.ReadMono(wav.FullName);
            Assert.Equal(8000, fs);
            Assert.InRange(x.Length, 8000, 4 * 8000);
            Assert.Contains($"\"audio\": \"{wav.Name}\"", File.ReadAllText(Path.ChangeExtension(wav.FullName, ".json")));
        }
        finally { foreach (var f in Directory.GetFiles(day, Path.GetFileNameWithoutExtension(wav.Name) + ".*")) File.Delete(f); }
    }

    [Fact]
    public void SaveWritesTheConversationsTextAndAudioAndSaveSessionWritesItsTextAndJson()
    {
        string a = Wav("a.wav", Cq);
        var before = DateTime.Now.AddSeconds(-1);
        string day = DateTime.UtcNow.ToString("yyyy-MM-dd"), rec = Path.Combine(AppContext.BaseDirectory, "RECORDINGS");
        var saved = new List<string>();
        App.App.Settings.SaveText = App.App.Settings.SaveAudio = true;
        App.App.Settings.SaveKind = "wav";
        Window(async w =>
        {
            await Drop(w.pnPanes, a);
            await FileDone(w, "a.wav");
            Click(w.btnSave);
            await Until(() => w.OwnedWindows.OfType<SaveWindow>().Any(), 60);
            var dlg = w.OwnedWindows.OfType<SaveWindow>().Single();
            var buttons = dlg.GetLogicalDescendants().OfType<Button>().ToList();
            Click(buttons.First(b => b.Content as string == "Zapisz"));
            await Until(() => w.tbHealth.Text?.StartsWith("zapisano") == true, 60);
            Assert.True(w.btnShowSaved.IsVisible);
            Click(w.btnShowSaved);                                      // opens the folder through the desktop
            Click(w.btnSaveSession);
            await Until(() => w.tbHealth.Text?.StartsWith("sesja zapisana") == true, 60);
        });
        try
        {
            var save = new DirectoryInfo(Path.Combine(rec, "SAVE", day)).GetFiles().Where(f => f.LastWriteTime > before).ToList();
            saved.AddRange(save.Select(f => f.FullName));
            Assert.Equal([".json", ".txt", ".wav"], save.Select(f => f.Extension).Order());
            Assert.EndsWith("A  " + Cq, File.ReadAllText(save.Single(f => f.Extension == ".txt").FullName).TrimEnd());
            var (x, fs) = AudioFile.ReadMono(save.Single(f => f.Extension == ".wav").FullName);
            Assert.True(x.Length > 5 * fs);
            var session = new DirectoryInfo(Path.Combine(rec, "REC", day)).GetFiles().Where(f => f.LastWriteTime > before).ToList();
            saved.AddRange(session.Select(f => f.FullName));
            Assert.Equal([".json", ".txt"], session.Select(f => f.Extension).Order());
            Assert.Contains(Cq, File.ReadAllText(session.Single(f => f.Extension == ".txt").FullName));
        }
        finally { saved.ForEach(File.Delete); }
    }

    [Fact]
    public void DecodedLinesGoToTheDailyTextLogOnlyWhileItIsOn()
    {
        string a = Wav("a.wav", Cq), b = Wav("b.wav", "TEST DE SP9ABC K", 22, 700);
        string log = Path.Combine(AppContext.BaseDirectory, "LOGS", $"cw_{DateTime.UtcNow:yyyy-MM-dd}.txt");
        string Tail() => File.Exists(log) ? File.ReadAllLines(log).LastOrDefault() ?? "" : "";
        Window(async w =>
        {
            await Drop(w.pnPanes, a);
            await FileDone(w, "a.wav");
            Assert.EndsWith("  A  " + Cq, Tail());
            App.App.Settings.TextLogEnabled = false;
            await Drop(w.pnPanes, b);
            await FileDone(w, "b.wav");
            Assert.EndsWith("  A  " + Cq, Tail());
        });
    }

    [Fact]
    public void TheSpeakerToggleAndVolumeSliderSetTheMonitor()
    {
        Window(w =>
        {
            App.App.Settings.MonitorMuted = false;
            Click(w.tgMute);
            Assert.True(App.App.Settings.MonitorMuted);
            Assert.False(w.slVolume.IsEnabled);
            Click(w.tgMute);
            Assert.False(App.App.Settings.MonitorMuted);
            w.slVolume.Value = 0.456;
            Assert.Equal(0.46, App.App.Settings.MonitorVolume);
            Assert.Equal("Głośność odsłuchu 46%", ToolTip.GetTip(w.slVolume));
            return Task.CompletedTask;
        });
    }
    [Fact]
    public void TheAutomationFlagsDecodeReplayAndListenInTheWindowAndWriteWhatItShows()
    {
        string a = Wav("a.wav", Cq), b = Wav("b.wav", "TEST DE SP9ABC K", 22, 700);
        string[] png = new[] { "decode", "replay", "live" }.Select(n => Path.Combine(_dir, n + ".png")).ToArray();
        App.App.Settings.TextLogEnabled = true;
        App.App.Settings.AudioDevice = "none:";
        App.App.Settings.Save();
        // --decode with the word editor open on the second word
        Assert.Equal(0, Gui(null, "--decode", a, "--fix-word", "1", "--screenshot", png[0]));
        Assert.True(IsPng(png[0]));
        Assert.EndsWith("  A  " + Cq, TextLogTail());
        // --replay twice as fast: the 9.4 s recording ends (with its last word) before the shot at 8 s
        Assert.Equal(0, Gui(null, "--replay", b, "--speed", "2", "--screenshot", png[1], "--after", "8"));
        Assert.True(IsPng(png[1]));
        Assert.EndsWith("  A  TEST DE SP9ABC K", TextLogTail());
        // --live on the saved input
        long from = AppLogLength();
        Assert.Equal(0, Gui(null, "--live", "--screenshot", png[2], "--after", "2"));
        Assert.True(IsPng(png[2]));
        Assert.Contains("START wejście: BRAK", AppLogFrom(from));
    }

    [Fact]
    public void AutoStartLiveListensOnAPlainStartOnly()
    {
        var s = App.App.Settings;
        s.AutoStartLive = s.WizardShown = true;
        s.AudioDevice = "none:";
        s.UpdLastCheckUtc = DateTime.UtcNow.ToString("o");                // no release check
        s.Save();
        // A screenshot run does not start listening by itself …
        long from = AppLogLength();
        Assert.Equal(0, Gui(null, "--screenshot", Path.Combine(_dir, "shot.png"), "--after", "2"));
        Assert.DoesNotContain("START wejście", AppLogFrom(from));
        // … a plain start does.
        from = AppLogLength();
        Gui(() => AppLogFrom(from).Contains("START wejście: BRAK"));
        Assert.Contains("nasłuch przy starcie: BRAK", AppLogFrom(from));
    }
}
