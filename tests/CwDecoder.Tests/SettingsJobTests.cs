using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CwDecoder.App;
using CwDecoder.App.Engine;
using CwDecoder.Core.Settings;
using CwApp = CwDecoder.App.App;

namespace CwDecoder.Tests;

/// <summary>Settings, the first-run wizard, About and the guides, help and abbreviations, languages and the
/// program log, the update check, the support banner and the screenshot flags.</summary>
[Collection("window")]
public class SettingsJobTests
{
    static readonly string Bin = AppContext.BaseDirectory;
    static readonly string Ini = Path.Combine(Bin, "settings.ini");
    static string Log => Path.Combine(Bin, "LOGS", DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".log");
    static string LogText => File.Exists(Log) ? File.ReadAllText(Log) : "";
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static T Run<T>(Func<Task<T>> f) => HeadlessApp.Session.Dispatch(f, CancellationToken.None).Result;
    // Each dispatch starts the program's App afresh, so it reads settings.ini and LANGUAGES again:
    // a test changes settings inside one dispatch, and KeepIni puts the file back.
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static object? Call(object o, string name) => o.GetType().GetMethod(name, Any)!.Invoke(o, null);

    /// <summary>Keeps settings.ini (and the hardware-measurement marker) as the test found them.</summary>
    static void KeepIni(Action body)
    {
        string? before = File.Exists(Ini) ? File.ReadAllText(Ini) : null;
        string marker = Path.Combine(Bin, "DATA", "pomiar.txt");
        bool hadMarker = File.Exists(marker);
        try { body(); }
        finally
        {
            if (before is null) File.Delete(Ini); else File.WriteAllText(Ini, before);
            if (!hadMarker) File.Delete(marker);
        }
    }

    /// <summary>A fresh settings.ini with only these lines and a stand-in hardware profile of this computer, so the
    /// start measures nothing (a measurement takes half a minute and more).</summary>
    static void Prepare(string lines) => File.WriteAllText(Ini, lines + $"[HELP]\nHelpersUrl={NoServer}\n[DECODER]\nHwProfile=" + Core.HardwareProfile.Fallback(
        Core.HardwareProfile.CurrentFingerprint(MainWindow.ModelDir()!), 2, true, true).Serialize() + "\n");

    /// <summary>A value from an ini text, e.g. ("RIG", "Port").</summary>
    static string? IniValue(string text, string section, string key)
    {
        string cur = "";
        foreach (var l in text.Split('\n').Select(x => x.Trim()))
        {
            if (l.StartsWith('[')) cur = l.Trim('[', ']');
            else if (cur == section && l.StartsWith(key + "=")) return l[(key.Length + 1)..];
        }
        return null;
    }

