/*
 * Turns transmit macro text into ready-to-send Morse text. Alias tokens are first rewritten into
 * one canonical set, with '!' for the other station's call and '*' for the own call. Expand then
 * checks that every call, report or exchange the macro uses is filled in. It fills tokens from a
 * lookup map and inserts the calls last. CleanCall, CutNumber and Rst shape single values. The
 * parsers read macro slots from a macro file or from the [CW] section of an INI file, and two
 * fixed tables give 12 default slots each.
 */
using System.Text.RegularExpressions;

namespace CwDecoder.Core.Tx;

/// <summary>
/// Expanded macro — the text on success, or the name of the missing piece of information.
/// </summary>
public sealed record MacroResult(string Text, string? Missing);

/// <summary>TX macros: expansion of a macro, parsing of macro files and of the [CW] section of an INI file.</summary>
public static class TxMacros
{
    /// <summary>Number of macro slots.</summary>
    public const int Count = 12;

    /// <summary>Names of the pieces of information a macro may need but lack.</summary>
    public const string MissingHisCall  = "HisCall";
    public const string MissingMyCall   = "MyCall";
    public const string MissingRstSent  = "RstSent";
    public const string MissingRstRcvd  = "RstRcvd";
    public const string MissingStx      = "Stx";
    public const string MissingSrx      = "Srx";

    /// <summary>
    /// Cleans a call sign for sending: splits it at '/' and keeps the longest part,
    /// so prefixes and suffixes such as "/P" are dropped.
    /// </summary>
    public static string CleanCall(string call)
        => (call ?? "").Trim().ToUpperInvariant()
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .OrderByDescending(p => p.Length)
                .FirstOrDefault() ?? "";

