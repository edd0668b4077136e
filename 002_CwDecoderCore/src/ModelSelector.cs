/*
 * Maps a model tier to its file in the models folder and names the hardware the network runs on.
 * The processor name comes from the system (the registry on Windows, /proc/cpuinfo on Linux, sysctl
 * on macOS); the graphics card matters only where DirectML can use it, so it is read on Windows.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

/// <summary>Plik sieci dla poziomu i nazwy sprzętu.</summary>
public static class ModelSelector
{
    public const string MaxFile = "cwnet.onnx", EkoFile = "cwnet_eko.onnx";
    const string GpuClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

    /// <summary>Ścieżka sieci poziomu: Eko = lżejsza, każdy inny = główna; null, gdy pliku brak.</summary>
    public static string? PathFor(string modelDir, ModelTier tier)
    {
        var p = Path.Combine(modelDir, tier == ModelTier.Eko ? EkoFile : MaxFile);
        return File.Exists(p) ? p : null;
    }

    static string? _cpu;

    public static string CpuName() => _cpu ??= ReadCpu() ?? RuntimeInformation.ProcessArchitecture.ToString();

    static string? ReadCpu()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                    "ProcessorNameString", null) is string w ? w.Trim() : null;
            if (OperatingSystem.IsLinux())
                return File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name", StringComparison.Ordinal)
                        || l.StartsWith("Model", StringComparison.Ordinal))
                    .Select(l => l[(l.IndexOf(':') + 1)..].Trim()).FirstOrDefault(s => s.Length > 0);
            if (OperatingSystem.IsMacOS())
            {
                using var p = Process.Start(new ProcessStartInfo("sysctl", "-n machdep.cpu.brand_string") { RedirectStandardOutput = true });
                var s = p?.StandardOutput.ReadToEnd().Trim();
                p?.WaitForExit();
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Karta graficzna, której może użyć sieć; "" gdy brak (poza Windows sieć liczy tylko procesor).</summary>
    public static string GpuName() => GpuValue("DriverDesc");

    /// <summary>Karta i wersja sterownika — pamiętana przy karcie, która wywróciła pomiar.</summary>
    public static string GpuSignature() => $"{GpuName()} {GpuValue("DriverVersion")}".Trim();

    static string GpuValue(string name)
    {
        if (!OperatingSystem.IsWindows()) return "";
        try { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + GpuClassKey, name, null) as string ?? ""; }
        catch { return ""; }
    }
}