    static Window Owned(Window owner, Func<Window, bool> which)
    {
        for (int i = 0; i < 200; i++)
        {
            if (owner.OwnedWindows.FirstOrDefault(which) is { } w) return w;
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        throw new TimeoutException("window not opened");
    }

    /// <summary>The built program's window under Xvfb, from the test folder (its data folder).</summary>
    static Process Window(params string[] args)
    {
        var psi = new ProcessStartInfo("xvfb-run") { WorkingDirectory = Bin };
        foreach (var a in new[] { "-a", "-s", "-screen 0 1600x1000x24", "dotnet", Path.Combine(Bin, "CwDecoder.dll") }.Concat(args))
            psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    static bool WaitFor(Func<bool> cond, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { if (cond()) return true; Thread.Sleep(200); }
        return cond();
    }

    static string Repo(string rel)
    {
        for (var d = new DirectoryInfo(Bin); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }

    /// <summary>stubs/update serving the last of the given releases; returns the process and its version URL.</summary>
    static (Process, string) UpdateStub(params string[] releases)
    {
        string list = Path.Combine(Directory.CreateTempSubdirectory().FullName, "releases.txt");
        File.WriteAllLines(list, releases);
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Repo("stubs/update/server.py"));
        psi.ArgumentList.Add(list);
        var p = Process.Start(psi)!;
        string port = p.StandardOutput.ReadLine()!;
        return (p, $"http://127.0.0.1:{port}/download/adds/CwDecoder/wersja.json");
    }

    const string NoServer = "http://127.0.0.1:9/wersja.json";
    const string FlagPng = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAKAQMAAACHcEzfAAAABGdBTUEAALGPC/xhBQAAACBjSFJNAAB6JgAAgIQAAPoAAACA6AAAdTAAAOpgAAA6mAAAF3CculE8AAAABlBMVEX/////AADrWueTAAAAAWJLR0QAiAUdSAAAAA9JREFUCNdjYEAF//8jIwBK0wn3AszOUQAAAABJRU5ErkJggg==";


    [Fact]
    public void SettingsOkWritesTheIniAndTheWindowTakesTheNewValues() => KeepIni(() =>
    {
        Run(async () =>
        {
            var s = CwApp.Settings;
            (s.RigEnabled, s.RigBackend, s.RigPort, s.TxWpm, s.Language, s.UpdUrl) = (true, Core.RigBackend.Hamlib, 4533, 23, "", NoServer);
            var w = new MainWindow();
            w.Show();
            var open = w.OpenSettings(3);
            var sw = SettingsWindow.Open!;
            var pages = sw.GetLogicalDescendants().OfType<ListBox>().First();
            NumericUpDown Number(decimal v) => sw.GetLogicalDescendants().OfType<NumericUpDown>().First(n => n.Value == v);
            Number(4533).Value = 4601;
            pages.SelectedIndex = SettingsWindow.PageTx;
            Number(23).Value = 27;
            pages.SelectedIndex = 0;
            var lang = sw.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is List<string> l && l.Any(x => x.EndsWith("en-EN")));
            lang.SelectedIndex = ((List<string>)lang.ItemsSource!).FindIndex(x => x.EndsWith("en-EN"));
            Click(sw.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
            // a changed language: the restart note comes before the window closes
            Owned(sw, x => x.GetType() == typeof(Window)).Close();
            await open;
            Assert.StartsWith("Hamlib: 127.0.0.1:4601", w.tbRigName.Text);
            w.Close();
            return true;
        });
        string ini = File.ReadAllText(Ini);
        Assert.Equal("4601", IniValue(ini, "RIG", "Port"));
        Assert.Equal("27", IniValue(ini, "TX", "Wpm"));
        Assert.Equal("en-EN", IniValue(ini, "UI", "Language"));
    });

    [Fact]
    public void TheLanguageNoteComesOnlyWhenTheLanguageReallyChanges() => KeepIni(() =>
    {
        Run(async () =>
        {
            var s = CwApp.Settings;
            (s.Language, s.UpdUrl) = ("", NoServer);
            // nothing chosen yet: the first OK keeps the language in use, with no note
            var owner = new Window();
            owner.Show();
            var sw = new SettingsWindow(0);
            var shown = sw.ShowDialog<bool>(owner);
            Click(sw.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
            var notes = sw.OwnedWindows.ToList();
            notes.ForEach(n => n.Close());
            Assert.Empty(notes);
            Assert.True(await shown);
            Assert.Equal(CwApp.Lang.Locale, s.Language, ignoreCase: true);
            owner.Close();
            return true;
        });
    });

    [Fact]
    public void APlainFirstStartOpensTheWizardAndItsChoicesAreSaved() => KeepIni(() =>
    {
        // the built program, started as a new user starts it: no arguments, no WizardShown yet
        Prepare($"[UPD]\nUrl={NoServer}\nLastCheckUtc={DateTime.UtcNow:o}\n");
        using (var p = Window())
        {
            bool shown = WaitFor(() => File.Exists(Ini) && File.ReadAllText(Ini).Contains("WizardShown=1"), 60);
            p.Kill(true);
            p.WaitForExit();
            Assert.True(shown);
        }
        // the wizard's choices, and the tutorial it ends with
        Run(async () =>
        {
            var s = CwApp.Settings;
            (s.RigEnabled, s.AudioChannel, s.SpotsEnabled, s.UpdUrl) = (false, AudioChannel.Auto, false, NoServer);
            var w = new MainWindow();
            w.Show();
            var done = (Task)Call(w, "ShowWizard")!;
            var wiz = (WizardWindow)Owned(w, x => x is WizardWindow);
            Assert.Equal(6, wiz.PageCount);
            wiz.GoPage(1);
            wiz.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;         // CAT
            wiz.GetLogicalDescendants().OfType<ComboBox>().ElementAt(1).SelectedIndex = 2;  // channel: right
            wiz.GoPage(5);
            Click(wiz.GetLogicalDescendants().OfType<Button>().First(b => b.HorizontalAlignment == Avalonia.Layout.HorizontalAlignment.Stretch));
            await done;
            w.Close();
            return true;
        });
        string ini = File.ReadAllText(Ini);
        Assert.Equal("1", IniValue(ini, "RIG", "Enabled"));
        Assert.Equal("Right", IniValue(ini, "AUDIO", "Channel"));
        Assert.Contains("[samouczek] krok 1", LogText);
    });

    [Fact]
    public void AboutShowsTheVersionAndOpensTheGuideItWasAskedFor()
    {
        Run(async () =>
        {
            (CwApp.Settings.UpdUrl, CwApp.Settings.HelpersUrl) = (NoServer, NoServer);
            var w = new MainWindow();
            w.Show();
            var done = (Task)Call(w, "ShowAbout")!;
            var about = (AboutWindow)Owned(w, x => x is AboutWindow);
            Assert.Contains(about.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.EndsWith(" " + AppInfo.Display) == true);
            var guides = about.GetLogicalDescendants().OfType<WrapPanel>().First(p => p.Children.Count == 5);
            Click((Button)guides.Children[4]);
            Assert.Equal("cli", about.OpenGuide);
            Owned(w, x => x is CliGuideWindow).Close();
            await done;
            w.Close();
            return true;
        });
        Assert.True(File.Exists(Path.Combine(Bin, "LICENSES", "THIRD_PARTY_NOTICES.txt")));
    }

    [Fact]
    public void TheUpdateCheckReadsTheStubAndAKeptNewerVersionMakesAboutBlink()
    {
        var (stub, url) = UpdateStub("1.0.0", "9.9.9");
        try
        {
            // one check a process; a failed one (another test's) is asked again, as the program does
            Assert.Equal("9.9.9", Run(async () =>
            {
                CwApp.Settings.UpdUrl = url;
                string? v = null;
                for (int i = 0; i < 3 && v is null; i++) v = await UpdateCheck.LatestAsync();
                return v;
            }));
            // the result kept in settings.ini: at the next plain start About blinks with its tooltip
            KeepIni(() =>
            {
                Prepare($"[UI]\nWizardShown=1\n[UPD]\nUrl={url}\nLatest=9.9.9\nLastCheckUtc={DateTime.UtcNow:o}\n");
                int before = LogText.Split("dymek przy").Length;
                using var p = Window();
                bool tip = WaitFor(() => LogText.Split("dymek przy").Length > before, 60);
                p.Kill(true);
                p.WaitForExit();
                Assert.True(tip);
            });
        }
        finally { stub.Kill(); stub.Dispose(); }
    }

    [Fact]
    public void TheSupportBannerComesAfterThreeSessionsAndThenWaitsItsDays() => KeepIni(() =>
    {
        Run(() =>
        {
            var s = CwApp.Settings;
            (s.CoffeeSessions, s.CoffeeUtc, s.CoffeeNever, s.HelpTester) = (1, "", false, false);
            var w = new MainWindow();
            w.Show();
            var words = new TLine();
            for (int i = 0; i < 30; i++) words.Words.Add(new TWord { Text = "CQ", Conf = 1 });
            typeof(MainWindow).GetField("_fileLines", Any)!.SetValue(w, new List<TLine> { words });
            void Session() { typeof(MainWindow).GetField("_sessionCounted", Any)!.SetValue(w, false); Call(w, "SessionEnded"); }
            Session();
            Assert.False(w.bdCoffee.IsVisible);        // two sessions
            Session();
            Assert.True(w.bdCoffee.IsVisible);         // the third
            Assert.Equal(3, s.CoffeeSessions);
            Assert.NotEqual("", s.CoffeeUtc);
            Click(w.btnCoffeeGo);
            Assert.False(w.bdCoffee.IsVisible);
            Session();
            Assert.False(w.bdCoffee.IsVisible);        // not again within CoffeeEveryDays
            s.CoffeeUtc = DateTime.UtcNow.AddDays(-11).ToString("o");
            s.CoffeeNever = true;
            Session();
            Assert.False(w.bdCoffee.IsVisible);        // "never" wins
            w.Close();
            return Task.FromResult(true);
        });
    });

    [Fact]
    public void LangLoadsItsFileDebugLogsMoreAndOldLogsGo()
    {
        string logs = Path.Combine(Bin, "LOGS");
        Directory.CreateDirectory(logs);
        string old = Path.Combine(logs, "2001_01_01.log"), recent = Path.Combine(logs, "2001_01_02.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
        int before = LogText.Length;
        KeepIni(() =>
        {
            Prepare($"[UPD]\nUrl={NoServer}\n");
            using var p = Window("--lang", "en-EN", "--debug", "--screenshot", Path.Combine(Directory.CreateTempSubdirectory().FullName, "w.png"), "--after", "0.2");
            Assert.True(p.WaitForExit(120_000));
        });
        string log = LogText[before..];
        Assert.Contains("język: en-EN (z argumentu --lang)", log);
        Assert.Contains("[debug] argumenty: --lang en-EN --debug", log);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        File.Delete(recent);
        // the English file, read as the window reads it
        Run(() =>
        {
            CwApp.LoadLanguage("en-EN");
            var w = new MainWindow();
            Assert.StartsWith("CW Decoder", w.Title);
            Assert.Equal("Listen", w.lbStart.Text);
            return Task.FromResult(true);
        });
    }

    [Fact]
    public void ScreenshotFlagsRenderTheWindowsTheyName()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        (int W, int H) Png(string f)
        {
            var b = File.ReadAllBytes(f);
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        }
        // the tester card's flag from the program's own image cache, not from the internet
        string flag = Path.Combine(Bin, "DATA", "qrz_img", "flag_PL.img");
        bool hadFlag = File.Exists(flag);
        Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
        if (!hadFlag) File.WriteAllBytes(flag, Convert.FromBase64String(FlagPng));
        try
        {
            KeepIni(() =>
            {
                Prepare($"[UPD]\nUrl={NoServer}\n");
                foreach (var args in new[] {
                    new[] { "--wizard-screenshot", Path.Combine(dir, "wizard.png") },
                    new[] { "--about-screenshot", Path.Combine(dir, "about.png"), "--about-tester-demo" } })
                {
                    using var p = Window(args);
                    Assert.True(p.WaitForExit(120_000), args[0]);
                }
            });
        }
        finally { if (!hadFlag) File.Delete(flag); }
        Assert.All(Enumerable.Range(1, 6), i => Assert.Equal((600, 520), Png(Path.Combine(dir, $"wizard_{i}.png"))));
        Assert.Equal(860, Png(Path.Combine(dir, "about.png")).W);
    }

    [Fact]
    public void HelpPagesFollowTheLanguageAndAbbreviationsReadTheirForms()
    {
        Run(() =>
        {
            foreach (var (loc, folder) in new[] { ("pl-PL", "pl-PL"), ("en-EN", "en-EN"), ("en-US", "en-EN") })
            {
                CwApp.LoadLanguage(loc);
                foreach (var page in new[] { "index", "faq" })
                {
                    var f = MainWindow.HelpFile(page);
                    Assert.True(f.Exists, f.FullName);
                    Assert.Equal(folder, f.Directory!.Name);
                }
            }
            Assert.Equal(Abbrev.MeaningOf("QSL"), Abbrev.MeaningOf("qsl?"));
            Assert.Contains("5/5", Abbrev.MeaningOf("5NN"));
            Assert.Null(Abbrev.MeaningOf("123"));
            Assert.NotEqual(Abbrev.MeaningOf("DL2ABC/P"), Abbrev.MeaningOf("DL2ABC/M"));
            Assert.StartsWith("5NN = 599", Abbrev.Explain("5nn"));
            return Task.FromResult(true);
        });
    }

    [Fact]
    public void TheDefaultLanguageFollowsTheSystemThenFallsBack()
    {
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            (string, string)[] cases = [("pl-PL", "pl-PL"), ("en-GB", "en-EN"), ("de-AT", "en-US")];
            foreach (var (sys, want) in cases)
            {
                CultureInfo.CurrentUICulture = new CultureInfo(sys);
                Assert.Equal(want, CwApp.DefaultLocale());
            }
        }
        finally { CultureInfo.CurrentUICulture = ui; }
    }
}