    /// <summary>
    /// Cut numbers: level 1 turns 9 into N and leading zeros (not the last digit) into T;
    /// level 2 turns every 0→T, 1→A, 5→E, 9→N. Strings that are not all digits,
    /// and level 0, are returned unchanged.
    /// </summary>
    public static string CutNumber(string s, int level)
    {
        // Level 0 or below, empty input, or any non-digit, such as "5NN" or "DL1", returns the
        // input unchanged.
        if (level <= 0 || s.Length == 0 || !s.All(char.IsDigit))
            return s;

        var chars = s.ToCharArray();
        // Stays true only while zeros have been seen from the start, so only level 1 uses it to
        // turn leading zeros into T.
        bool leading = true;
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (level >= 2)
                chars[i] = c switch { '0' => 'T', '1' => 'A', '5' => 'E', '9' => 'N', _ => c };
            else if (c == '9')
                chars[i] = 'N';
            else if (c == '0' && leading && i < chars.Length - 1)
                chars[i] = 'T';
            if (c != '0') leading = false;
        }
        return new string(chars);
    }

    /// <summary>
    /// Signal report for sending: "59" becomes "599", and every 9 after the first digit
    /// is sent as N (599 -> 5NN). Reports that don't normalize to three characters stay as typed.
    /// </summary>
    public static string Rst(string r)
    {
        var v = (r ?? "").Trim().ToUpperInvariant();
        // A two-digit "59" is padded to the three-character form so it can come out as "5NN".
        if (v == "59") v = "599";
        var n = QsoExtractor.NormalizeRst(v);
        // When the normalized report has three characters only its first digit is kept, so a
        // normalized "599" is sent as "5NN"; otherwise the trimmed, upper-cased input is returned.
        return n is null || n.Length != 3
            ? v
            : n[0] + new string(n[1..].Select(c => c == '9' ? 'N' : c).ToArray());
    }

    /// <summary>Expands a macro. '!' stands for the other station's call, '*' for the own call.</summary>
    public static MacroResult Expand(string macro, MacroContext c)
    {
        // The macro is padded with a space on each side before any replacement.
        var s = " " + macro + " ";
        // Every alias becomes '*', '!', <HIS_CLEAN_CALLSIGN>, <STTX> or <STRX>, so the checks and
        // the map below only need the canonical forms.
        s = s.Replace("<MY_CALLSIGN>", "*").Replace("<MY_CALL>", "*")
             .Replace("<THEIR_CLEAN_CALLSIGN>", "<HIS_CLEAN_CALLSIGN>")
             .Replace("<THEIR_CALLSIGN>", "!").Replace("<HIS_CALLSIGN>", "!").Replace("<CALL>", "!")
             .Replace("<STTXF>", "<STTX>").Replace("<RSTSEND>", "<STTX>")
             .Replace("<STRXF>", "<STRX>").Replace("<RSTREC>", "<STRX>");

        // Checks run in a fixed order, and only the first missing item is reported, with empty
        // text.
        bool his = s.Contains('!'), my = s.Contains('*');
        if (his && string.IsNullOrWhiteSpace(c.HisCall))      return new("", MissingHisCall);
        if (my && string.IsNullOrWhiteSpace(c.MyCall))        return new("", MissingMyCall);
        bool stx = s.Contains("<STTX>"), srx = s.Contains("<STRX>");
        if (stx && string.IsNullOrWhiteSpace(c.RstSent))      return new("", MissingRstSent);
        if (srx && string.IsNullOrWhiteSpace(c.RstRcvd))      return new("", MissingRstRcvd);
        if (s.Contains("<STX_STRING>") && string.IsNullOrWhiteSpace(c.StxString)) return new("", MissingStx);
        if (s.Contains("<SRX_STRING>") && string.IsNullOrWhiteSpace(c.SrxString)) return new("", MissingSrx);

        // The band comes from a CW RigStatus built on the frequency in Hz, and is empty when no
        // frequency is set.
        string band = c.FreqHz > 0 ? new RigStatus(c.FreqHz, "CW", 0).Band : "";

        // Values not checked above, such as <HIS_NAME> or <QTH>, go in as given, even when empty.
        var map = new Dictionary<string, string>
        {
            ["<HIS_CLEAN_CALLSIGN>"] = CleanCall(c.HisCall),
            ["<MY_CLEAN_CALLSIGN>"]  = CleanCall(c.MyCall),
            ["<HIS_NAME>"]           = c.HisName,
            ["<STTX>"]               = Rst(c.RstSent),
            ["<STRX>"]               = Rst(c.RstRcvd),
            ["<NAME>"]               = c.MyName,
            ["<MY_NAME>"]            = c.MyName,
            ["<QTH>"]                = c.MyQth,
            ["<MY_QTH>"]             = c.MyQth,
            ["<GRID>"]               = c.MyGrid,
            ["<MY_GRID>"]            = c.MyGrid,
            ["<RIG>"]                = c.MyRig,
            ["<MY_RIG>"]             = c.MyRig,
            ["<ANTENNA>"]            = c.MyAntenna,
            ["<MY_ANTENNA>"]         = c.MyAntenna,
            ["<COUNTRY>"]            = c.MyCountry,
            ["<MY_COUNTRY>"]         = c.MyCountry,
            ["<MY_ADD_INFO>"]        = c.MyAddInfo,
            ["<STX_STRING>"]         = CutNumber(c.StxString.Trim().ToUpperInvariant(), c.Cut),
            ["<SRX_STRING>"]         = c.SrxString.Trim().ToUpperInvariant(),
            ["<POWER>"]              = string.IsNullOrWhiteSpace(c.MyPower)
                                        ? "" : "PWR=" + c.MyPower.Trim().TrimEnd('W', 'w') + "W",
            ["<MODE>"]               = "CW",
            ["<FREQUENCY>"]          = c.FreqHz > 0 ? (c.FreqHz / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
            ["<BAND>"]               = band,
            ["<DATETIME>"]           = c.Utc.ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture),
            ["<DATE>"]               = c.Utc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["<TIME>"]               = c.Utc.ToString("HHmm", System.Globalization.CultureInfo.InvariantCulture),
            ["<ISUTC>"]              = "UTC",
        };
        // Every prosign maps to itself, so the regex below leaves prosign tokens in the text.
        foreach (var p in CwSchedule.Prosigns.Keys)
            map["<" + p + ">"] = "<" + p + ">";         // prosigns stay as they are

        // Any upper-case <...> token not in the map becomes a space-padded empty string, so
        // unknown tokens vanish from the sent text.
        s = Regex.Replace(s, @"<[A-Z_]+>",
                          m => " " + (map.TryGetValue(m.Value, out var v) ? v : "") + " ");

        // Call signs are inserted last, after the token replacement.
        s = s.Replace("!", " " + c.HisCall.Trim().ToUpperInvariant() + " ")
             .Replace("*", " " + c.MyCall.Trim().ToUpperInvariant() + " ");

        return new(CwSchedule.Clean(s), null);
    }

    /// <summary>
    /// Macro file: one line = "MACRO###F-KEY". Returns the first 12 lines as (F-key, macro);
    /// without "###" the F-key is "".
    /// </summary>
    public static List<(string Fkey, string Macro)> ParseMacroFile(IEnumerable<string> lines)
        => lines.Take(Count)
                .Select(l => l.Split("###"))
                .Select(p => (Fkey: p.Length > 1 ? p[1].Trim() : "", Macro: p[0].Trim()))
                .ToList();

    /// <summary>Default slot labels and macros.</summary>
    public static readonly (string Fkey, string Macro)[] Defaults =
    {
        ("CQ SHORT",   "CQ CQ DE * * PSE K"),
        ("CQ LONG",    "CQ CQ CQ DX DE * * * PSE K"),
        ("ANSWER",     "! DE * PSE K"),
        ("QSO",        "! DE * YR RST <STTX> <STTX> OP <NAME> <QTH> <COUNTRY> =HW?"),
        ("73",         "! DE * 73 GD DX <NAME> QSL VIA LOTW OR BUREAU * SK"),
        ("THX",        "! TU 5NN TNX TSQ 73 CIAO EE"),
        ("REPEAT",     "! AGN PSE"),
        ("QSO SHORT",  "! DE * YR GE OM =RST <STTX> <STTX> =OP <NAME> TU CIAO TNX TSQ 73"),
        ("MY CALLSIGN","*"),
        ("5NN",        "! 5NN 73"),
        ("RAPORT",     "! DE * <MY_ANTENNA> <MY_RIG> <POWER> HW?"),
        ("CIAO",       "! TU 5NN CIAO =GO=LUCK= 73"),
    };

    /// <summary>
    /// Default slot labels and macros for contests: CQ TEST, exchange, TU, own call,
    /// other station's call and the usual requests.
    /// </summary>
    public static readonly (string Fkey, string Macro)[] ContestDefaults =
    {
        ("CQ TEST",  "CQ TEST * * TEST"),
        ("EXCH",     "! 5NN <STX_STRING>"),
        ("TU",       "TU * TEST"),
        ("MY CALL",  "*"),
        ("HIS CALL", "!"),
        ("AGN?",     "AGN?"),
        ("NR?",      "NR?"),
        ("CALL?",    "CL?"),
        ("EXCH x2",  "5NN <STX_STRING> <STX_STRING>"),
        ("QRL?",     "QRL?"),
        ("TU",       "TU"),
        ("?",        "?"),
    };

    /// <summary>
    /// Reads the Label=Macro lines of the [CW] section of an INI file.
    /// Keys are case-insensitive; empty values are skipped.
    /// </summary>
    public static Dictionary<string, string> ParseDalvoBexIni(IEnumerable<string> lines)
    {
        // Keys ignore case, so "CQ" and "cq" share one entry and the later line wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool inCw = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Any section header switches reading on or off, so only lines between [CW] and
                // the next header are read.
                inCw = line.Equals("[CW]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inCw) continue;
            int i = line.IndexOf('=');
            // Lines without '=' or starting with '=' are skipped.
            if (i > 0)
            {
                var k = line[..i].Trim();
                var v = line[(i + 1)..].Trim();
                if (v.Length > 0) map[k] = v;
            }
        }
        return map;
    }

    /// <summary>Macro tokens that can be used in a macro.</summary>
    public static readonly string[] Tokens =
    {
        "!", "*", "<HIS_NAME>", "<STTX>", "<STRX>", "<NAME>", "<QTH>", "<GRID>", "<RIG>",
        "<ANTENNA>", "<POWER>", "<COUNTRY>", "<MY_ADD_INFO>", "<HIS_CLEAN_CALLSIGN>",
        "<MY_CLEAN_CALLSIGN>", "<FREQUENCY>", "<BAND>", "<MODE>", "<DATE>", "<TIME>", "<ISUTC>",
        "<STX_STRING>", "<SRX_STRING>",
    };
}
