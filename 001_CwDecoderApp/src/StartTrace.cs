/*
 * Static fields capture the process start time and a stopwatch once. Mark appends timestamped
 * lines to the trace file. WatchUi polls on a 20 ms dispatcher timer and logs gaps between ticks
 * through Mark. When the variable is unset, every call returns at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Threading;

namespace CwDecoder.App;

/// <summary>Diagnostyka czasu startu — tylko do pomiaru.
/// Wlaczenie: zmienna srodowiskowa CWD_STARTTRACE=&lt;plik&gt;. Znaczniki
/// dopisywane sa w kolejnosci czasowej (ms od startu procesu);
/// timer na watku okna zglasza kazde ZACIECIE watku okna dluzsze niz
/// 100 ms przez pierwsze 8 s.</summary>
internal static class StartTrace
{
    private static readonly string FilePath = Environment.GetEnvironmentVariable("CWD_STARTTRACE");
    private static readonly DateTime T0 = Process.GetCurrentProcess().StartTime;
    private static readonly Stopwatch Sw = Stopwatch.StartNew();
    /// <summary>
    /// This is the offset from process start to stopwatch start, so Sw0 plus elapsed gives ms since
    /// process start; if the class loads 350 ms after start, a mark 20 ms later reads 370.
    /// </summary>
    private static readonly double Sw0 = (DateTime.Now - T0).TotalMilliseconds;

    public static bool On => FilePath != null;

    public static void WatchUi()
    {
        if (FilePath == null)
        {
            return;
        }

        TimeSpan last = Sw.Elapsed;
        TimeSpan end = Sw.Elapsed + TimeSpan.FromSeconds(8);
        DispatcherTimer t = new()
        {
            Interval = TimeSpan.FromMilliseconds(20),
        };
        t.Tick += delegate
        {
            TimeSpan e = Sw.Elapsed;

            // Ticks are requested every 20 ms, so a gap of 100 ms or more means the window thread
            // was busy; ticks at 1000 and 1180 ms log a 180 ms stall.
            if ((e - last).TotalMilliseconds >= 100)
            {
                Mark($"ZACIĘCIE wątku okna {(e - last).TotalMilliseconds:F0} ms");
            }

            last = e;

            // The timer stops after 8 s of stopwatch time from the WatchUi call.
            if (e > end)
            {
                t.Stop();
            }
        };
        t.Start();
    }

    public static void Mark(string stage)
    {
        if (FilePath == null)
        {
            return;
        }

        try
        {
            // Each line is the millisecond count right-aligned in 8 characters, a bar and the
            // stage, and the file is reopened on every call.
            File.AppendAllText(FilePath, $"{Sw0 + Sw.Elapsed.TotalMilliseconds,8:F0} | {stage}\n");
        }
        catch
        {
            // sama diagnostyka nie może wywalić startu — świadomy tolerancyjny fallback
        }
    }
}
