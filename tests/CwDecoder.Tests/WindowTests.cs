using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using CwDecoder.App;

namespace CwDecoder.Tests;

/// <summary>The program's own App, on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>What every test starts from: the collector at a closed local port (no test reaches its internet
    /// address unless a test starts the stand-in), the program's own Polish texts and a usual computer's hardware
    /// profile, so no window measures in the background and saves its settings late.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TestDefaults()
    {
        Environment.SetEnvironmentVariable("CWDECODER_COLLECTOR_URL", "https://127.0.0.1:9/cw/zbieracz.php");
        var s = CwDecoder.Core.Settings.AppSettings.Load(Path.Combine(AppContext.BaseDirectory, "settings.ini"));
        if (s.Language == "" || s.HwProfile == "")
        {
            if (s.Language == "") s.Language = "pl-PL";
            if (s.HwProfile == "") s.HwProfile = CwDecoder.Core.HardwareProfile.CurrentFingerprint(Synth.ModelDir)
                + $";{DateTime.UtcNow:yyyy-MM-dd HH:mm};Max/cpu/2/200.0,Eko/cpu/2/150.0;cpu/2/1/2,3,4";
            s.Save();
        }
    }

    static HeadlessUnitTestSession? _session;
    public static HeadlessUnitTestSession Session => _session ??= HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
}

[Collection("window")]
public class WindowTests
{
    [Fact]
    public void MainWindowLoadsItsViewWithEveryNamedControl()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            var w = new MainWindow();
            w.Show();
            // The view's named controls are the window's internal Control fields (MainWindow.Controls.cs).
            var named = typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.IsAssembly && typeof(Control).IsAssignableFrom(f.FieldType)).ToList();
            Assert.Equal(231, named.Count);
            Assert.All(named, f => Assert.NotNull(f.GetValue(w)));
            Assert.IsType<DockPanel>(((Border)typeof(MainWindow).GetField("bdMain", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(w)!).Child);
            w.Close();
        }, CancellationToken.None).Wait();
    }
}
