using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using CwDecoder.App;
using CwDecoder.App.Analysis;
using CwDecoder.App.Audio;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.Tests;

/// <summary>The detailed analysis of a recording, the last live conversation, the exact re-read and the
/// AI review (stubs/ai's claude on PATH, stubs/xdg-open showing the report).</summary>
[Collection("window")]
public class AnalysisJobTests : IDisposable
{
    const string Sp = "CQ CQ DE SP5XYZ SP5XYZ K", Dl = "CQ TEST DE DL2ABC DL2ABC TEST";
    static readonly string Root = FindRoot();
    static readonly string Data = Path.Combine(App.App.DataDir, "DATA");
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly string? _pathVar = Environment.GetEnvironmentVariable("PATH");
    readonly byte[]? _ini;
    readonly bool _hadAnalysis = Directory.Exists(Path.Combine(Data, "analiza"));
    List<(PropertyInfo P, object? V)> _kept = [];

    public AnalysisJobTests()
    {
        var ini = Path.Combine(App.App.DataDir, "settings.ini");
        _ini = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
        Environment.SetEnvironmentVariable("PATH", $"{Root}/stubs/ai:{Root}/stubs/xdg-open:{_pathVar}");
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Path.Combine(_dir, "opened.log"));
    }

    /// <summary>Run first on the UI thread (the App loads its settings when the session starts): a measured
    /// profile for this machine so no measurement runs, one station, the AI assistant off and already
    /// agreed to; every setting is put back when the test ends.</summary>
    void Setup()
    {
        var s = App.App.Settings;
        _kept = typeof(AppSettings).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
            .Select(p => (p, p.GetValue(s))).ToList();
        s.HwProfile = new HardwareProfile(HardwareProfile.CurrentFingerprint(MainWindow.ModelDir()!), "2026-01-01 00:00",
            [new LiveCost(ModelTier.Max, false, 2, 300), new LiveCost(ModelTier.Eko, false, 2, 200)]).Serialize();
        s.MultiMode = false; s.MonitorMuted = true; s.DeepAi = false; s.DeepAiPath = "claude"; s.DeepAiAsked = true;
    }

    public void Dispose()
    {
        if (_kept.Count > 0) Ui(() => { foreach (var (p, v) in _kept) p.SetValue(App.App.Settings, v); return Task.FromResult(0); });
        var ini = Path.Combine(App.App.DataDir, "settings.ini");
        if (_ini != null) File.WriteAllBytes(ini, _ini); else File.Delete(ini);
        Environment.SetEnvironmentVariable("PATH", _pathVar);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
        Environment.SetEnvironmentVariable("CWDECODER_AI_STUB", null);
        foreach (var f in new[] { DeepAi.PromptFile, DeepAi.ExplainFile }) if (File.Exists(f)) File.Delete(f);
        if (!_hadAnalysis && Directory.Exists(Path.Combine(Data, "analiza"))) Directory.Delete(Path.Combine(Data, "analiza"), true);
        Directory.Delete(_dir, true);
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "CwDecoder.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>8 kHz mono WAV of keyed overs (text, speed, tone, start s), 2 s after the last.</summary>
    string Wav(string name, params (string Text, double Wpm, double Hz, double At)[] overs) => Synth.Overs(Path.Combine(_dir, name), 2, overs);

    /// <summary>The two-station recording of the scan job: SP5XYZ at 550 Hz, DL2ABC at 900 Hz.</summary>
    string Two() => Wav("two.wav", (Sp, 18, 550, 1), (Dl, 25, 900, 2));

    const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Own)!.GetValue(o)!;
    static object? Call(object o, string method, params object?[] a) => o.GetType().GetMethod(method, Own)!.Invoke(o, a);
    static Task Open(MainWindow w, string path) =>
        (Task)Call(w, "OpenFile", path, Enum.Parse(typeof(MainWindow).GetNestedType("FMode", BindingFlags.NonPublic)!, "Fast"), 1.0)!;
    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
    static T Ui<T>(Func<Task<T>> f) => HeadlessApp.Session.Dispatch(f, CancellationToken.None).GetAwaiter().GetResult();
    /// <summary>A transcript's words, one TextBlock each with its trailing space.</summary>
    static string Words(Control c) => string.Concat(c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
    static string Texts(Control c) => string.Join(" ", c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    static async Task Until(Func<bool> done, int seconds = 60, Func<string>? state = null)
    {
        for (var t = DateTime.UtcNow; !done(); await Task.Delay(100))
            if (DateTime.UtcNow - t > TimeSpan.FromSeconds(seconds)) throw new TimeoutException(state?.Invoke());
    }

    /// <summary>The clipboard's text once it holds the wanted text (copying is asynchronous).</summary>
    static async Task<string?> Clip(TopLevel w, string want)
    {
        string? t = null;
        for (int i = 0; i < 600 && t?.Contains(want) != true; i++, await Task.Delay(100)) t = await w.Clipboard!.TryGetTextAsync();
        return t;
    }

    /// <summary>An analysis window on the recording, as --analyze runs it: analysed, conversation pick chosen.</summary>
    static async Task<AnalysisWindow> Analysed(string wav, int pick, Window? owner = null)
    {
        var w = new AnalysisWindow(MainWindow.ModelDir()!) { Auto = (new AnalysisRequest(wav, null, null, 0, 0, AnalysisAccuracy.Full), null, pick) };
        if (owner is null) w.Show(); else w.Show(owner);
        await Until(() => Get<FileScan.Result?>(w, "_res") is not null && Get<int>(w, "_sel") == pick, 90, () => Get<TextBlock>(w, "_status").Text ?? "");
        return w;
    }

    /// <summary>The transcript's buttons: ☰ (its flyout's items: deep, AI settings, copy, text, sound), ▶, ■, …, deep, AI.</summary>
    static List<Button> Buttons(AnalysisWindow w) => Get<StackPanel>(w, "_body").GetLogicalDescendants().OfType<Button>().ToList();
    static List<MenuItem> More(AnalysisWindow w) => ((MenuFlyout)Buttons(w)[0].Flyout!).Items.OfType<MenuItem>().ToList();

    /// <summary>Waits for a file the window writes; its status names it.</summary>
    static async Task Saved(AnalysisWindow w, string path) =>
        await Until(() => File.Exists(path) && (Get<TextBlock>(w, "_status").Text ?? "").Contains(path), 60, () => Get<TextBlock>(w, "_status").Text ?? "");

    [Fact]
    public void AnalysisWindowListsBothStationsPlaysSavesCopiesReportsAndComesBackAfterARestart()
    {
        string wav = Two(), opened = Path.Combine(_dir, "opened.log"), sdr = Path.Combine(_dir, "sdr_7030kHz.wav");
        using (var f = new BinaryWriter(File.Create(sdr)))   // one second of stereo I/Q at 48 kHz, its centre in the name
        {
            f.Write("RIFF"u8); f.Write(36 + 192000); f.Write("WAVEfmt "u8); f.Write(16); f.Write((short)1); f.Write((short)2);
            f.Write(48000); f.Write(192000); f.Write((short)4); f.Write((short)16); f.Write("data"u8); f.Write(192000); f.Write(new byte[192000]);
        }
        Ui(async () =>
        {
            Setup();
            var main = new MainWindow();
            main.Show();
            // an SDR recording opened anywhere goes to the detailed analysis
            await Open(main, sdr);
            await Until(() => AnalysisWindow.OpenWindows.Count == 1);
            Assert.Equal(sdr, Get<TextBox>(Get<AnalysisOpenDialog>(AnalysisWindow.OpenWindows[0], "_dlg"), "_path").Text);
            AnalysisWindow.OpenWindows[0].Close();

            var w = await Analysed(wav, 1, main);
            var rows = Get<StackPanel>(w, "_list").Children.OfType<Border>().Select(b => ((TextBlock)b.Child!).Text!).ToList();
            Assert.Equal(2, rows.Count);
            Assert.EndsWith("SP5XYZ", rows[0]);
            Assert.EndsWith("DL2ABC", rows[1]);
            Assert.Contains(Dl, Words(Get<StackPanel>(w, "_body")));

            // list or map as last chosen; View → list, View → map
            var map = w.FindControl<Border>("MapBox")!;
            Assert.Equal(App.App.Settings.AnalysisMap, map.IsVisible);
            Click(w.FindControl<MenuItem>("ViewList")!);
            Assert.False(map.IsVisible || App.App.Settings.AnalysisMap);
            Click(w.FindControl<MenuItem>("ViewMap")!);
            Assert.True(map.IsVisible && App.App.Settings.AnalysisMap);

            // ▶ plays this conversation: its cut goes to the sound device, or the status says there is none
            var status = Get<TextBlock>(w, "_status");
            string before = status.Text!;
            Click(Buttons(w)[1]);
            if (Get<AudioMonitor?>(w, "_audio") is null) Assert.NotEqual(before, status.Text);
            else await Until(() => Get<double>(w, "_playPos") > Get<FileScan.Result>(w, "_res").Conversations[1].T0 + 1);
            Click(Buttons(w)[2]);

            // copy, then the conversation's sound as WAV and FLAC (MP3 only on Windows, else WAV)
            Click(More(w)[2]);
            Assert.Contains(Dl, await Clip(w, Dl));
            Picker.Pick(w, Path.Combine(_dir, "c.txt"));
            Click(More(w)[3]);
            await Saved(w, Path.Combine(_dir, "c.txt"));
            Assert.Contains(Dl, File.ReadAllText(Path.Combine(_dir, "c.txt")));
            foreach (var (asked, got, magic) in new[] { ("c.wav", "c.wav", "RIFF"), ("c.flac", "c.flac", "fLaC"), ("c.mp3", "c.wav", "RIFF") })
            {
                File.Delete(Path.Combine(_dir, got));
                Picker.Pick(w, Path.Combine(_dir, asked));
                Click(More(w)[4]);
                await Saved(w, Path.Combine(_dir, got));
                Assert.Equal(magic, System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(_dir, got)), 0, 4));
            }
            var c = Get<FileScan.Result>(w, "_res").Conversations[1];
            double len;
            using (var rec = IqFile.Open(wav)) len = Math.Min(rec.Info.Seconds, c.T1 + 1) - Math.Max(0, c.T0 - 0.5);
            using (var iq = IqFile.Open(Path.Combine(_dir, "c.wav")))   // the conversation, half a second before and a second after
                Assert.InRange(iq.Info.Seconds, len - 0.1, len + 0.1);

            // the report: txt, csv and html in <folder>/two_analiza, the html opened by the desktop
            Picker.Pick(w, _dir);
            Click(w.FindControl<MenuItem>("FileSave")!);
            string html = Path.Combine(_dir, "two_analiza", "rozmowy.html");
            await Until(() => File.Exists(opened) && File.ReadAllText(opened).Contains('\n'));
            Assert.Equal(html, File.ReadAllText(opened).Trim());
            Assert.Contains("DL2ABC", File.ReadAllText(Path.ChangeExtension(html, ".txt")));
            Assert.True(File.Exists(Path.ChangeExtension(html, ".csv")));

            // closing the program keeps the window; the next start brings it back with its conversations
            main.Close();
            Assert.Contains("Analysis=okno_1.json", App.App.Settings.OpenWindows);
            var again = new MainWindow();
            again.Show();
            await Until(() => AnalysisWindow.OpenWindows.Count == 1 && Get<FileScan.Result?>(AnalysisWindow.OpenWindows[0], "_res") is not null);
            var back = AnalysisWindow.OpenWindows[0];
            Assert.Contains("two.wav", back.Title);
            Assert.True(back.FindControl<Border>("MapBox")!.IsVisible);
            Assert.Equal(2, Get<StackPanel>(back, "_list").Children.OfType<Border>().Count());
            back.Close();
            again.Close();
            Assert.Equal("", App.App.Settings.OpenWindows);
            return 0;
        });
    }

    /// <summary>A sound card's input: the recording in 20 ms chunks, faster than real time.</summary>
    sealed class Feed(short[] x, double speed) : IAudioSource
    {
        volatile bool _run;
        public int SampleRate => 8000;
        public string Name => "test";
        public event Action<float[]>? Samples;
        public event Action<string?>? Stopped;
        public void Start()
        {
            _run = true;
            new Thread(() =>
            {
                for (int i = 0; _run && i < x.Length; i += 160)
                {
                    Samples?.Invoke(x.Skip(i).Take(160).Select(v => v / 32768f).ToArray());
                    Thread.Sleep((int)(20 / speed));
                }
                while (_run) { Samples?.Invoke(new float[160]); Thread.Sleep((int)(20 / speed)); }
            }) { IsBackground = true }.Start();
        }
        public void Stop() { _run = false; Stopped?.Invoke(null); }
        public void Dispose() => _run = false;
    }

    [Fact]
    public void LastConversationCutsTheLiveSoundWithOwnSendingMaskedAndOpensItInTheAnalysis()
    {
        // SP5XYZ calls, I answer at 16–27 s (my own sending, heard in the receiver), SP5XYZ comes back
        string wav = Wav("live.wav", (Sp, 20, 600, 1), ("SP5XYZ DE DL2ABC K", 20, 600, 16), ("DL2ABC DE SP5XYZ UR 599 K", 20, 600, 28));
        var pcm = File.ReadAllBytes(wav).Skip(44).Chunk(2).Select(b => BitConverter.ToInt16(b)).ToArray();
        Ui(async () =>
        {
            Setup();
            var main = new MainWindow();
            main.Show();
            Assert.Contains("„Nasłuch”", (string)Call(main, "LastConvWhyNot")!);
            Call(main, "StartLive", new Feed(pcm, 4), false);
            Assert.Contains("nic nie odczytano", (string)Call(main, "LastConvWhyNot")!);
            var lines = () => string.Join(" ", ((IEnumerable<TLine>)main.GetType().GetProperty("ShownLines", Own)!.GetValue(main)!).SelectMany(l => l.Words).Select(x => x.Text));
            await Until(() => lines().Contains("599"), 90, lines);
            Get<List<TxEvent>>(main, "_txLog").Add(new TxEvent { Text = "SP5XYZ DE DL2ABC K", TDec = 15.9, TDecEnd = 27, Done = true });
            Assert.Null(Call(main, "LastConvWhyNot"));
            var (a, b) = ((double, double))Call(main, "LastConvRange")!;
            Assert.True(a <= 1 && b >= 40, $"{a}–{b}");   // from 5 s before the first word to 2 s after the last
            Call(main, "OpenLastConversation");

            // the cut of that stretch, my sending turned into background noise
            var w = AnalysisWindow.OpenWindows.Single();
            var dlg = Get<AnalysisOpenDialog>(w, "_dlg");
            string cut = Get<TextBox>(dlg, "_path").Text!;
            Assert.Matches(@"analiza[/\\]ostatnia_rozmowa_\d{8}_\d{6}Z\.wav$", cut);
            using (var iq = IqFile.Open(cut))
            {
                Assert.InRange(iq.Info.Seconds, b - a - 0.01, b - a + 0.01);
                float[] i = new float[8000], q = new float[8000];
                double Rms(double at) { iq.Read((long)((at - a) * 8000), i, q); return Math.Sqrt(i.Average(v => v * v)); }
                Assert.True(Rms(5) > 0.05, "SP5XYZ's call stays");
                Assert.True(Rms(17) < 0.01, "my sending is masked");
            }
            Click(Get<Button>(dlg, "_go"));
            await Until(() => Get<FileScan.Result?>(w, "_res") is not null, 90);
            var c = Get<FileScan.Result>(w, "_res").Conversations.Single();
            Assert.Contains(c.Lines, l => l.Own && string.Join(" ", l.Words.Select(x => x.Text)) == "SP5XYZ DE DL2ABC K");
            Assert.Contains(c.Lines, l => !l.Own && l.Words.Any(x => x.Text == "599"));
            w.Close();
            main.Close();
            return 0;
        });
    }

    [Fact]
    public void ExactReReadOfAConversationShowsItsTextCopiesAndSavesIt()
    {
        string wav = Two(), txt = Path.Combine(_dir, "exact.txt");
        Ui(async () =>
        {
            Setup();
            var w = await Analysed(wav, 0);
            Click(Buttons(w)[^2]);
            var d = (DeepWindow)w.OwnedWindows.Single();
            await Until(() => d.Finished);
            // the stand-in network may read the first word otherwise, as it does at a recording's start
            const string Call = "DE SP5XYZ SP5XYZ K";
            Assert.Contains(Call, Words(Get<StackPanel>(d, "_prog")));
            Assert.False(Get<Button>(d, "_btnFix").IsVisible);   // the AI assistant is off
            var buttons = d.GetLogicalDescendants().OfType<Button>().ToList();
            Click(buttons[0]);
            Assert.Contains(Call, await Clip(w, Call));
            Picker.Pick(d, txt);
            Click(buttons[1]);
            await Until(() => File.Exists(txt) && File.ReadAllText(txt).Contains("two.wav"));
            Assert.Matches(@"  \d\d:\d\d A: .*" + Call, File.ReadAllText(txt));
            d.Close();
            w.Close();
            return 0;
        });
    }

    [Fact]
    public void AiReviewOfTheMainFieldShowsTheToolsAnswerAndItsQuotaMessageAsAnError()
    {
        string wav = Wav("cq.wav", (Sp, 20, 600, 1));
        Ui(async () =>
        {
            Setup();
            App.App.Settings.DeepAi = true;
            var main = new MainWindow();
            main.Show();
            Assert.True(main.btnMainAi.IsVisible);
            await Open(main, wav);
            var lines = () => string.Join(" ", ((IEnumerable<TLine>)main.GetType().GetProperty("ShownLines", Own)!.GetValue(main)!).SelectMany(l => l.Words).Select(x => x.Text));
            await Until(() => lines().Contains("SP5XYZ K") && Get<object?>(main, "_fileLines") is not null, 60, lines);   // the file's final reading
            Click(main.btnMainAi);
            var d = (DeepWindow)main.OwnedWindows.Single();
            await Until(() => d.Finished, 60, () => $"{Get<TextBlock>(d, "_status").Text} owned={d.OwnedWindows.Count} asked={App.App.Settings.DeepAiAsked} ai={Get<SelectableTextBlock>(d, "_ai").Text}");
            // the stand-in answers with the conversation it was given
            Assert.Equal("00:01 A: " + Sp, Get<SelectableTextBlock>(d, "_ai").Text);

            Environment.SetEnvironmentVariable("CWDECODER_AI_STUB", "quota");
            Click(Get<Button>(d, "_btnExplain"));
            await Until(() => Get<Button>(d, "_btnExplain").IsEnabled);
            Assert.EndsWith("Claude usage limit reached. Your limit will reset at 5pm.", Get<TextBlock>(d, "_status").Text);
            Assert.Equal("00:01 A: " + Sp, Get<SelectableTextBlock>(d, "_ai").Text);   // the last answer stays
            d.Close();

            // without the section header the lone AI button stands in for it
            main.bdMainHead.IsVisible = false;
            Assert.True(main.btnMainAiSolo.IsVisible);
            main.Close();
            return 0;
        });
    }

    [Fact]
    public void AiSettingsPickTheToolCheckItTestThePromptAndKeepItInData()
    {
        Ui(async () =>
        {
            Setup();
            var cfg = new DeepAiConfigWindow();
            cfg.Show();
            var pages = cfg.GetLogicalDescendants().OfType<ListBox>().Single();
            var names = ((IEnumerable<string>)pages.ItemsSource!).ToList();
            Button Btn(string start) => Get<ContentControl>(cfg, "_page").GetLogicalDescendants().OfType<Button>().First(b => ((b.Content as string) ?? "").StartsWith(start));

            // a tool's page fills the command; the general page checks it
            pages.SelectedIndex = names.FindIndex(n => n.StartsWith("Gemini"));
            var path = Get<TextBox>(cfg, "_path");
            Click(Get<ContentControl>(cfg, "_page").GetLogicalDescendants().OfType<Button>().Last(b => b.Classes.Contains("green")));   // „Użyj tego narzędzia”
            Assert.Equal("gemini", path.Text);
            path.Text = "claude";
            pages.SelectedIndex = 0;
            var check = Get<ContentControl>(cfg, "_page").GetLogicalDescendants().OfType<Button>().Last();
            Click(check);
            await Until(() => Texts(Get<ContentControl>(cfg, "_page")).Contains("claude stand-in 1.0"));

            // an edited prompt is used by the test and kept in DATA by OK
            Get<TextBox>(cfg, "_pFix").Text = "Copy the conversation unchanged.";
            pages.SelectedIndex = names.Count - 1;
            var test = Get<ContentControl>(cfg, "_page").GetLogicalDescendants().OfType<Button>().First();
            Click(test);
            await Until(() => test.IsEnabled && Texts(Get<ContentControl>(cfg, "_page")).Contains("DL1ABC K\n12:00:40"));
            Get<CheckBox>(cfg, "_on").IsChecked = true;
            Click(cfg.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault));
            Assert.Equal("Copy the conversation unchanged.", File.ReadAllText(DeepAi.PromptFile));
            Assert.True(App.App.Settings.DeepAi);
            Assert.Equal("claude", App.App.Settings.DeepAiPath);

            // Cancel puts back the prompt a test run wrote; the default text deletes the file
            var again = new DeepAiConfigWindow();
            again.Show();
            Get<TextBox>(again, "_pFix").Text = DeepAi.Instructions;
            var cancel = again.GetLogicalDescendants().OfType<Button>().Single(b => b.IsCancel);
            Click(cancel);
            Assert.True(File.Exists(DeepAi.PromptFile));
            var third = new DeepAiConfigWindow();
            third.Show();
            Get<TextBox>(third, "_pFix").Text = DeepAi.Instructions;
            Click(third.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault));
            Assert.False(File.Exists(DeepAi.PromptFile));
            // closing the window, not by OK, also puts back the prompt its test run wrote
            var fourth = new DeepAiConfigWindow();
            fourth.Show();
            Get<TextBox>(fourth, "_pFix").Text = "Copy the conversation unchanged.";
            fourth.GetLogicalDescendants().OfType<ListBox>().Single().SelectedIndex = names.Count - 1;
            var test4 = Get<ContentControl>(fourth, "_page").GetLogicalDescendants().OfType<Button>().First();
            Click(test4);
            await Until(() => test4.IsEnabled && Texts(Get<ContentControl>(fourth, "_page")).Contains("DL1ABC K\n12:00:40"));
            Assert.True(File.Exists(DeepAi.PromptFile));
            fourth.Close();
            Assert.False(File.Exists(DeepAi.PromptFile));
            return 0;
        });
    }

    [Fact]
    public void AutomationFlagsWriteTheAnalysisTheExactReReadWithAiAndTheAiSettings()
    {
        string wav = Two(), shot = Path.Combine(_dir, "a.png"), deep = Path.Combine(_dir, "d.png"), text = Path.Combine(_dir, "d.txt"), cfg = Path.Combine(_dir, "c.png");
        (int Code, string Err) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-a", "-s", "-screen 0 1600x1000x24", "dotnet", Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll") }.Concat(args))
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            _ = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
            return (p.ExitCode, err.Result);
        }
        // a place kept from a user's analysis window does not resize the automation's
        var s = AppSettings.Load(Path.Combine(App.App.DataDir, "settings.ini"));
        s.WinPlaces = "AnalysisWindow=0,0,700,500,x";
        s.Save();
        Assert.Equal(0, Run("--analyze", wav, "--analyze-shot", shot, "--analyze-pick", "1", "--analyze-w", "1000").Code);
        Assert.Equal((1000, 900), PngSize(shot));
        Assert.Equal(0, Run("--deep-shot", deep, "--deep-file", wav, "--deep-hz", "550", "--deep-t0", "1", "--deep-t1", "18", "--deep-ai", "claude", "--deep-text", text).Code);
        Assert.True(File.Exists(deep));
        var lines = File.ReadAllLines(text);
        Assert.Equal("  00:01 A: " + Sp, lines[lines.ToList().FindIndex(l => l.StartsWith("Asystent AI")) + 1]);
        Assert.Equal(0, Run("--deep-config-shot", cfg).Code);
        Assert.True(PngSize(cfg).W > 0);
    }

    [Fact]
    public void TheAnalysisWindowOpenedInEnglishShowsItsEnglishMenu() => Ui(() =>
    {
        App.App.LoadLanguage("en-EN");
        try
        {
            var w = new AnalysisWindow(MainWindow.ModelDir()!);
            var menu = w.GetLogicalDescendants().OfType<MenuItem>().Where(m => m.Name is "MenuFile" or "FileLoad" or "ViewList" or "SendAnalysis").Select(m => m.Header);
            Assert.Equal(["_File", "_Open recording…", "Conversation _list", "Send for _training…"], menu);
            Assert.Equal("CW Decoder — detailed analysis", w.Title);
            w.Close();
        }
        finally { App.App.LoadLanguage(App.App.Settings.Language); }
        return Task.FromResult(0);
    });

    static (int W, int H) PngSize(string png)
    {
        var b = File.ReadAllBytes(png);
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    [Fact]
    public async Task ToolMessagesBecomeErrorsFixAnswersSplitIntoTabsAndTheCommandFieldIsParsed()
    {
        Assert.Equal("(pusta odpowiedź narzędzia)", DeepAi.ToolMessage("  \n"));
        Assert.Equal("Credit balance is too low", DeepAi.ToolMessage("Credit balance is too low\n"));
        Assert.Null(DeepAi.ToolMessage("### ORIGINAL\n12:00 A: QUOTA"));
        Assert.Null(DeepAi.ToolMessage(new string('x', 394) + " quota"));
        Assert.Null(DeepAi.ToolMessage("12:00 A: CQ DE SP5XYZ"));

        Assert.Equal(("12:00 A: CQ", (string?)null), DeepAi.SplitBlocks("  12:00 A: CQ \n"));
        Assert.Equal(("12:00 A: cześć", (string?)"12:00 A: hello"), DeepAi.SplitBlocks("### ORIGINAL\r\n12:00 A: cześć\r\n### English\r\n12:00 A: hello\r\n"));
        Assert.Equal(("12:00 A: CQ", (string?)null), DeepAi.SplitBlocks("### original\n12:00 A: CQ\n### Polish\n\n"));

        var (file, args) = DeepAi.Split(" codex  exec \"a b\" - ");
        Assert.Equal(["codex", "exec", "a b", "-"], args.Prepend(file));
        Assert.Equal("claude", DeepAi.Split("   ").File);
        Assert.Equal("/opt/x/claude", DeepAi.Resolve("/opt/x/claude"));

        // a tool that fails says why: its error output, or that it could not start
        var stub = Path.Combine(Root, "stubs", "ai", "claude");
        Environment.SetEnvironmentVariable("CWDECODER_AI_STUB", "login");
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => DeepAi.Run(stub, "12:00 A: CQ", CancellationToken.None));
        Assert.Equal("Invalid API key · Please run /login", e.Message);
        Assert.False((await DeepAi.Check(Path.Combine(_dir, "none"))).Ok);
        Environment.SetEnvironmentVariable("CWDECODER_AI_STUB", null);
        Assert.Equal((true, "claude stand-in 1.0 (stubs/ai)"), await DeepAi.Check(stub));
    }

    [Fact]
    public void TheLastConversationIsTheLatestRunOfWordsAndMaskingTouchesOnlyOwnSending()
    {
        // spans more than 90 s apart split; 5 s before and 2 s after, clipped to what the buffer holds
        Assert.Equal((295.0, 322.0), MainWindow.LastConversation([(100, 110), (150, 170), (300, 320)], 0, 1000));
        Assert.Equal((145.0, 322.0), MainWindow.LastConversation([(150, 170), (230, 250), (300, 320)], 0, 1000));
        Assert.Equal((298.0, 321.0), MainWindow.LastConversation([(300, 320)], 298, 321));
        Assert.Null(MainWindow.LastConversation([(300, 301)], 299, 302));
        Assert.Null(MainWindow.LastConversation([(10, 20)], 30, 100));

        // own sending becomes noise at the background's level; the rest and spans outside stay
        var x = Enumerable.Range(0, 8000).Select(i => (short)(i % 2 == 0 ? 200 : -200)).ToArray();
        for (int i = 4000; i < 6000; i++) x[i] = 20000;
        var y = x.ToArray();
        MainWindow.MaskTx(y, 8000, 10, [(10.5, 10.75), (20, 30)]);
        Assert.Equal(x[..4000], y[..4000]);
        Assert.Equal(x[6000..], y[6000..]);
        Assert.InRange(Math.Sqrt(y[4000..6000].Average(v => (double)v * v)), 150, 250);
        var z = x.ToArray();
        MainWindow.MaskTx(z, 8000, 10, [(10.5, 10.75)]);
        Assert.Equal(y, z);
    }
}

