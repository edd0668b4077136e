/*
 * The program's own log: one file a day, LOGS/yyyy_MM_dd.log in the data folder, a line per event
 * with the time and where it came from. Debug lines are written only in debug mode, which also adds
 * milliseconds to the time. Every call is safe before Init and from any thread; a log that cannot
 * be written is silently skipped, since logging must never break the program.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace CwDecoder.Core.Settings;

/// <summary>Dziennik programu (folder LOGS, plik na dzień).</summary>
public static class AppLog
{
    static readonly object Gate = new();
    static string? _folder;

    /// <summary>Folder dziennika (LOGS w folderze danych; przed Init — LOGS obok programu).</summary>
    public static string Folder => _folder ?? Path.Combine(AppContext.BaseDirectory, "LOGS");

    /// <summary>Więcej szczegółów i czas w ms.</summary>
    public static bool DebugMode { get; private set; }

    public static void Init(string dataDir)
    {
        _folder = Path.Combine(dataDir, "LOGS");
        try { Directory.CreateDirectory(_folder); } catch { }
    }

    public static void EnableDebugMode() => DebugMode = true;

    /// <summary>Włącza tryb diagnostyczny, gdy <paramref name="on"/> (wyłączyć go nie może).</summary>
    public static void OrDebugMode(bool on) => DebugMode |= on;

    public static void Add(string where, string message) => Write($"[{where}] {message}");

    /// <summary>Wiersz bez działu; ważny wyróżniony gwiazdką.</summary>
    public static void Add(string message, bool important) => Write((important ? "*** " : "") + message);

    public static void Debug(string message)
    {
        if (DebugMode) Write("[debug] " + message);
    }

    public static void AddException(Exception? e, string where)
        => Write($"[{where}] BŁĄD: " + (e?.ToString() ?? "(brak opisu wyjątku)"));

    /// <summary>Nagłówek startu z opisem systemu.</summary>
    public static void SystemInfo(string header)
        => Write(header + Environment.NewLine + string.Create(CultureInfo.InvariantCulture,
            $"    system: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), .NET {Environment.Version}, procesory: {Environment.ProcessorCount}, wolna pamięć: {SystemMemory.AvailableBytes() / 1048576} MB"));

    /// <summary>Kasuje pliki dziennika starsze niż <paramref name="days"/> dni.</summary>
    public static void DeleteOld(int days)
    {
        try
        {
            foreach (var f in Directory.GetFiles(Folder, "*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)) File.Delete(f);
        }
        catch { }
    }

    static void Write(string line)
    {
        if (_folder is null) return;
        var now = DateTime.Now;
        var text = now.ToString(DebugMode ? "HH:mm:ss.fff" : "HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine;
        lock (Gate)
        {
            try { File.AppendAllText(Path.Combine(_folder, now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".log"), text, Encoding.UTF8); }
            catch { }
        }
    }
}
