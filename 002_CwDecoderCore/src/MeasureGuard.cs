/*
 * Measures hardware speed so that a graphics-driver crash neither kills the program nor happens
 * again on every start. When the card is usable and an executable path is given, only the card is
 * measured, in a child process started with ChildArg. That child's ChildMain writes a result file,
 * which the parent reads before measuring the processor itself and merging the two. Begin writes a
 * marker file and End removes it around each measurement, so on the next start CheckCrashed can
 * find a measurement that never finished. Crashes, cards that gave no result, and unfinished
 * attempts are stored in AppSettings under a card-and-version signature, and they lift only when
 * that signature changes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

// POMIAR SPRZĘTU odporny na ubijającą proces wywrotkę sterownika / HARDWARE MEASUREMENT
// resistant to a driver fault that kills the process.
// KARTA mierzona jest w osobnym procesie / THE GRAPHICS CARD is measured in a separate process.
public static class MeasureGuard
{
    public const string MarkerName = "pomiar.txt";
    public const string ChildArg = "--zmierz-sprzet";
    public const int ChildTimeoutMs = 600_000;
    public const string ChildOk = "ok";

    public static string MarkerPath(string dataDir) => Path.Combine(dataDir, "DATA", MarkerName);

    public static HardwareProfile Guarded(string? exePath, string dataDir, string version, AppSettings s,
        string modelDir, int threads, int maxThreads, Action<string>? log = null,
        Action<string>? onGpuCrash = null)
    {
        // A card that is missing or blocked skips both the child process and the card probe, and
        // only the processor is measured.
        bool gpuYes = CwNet.GpuAvailable && !s.GpuBlocked;
        if (gpuYes && exePath != null)
        {
            log?.Invoke("karta mierzona w osobnym procesie (wywrotka sterownika nie ubija programu)");
            // The marker is written before the child starts, so a parent that dies while waiting
            // still leaves a trace for CheckCrashed.
            string stamp = Begin(dataDir, version);
            (bool died, bool ok, HardwareProfile? gpuPart) r;
            // The finally removes the marker even if InChild throws, and End deletes it only while
            // it still carries this stamp.
            try { r = InChild(exePath, dataDir, modelDir, threads, log); }
            finally { End(dataDir, stamp); }
            // The child returns only the card part; this process then measures the processor and
            // merges the child's card costs into one profile.
            if (r.ok) { NoteGpuResult(s, version, r.gpuPart, log); return LiveBench.ProfileWithGpuPart(modelDir, threads, maxThreads, r.gpuPart, log); }
            // A death covers a nonzero exit code, the time limit running out, a result file with
            // no "ok" line, or a failure to read that file.
            if (r.died)
            {
                log?.Invoke("pomiar w osobnym procesie nie przeżył — karta graficzna zablokowana, dalej tylko procesor " +
                            "(program sam spróbuje karty po zmianie sterownika, karty albo wersji programu; „Zmierz wydajność sprzętu” — od razu)");
                BlockGpu(s, version);
                // Exceptions from the crash handler are swallowed, so the fallback to the
                // processor still runs.
                try { onGpuCrash?.Invoke(ReportText(version,
                    "pomocniczy proces pomiaru karty nie przeżył / the helper process measuring the graphics card died\n" +
                    "karta: " + ModelSelector.GpuSignature())); } catch { }
                return LiveBench.Profile(modelDir, Acceleration.Auto, threads, maxThreads, log);   // bez GPU — na CPU
            }
            // bez wyniku i bez śmierci dziecka: dalej zwykłym pomiarem w tym procesie /
            // no result and no death of the child: on with the usual measuring in this process.
        }
        // This point is also reached when exePath is null or the child never started, because
        // InChild then returns neither died nor ok.
        if (!gpuYes)
            return LiveBench.Profile(modelDir, Acceleration.Auto, threads, maxThreads, log);
        // Here the card is probed inside this process, and only the marker guards it: if the
        // process dies, the marker left behind is what CheckCrashed reports on the next start.
        string stamp2 = Begin(dataDir, version);
        try
        {
            var prof = LiveBench.Profile(modelDir, Acceleration.Auto, threads, maxThreads, log,
                allowGpu: true);            // karta mierzona ZAWSZE / the card ALWAYS measured
            NoteGpuResult(s, version, prof, log);
            return prof;
        }
        finally { End(dataDir, stamp2); }
    }

    // KARTA GRAFICZNA, KTÓRA NIE DAŁA WYNIKU, jest zapamiętana pod sygnaturą karty i wersji /
    // A GRAPHICS CARD THAT GAVE NO RESULT is remembered under the card and version signature.
    public static void NoteGpuResult(AppSettings s, string version, HardwareProfile? prof, Action<string>? log = null)
    {
        // karta dała wynik TYLKO, gdy sieci naprawdę liczą na niej / the card gave a result only
        // when the networks really compute on it.
        if (prof != null && prof.Costs.Any(c => c.Gpu)) { s.GpuUnusableSig = ""; return; }
        // Reached with a null profile or one with no card cost. The settings are changed but not
        // saved here.
        s.GpuUnusableSig = BlockSignature(version);
        log?.Invoke("karta graficzna nie dała wyniku (sieć na niej nie działa) — zapamiętane, bez ponownych prób do zmiany karty, sterownika albo wersji programu");
    }

    // LICZNIK POMIARÓW, KTÓRE SIĘ NIE SKOŃCZYŁY, liczony pod tą samą sygnaturą / A COUNTER OF
    // MEASUREMENTS THAT DID NOT FINISH, counted under the same signature. Po zmianie sterownika,
    // karty albo wersji licznik zaczyna od nowa / after a driver, card or version change the
    // counter starts over.
    public static void AttemptStart(AppSettings s, string version)
    {
        string sig = BlockSignature(version);
        // A different signature means the card, driver or version changed, so the count restarts.
        // For example, a stored count of 2 under the same signature becomes 3, and AutoMeasureHeld
        // then returns true.
        if (s.MeasureUnfinishedSig != sig) { s.MeasureUnfinished = 0; s.MeasureUnfinishedSig = sig; }
        s.MeasureUnfinished++;
        // If saving fails, the new count stays only in memory for this run.
        try { s.Save(); } catch { }
    }

    public static void AttemptDone(AppSettings s)
    {
        s.MeasureUnfinished = 0;
        try { s.Save(); } catch { }
    }

    /// <summary>
    /// Automatic measuring is held back after three unfinished attempts under the current
    /// signature. AttemptDone resets the count, and a new signature releases the hold.
    /// </summary>
    public static bool AutoMeasureHeld(AppSettings s, string version)
        => s.MeasureUnfinished >= HardwareProfile.MaxUnfinished && s.MeasureUnfinishedSig == BlockSignature(version);

    /// <summary>
    /// The length check stops an empty stored signature from ever matching.
    /// </summary>
    public static bool GpuUnusable(AppSettings s, string version)
        => s.GpuUnusableSig.Length > 0 && s.GpuUnusableSig == BlockSignature(version);

    // ---- proces-dziecko: uruchomienie, limit czasu, kasowanie drzewa / child process: start, time limit,
    //      tree kill ----
    private static (bool died, bool ok, HardwareProfile? gpuPart) InChild(string exePath, string dataDir,
        string modelDir, int threads, Action<string>? log)
    {
        // plik wyniku nazwany PID-em rodzica / the result file named by the parent's PID:
        string resultPath = Path.Combine(dataDir, "DATA", $"pomiar_wynik_{Environment.ProcessId}.txt");
        Process? p = null;
        try
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "DATA"));
            // The old result file is deleted first, so an "ok" left by an earlier child cannot be
            // read as this child's result. The file name carries the parent's PID, so two running
            // instances do not share a file.
            try { File.Delete(resultPath); } catch { }
            var psi = new ProcessStartInfo(exePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                RedirectStandardInput = true,
            };
            // ChildMain reads these arguments by offset from ChildArg: +1 is the model directory,
            // +2 the thread count, +3 the maximum thread count (always "0" here), and +4 the
            // result path.
            foreach (string a in new[] { ChildArg, modelDir, $"{threads}", "0", resultPath })
                psi.ArgumentList.Add(a);
            p = Process.Start(psi);
            // A null process is reported as neither died nor ok, so Guarded falls through to
            // measuring in this process.
            if (p == null) return (false, false, null);
            int childPid = p.Id;
            log?.Invoke($"proces pomiaru uruchomiony (PID {childPid}, program PID {Environment.ProcessId}, bez okna)");
            Action<string>? parentLog = log;
            // Log is replaced only after the start message, so that message stays unprefixed and
            // each later line from the child carries the child's PID.
            log = parentLog == null ? null : s => parentLog($"[pomiar PID {childPid}] {s}");
        }
        catch (Exception ex)
        {
            log?.Invoke("nie udało się uruchomić procesu pomiaru: " + ex.Message);
            return (false, false, null);
        }

        try
        {
            using (p)
            {
                // strumień na bieżąco zamiast zbieranego naraz / the stream line by line instead of
                // collected at once:
                p.OutputDataReceived += (_, e) => { if (e.Data is { Length: > 0 }) log?.Invoke(e.Data); };
                p.BeginOutputReadLine();
                try { p.StandardInput.Close(); } catch { }   // dziecko nie może czekać na klawisz
                // The limit of 600 000 ms is ten minutes. Kill(true) ends the child's whole
                // process tree.
                if (!p.WaitForExit(ChildTimeoutMs))
                {
                    log?.Invoke("proces pomiaru nie skończył w porę (zwis sterownika?) — przerwany");
                    try { p.Kill(true); } catch { }
                    return (died: true, false, null);     // zawieszone dziecko liczy się jak zgon / a hung child counts as a death
                }
                p.WaitForExit();   // wychwyt wszystkich wierszy po zamknięciu procesu / catches all lines after the process closed
                // Every nonzero exit counts as a death, including the child's own exit codes 1 and
                // 2.
                if (p.ExitCode != 0) return (true, false, null);
            }
            // A BOM is trimmed before splitting. If the file is missing after a zero exit, the
            // read throws and the catch reports a death.
            string[] lines = File.ReadAllText(resultPath, Encoding.UTF8).TrimStart('\uFEFF').Split('\n');
            if (lines.Length < 1 || lines[0].Trim() != ChildOk) return (true, false, null);
            // The second line holds the serialized card part. ChildMain leaves it empty when the
            // card gave no costs, and NoteGpuResult treats a part without card costs as a card
            // that gave no result.
            var part = lines.Length > 1 ? HardwareProfile.Parse(lines[1].Trim()) : null;
            return (true, true, part);
        }
        catch { return (died: true, false, null); }
        finally { try { File.Delete(resultPath); } catch { } }
    }

    /// <summary>
    /// Wejście dziecka — ZWRACA null, gdy to nie jest dziecko, inaczej kod wyjścia / the child entry
    /// point — returns null when this is not the child, otherwise the exit code.
    /// </summary>
    public static int? ChildMain(string[] args)
    {
        int ai = Array.IndexOf(args, ChildArg);
        // Returning null leaves normal startup to the caller.
        if (ai < 0) return null;
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        // Self-test: wywrotka dziecka bez udziału sterownika / the child's crash without the driver.
        if (Environment.GetEnvironmentVariable("CWDECODER_TEST_CHILD_CRASH") == "1")
            Environment.Exit(unchecked((int)0xC0000005));   // ACCESS_VIOLATION — jak przy awarii sterownika / as in a driver crash
        // At least four arguments must follow ChildArg; with ChildArg at index 0, args needs a
        // length of 5 or more.
        if (ai + 4 >= args.Length) return 2;                // brak katalogu, wątków albo wyniku / missing directory, threads or result
        if (!int.TryParse(args[ai + 2], out int threads) || !int.TryParse(args[ai + 3], out int maxThreads))
            return 2;
        var log = new Action<string>(Console.WriteLine);
        try
        {
            // TYLKO KARTA / ONLY THE CARD — procesor mierzony w rodzicu / the processor is measured
            // in the parent:
            var gpuPart = LiveBench.ProfileGpu(args[ai + 1], threads, log);
            // The file is written before the zero exit, in the form "ok", a newline, the
            // serialized card part or nothing, and a newline.
            File.WriteAllText(args[ai + 4],
                ChildOk + "\n" + (gpuPart.Costs.Count > 0 ? gpuPart.Serialize() : "") + "\n",
                Encoding.UTF8);
            return 0;
        }
        catch (Exception ex) { Console.WriteLine("błąd pomiaru: " + ex.Message); return 1; }
    }

    // ---- KARTA ZABLOKOWANA PO WYWROTCE / THE CARD BLOCKED AFTER A CRASH ----
    // Blokada zapisana w ustawieniach przeżywa ponowne uruchomienie / the block saved in the
    // settings survives a restart.
    public static void BlockGpu(AppSettings s, string version, string? sig = null)
    {
        s.GpuBlocked = true;
        // A passed signature, such as the one CheckCrashed read from a left-behind marker, blocks
        // the card that actually crashed rather than the current one.
        s.GpuBlockedSig = string.IsNullOrEmpty(sig) ? BlockSignature(version) : sig;
        // z zapisanego profilu znikają części karty / the card's parts leave the saved profile.
        var cached = HardwareProfile.Parse(s.HwProfile);
        // Only a cached profile that contains card costs is rewritten. Without processor costs it
        // becomes empty, and a Multi entry on the card is dropped.
        if (cached != null && cached.Costs.Any(c => c.Gpu))
        {
            var cpuOnly = cached.Costs.Where(c => !c.Gpu).ToList();
            s.HwProfile = cpuOnly.Count == 0 ? "" : (cached with
            {
                Costs = cpuOnly,
                Multi = cached.Multi is { Gpu: true } ? null : cached.Multi,
            }).Serialize();
        }
        try { s.Save(); } catch { }
    }

    /// <summary>
    /// Sygnatura karty i wersji programu / the signature of the card and the program version.
    /// </summary>
    public static string BlockSignature(string version) => $"{ModelSelector.GpuSignature()} | CwDecoder {version}";

    /// <summary>Kasuje blokadę, gdy sprzęt albo wersja się zmieniły / erases the block when the
    /// hardware or the version changed.</summary>
    public static bool UnblockIfChanged(AppSettings s, string version)
    {
        // This returns true only when a block existed under a different signature; it then clears
        // the block and its signature.
        if (!s.GpuBlocked || s.GpuBlockedSig == BlockSignature(version)) return false;
        s.GpuBlocked = false;
        s.GpuBlockedSig = "";
        try { s.Save(); } catch { }
        return true;
    }

    // ---- MARKER POMIARU / THE MEASUREMENT MARKER ----
    /// <summary>
    /// Rodzic woła PRZED własnym pomiarem; zapisuje PID, znacznik, czas i sygnaturę karty /
    /// the parent calls it BEFORE its own measurement; writes the PID, the stamp, the time and the
    /// card signature.
    /// </summary>
    public static string Begin(string dataDir, string version = "")
    {
        // Each call makes a fresh stamp, so End for an older measurement cannot delete a newer
        // marker.
        string stamp = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "DATA"));
            // The marker holds a BOM, then the PID, the stamp, the local time and a "karta: "
            // signature, each on its own line; End and CheckCrashed read them by position.
            var own = new UTF8Encoding(true).GetPreamble()
                .Concat(Encoding.UTF8.GetBytes($"{Environment.ProcessId}\n{stamp}\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\nkarta: {BlockSignature(version)}\n"))
                .ToArray();   // PID + sygnatura karty+wersji / PID + a signature of the card+version
            // Write-through and flushing to disk put the marker on disk before the measurement
            // begins. A write failure is swallowed, and End then finds no marker.
            using var fs = new FileStream(MarkerPath(dataDir), FileMode.Create, FileAccess.Write, FileShare.Read,
                4096, FileOptions.WriteThrough);
            fs.Write(own);
            fs.Flush(flushToDisk: true);
        }
        catch { }
        return stamp;
    }

    /// <summary>Rodzic woła PO pomiarze — także w finally; kasuje TYLKO marker z własnym znacznikiem /
    /// the parent calls it AFTER the measurement — also in a finally; deletes ONLY the marker with
    /// its own stamp.</summary>
    public static void End(string dataDir, string stamp)
    {
        try
        {
            // ReadAllLines with a UTF-8 encoding drops the BOM, so the first line is the bare PID
            // and the second is the stamp.
            var contents = File.ReadAllLines(MarkerPath(dataDir), Encoding.UTF8);
            if (contents.Length >= 2 && contents[1] == stamp) File.Delete(MarkerPath(dataDir));
        }
        catch { }
    }

    /// <summary>Kasuje marker tylko po własnym PID-ie / deletes the marker only by one's own PID.</summary>
    public static void EndOwn(string dataDir)
    {
        try
        {
            // Ta sama droga odczytu co w End / the same reading path as in End.
            var contents = File.ReadAllLines(MarkerPath(dataDir), Encoding.UTF8);
            // This matches by process rather than by stamp, which covers a caller that did not
            // keep the stamp from Begin.
            if (contents.Length >= 1 && contents[0] == $"{Environment.ProcessId}") File.Delete(MarkerPath(dataDir));
        }
        catch { }
    }

    /// <summary>Rodzic, na starcie: `null` = brak markera albo jego właściciel żyje; inaczej raport
    /// pozostawionego pomiaru z sygnaturą karty / the parent, at startup: `null` = no marker or its
    /// owner is alive; otherwise the report of a left-behind measurement with the card's
    /// signature.</summary>
    public static string? CheckCrashed(string dataDir, string version, out string? blockSig, string aliveName = "CwDecoder")
    {
        blockSig = null;
        string contents;
        try
        {
            if (!File.Exists(MarkerPath(dataDir))) return null;
            // The text is read with the BOM stripped, so the first split line parses as a PID.
            contents = File.ReadAllText(MarkerPath(dataDir), Encoding.UTF8);
        }
        catch { return null; }
        var lines = contents.Split('\n');
        // właściciel markera nadal żyje — to nie wywrotka / the marker's owner still lives — not a crash.
        if (lines.Length > 0 && int.TryParse(lines[0].Trim(), out int pid) && ProcessAlive(pid, aliveName)) return null;
        // For example, the line "karta: G | CwDecoder V" yields "G | CwDecoder V". A marker
        // without such a line leaves blockSig null.
        blockSig = lines.Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("karta: "))?.Substring("karta: ".Length);
        // The marker is deleted, so each left-behind measurement is reported only once.
        try { File.Delete(MarkerPath(dataDir)); } catch { }
        return ReportText(version, contents.Trim(),
            // DATA Z MARKERA, nie chwila tego pokazania / THE MARKER'S DATE, not the moment of this showing
            lines.Length > 2 && DateTime.TryParse(lines[2].Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime markerTime) ? markerTime : null);
    }

    private static bool ProcessAlive(int pid, string namePrefix)
    {
        try
        {
            // GetProcessById throws when no such process exists, and the catch turns that into
            // false.
            using var proc = Process.GetProcessById(pid);
            return !proc.HasExited && proc.ProcessName.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string ReportText(string version, string detail, DateTime? when = null)
    {
        // The report starts with the time, then the version, two fixed explanation lines and the
        // detail. With no time given, the current local time is used.
        return $"{(when ?? DateTime.Now):yyyy-MM-dd HH:mm:ss}\nCwDecoder {version}\n" +
               "pomiar sprzętu nie dokończył się / hardware measurement did not finish\n" +
               "(prawdopodobnie awaria sterownika karty podczas pomiaru DirectML / " +
               "likely a GPU driver crash during the DirectML measurement)\n" +
               detail + "\n";
    }
}
