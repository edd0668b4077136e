/*
 * Fills empty station settings from a shared JSON document and returns the keys it applied. Apply
 * parses the text once, then sends each field through local helpers that trim, normalize and
 * range-check the value, and record the key in the returned list. String fields are filled only
 * while the current value is blank; speed, language and rig are skipped once the INI already holds
 * their key. The rig and CW key sections depend on the operating system, which the windows
 * argument can override for the key port. Invalid values are skipped rather than reported.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CwDecoder.Core.Tx;

namespace CwDecoder.Core.Settings;

/// <summary>
/// Przejmuje dane stacji ze wspólnego pliku JSON. Uzupełnia wyłącznie pola,
/// których ustawienia jeszcze nie mają.
/// </summary>
public static class DalvoBexShare
{
    /// <summary>Mapuje JSON na <paramref name="s"/> i zwraca listę przejętych kluczy; pusta lista = nic (błędny JSON też).</summary>
    /// <param name="windows">null = bieżący system; jawnie go podają testy.</param>
    public static List<string> Apply(AppSettings s, string json, Func<string, bool> langOk, bool? windows = null)
    {
        var got = new List<string>();
        JsonElement r;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The clone outlives the document disposed at the end of the using block; the original
            // RootElement would be unusable after that.
            r = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON returns the same empty list as JSON that supplies nothing.
            return got;
        }
        if (r.ValueKind != JsonValueKind.Object)
            return got;

        // A missing key, or a value that is not a string (for example a number), reads as an empty
        // string, so later checks treat it as absent.
        string Str(string k)
        {
            return r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim() : "";
        }

        void SetStr(string k, Func<string> cur, Action<string> set, Func<string, string?>? norm = null)
        {
            string v = Str(k);
            if (norm != null)
                v = norm(v) ?? "";
            // A null from the normalizer becomes empty and is skipped, as is any value over 200
            // characters; a current value of only spaces still counts as empty and is overwritten.
            if (v.Length == 0 || v.Length > 200 || cur().Trim().Length > 0)
                return;
            set(v);
            got.Add(k);
        }

        SetStr("myCall", () => s.MyCall,
            v => s.MyCall = v,
            v => {
                v = v.ToUpperInvariant();
                // Accepts 3 to 12 characters after upper-casing, limited to ASCII letters, digits
                // and '/'.
                return v.Length is >= 3 and <= 12 && v.All(c => char.IsAsciiLetterOrDigit(c) || c == '/') ? v : null;
            });
        SetStr("myGrid", () => s.MyGrid,
            v => s.MyGrid = v,
            v => Maidenhead.IsGrid(v) ? Maidenhead.Normalize(v) : null);
        SetStr("myName", () => s.TxMyName, v => s.TxMyName = v);
        SetStr("myQth", () => s.TxMyQth, v => s.TxMyQth = v);
        // Opisy stacji (rig/antenna/power)
        SetStr("myRig", () => s.TxMyRig, v => s.TxMyRig = v);
        SetStr("myAntenna", () => s.TxMyAntenna, v => s.TxMyAntenna = v);
        SetStr("myPower", () => s.TxMyPower, v => s.TxMyPower = v);
        // Kraj stacji
        SetStr("myCountry", () => s.TxMyCountry, v => s.TxMyCountry = v);
        // Depends on the INI key, not on the current value; 5 to 50 inclusive, and a fractional
        // number such as 20.5 fails TryGetInt32 and is skipped.
        if (!s.HasKey("TX", "Wpm")
            && r.TryGetProperty("cwWpm", out var wpm) && wpm.ValueKind == JsonValueKind.Number
            && wpm.TryGetInt32(out int w) && w is >= 5 and <= 50)
        {
            s.TxWpm = w;
            got.Add("cwWpm");
        }

        // Język: tylko gdy langOk go uznaje
        string lang = Str("language");
        // Needs no UI/Language key, an empty current language and approval from the caller's
        // langOk callback.
        if (!s.HasKey("UI", "Language") && s.Language.Length == 0 && lang.Length > 0 && langOk(lang))
        {
            s.Language = lang;
            got.Add("language");
        }

        // CAT: OmniRig 1/2 (Windows) lub rigctld host:port
        if (!s.HasKey("RIG", "Enabled"))
        {
            // Lower-casing lets "Hamlib" or "OmniRig" match; any other source leaves the rig
            // untouched.
            string rigSource = Str("rigSource").ToLowerInvariant();
            if (rigSource == "hamlib")
            {
                var hp = ParseHostPort(Str("rigctldHost"));
                if (hp != null)
                {
                    (s.RigEnabled, s.RigBackend, s.RigHost, s.RigPort) = (true, RigBackend.Hamlib, hp.Value.host, hp.Value.port);
                    // rigctldFollowsMain only changes the reported label; no setting stores it.
                    got.Add(r.TryGetProperty("rigctldFollowsMain", out var fm)
                        && fm.ValueKind == JsonValueKind.True ? "rigctld (Rig 0 za MAIN)" : "rigctld");
                }
            }
            else if (rigSource == "omnirig" && OperatingSystem.IsWindows()
                     && r.TryGetProperty("omniRig", out var o) && o.ValueKind == JsonValueKind.Number
                     && o.TryGetInt32(out int omni) && omni is 1 or 2)
            {
                (s.RigEnabled, s.RigBackend, s.OmniRigNo) = (true, RigBackend.OmniRig, omni);
                got.Add("omniRig");
            }
        }

        // Klucz CW: Windows - "cwKeyPort" (port COM) z linią klucza i PTT;
        // Unix: "cwKeyPortUnix" (port /dev/...). Wartości spoza zakresu są pomijane.
        bool win = windows ?? OperatingSystem.IsWindows();
        // Off Windows, cwKeyPortUnix wins when it holds a /dev/ path; otherwise cwKeyPort is used,
        // and on Windows it always is.
        string keyKey = !win && IsSerialPort(Str("cwKeyPortUnix")) && Str("cwKeyPortUnix").StartsWith("/dev/")
            ? "cwKeyPortUnix"
            : "cwKeyPort";
        string keyVal = Str(keyKey);
        // Off Windows the chosen value must still start with /dev/, so a COM3 in cwKeyPort is
        // ignored there.
        if (s.TxPort.Trim().Length == 0 && IsSerialPort(keyVal)
            && (win || keyVal.StartsWith("/dev/", StringComparison.Ordinal)))
        {
            s.TxPort = keyVal;
            got.Add(keyKey);
            // Key and PTT lines are read only when the port was applied, and are not added to the
            // returned list; the key line cannot be NONE.
            if (Line(Str("cwKeyLine"), allowNone: false) is { } kl)
                s.TxKeyLine = kl;
            if (r.TryGetProperty("cwPttLine", out var p) && p.ValueKind == JsonValueKind.String
                && Line(p.GetString() ?? "", allowNone: true) is { } pl)
            {
                s.TxPttLine = pl;
            }
        }
        return got;
    }

    /// <summary>host:port; host z liter i cyfr ASCII, kropek i myślników, port 1-65535. Błąd = null.</summary>
    internal static (string host, int port)? ParseHostPort(string v)
    {
        int colon = v.LastIndexOf(':');
        // Example: "localhost:4532" gives colon 9 and port 4532; a leading colon or no colon is
        // rejected.
        if (colon <= 0 || !int.TryParse(v.AsSpan(colon + 1), out int port) || port is < 1 or > 65535)
            return null;
        string host = v[..colon].Trim();
        return host.Length is > 0 and < 100 && host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
            ? (host, port)
            : null;
    }

    private static bool IsSerialPort(string v)
    {
        // Accepts COM plus 1 to 3 digits in any letter case, or any /dev/ path, under 64
        // characters with no whitespace.
        return v.Length > 0 && v.Length < 64 && !v.Any(char.IsWhiteSpace)
            && (Regex.IsMatch(v, @"^COM\d{1,3}$", RegexOptions.IgnoreCase) || v.StartsWith("/dev/", StringComparison.Ordinal));
    }

    /// <summary>Linia sterowania ("DTR"/"RTS", allowNone: także "NONE" i pusta); inne wartości = null, klucz bez zmian.</summary>
    private static KeyLine? Line(string v, bool allowNone)
    {
        // An empty string gives None only when allowNone is set; otherwise it returns null like
        // any unknown value.
        return v.Trim().ToUpperInvariant() switch
        {
            "DTR" => KeyLine.Dtr,
            "RTS" => KeyLine.Rts,
            "NONE" or "" when allowNone => KeyLine.None,
            _ => null,
        };
    }
}
