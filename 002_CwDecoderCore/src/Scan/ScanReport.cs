/*
 * Turns a scan result into a plain-text listing, a semicolon-separated table, a single-page
 * browser view, and a JSON data file that FromJson reads back into a result. AddOwnTx runs before
 * the renderers: it merges the station's own transmissions into the conversation list, and Txt,
 * Csv and Html then walk the conversations in list order. An instance fixes the output language
 * and the number culture, and every text method shares the Head, Source and LineText helpers.
 * Write creates the three human-readable files in one directory, while Json and FromJson are
 * static and always use the invariant culture.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CwDecoder.Core.Scan;

/// <summary>Tekstowe reprezentacje wyniku skanu: TXT/CSV/HTML oraz JSON (zapis i odczyt).</summary>
public sealed class ScanReport
{
    /// <summary>Próg pewności słowa: poniżej niego słowo uznajemy za niepewne.</summary>
    public const double Uncertain = 0.5;

    /// <summary>
    /// File names, times, CSV cells and JSON always use this culture, so their digits and
    /// separators do not depend on the machine's settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Math.Round without a mode rounds midpoints to the even neighbour, e.g. R(2.5, 0) gives 2,
    /// not 3.
    /// </summary>
    internal static double R(double v, int d = 2) => Math.Round(v, d);

    /// <summary>
    /// Gives 0 when the property is missing or is not a JSON number, so a sparse object still reads
    /// without throwing.
    /// </summary>
    internal static double Num(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string.
    /// </summary>
    internal static string? S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Etykieta operatora w listingu TXT/HTML: litera A–Z, a własne nadawanie
    /// (operator 100) oznaczamy „TX".</summary>
    public static string OpLabel(int op) => op == ScanLine.OwnOp ? "TX" : ((char)('A' + Math.Min(op, 25))).ToString();

    /// <summary>Własne nadawanie: runy „Tx: …" dokładane do najbliższej rozmowy (odstęp do 60 s),
    /// która rozszerza się o przedział runu; bez takiej rozmowy run tworzy nową. Słowa runu
    /// dzielą jego przedział po równo, a klasyka dostaje to samo słowo.</summary>
    public static List<Conversation> AddOwnTx(
        List<Conversation> convs, IEnumerable<(double T0, double T1, string Text)> tx)
    {
        // Works on a copy, so the caller's list is left unchanged; a widened conversation replaces
        // its entry only in the copy.
        var result = convs.ToList();
        // Runs are taken in start order, so a later run can attach to a conversation that an
        // earlier run has already widened.
        foreach (var (t0, t1, text) in tx.OrderBy(x => x.T0))
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank text or a run with zero or negative length adds nothing.
            if (words.Length == 0 || t1 <= t0) continue;
            // Równy podział przedziału — czasów poszczególnych liter nie znamy.
            double step = (t1 - t0) / words.Length;
            // Each word gets confidence 1, so it is never shown as uncertain, and operator 100,
            // which OpLabel shows as "TX". Example: a run from 10 s to 14 s with four words gives
            // step 1, so the words span 10–10.95, 11–11.95, 12–12.95 and 13–13.95 s; each word
            // ends 5% of a step early.
            var line = new ScanLine(t0, ScanLine.OwnOp,
                words.Select((w, i) => new ScanWord(
                    w, 1, t0 + i * step, t0 + (i + 1) * step - 0.05 * step, ScanLine.OwnOp)
                { Classic = w }).ToList());
            // best starts at 60, so only a conversation within 60 s qualifies; because the test is
            // <=, a tie goes to the later conversation in the list.
            int into = -1;
            double best = 60;
            for (int i = 0; i < result.Count; i++)
            {
                // The gap is 0 when the run overlaps the conversation. Example: conversation
                // 100–200 s, run 230–240 s gives a gap of 30; a run at 20–40 s gives 60, which
                // still qualifies.
                double gap = t0 > result[i].T1 ? t0 - result[i].T1 : t1 < result[i].T0 ? result[i].T0 - t1 : 0;
                if (gap <= best) { best = gap; into = i; }
            }
            // A new conversation takes its band from the first list entry. Its tone comes from the
            // conversation whose start or end lies nearest to t0, or is 600 when the list is
            // empty. Level and WPM are 0 and it has no calls.
            if (into < 0)
                result.Add(new Conversation(result.Count > 0 ? result[0].Band : "",
                    result.Count > 0 ? result.OrderBy(c => Math.Min(Math.Abs(c.T0 - t0), Math.Abs(c.T1 - t0))).First().Hz : 600,
                    t0, t1, 0, 0, [], [line]));
            else
            {
                var c = result[into];
                // The run's line is inserted in time order, so listings stay sorted by line start.
                var lines = c.Lines.Append(line).OrderBy(l => l.T0).ToList();
                // The record copy widens the conversation to cover both its old span and the run.
                result[into] = c with { T0 = Math.Min(c.T0, t0), T1 = Math.Max(c.T1, t1), Lines = lines };
            }
        }
        // The final order is by frequency, then start time, so a newly created conversation lands
        // among the others rather than at the end.
        return [.. result.OrderBy(c => c.Hz).ThenBy(c => c.T0)];
    }

    // Język wyjścia wybiera wywołujący, nie system: liczby w tekstach po polsku albo w kulturze niezmiennej.
    private readonly bool _en;
    private readonly CultureInfo _num;
    /// <summary>
    /// Polish output writes decimals with a comma and English output with a dot; this affects Freq,
    /// Head and Source only.
    /// </summary>
    public ScanReport(bool english = false) { _en = english; _num = english ? Inv : CultureInfo.GetCultureInfo("pl-PL"); }
    private string L(string pl, string en) => _en ? en : pl;

    /// <summary>Znak częstotliwości. SDR — w kilohercach (xx.xx kHz), audio — w hercach (ton).</summary>
    public string Freq(IqInfo info, double hz) =>
        info.IsIq ? (hz / 1000.0).ToString("F2", _num) + " kHz" : L("ton ", "tone ") + hz.ToString("F0", _num) + " Hz";

    /// <summary>Godzina UTC sygnału, gdy znany jest początek nagrania; inaczej minuty i sekundy od początku pliku.</summary>
    public static string Time(IqInfo info, double t) => info.StartUtc is { } s ? s.AddSeconds(t).ToString("HH:mm:ss", Inv) : $"{(int)(t / 60):00}:{(int)(t % 60):00}";

    /// <summary>
    /// Builds one header line. Example in English: an IQ conversation at 7030500 Hz, from 125 s to
    /// 310 s, with no start time, 18 WPM and 22 dB gives "7030.50 kHz  02:05-05:10  18 WPM  22 dB".
    /// WPM is left out when it is 0, for instance in a conversation created by AddOwnTx, but the
    /// level is always written.
    /// </summary>
    private string Head(IqInfo info, Conversation c)
    {
        var h = new StringBuilder().Append(Freq(info, c.Hz)).Append("  ").Append(Time(info, c.T0))
            .Append('-').Append(Time(info, c.T1));
        // The UTC mark appears only when Time returned clock times rather than an offset into the
        // file.
        if (info.StartUtc != null) h.Append(" UTC");
        if (c.Calls.Count > 0) h.Append("  ").Append(string.Join(" / ", c.Calls));
        if (c.Wpm > 0) h.Append("  ").Append(c.Wpm.ToString("F0", _num)).Append(" WPM");
        h.Append("  ").Append(c.LevelDb.ToString("F0", _num)).Append(" dB");
        return h.ToString();
    }

    // Niepewne słowo (pewność poniżej progu) — w nawiasach kwadratowych.
    private static string LineText(ScanLine l) =>
        string.Join(" ", l.Words.Select(w => w.Conf < Uncertain ? "[" + w.Text + "]" : w.Text));

    /// <summary>
    /// Describes the recording: for IQ, the centre in kHz with three decimals and the sample rate;
    /// then the length in minutes with one decimal; then the start time when it is known.
    /// </summary>
    private string Source(IqInfo info)
    {
        var mode = info.IsIq
            ? L("SDR, środek ", "SDR, centre ") + (info.CenterHz / 1000).ToString("F3", _num) + L(" kHz, ", " kHz, ") + info.SampleRate + L(" próbek/s", " samples/s")
            : L("audio z radia", "audio from a radio");
        return mode + ", " + (info.Seconds / 60).ToString("F1", _num) + " min"
            + (info.StartUtc != null ? L(", początek ", ", start ") + info.StartUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " UTC" : "");
    }
    /// <summary>
    /// Group label used when a conversation has an empty band name.
    /// </summary>
    private string NoBand => L("poza pasmami", "outside the ham bands");

    /// <summary>TXT jednej rozmowy: nazwa pliku źródłowego, opis źródła, nagłówek rozmowy i jej listing.</summary>
    public string TxtOne(IqInfo info, Conversation c, string fileName)
    {
        var t = new StringBuilder();
        t.Append(L("CW Decoder — rozmowa z pliku ", "CW Decoder - conversation from file ")).AppendLine(fileName);
        t.AppendLine(Source(info));
        t.AppendLine(L("[słowo] = niepewne.", "[word] = uncertain.")).AppendLine();
        t.AppendLine(Head(info, c));
        // Each listing line holds the line's start time, its operator label and its words, with
        // uncertain words in brackets.
        foreach (var l in c.Lines) t.Append("  ").Append(Time(info, l.T0)).Append(' ').Append(OpLabel(l.Op)).Append(": ").AppendLine(LineText(l));
        // Line endings are first reduced to LF so that existing CRLF pairs are not doubled, then
        // all are turned into CRLF.
        return t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Builds a file-name stem from the source name, the frequency, the start time without colons
    /// and up to two calls. Slashes become dashes because a slash would split the path. Example:
    /// "rec.wav", audio, 650 Hz, start at 125 s with no UTC start gives "rec_650Hz_0205".
    /// </summary>
    public static string ConvName(IqInfo info, Conversation c, string sourcePath)
    {
        string hz = info.IsIq ? (c.Hz / 1000.0).ToString("F2", Inv) + "kHz" : c.Hz.ToString("F0", Inv) + "Hz";
        string call = c.Calls.Count > 0
            ? "_" + string.Join("_", c.Calls.Take(2)).Replace('/', '-') : "";
        return $"{Path.GetFileNameWithoutExtension(sourcePath)}_{hz}_{Time(info, c.T0).Replace(":", "")}{call}";
    }

    /// <summary>Wynik skanu jako JSON (format cwdecoder-analysis/1): źródło, dokładność, zakres
    /// częstotliwości i rozmowy z listingami słów. Operator zapisujemy jako numer.</summary>
    public static string Json(FileScan.Result r, string sourcePath, string app, string accuracy,
        double loHz, double hiHz)
    {
        // Czas bezwzględny (UTC) tylko, gdy znany jest początek nagrania.
        string? AbsT(double t) => r.Info.StartUtc?.AddSeconds(t).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", Inv);
        const string Format = "cwdecoder-analysis/1";
        // The creation time is the current clock, so two calls on the same result give different
        // JSON.
        string analysedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
        string file = Path.GetFileName(sourcePath);
        string kind = r.Info.IsIq ? "sdr" : "audio";
        // Null for audio, so center_hz is written as JSON null.
        double? centerHz = r.Info.IsIq ? r.Info.CenterHz : null;
        // The anonymous object's property names become the JSON keys exactly as written. Null
        // members are still written, since the options do not skip nulls. range_hz is null unless
        // loHz is below hiHz.
        var jdoc = new
        {
            format = Format,
            app,
            created_utc = analysedAt,
            source = new { name = file, kind, center_hz = centerHz,
                center_from = r.Info.CenterFrom, sample_rate = r.Info.SampleRate,
                seconds = R(r.Info.Seconds, 3), start_utc = AbsT(0) },
            accuracy,
            range_hz = loHz < hiHz ? new[] { loHz, hiHz } : null,
            conversations = r.Conversations.Select(c => new
            {
                band = c.Band, hz = R(c.Hz, 1), t0 = R(c.T0, 2), t1 = R(c.T1, 2), start_utc = AbsT(c.T0),
                level_db = R(c.LevelDb, 1), wpm = R(c.Wpm, 1), calls = c.Calls,
                lines = c.Lines.Select(l => new
                {
                    t0 = R(l.T0, 2), op = l.Op,
                    words = l.Words.Select(w => new { text = w.Text, conf = R(w.Conf, 3),
                        t0 = R(w.T0, 2), t1 = R(w.T1, 2), classic = w.Classic, alts = w.Alts }).ToList()
                }).ToList()
            }).ToList()
        };
        return JsonSerializer.Serialize(jdoc, new JsonSerializerOptions
        { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Odczyt <see cref="Json"/> — dokładnie tych pól, które zapisano. Nieznany format to błąd.</summary>
    public static (FileScan.Result Result, string Acc, double Lo, double Hi) FromJson(string json)
    {
        // Reads a number the same way Num does: a missing or non-numeric value becomes 0.
        double D(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "format" property, or one that is not a string, makes GetProperty or GetString
        // throw before this check runs; any other format string throws InvalidDataException.
        if (root.GetProperty("format").GetString() != "cwdecoder-analysis/1")
            throw new InvalidDataException("nieznany format wyniku");
        var s = root.GetProperty("source");
        // The sample rate is truncated to an integer.
        int sr = (int)D(s, "sample_rate");
        // The Z-suffixed time written by Json is read back as UTC; a missing or unparsable value
        // leaves the start unknown.
        DateTime? startUtc = S(s, "start_utc") is { } su && DateTime.TryParse(su, Inv, DateTimeStyles.AdjustToUniversal, out var su2) ? su2 : null;
        // The sample count is rebuilt from duration times rate. Example: 120.5 s at 48000
        // samples/s gives 5784000. Since Json rounds seconds to three decimals, the rebuilt count
        // can differ slightly from the value before saving.
        var info = new IqInfo(D(s, "center_hz"), sr, (long)Math.Round(D(s, "seconds") * sr), startUtc, S(s, "center_from") ?? "", S(s, "kind") == "sdr");
        var convs = new List<Conversation>();
        foreach (var c in root.GetProperty("conversations").EnumerateArray())
        {
            var lines = new List<ScanLine>();
            foreach (var l in c.GetProperty("lines").EnumerateArray())
            {
                // The operator is stored once per line and handed to every word in that line.
                int op = (int)D(l, "op");
                var words = new List<ScanWord>();
                foreach (var w in l.GetProperty("words").EnumerateArray())
                    words.Add(new ScanWord(S(w, "text") ?? "", D(w, "conf"), D(w, "t0"), D(w, "t1"), op)
                    { Classic = S(w, "classic"), Alts = w.TryGetProperty("alts", out var a) && a.ValueKind == JsonValueKind.Array
                        ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [] });
                lines.Add(new ScanLine(D(l, "t0"), op, words));
            }
            var calls = c.TryGetProperty("calls", out var cl)
                ? cl.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            convs.Add(new Conversation(S(c, "band") ?? "", D(c, "hz"), D(c, "t0"), D(c, "t1"),
                D(c, "level_db"), D(c, "wpm"), calls, lines));
        }
        // When range_hz is absent, null or not a two-element array, both ends stay 0; Json writes
        // such a range back as null.
        double lo = 0, hi = 0;
        if (root.TryGetProperty("range_hz", out var rg) && rg.ValueKind == JsonValueKind.Array && rg.GetArrayLength() == 2)
        { lo = rg[0].GetDouble(); hi = rg[1].GetDouble(); }
        // Signal traces are not saved, so the rebuilt result has an empty track list; missing
        // accuracy reads as "full".
        return (new FileScan.Result(info, [], convs), S(root, "accuracy") ?? "full", lo, hi);
    }

    /// <summary>TXT całego pliku: nagłówek, wszystkie rozmowy z pełnymi listingami i godzinami.</summary>
    public string Txt(FileScan.Result r, string fileName)
    {
        var info = r.Info;
        var t = new StringBuilder();
        t.Append(L("CW Decoder — skan pliku ", "CW Decoder - file scan ")).AppendLine(fileName);
        t.AppendLine(Source(info));
        // The summary counts conversations and signal traces; traces are empty after FromJson.
        t.AppendLine(L($"Rozmów: {r.Conversations.Count} (śladów nadawania: {r.Tracks.Count}). [słowo] = niepewne.", $"Conversations: {r.Conversations.Count} (signal traces: {r.Tracks.Count}). [word] = uncertain.")).AppendLine();
        // The "\0" start value makes the first conversation of an IQ scan always open a band
        // header. After that, a header is printed whenever the band changes from the previous
        // conversation, so a band that comes back after another gets a second header.
        string? band = "\0";
        foreach (var c in r.Conversations)
        {
            if (c.Band != band && info.IsIq)
            {
                band = c.Band;
                t.AppendLine($"==================== {(band.Length > 0 ? band : NoBand)} ====================").AppendLine();
            }
            t.AppendLine(Head(info, c));
            foreach (var l in c.Lines)
                t.Append("  ").Append(Time(info, l.T0)).Append(' ').Append(OpLabel(l.Op)).Append(": ").AppendLine(LineText(l));
            t.AppendLine();
        }
        return t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Builds a semicolon-separated table with one row per conversation, using invariant numbers
    /// and frequency in kHz for IQ. Only the text column is quoted, with inner quotes doubled and
    /// lines joined by " | ".
    /// </summary>
    public string Csv(FileScan.Result r)
    {
        var info = r.Info;
        var t = new StringBuilder();
        t.AppendLine(_en
            ? (info.IsIq ? "band;khz" : "band;tone_hz") + ";from;to;from_s;to_s;calls;wpm;db;words;readability;text"
            : (info.IsIq ? "pasmo;khz" : "pasmo;ton_hz") + ";od;do;od_s;do_s;znaki;wpm;db;slow;czytelnosc;tekst");
        foreach (var c in r.Conversations)
            t.AppendLine(string.Join(";", c.Band, (info.IsIq ? c.Hz / 1000 : c.Hz).ToString(info.IsIq ? "F2" : "F0", Inv),
                Time(info, c.T0), Time(info, c.T1), c.T0.ToString("F1", Inv), c.T1.ToString("F1", Inv),
                string.Join(" ", c.Calls), c.Wpm.ToString("F0", Inv), c.LevelDb.ToString("F0", Inv),
                c.WordCount.ToString(Inv), c.Conf.ToString("F2", Inv), "\"" + string.Join(" | ", c.Lines.Select(LineText)).Replace("\"", "\"\"") + "\""));
        return t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>Zapisuje TXT i CSV (UTF-8 z BOM) oraz HTML (UTF-8 bez BOM) w podanym katalogu;
    /// kolejny skan nadpisuje te pliki.</summary>
    public string[] Write(FileScan.Result r, string fileName, string dir)
    {
        // Directory.CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(dir);
        // TXT and CSV get a byte-order mark so readers that look for it detect UTF-8; the HTML
        // page declares its charset in a meta tag instead.
        var utf8bom = new UTF8Encoding(true);
        // The file names follow the output language; the returned paths are always in TXT, CSV,
        // HTML order.
        string baseName = L("rozmowy", "conversations");
        var paths = new[] { Path.Combine(dir, baseName + ".txt"), Path.Combine(dir, baseName + ".csv"), Path.Combine(dir, baseName + ".html") };
        File.WriteAllText(paths[0], Txt(r, fileName), utf8bom);
        File.WriteAllText(paths[1], Csv(r), utf8bom);
        File.WriteAllText(paths[2], Html(r, fileName), new UTF8Encoding(false));
        return paths;
    }

    /// <summary>HTML do przeglądania w przeglądarce: lista rozmów z filtrem, listingiem i godzinami
    /// (UTC, gdy plik go ma); niepewne słowa wytłumione, a warianty sieci w podpowiedzi.</summary>
    public string Html(FileScan.Result r, string fileName)
    {
        string E(string s) => WebUtility.HtmlEncode(s);
        var info = r.Info;
        var list = new StringBuilder();
        var details = new StringBuilder();
        string altsLabel = L("sieć widziała też: ", "the network also saw: "), wordsLabel = L(" sł.", " w.");
        // Same band grouping as in Txt, starting from the "\0" value.
        string? band = "\0";
        for (int i = 0; i < r.Conversations.Count; i++)
        {
            var c = r.Conversations[i];
            if (c.Band != band && info.IsIq)
            {
                band = c.Band;
                list.Append("<div class=\"b\">").Append(E(band.Length > 0 ? band : NoBand)).Append("</div>");
            }
            string end = Time(info, c.T1);
            // data-i links a list entry to the detail block with id "d" plus the same index.
            // data-t holds the upper-cased text that the search box matches against. The time cell
            // keeps only the last five characters of the end, e.g. "12:00:05–03:10" for an end at
            // 12:03:10.
            list.Append("<div class=\"c\" data-i=\"").Append(i).Append("\" data-t=\"").Append(E(c.Text.ToUpperInvariant())).Append("\">")
                .Append("<span class=\"f\">").Append(E(Freq(info, c.Hz))).Append("</span>")
                .Append("<span class=\"t\">").Append(E(Time(info, c.T0) + "–" + end[Math.Max(0, end.Length - 5)..])).Append("</span>")
                .Append("<span class=\"k\">").Append(E(c.Calls.Count > 0 ? string.Join(" / ", c.Calls) : "—")).Append("</span>")
                .Append("<span class=\"m\">").Append(c.WordCount).Append(wordsLabel).Append("</span>")
                .Append("</div>");
            // Detail blocks stay hidden by the stylesheet until the script gives one the "on"
            // class.
            details.Append("<div class=\"d\" id=\"d").Append(i).Append("\"><div class=\"h\">").Append(E(Head(info, c))).Append("</div>");
            foreach (var l in c.Lines)
            {
                details.Append("<div class=\"ln\"><span class=\"tm\">").Append(E(Time(info, l.T0))).Append("</span>"
                    + "<span class=\"op\">").Append(OpLabel(l.Op)).Append("</span>");
                // Confident words are plain. Uncertain words are greyed, and those with network
                // alternatives also get a dotted underline and a tooltip listing them.
                foreach (var w in l.Words)
                    details.Append(w.Conf >= Uncertain ? E(w.Text) + " "
                        : w.Alts.Count > 0 ? "<span class=\"u a\" title=\"" + E(altsLabel + string.Join(", ", w.Alts)) + "\">" + E(w.Text) + "</span> "
                        : "<span class=\"u\">" + E(w.Text) + "</span> ");
                details.Append("</div>");
            }
            details.Append("</div>");
        }
        // Lays out the list on the left and details on the right, with the "d-" hint shown first.
        // The script's sh(i) clears every "on" class, then marks the chosen details and list
        // entry. The search box hides entries whose data-t lacks the upper-cased, trimmed query;
        // band headers are never hidden.
        return "<!doctype html><html lang=\"" + (_en ? "en" : "pl") + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
            + "<title>CW Decoder - " + E(fileName) + "</title><style>"
            + "body{margin:0;font:14px/1.45 'Segoe UI',system-ui,sans-serif;background:#14171a;color:#d8dde2;display:flex;height:100vh}"
            + "#l{width:46%;max-width:640px;min-width:300px;overflow:auto;border-right:1px solid #2a3036}#r{flex:1;overflow:auto;padding:16px 20px}"
            + "h1{font-size:15px;margin:0;padding:10px 12px 4px}.s{padding:0 12px 8px;color:#8b949e;font-size:12px}"
            + "input{margin:0 12px 8px;padding:6px 8px;width:calc(100% - 42px);background:#1e2327;border:1px solid #333b43;border-radius:5px;color:inherit}"
            + ".b{padding:5px 12px;background:#1b2024;color:#8fd14f;font-weight:600;position:sticky;top:0}"
            + ".c{padding:6px 12px;border-top:1px solid #20262b;cursor:pointer;display:grid;grid-template-columns:92px 122px 1fr 62px;gap:8px}"
            + ".c:hover{background:#1c2227}.c.on{background:#243018}.f{font-variant-numeric:tabular-nums;color:#e8edf2}.t,.m{color:#8b949e;font-variant-numeric:tabular-nums}"
            + ".k{font-weight:600;color:#cfe8a9;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}"
            + ".h{font-size:16px;font-weight:600;margin-bottom:10px}.ln{margin:3px 0;font-family:Consolas,monospace;font-size:14px}"
            + ".tm{color:#6e7781;margin-right:8px}.op{display:inline-block;width:18px;color:#8fd14f;font-weight:700}.u{color:#77808a}.a{border-bottom:1px dotted #77808a;cursor:help}"
            + ".d{display:none}.d.on{display:block}@media(max-width:800px){body{flex-direction:column;height:auto}#l{width:100%;max-width:none;max-height:50vh}}"
            + "</style></head><body><div id=\"l\"><h1>" + E(L("Skan pliku ", "File scan ") + fileName) + "</h1><div class=\"s\">" + E(Source(info) + L(" · rozmów: ", " · conversations: ") + r.Conversations.Count) + "</div>"
            + "<input id=\"q\" placeholder=\"" + E(L("szukaj znaku albo słowa", "search for a call or a word")) + "\">" + list
            + "</div><div id=\"r\"><div class=\"d on\" id=\"d-\">" + E(L("Kliknij rozmowę na liście. Słowa szare są niepewne; podkreślone kropkami pokazują po najechaniu myszą, co sieć jeszcze tam widziała.", "Click a conversation in the list. Grey words are uncertain; dotted ones show on hover what else the network saw there.")) + "</div>" + details + "</div>"
            + "<script>const cs=[...document.querySelectorAll('.c')];function sh(i){document.querySelectorAll('.d.on,.c.on').forEach(e=>e.classList.remove('on'));"
            + "document.getElementById('d'+i).classList.add('on');cs.find(e=>e.dataset.i==i).classList.add('on')}"
            + "cs.forEach(e=>e.onclick=()=>sh(e.dataset.i));document.getElementById('q').oninput=e=>{const v=e.target.value.trim().toUpperCase();"
            + "cs.forEach(c=>c.style.display=!v||c.dataset.t.includes(v)?'':'none')}</script></body></html>";
    }
}
