/*
 * Parses one command line from the display into a kind and an argument, or null when the line does
 * not fit. It also tells whether a sent text looks like a serial number.
 */
namespace CwDecoder.Core;

/// <summary>
/// CONTEST protocol — a command line from the display. One text line,
/// no JSON, no framing.
///
/// Format:
///   CONTEST:ON &lt;name&gt;    — contest mode on, &lt;name&gt; optional
///   CONTEST:OFF            — contest mode off
///   SENT:&lt;msg&gt;           — what was sent, including the serial (≤ 30 characters)
///   DUPE:&lt;call&gt;          — a callsign to check, 3–15 characters of A–Z, 0–9 and /
/// </summary>
public sealed record ContestMsg(ContestMsg.Kinds Kind, string Arg)
{
    public enum Kinds { On, Off, Sent, Dupe }

    public static ContestMsg? Parse(string msg)
    {
        // Null becomes an empty line. Only the first colon splits the line, so the argument may
        // contain colons, and a line with no colon or starting with one is rejected.
        string s = (msg ?? "").Trim();
        int colon = s.IndexOf(':');
        if (colon <= 0)
        {
            return null;
        }

        // The command name is matched case-insensitively after trimming.
        string head = s[..colon].Trim().ToUpperInvariant();
        string rest = s[(colon + 1)..].Trim();
        switch (head)
        {
            case "CONTEST":
            {
                // At most two parts: after ON, the rest of the line, spaces included, becomes the
                // name. Anything after OFF is ignored.
                string[] p = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    return null;
                }

                if (p[0].Equals("ON", StringComparison.OrdinalIgnoreCase))
                {
                    return new ContestMsg(Kinds.On, p.Length > 1 ? p[1].Trim() : "");
                }

                return p[0].Equals("OFF", StringComparison.OrdinalIgnoreCase)
                    ? new ContestMsg(Kinds.Off, "")
                    : null;
            }

            case "SENT":
            {
                // The message is kept uppercased and must be 1 to 30 characters after trimming.
                return rest.Length is 0 or > 30 ? null : new ContestMsg(Kinds.Sent, rest.ToUpperInvariant());
            }

            case "DUPE":
            {
                // Only the first space-separated token is checked, uppercased, and later tokens
                // are dropped. An empty argument gives an empty string that fails the length test.
                string f = (rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                    ?.ToUpperInvariant()) ?? "";
                if (f.Length is < 3 or > 15 || !f.All(ch => ch is >= 'A' and <= 'Z' or (>= '0' and <= '9') or '/'))
                {
                    return null;
                }

                return new ContestMsg(Kinds.Dupe, f);
            }

            default:
                return null;
        }
    }

    /// <summary>Three or more digits, or a leading zero: looks like a serial number.</summary>
    public static bool LooksSerial(string? sent)
    {
        string s = (sent ?? "").Trim();
        // Examples: 001 and 05 look serial, 12 does not and 123 does; any non-digit rejects the
        // text.
        return s.Length > 0 && s.All(char.IsDigit) && (s.Length >= 3 || s[0] == '0');
    }
}
