/*
 * Estimates free physical memory from the Windows memory-status call or Linux /proc/meminfo;
 * elsewhere it falls back to half the GC's available-memory figure, and any exception yields null.
 */
using System.Runtime.InteropServices;

namespace CwDecoder.Core.Settings;

public static class SystemMemory
{
    /// <summary>Wolna pamięć w bajtach; <c>null</c> gdy nie da się ustalić.</summary>
    public static long? AvailableBytes()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The native call requires dwLength to hold the structure size before it runs.
                var buf = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                return GlobalMemoryStatusEx(ref buf) ? (long)buf.ullAvailPhys : (long?)null;
            }
            if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
            {
                foreach (string line in File.ReadLines("/proc/meminfo"))
                {
                    // The value is in kB, so "MemAvailable: 2048 kB" gives 2048 × 1024 = 2,097,152
                    // bytes; without that line the GC estimate is used.
                    if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                        return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024L;
                }
            }

            // macOS i reszta: bez twardego pomiaru - oprzyj się na GC
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2;
        }
        catch
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buf);

    /// <summary>
    /// Sequential layout keeps the field order expected by the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile,
            ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}