/// <summary>The file dialogs answer with the path a test chose, as a user picking it would: Pick(window, path)
/// answers that window's next dialog; with none chosen it is cancelled, like the headless platform's own.
/// Avalonia lets no user type implement its storage interfaces and headless windows take no other
/// provider, so they are answered through a DispatchProxy set as the window's provider.</summary>
static class Picker
{
    static string? _next;
    static string? Take() { var p = _next; _next = null; return p; }

    public static void Pick(TopLevel w, string? path)
    {
        _next = path;
        typeof(TopLevel).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IStorageProvider)).SetValue(w, Provider);
    }

    public class Proxy : DispatchProxy
    {
        internal Func<MethodInfo, object?> On = null!;
        protected override object? Invoke(MethodInfo? m, object?[]? a) => On(m!);
    }
    static T Make<T>(Func<MethodInfo, object?> on) where T : class
    {
        var p = DispatchProxy.Create<T, Proxy>();
        ((Proxy)(object)p).On = on;
        return p;
    }
    static T Item<T>(string path) where T : class => Make<T>(m => m.Name switch
    { "get_Path" => new Uri(path), "get_Name" => Path.GetFileName(path), "Dispose" => null, _ => throw new NotSupportedException(m.Name) });

    static readonly IStorageProvider Provider = Make<IStorageProvider>(m => m.Name switch
    {
        "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Take() is { } p ? [Item<IStorageFile>(p)] : []),
        "SaveFilePickerAsync" => Task.FromResult(Take() is { } p ? Item<IStorageFile>(p) : null),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Take() is { } p ? [Item<IStorageFolder>(p)] : []),
        _ => throw new NotSupportedException(m.Name)
    });
}
