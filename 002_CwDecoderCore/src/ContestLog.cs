/*
 * Builds the set of CALL|BAND keys for one contest from an ADIF log file. Worked drops the header,
 * splits the rest into records, and Fields extracts each record's length-prefixed values by name.
 * Key yields both the stored form and the looked-up form, so callers compare under the same
 * normalisation.
 */
using System.Text.RegularExpressions;

namespace CwDecoder.Core;

/// <summary>
/// Reads a contest ADIF log to answer the display's DUPE question —
/// "worked on CALL|BAND in this contest?". Read-only.
/// </summary>
public static class ContestLog
{
    private static readonly Regex Field = new(@"<([A-Za-z_]+):(\d+)(?::[A-Za-z])?>",
        RegexOptions.Compiled);

    /// <summary>CALL|BAND of records whose CONTEST_ID is this contest. Empty on any trouble.</summary>
    public static HashSet<string> Worked(string adifPath, string contestId)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A blank contest id or a missing file gives an empty set without reading anything.
        if (contestId.Trim().Length == 0 || !File.Exists(adifPath))
        {
            return set;
        }

        try
        {
            string text = File.ReadAllText(adifPath, System.Text.Encoding.UTF8);
            int eoh = text.IndexOf("<EOH>", StringComparison.OrdinalIgnoreCase);
            if (eoh >= 0)
            {
                // Skips the five characters of the <EOH> tag; without that tag, the whole file is
                // treated as records.
                text = text[(eoh + 5)..];
            }

            // Split on <EOR> and parse each record afterwards by length-prefixed
            // fields.
            foreach (string recordText in Regex.Split(text, "<EOR>",
                RegexOptions.IgnoreCase))
            {
                var fields = Fields(recordText);
                if (fields.TryGetValue("CONTEST_ID", out string? cid)
                    && cid.Equals(contestId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && fields.TryGetValue("CALL", out string? call))
                {
                    // A record without BAND is stored with an empty band after the bar. The set
                    // compares case-insensitively.
                    set.Add(Key(call, fields.GetValueOrDefault("BAND", "")));
                }
            }
        }
        catch
        {
            // Claim nothing we cannot read.
        }

        return set;
    }

    public static string Key(string call, string band) =>
        call.Trim().ToUpperInvariant() + "|" + band.Trim().ToUpperInvariant();

    private static Dictionary<string, string> Fields(string rec)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Field.Matches(rec))
        {
            // The length counts the characters of the value after the tag, so <BAND:3>20M yields
            // 20M. A length too large for int throws, and Worked then returns an empty set.
            int len = int.Parse(m.Groups[2].Value);
            int start = m.Index + m.Length;
            // A length running past the record's end is cut to what remains, and a later field
            // with the same name overwrites an earlier one.
            string body = rec.Substring(start, Math.Min(len, rec.Length - start));
            d[m.Groups[1].Value] = body.Trim();
        }

        return d;
    }
}
