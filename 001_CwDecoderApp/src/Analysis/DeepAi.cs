/*
 * Sends a decoded CW conversation to an external command-line language tool and returns its
 * answer, either correcting decoding errors (Fix) or explaining the conversation in plain words
 * (Explain). Run takes the instruction from CurrentPrompt, where a non-empty file in the data
 * directory overrides the built-in constant. It replaces {LANGUAGE} with the interface language,
 * writes instruction plus conversation to the tool's standard input and reads standard output. The
 * command field goes through Split, Resolve and Start in that order, and answers that are really
 * tool messages become exceptions. SplitBlocks cuts a Fix answer into its two tabs, and Check runs
 * a quick call to test the tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CwDecoder.App.Analysis;

/// Łączność z narzędziem językowym (np. Claude Code lub Codex) w dwóch trybach —
/// poprawianie (Dokładniej) i wyjaśnianie (AI po ludzku): poprawianie → dwie wersje
/// pod zakładkami „Oryginał" i „Po polsku", wyjaśnianie → prosty opis rozmowy.
/// Każdy tryb ma własną treść instrukcji.
public static class DeepAi
{
    /// Tryb pracy narzędzia: poprawianie albo wyjaśnianie.
    public enum Kind { Fix, Explain }

    /// Instrukcja poprawiania: jedna odpowiedź, dwie wersje (oryginał i tłumaczenie).
    public const string Instructions =
        "You are helping a radio amateur read a Morse code (CW) conversation that a decoder program transcribed from the air.\n" +
        "Input: each line is 'time speaker: text' (speaker letters A, B, C… are the decoder's guess who is sending). Words in [brackets] are uncertain; after an uncertain word, {a|b} lists other readings the decoder heard. The decoder only knows dots and dashes, so its typical errors are: one word split in two ('POCZE KAM'), two words run together, a letter that differs by one Morse element (E/I/S/H/5, T/M/O/0, A/R/L, D/B/6, N/I, K/C/Y), a lost or extra letter, junk letters in pauses, speaker letters wrong where stations switch without a pause.\n" +
        "Task: decide the most likely text that was actually sent, with the smallest changes that make it right.\n" +
        "Rules:\n" +
        "1. If the conversation is a standard QSO, contest exchange, CQ, beacon or bulletin, keep it exactly as it is except for clear decoding errors. Do not turn ham shorthand into normal sentences.\n" +
        "2. Callsigns go into logbooks: copy every callsign letter by letter as read. Only if the same callsign is clearly read elsewhere in this conversation and the two differ by at most one Morse element may you use that clear form. Never invent, complete or 'correct' a callsign from general knowledge; an unreadable callsign stays as read in [brackets] or becomes [?]. Keep RST, serial numbers, names, QTH, locators and all numbers exactly as read.\n" +
        "3. Plain-language parts (chat in Polish, German, English, …): fix splits, joins and one-element letter errors, add the language's diacritics (Polish ą ć ę ł ń ó ś ź ż, German ä ö ü ß, …), normal lower/upper case and punctuation. Keep the language as sent — never translate.\n" +
        "4. Keep callsigns, Q-codes and ham abbreviations uppercase as sent (73, TNX, FB, OM, RST, 5NN, QSO, QTH, CU, HI, DE, K, KN, BK, SK, =, +).\n" +
        "5. Every word you output must come from letters at that place in the input. Never add words, numbers or abbreviations that are not there (no extra 73, 5NN, RST digits, names, CQ). Keep the operator's own style (HEE, HI, EE stay as sent). Where a part cannot be recovered, write [?] instead of guessing. Drop junk letters that are clearly noise in a pause.\n" +
        "6. Fix a speaker letter only where the text itself makes it clear (e.g. 'SQ6ABC DE SQ6XYZ' is sent by SQ6XYZ).\n" +
        "Output format (DORRARO 20.11.2026: one answer, two versions, shown as tabs):\n" +
        "A line '### ORIGINAL', then the corrected conversation: one line per input line, in the same 'time speaker: text' format.\n" +
        "Then, only if the plain-language parts are not already in {LANGUAGE}: a line '### {LANGUAGE}', then the same corrected conversation translated line by line into {LANGUAGE}, same 'time speaker:' prefix; callsigns, numbers, Q-codes and ham abbreviations stay unchanged; [?] stays [?]. If the conversation is already in {LANGUAGE} or is only ham shorthand, output only the ORIGINAL block.\n" +
        "Nothing else: no comments, no explanations, no markdown.";

    /// Instrukcja wyjaśniania rozmowy słuchaczowi, który nie jest krótkofalowcem.
    public const string ExplainInstructions =
        "You are helping a listener who is not a radio amateur understand a Morse code (CW) conversation that a decoder program transcribed from the air. Input: each line is 'time speaker: text' (speaker letters are the decoder's guess); words in [brackets] are uncertain, {a|b} lists other readings; the decoder makes mistakes (split words, letters one Morse element off).\n" +
        "Write in {LANGUAGE}, in plain everyday words:\n" +
        "1. A short summary (2-4 sentences): who calls whom (callsigns, and the country if the callsign prefix makes it clear), what the conversation is (a chat, a contest exchange, a CQ call, a bulletin…) and how it ends.\n" +
        "2. Then the conversation turn by turn in plain language: what each station says — signal report, name, location, equipment, weather, plans, jokes. Explain ham abbreviations and Q-codes in passing the first time they appear (e.g. QTH = location, RST 599 = perfect signal, 73 = best regards, TNX = thanks).\n" +
        "Do not invent facts that are not in the text; where a part is unreadable, say so briefly. No markdown, no tables, no headings with # signs; plain paragraphs and short lines.";

    /// Wariant wyjaśniania, który próbuje odgadnąć zniekształcone fragmenty i wyraźnie oznacza domysły.
    public const string ExplainBoldInstructions =
        "You are helping a listener who is not a radio amateur understand a Morse code (CW) conversation that a decoder program transcribed from the air. Input: each line is 'time speaker: text' (speaker letters are the decoder's guess); words in [brackets] are uncertain, {a|b} lists other readings; the decoder makes mistakes (split words, letters one Morse element off, lost letters).\n" +
        "Write in {LANGUAGE}, in plain everyday words, like a friend who knows both radio and how people talk:\n" +
        "1. A short summary (2-4 sentences): who calls whom (callsigns, and the country if the callsign prefix makes it clear), what the conversation is about and how it ends.\n" +
        "2. Then the conversation turn by turn in plain language. Explain ham abbreviations and Q-codes in passing the first time they appear (e.g. QTH = location, 73 = best regards).\n" +
        "Where the text is garbled, do try to work out what was most likely said from the context of the whole conversation (topics, jokes, what the other station answers, typical small talk), and say it — but always mark such a guess clearly, e.g. '(probably: …)' written in {LANGUAGE}, so the reader can tell guesses from what was actually read. Never guess callsigns, names, numbers or reports. No markdown, no tables, no headings with # signs; plain paragraphs and short lines.";

    /// Przykładowa rozmowa.
    public const string Sample =
        "12:00:01 A: CQ CQ DE SP9XYZ SP9XYZ K\n" +
        "12:00:12 B: SP9XYZ DE DL1ABC GM UR 5NN 5NN NAME HANS HANS QTH BER LIN BER LIN HW? SP9XYZ DE DL1ABC K\n" +
        "12:00:40 A: DL1ABC DE SP9XYZ R TNX HANS UR 599 NAME JAN QTH KRA KOW KRAKOW 73 [ES] GL SK EE\n";

    /// Odpowiedź narzędzia w dwóch blokach (Oryginał + język interfejsu, jeśli inny) pod zakładkami;
    /// brak znacznika → całość bez podziału.
    public static (string Original, string? Translated) SplitBlocks(string answer)
    {
        // CRLF is normalised first so Windows answers split into the same lines and no stray
        // carriage returns end up in the joined blocks.
        var lines = answer.Replace("\r\n", "\n").Split('\n');
        // o is the index of the marker line, compared case-insensitively after trimming, or -1
        // when the answer has no marker.
        var o = Array.FindIndex(lines, l => l.Trim().Equals("### ORIGINAL", System.StringComparison.OrdinalIgnoreCase));
        // The translation header is any later line starting with "### ", whatever language name
        // follows it. When o is -1 the search starts at 0, but its result is unused because the
        // next line returns.
        var t = Array.FindIndex(lines, o < 0 ? 0 : o + 1, l => l.TrimStart().StartsWith("### ", System.StringComparison.Ordinal));
        // No marker means the tool did not follow the two-block format, so the whole trimmed
        // answer becomes the original and there is no second tab.
        if (o < 0) return (answer.Trim(), null);
        var original = string.Join('\n', lines[(o + 1)..(t > o ? t : lines.Length)]).Trim();
        var translated = t > o ? string.Join('\n', lines[(t + 1)..]).Trim() : null;
        // A header followed only by blank lines yields null rather than an empty translation tab.
        return (original, string.IsNullOrWhiteSpace(translated) ? null : translated);
    }

    /// Skrót języka interfejsu (np. „PL").
    public static string UiLanguageShort()
    {
        // Turns the locale into an upper-cased two-letter code, so "pl-PL" gives "PL". An unknown
        // or invalid locale makes GetCultureInfo throw, and "EN" is used instead.
        try { return System.Globalization.CultureInfo.GetCultureInfo(App.Lang.Locale).TwoLetterISOLanguageName.ToUpperInvariant(); }
        catch { return "EN"; }
    }

    /// Pliki instrukcji na dysku (katalog DATA), osobno dla każdego trybu
    /// — puste/nieistniejące → instrukcja z kodu.
    public static string PromptFile => System.IO.Path.Combine(App.DataDir, "DATA", "dokladna_ai_polecenie.txt");
    public static string ExplainFile => System.IO.Path.Combine(App.DataDir, "DATA", "dokladna_ai_po_ludzku.txt");

    /// <summary>
    /// Only Kind.Fix maps to Instructions and every other kind to ExplainInstructions. This mapping
    /// must stay in step with FileOf so that each mode's file overrides its own default.
    /// </summary>
    public static string DefaultPrompt(Kind k) => k == Kind.Fix ? Instructions : ExplainInstructions;

    /// <summary>
    /// Fix uses PromptFile and any other kind uses ExplainFile.
    /// </summary>
    public static string FileOf(Kind k) => k == Kind.Fix ? PromptFile : ExplainFile;

    /// Aktywna instrukcja danego trybu: plik z dysku albo wbudowana.
    public static string CurrentPrompt(Kind k = Kind.Fix)
    {
        // The file is read on every call, so an edited instruction takes effect on the next run
        // without a restart.
        try
        {
            if (System.IO.File.Exists(FileOf(k)))
            {
                var text = System.IO.File.ReadAllText(FileOf(k)).Trim();
                // A file that is empty or only whitespace after trimming counts as missing and
                // falls through to the built-in text.
                if (text.Length > 0) return text;
            }
        }
        catch { /* użyj wbudowanej */ }
        // Reached when the file is absent, blank or unreadable, because read errors are swallowed
        // by the catch.
        return DefaultPrompt(k);
    }

    /// Język, w jakim narzędzie ma odpowiedzieć: angielska nazwa języka interfejsu (np. „Polish").
    public static string UiLanguage()
    {
        // Takes the first word of the English culture name, so "Polish (Poland)" gives "Polish".
        // The tool is told to answer in this language and to use it as the translation block's
        // "### " header, which SplitBlocks accepts whatever its text. An invalid locale falls back
        // to "English".
        try { return System.Globalization.CultureInfo.GetCultureInfo(App.Lang.Locale).EnglishName.Split(' ')[0]; }
        catch { return "English"; }
    }

    /// Szuka pliku wykonywalnego narzędzia: najpierw w PATH, potem w ~/.local/bin,
    /// na Windows także w katalogu npm w Roaming.
    public static string Resolve(string path)
    {
        // A value containing a directory separator is treated as an explicit path and returned
        // untouched, with no searching; on Windows both '/' and '\' count.
        if (path.Contains('/') || path.Contains(System.IO.Path.DirectorySeparatorChar)) return path;
        // On Windows the PATH search looks for name.exe, and on other systems for the bare name.
        string file = OperatingSystem.IsWindows() ? path + ".exe" : path;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
        {
            // Every PATH entry is also checked for name.cmd. On a hit the bare name is returned,
            // not the full path, so the OS or cmd.exe resolves it again at start. A malformed PATH
            // entry that makes Combine throw is skipped.
            try { if (dir.Length > 0 && (System.IO.File.Exists(System.IO.Path.Combine(dir, file))
                || System.IO.File.Exists(System.IO.Path.Combine(dir, path + ".cmd")))) return path; }
            catch { }
        }
        // A per-user install in ~/.local/bin is returned as a full path because that directory may
        // not be on PATH.
        var bin = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", file);
        if (System.IO.File.Exists(bin)) return bin;
        if (OperatingSystem.IsWindows())
        {
            // On Windows, npm global installs land as name.cmd in the Roaming npm folder.
            var npm = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", path + ".cmd");
            if (System.IO.File.Exists(npm)) return npm;
        }
        // When nothing is found the bare name is returned, so starting it fails and the error
        // surfaces through Check's message or Run's exception.
        return path;
    }

    /// Pole komendy: pierwsze słowo = plik, reszta = argumenty, cudzysłowy grupują słowa;
    /// puste pole → claude.
    public static (string File, List<string> Args) Split(string cmd)
    {
        cmd = cmd.Trim();
        // A field that is entirely an existing file path is used as is, so a path with spaces
        // needs no quotes.
        if (System.IO.File.Exists(cmd)) return (cmd, new List<string>());
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quote = false;
        foreach (var ch in cmd)
        {
            // Quotes only toggle grouping and are dropped, with no escaping. Example: codex exec
            // "a b" gives file "codex" and args ["exec", "a b"], and an unclosed quote groups the
            // rest of the field.
            if (ch == '"') { quote = !quote; continue; }
            // Runs of unquoted whitespace end the current word, and empty words are never added.
            if (char.IsWhiteSpace(ch) && !quote) { if (cur.Length > 0) { parts.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(ch);
        }
        if (cur.Length > 0) parts.Add(cur.ToString());
        if (parts.Count > 0) return (parts[0], parts.Skip(1).ToList());
        // An empty or whitespace-only field falls back to claude with no arguments, for which Run
        // later adds its default arguments.
        return ("claude", new List<string>());
    }

    /// <summary>
    /// All three streams are redirected because the prompt goes in through stdin and both the
    /// answer and the errors are read back. UTF-8 decoding keeps diacritics in the answer intact.
    /// </summary>
    private static ProcessStartInfo Start(string path, params string[] args)
    {
        path = Resolve(path);
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // npm .cmd nie uruchomi się bezpośrednio — przez cmd.exe.
        if (OperatingSystem.IsWindows() && !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // On Windows everything not ending in .exe runs through cmd.exe /c, including a bare
            // name found in PATH as .exe, since cmd.exe resolves it. The arguments follow the path
            // as separate entries.
            psi.FileName = "cmd.exe";
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(path);
            foreach (var a in args) psi.ArgumentList.Add(a);
        }
        else
        {
            psi.FileName = path;
            foreach (var a in args) psi.ArgumentList.Add(a);
        }
        return psi;
    }

    /// <summary>
    /// Applies only to Run; Check uses its own 30-second limit.
    /// </summary>
    public static readonly System.TimeSpan Timeout = System.TimeSpan.FromMinutes(4);

    /// Komunikaty o limicie, braku logowania lub błędzie uwierzytelnienia, które narzędzie
    /// zwraca jako zwykłą odpowiedź.
    private static readonly Regex LimitText = new Regex(
        "usage limit|rate limit|limit reached|quota|exceeded|credit balance|insufficient|" +
        "not logged in|please (run )?/?login|log ?in again|authentication|unauthori[sz]ed|" +
        "invalid api key|api key|billing|subscription|overloaded|try again later",
        RegexOptions.IgnoreCase);

    /// Sprawdza, czy narzędzie działa: dla codex stan logowania, dla innych --version.
    public static async System.Threading.Tasks.Task<(bool Ok, string Detail)> Check(string path, System.Threading.CancellationToken ct = default)
    {
        try
        {
            // Only the first word of the command is used, so extra arguments in the field play no
            // part in the check.
            var (file, _) = Split(path);
            // codex --version nie sprawdza logowania.
            bool codex = System.IO.Path.GetFileNameWithoutExtension(file).Equals("codex", StringComparison.OrdinalIgnoreCase);
            // codex is asked for "login status" and every other tool for "--version".
            // Process.Start with UseShellExecute off returns the process, hence the null-forgiving
            // operator.
            using var p = Process.Start(codex ? Start(file, "login", "status") : Start(file, "--version"))!;
            // Stdin is closed at once so a tool that waits for input still finishes.
            p.StandardInput.Close();
            using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30-second limit is linked to the caller's token, so either one cancels the reads
            // and the wait.
            cts.CancelAfter(System.TimeSpan.FromSeconds(30));
            var output = await p.StandardOutput.ReadToEndAsync(cts.Token);
            var error = await p.StandardError.ReadToEndAsync(cts.Token);
            await p.WaitForExitAsync(cts.Token);
            // Success returns stdout, for example a version line. Failure prefers stderr and uses
            // stdout only when stderr is blank.
            return p.ExitCode == 0
                ? (true, output.Trim())
                : (false, (error.Trim().Length > 0 ? error : output).Trim());
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// Rozpoznaje odpowiedź, która jest komunikatem narzędzia (pusta, limit, logowanie),
    /// a nie wynikiem; zwraca ten komunikat albo null.
    public static string? ToolMessage(string output)
    {
        // An empty answer is reported as a fixed message instead of being shown as a result.
        var text = output.Trim();
        if (text.Length == 0) return "(pusta odpowiedź narzędzia)";
        // Answers of 400 characters or more, or ones containing the ORIGINAL marker, count as real
        // results even if they contain words like "quota". A short answer with no matching phrase
        // is also a result. Example: "Credit balance is too low" is 25 characters and matches, so
        // it is returned as a message.
        if (text.Length >= 400 || text.Contains("### ORIGINAL")
            || !LimitText.IsMatch(text)) return null;
        return text;
    }

    /// <summary>
    /// This two-argument form always runs in Fix mode.
    /// </summary>
    public static System.Threading.Tasks.Task<string> Run(string path, string conversation,
        System.Threading.CancellationToken ct) => Run(path, Kind.Fix, conversation, ct);

    /// Instrukcja wg trybu (Fix / Explain).
    public static async System.Threading.Tasks.Task<string> Run(string path, Kind kind, string conversation,
        System.Threading.CancellationToken ct)
    {
        var (file, args) = Split(path);
        // A bare claude command with no arguments of its own gets "-p --output-format text", so it
        // answers once from stdin in plain text; user-given arguments are never merged with these.
        if (args.Count == 0 && System.IO.Path.GetFileNameWithoutExtension(file)
            .Equals("claude", StringComparison.OrdinalIgnoreCase))
            args = new() { "-p", "--output-format", "text" };
        // The process starts before the timeout is armed, so the four minutes cover writing,
        // reading and waiting, but not the start itself.
        using var p = Process.Start(Start(file, args.ToArray()))!;
        using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            // The input is the instruction with every {LANGUAGE} replaced, then a blank line, then
            // a "Conversation:" header, then the conversation lines.
            await p.StandardInput.WriteAsync(CurrentPrompt(kind)
                .Replace("{LANGUAGE}", UiLanguage())
                + "\n\nConversation:\n" + conversation);
            // Closing stdin marks the end of the input; the tool's answer is read only after that.
            p.StandardInput.Close();
            // Both streams are read concurrently and started before waiting for exit, so a full
            // pipe on one stream cannot stall the process while the other is awaited.
            var outT = p.StandardOutput.ReadToEndAsync(cts.Token);
            var errT = p.StandardError.ReadToEndAsync(cts.Token);
            await p.WaitForExitAsync(cts.Token);
            var output = await outT; var error = await errT;
            // A non-zero exit becomes an exception carrying stderr, or stdout when stderr is
            // blank.
            if (p.ExitCode != 0) throw new InvalidOperationException((error.Trim().Length > 0 ? error : output).Trim());
            var toolMessage = ToolMessage(output);
            // Limit, login and empty-answer messages are thrown as errors so the caller does not
            // display them as decoded text.
            if (toolMessage != null) throw new InvalidOperationException(toolMessage);
            return output.Trim();
        }
        catch (OperationCanceledException)
        {
            // On cancellation or timeout the whole process tree is killed, which also stops a tool
            // started through cmd.exe. A failing kill, for example on an already finished process,
            // is ignored, and the cancellation is rethrown to the caller.
            try { p.Kill(true); } catch { }
            throw;
        }
    }
}
