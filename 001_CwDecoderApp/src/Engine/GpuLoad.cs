/*
 * Estimates how busy the graphics card is with work from other programs, in percent, so visual
 * effects can be dimmed. It first runs nvidia-smi from the system folder, which reports load for
 * the whole device. If that yields nothing, it falls back to WMI GPU engine counters and leaves
 * out the caller's own process IDs. Both paths block the calling thread, sleeping about 0.7 s or 1
 * s. Any failure gives null rather than an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace CwDecoder.App.Engine;

/// <summary>
/// Obciążenie GPU przez inne programy [%] — do przyciemniania efektów, gdy gra na
/// karcie. NVIDIA: nvidia-smi (całe urządzenie, minimum z dwóch odczytów).
/// Pozostałe karty: WMI, licznik 3D bez własnych procesów. Windows;
/// poza nim null.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class GpuLoad
{
    /// <summary>Próg obciążenia [%], od którego efekty są przyciemniane.</summary>
    public const double BusyLimit = 15;

    /// <summary>Obciążenie przez pozostałe procesy [%]; null gdy nie da się odczytać.</summary>
    public static double? BusyPercent(IReadOnlyCollection<int> ownPids)
    {
        // The nvidia-smi figure is for the whole device and so includes this process; the own-PID
        // filter only affects the WMI fallback.
        return NvidiaSmi() ?? OthersPercent(ownPids);
    }

    /// <summary>
    /// nvidia-smi (całe urządzenie; 2 pomiary z przerwą). Minimum zamiast średniej.
    /// </summary>
    private static double? NvidiaSmi()
    {
        var path = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
        if (!File.Exists(path))
            return null;
        // Keeps the lowest value over every output line of both runs. With readings of 40 and 12
        // the result is 12, so a brief spike is not reported as busy.
        double? lowest = null;
        for (int run = 0; run < 2; run++)
        {
            try
            {
                var psi = new ProcessStartInfo(path, "--query-gpu=utilization.gpu --format=csv,noheader,nounits")
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                if (p == null)
                    return lowest;
                var outputTask = p.StandardOutput.ReadToEndAsync();
                // If the tool does not exit within 3 s, it is killed and whatever the earlier run
                // produced is returned.
                if (!p.WaitForExit(3000))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    {
                    }

                    return lowest;
                }

                string output = outputTask.Result;
                foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        lowest = lowest is { } l ? Math.Min(l, v) : v;
                }
            }
            catch (Exception)
            {
                return lowest;
            }

            // The pause happens only between the two runs, not after the second.
            if (run == 0)
                Thread.Sleep(700);
        }

        return lowest;
    }

    /// <summary>Obciążenie przez pozostałe procesy dowolnej karty (WMI, licznik 3D,
    /// próbka sprzed sekundy).</summary>
    public static double? OthersPercent(IReadOnlyCollection<int> ownPids)
    {
        try
        {
            // pierwsze zapytanie inicjuje licznik, następny odczyt po sekundzie będzie miał wartość
            using (var warmup = new ManagementObjectSearcher(
                       "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"))
            {
                warmup.Get().Dispose();
            }

            Thread.Sleep(1000);
            var byName = new Dictionary<string, double>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            foreach (var o in searcher.Get().Cast<ManagementObject>())
            {
                // Instance names carry a process ID and an engine type. Names that don't match the
                // pattern are skipped, as are the given own PIDs.
                var m = NameRx().Match(o["Name"] as string ?? "");
                if (!m.Success || ownPids.Contains(int.Parse(m.Groups[1].Value)))
                    continue;
                double v = Convert.ToDouble(o["UtilizationPercentage"] ?? 0);
                string engtype = m.Groups[2].Value;
                // Load is summed per engine type across processes, then the busiest type wins: 3D
                // at 10 + 8 = 18 and Copy at 5 gives 18.
                byName[engtype] = byName.GetValueOrDefault(engtype) + v;
            }

            // No matching instances means no other program is using the card, reported as 0 rather
            // than null.
            return byName.Count == 0 ? 0 : byName.Values.Max();
        }
        catch (Exception)
        {
            return null;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex("pid_(\\d+)_.*engtype_([A-Za-z0-9_]+)")]
    private static partial Regex NameRx();

    /// <summary>Czy obciążenie przez inne procesy jest powyżej progu.</summary>
    public static bool BusyNow()
    {
        double? p = BusyPercent([Environment.ProcessId]);
        // An unknown load (null) counts as not busy; 15 % or more counts as busy.
        return p is { } v && v >= BusyLimit;
    }
}
