/*
 * Entry point. It picks exactly one path, in this order: a hardware-measurement child process,
 * headless command-line mode, forwarding "--spot" to a running copy, or the windowed app. The
 * windowed app starts only after acquiring the single-instance lock. A second copy instead signals
 * the first copy to show itself, passing along any "--dalvobex" value, and exits with 0.
 */
using Avalonia;
using CwDecoder.Core;
using Settings = CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Wejście aplikacji. Startuje tylko, gdy to jedyna kopia programu.</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        StartTrace.Mark("Main");
        // Podproces pomiaru sprzętu: nie program, tylko kombinacja,
        // którą właśnie mierzymy.
        if (Core.MeasureGuard.ChildMain(args) is { } child)
            return child;

        // Tryb bez okna, sterowany z linii poleceń.
        if (Headless.Wants(args))
            return Headless.Start(args);

        // Argument „--dalvobex”: przekazywany aplikacji albo już działającej kopii.
        int ri = Array.FindIndex(args, a =>
            a.Equals("--dalvobex", StringComparison.OrdinalIgnoreCase));
        // Takes the argument after the flag; if the flag is the last argument, the value is null.
        string? linkArg = ri >= 0 && ri + 1 < args.Length ? args[ri + 1] : null;
        int ci = Array.FindIndex(args, a =>
            a.Equals("--dalvobex-config", StringComparison.OrdinalIgnoreCase));
        App.DalvoBexConfigArg = ci >= 0 && ci + 1 < args.Length ? args[ci + 1] : null;

        // „--spot …”: przekaż do już działającej kopii i wyjdź.
        int si = Array.FindIndex(args, a =>
            a.Equals("--spot", StringComparison.OrdinalIgnoreCase));
        if (si >= 0)
        {
            // Collects at most two arguments after "--spot", stopping at the next one that begins
            // with "--".
            var parts = args.Skip(si + 1).TakeWhile(a => !a.StartsWith("--")).Take(2);
            string line = "SPOT:" + string.Join(" ", parts);
            // Sending is attempted only when ParseSpot accepts the line, and it waits up to 1500
            // ms. The exit code is 0 when sent and 1 otherwise.
            bool sent = SingleInstance.ParseSpot(line) is not null
                && SingleInstance.Send(App.DataDir, line, 1500);
            Settings.AppLog.Init(App.DataDir);
            // line[5..] drops the five-character "SPOT:" prefix for the log entry.
            Settings.AppLog.Add("DalvoBex", "--spot „" + line[5..] + "”: " +
                (sent ? "przekazane do działającego programu" : "pominięte (zły zapis albo program nie działa)"));
            return sent ? 0 : 1;
        }

        var single = SingleInstance.TryAcquire(App.DataDir);
        try
        {
            if (single is null)
            {
                // Waits up to 2000 ms and forwards the link argument as "dalvobex=…". A false
                // result is logged as the first copy still starting.
                bool raised = SingleInstance.SignalShow(App.DataDir, 2000,
                    linkArg is not null ? "dalvobex=" + linkArg : null);
                Settings.AppLog.Init(App.DataDir);
                Settings.AppLog.Add("program", $"druga kopia programu (PID {Environment.ProcessId}) nie startuje — " + (raised
                    ? "pierwsza już działa, jej okno przywołane"
                    : "pierwsza już działa (jeszcze się uruchamia)"));
                return 0;
            }
            // Both values are stored on App before Avalonia starts. The finally block disposes the
            // lock only after the desktop lifetime returns.
            App.Single = single;
            App.DalvoBexArg = linkArg;
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally { single?.Dispose(); }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
