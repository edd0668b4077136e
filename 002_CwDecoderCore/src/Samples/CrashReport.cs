/*
 * Turns an unhandled exception into a shareable crash report. WriteMarker stores a marker file
 * under DATA, and ReadMarker later returns it so ContactText and Build can quote it. LogTail
 * supplies the last log lines, and Sanitize scrubs every free-text part before it goes into a
 * report. SavePending can store finished reports as files named by their id, PrunePending trims
 * them, and SendPendingAsync retries them in name order, stopping at the first failure.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CwDecoder.Core.Samples;

public static partial class CrashReport
{
    public const string MarkerName = "awaria.txt";
    public const int LogLines = 400;

    // Kod zgłoszenia: E-XXXXXXXX, znaków alfabetu 32. Alfabet ogranicza
    // pomyłki przy przepisywaniu (bez 0/O i 1/I).
    public const string TicketAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Najwyżej tyle odłożonych raportów trzyma katalog DATA/awarie_czekaja.
    /// </summary>
    public const int PendingMax = 10;
    public const int FormLogLines = 60;
    public static readonly TimeSpan PendingMaxAge = TimeSpan.FromDays(30);

    /// <summary>Nowy kod zgłoszenia: "E-" i 8 znaków alfabetu.</summary>
    public static string NewTicket()
    {
        // Each of the 8 characters is a separate uniform cryptographic pick from the 32-character
        // alphabet, giving 32^8 (2^40, about 1.1 trillion) possible codes.
        Span<char> s = stackalloc char[8];
        for (int i = 0; i < s.Length; i++)
            s[i] = TicketAlphabet[RandomNumberGenerator.GetInt32(TicketAlphabet.Length)];
        return "E-" + new string(s);
    }

    /// <summary>Czy tekst wygląda jak kod zgłoszenia ("E-" + 8 znaków alfabetu).</summary>
    public static bool IsTicket(string s) =>
        s.Length == 2 + 8 && s.StartsWith("E-", StringComparison.Ordinal) &&
        s.Skip(2).All(ch => TicketAlphabet.Contains(ch));

    // Tekst gotowy do wklejenia w Messengera: kod, wersja, pierwszy wiersz
    // awarii. Operator dopisuje sobie co robił.
    public static string ContactText(string ticket, string version, string marker,
        IEnumerable<(string Text, string Stand)> secrets, bool polish)
    {
        // Empty lines are dropped, so index 2 is the third non-empty line. For a marker from
        // WriteMarker that is the first line of the exception text, after the timestamp and
        // version lines; a marker with fewer than three lines gives an empty error field.
        string[] lines = marker.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string line3 = Sanitize(lines.Length > 2 ? lines[2].Trim() : "", secrets);
        // The cut happens after sanitizing, so the limit applies to the scrubbed text: a
        // 250-character line becomes its first 200 characters plus an ellipsis.
        if (line3.Length > 200) line3 = line3[..200] + "…";
        return polish
            ? $"CW Dekoder: awaria {ticket}\nWersja: {version}\nBłąd: {line3}\nCo robiłem: "
            : $"CW Decoder: crash {ticket}\nVersion: {version}\nError: {line3}\nWhat I was doing: ";
    }

    public static string MarkerPath(string dataDir) => Path.Combine(dataDir, "DATA", MarkerName);

    /// <summary>Zapisuje marker awarii.</summary>
    public static void WriteMarker(string dataDir, string version, Exception ex)
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories; the empty catch swallows every failure, so writing the marker never
            // throws.
            Directory.CreateDirectory(Path.Combine(dataDir, "DATA"));
            // Overwrites any earlier marker. The layout is timestamp, program name with version,
            // then the full exception text, and ContactText relies on that order to find the error
            // line.
            File.WriteAllText(MarkerPath(dataDir),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\nCwDecoder {version}\n{ex?.ToString() ?? "(brak opisu wyjątku)"}\n",
                Encoding.UTF8);
        }
        catch { }
    }

    public static string? ReadMarker(string dataDir)
    {
        // Returns null both when no marker exists and when reading fails, so callers cannot tell
        // the two apart.
        try { return File.Exists(MarkerPath(dataDir)) ? File.ReadAllText(MarkerPath(dataDir), Encoding.UTF8) : null; }
        catch { return null; }
    }

    public static void DeleteMarker(string dataDir)
    {
        try { File.Delete(MarkerPath(dataDir)); } catch { }
    }

    // Wycina dane osobowe, zostawia tylko to, co pomaga w naprawie.
    // Każdy sekret (co najmniej 3 znaki, najdłuższe najpierw) zastępuje jego
    // zamiennik; potem e-maile i nazwy użytkowników w ścieżkach.
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 keeps the home-folder prefix and only the next path segment is replaced, e.g.
    /// C:\Users\name\file.txt becomes C:\Users\&lt;użytkownik&gt;\file.txt; (?i) also matches
    /// lower-case drive letters and folder names.
    /// </summary>
    private static readonly Regex UserPath = new(@"(?i)([A-Z]:\\Users\\|/home/|/Users/)[^\\/\s""']+", RegexOptions.CultureInvariant);

    public static string Sanitize(string text, IEnumerable<(string Text, string Stand)> secrets)
    {
        // Secrets shorter than 3 characters after trimming are skipped. Longer ones go first, so a
        // secret containing a shorter one is replaced whole. Each is escaped and matched
        // case-insensitively as literal text.
        foreach (var (sekret, stand) in secrets.Where(s => s.Text.Trim().Length >= 3)
                                               .OrderByDescending(s => s.Text.Length))
            text = Regex.Replace(text, Regex.Escape(sekret.Trim()), stand,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The e-mail and user-path passes run after the secrets, so the secrets' replacement text
        // is also subject to them.
        text = Email.Replace(text, "<e-mail>");
        return UserPath.Replace(text, m => m.Groups[1].Value + "<użytkownik>");
    }

    public static string LogTail(string logFolder, DateTime when, int lines = LogLines)
    {
        var all = new List<string>();
        // Reads the previous day's log before the given day's, so a crash just after midnight
        // still gets the lines before it; missing or unreadable files are skipped.
        foreach (DateTime d in new[] { when.AddDays(-1), when })
        {
            string path = Path.Combine(logFolder, d.ToString("yyyy_MM_dd") + ".log");
            try { if (File.Exists(path)) all.AddRange(File.ReadAllLines(path, Encoding.UTF8)); }
            catch { }
        }
        // Keeps only the last `lines` entries across both files: with 300 lines yesterday and 250
        // today, 550 are read, 150 skipped and the last 400 remain.
        return string.Join("\n", all.Skip(Math.Max(0, all.Count - lines)));
    }

    public static string Build(string marker, string log, string os, string install, string whatDoing,
                               string? signature, string email, IEnumerable<(string Text, string Stand)> secrets,
                               string? ticket = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Raport awarii CwDecoder ===");
        sb.AppendLine($"system: {os}");
        sb.AppendLine($"instalacja: {install}");
        // Ticket, signature and e-mail lines appear only when given; signature and e-mail are
        // trimmed but not passed through Sanitize.
        if (!string.IsNullOrEmpty(ticket)) sb.AppendLine($"zgłoszenie: {ticket}");
        if (!string.IsNullOrWhiteSpace(signature)) sb.AppendLine($"podpis: {signature.Trim()}");
        if (!string.IsNullOrWhiteSpace(email)) sb.AppendLine($"e-mail do odpowiedzi: {email.Trim()}");
        sb.AppendLine();
        sb.AppendLine("--- co robił użytkownik ---");
        // The user's note, the marker and the log are each sanitized separately, in this section
        // order.
        sb.AppendLine(string.IsNullOrWhiteSpace(whatDoing) ? "(nie podano)" : Sanitize(whatDoing.Trim(), secrets));
        sb.AppendLine();
        sb.AppendLine("--- awaria ---");
        sb.AppendLine(Sanitize(marker.Trim(), secrets));
        sb.AppendLine();
        sb.AppendLine("--- dziennik (końcówka) ---");
        sb.AppendLine(Sanitize(log, secrets));
        return sb.ToString();
    }

    public static string PendingDir(string dataDir) => Path.Combine(dataDir, "DATA", "awarie_czekaja");

    /// <summary>
    /// Odkłada gotowy raport na dysk jako plik "{id}.txt" (UTF-8 bez BOM-u)
    /// i sprząta katalog.
    /// </summary>
    public static void SavePending(string dataDir, string id, string text)
    {
        try
        {
            string dir = PendingDir(dataDir);
            Directory.CreateDirectory(dir);
            // Written without a byte-order mark; the file name is the id, which SendPendingAsync
            // later passes to SendAsync.
            File.WriteAllText(Path.Combine(dir, id + ".txt"), text, new UTF8Encoding(false));
            // Pruning runs after the write, so the new file counts toward the limit of 10. Only IO
            // and access errors are swallowed.
            PrunePending(dataDir, DateTime.UtcNow);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sprząta katalog "czeka na wysłanie": kasuje pliki starsze niż 30 dni
    /// oraz nadmiar ponad 10 plików (pierwsze według nazwy). Czas w UTC,
    /// porównywany z GetLastWriteTimeUtc. Zwraca pozostałe pliki.
    /// </summary>
    public static List<string> PrunePending(string dataDir, DateTime nowUtc)
    {
        string dir = PendingDir(dataDir);
        if (!Directory.Exists(dir)) return new List<string>();
        // Ordinal name order decides which files are extra: with 13 files, indices 0 to 2 fall
        // below 13 - 10 and are deleted whatever their age.
        var files = Directory.GetFiles(dir, "*.txt").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        var keep = new List<string>();
        for (int i = 0; i < files.Count; i++)
        {
            // A file goes if it is over 30 days past its last write or among the overflow; if its
            // delete fails it is still left out of the returned list.
            if (nowUtc - File.GetLastWriteTimeUtc(files[i]) > PendingMaxAge || i < files.Count - PendingMax)
            {
                try { File.Delete(files[i]); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            else keep.Add(files[i]);
        }
        return keep;
    }

    /// <summary>
    /// Dosyła odłożone raporty (plik "{id}.txt" nazwany kodem zgłoszenia).
    /// Po pierwszej nieudanej wysyłce przerywa, dalsze pliki czekają.
    /// Wysłane pliki kasuje. Zwraca (wysłano, zostało).
    /// </summary>
    public static async Task<(int Sent, int Left)> SendPendingAsync(HttpClient http, Collector c, string dataDir,
        string userAgent, CancellationToken ct = default)
    {
        var files = PrunePending(dataDir, DateTime.UtcNow);
        // Returns before sending if nothing is left after pruning, if c.CrashForm is set or if
        // c.Url is empty; then every kept file counts as left.
        if (files.Count == 0 || c.CrashForm || c.Url.Length == 0) return (0, files.Count);
        int sent = 0;
        foreach (string f in files)
        {
            string text;
            // An unreadable file is skipped and stays on disk, counted among those left.
            try { text = File.ReadAllText(f, Encoding.UTF8); } catch (IOException) { continue; }
            // A non-null result from SendAsync ends the loop, keeping this file and all later ones
            // for the next call.
            if (await SendAsync(http, c, Path.GetFileNameWithoutExtension(f), text, userAgent, ct) != null) break;
            // A sent file counts as sent even if deleting it fails.
            try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            sent++;
        }
        return (sent, files.Count - sent);
    }

    public static string TailLines(string text, int n)
    {
        var lines = text.Replace("\r", "").Split('\n');
        // Short text is returned unchanged, carriage returns included; otherwise the last n lines
        // are joined with \n. A trailing newline gives an empty final element that counts as one
        // of the n.
        return lines.Length <= n ? text : string.Join("\n", lines[^n..]);
    }
}
