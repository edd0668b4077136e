/*
 * Turns text into a keying plan: key-down and key-up offsets in ms from the plan's start, timed by
 * PARIS (a dot is 1200/wpm ms, a dash three dots, one dot between elements). Prosigns written as
 * <AR> are keyed as one character with no letter gap inside. Hand above zero varies each element
 * and gap a little, as a human fist does.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CwDecoder.Core.Tx;

/// <summary>Plan nadawania CW: znaki → elementy z czasami.</summary>
public static class CwSchedule
{
    /// <summary>Znaki, które da się nadać.</summary>
    public static IReadOnlyDictionary<char, string> Table => Morse.Table;

    /// <summary>Znaki łączone (&lt;AR&gt; …): nazwa → kod nadawany bez przerwy między literami.</summary>
    public static readonly IReadOnlyDictionary<string, string> Prosigns = new Dictionary<string, string>
    {
        ["AR"] = ".-.-.", ["AS"] = ".-...", ["BK"] = "-...-.-", ["BT"] = "-...-",
        ["KN"] = "-.--.", ["SK"] = "...-.-", ["SN"] = "...-.", ["CL"] = "-.-..-..",
    };

    static readonly Regex ProsignRe = new(@"<([A-Z]{2})>", RegexOptions.CultureInvariant);

    /// <summary>Długość kropki w ms (PARIS).</summary>
    public static double DotMs(int wpm) => 1200.0 / Math.Max(1, wpm);

    /// <summary>Litery bez znaków diakrytycznych (Ł → L, ó → o).</summary>
    public static string Ascii(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c switch { 'Ł' => 'L', 'ł' => 'l', 'Đ' => 'D', 'đ' => 'd', 'ß' => 'S', 'Ø' => 'O', 'ø' => 'o', _ => c });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Tekst do nadania: wielkie litery, tylko znaki z <see cref="Table"/>, spacje i znane
    /// znaki łączone; odstępy pojedyncze.</summary>
    public static string Clean(string s)
    {
        s = Ascii(s).ToUpperInvariant();
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            var m = s[i] == '<' ? ProsignRe.Match(s, i) : null;
            if (m is { Success: true } && m.Index == i && Prosigns.ContainsKey(m.Groups[1].Value))
            { sb.Append(m.Value); i += m.Length - 1; }
            else if (Table.ContainsKey(s[i])) sb.Append(s[i]);
            else if (char.IsWhiteSpace(s[i]) && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Znaki łączone zapisane znakiem z tabeli (&lt;AR&gt; → +, &lt;BT&gt; → =), pozostałe
    /// jako zwykłe litery — tak, żeby tekst dał się wysłać jednym poleceniem keyera.</summary>
    public static string PlainProsigns(string s)
        => ProsignRe.Replace(s, m =>
        {
            var code = Prosigns.GetValueOrDefault(m.Groups[1].Value);
            var same = Table.FirstOrDefault(kv => kv.Value == code).Key;
            return same != '\0' ? same.ToString() : m.Groups[1].Value;
        });

    /// <summary>
    /// Plan kluczowania. <paramref name="hand"/> 0 = równy rytm, do 20 = odchyłki ręki w procentach;
    /// <paramref name="letterDots"/> i <paramref name="wordDots"/> to przerwy między znakami i słowami w kropkach.
    /// </summary>
    public static List<KeyElement> Plan(string text, int wpm, int hand = 0, Random? rng = null,
                                        double letterDots = 3, double wordDots = 7)
    {
        double dot = DotMs(wpm);
        double spread = Math.Clamp(hand, 0, 20) / 100.0;
        if (spread > 0) rng ??= new Random();
        double Vary(double ms) => spread > 0 ? ms * (1 + (rng!.NextDouble() * 2 - 1) * spread) : ms;

        var plan = new List<KeyElement>();
        double t = 0;
        // Gap owed before the next element: none at the start, a letter or word gap after a char.
        double pending = 0;
        bool any = false;
        for (int i = 0; i < text.Length; i++)
        {
            string? code = null;
            int at = i;
            if (text[i] == '<')
            {
                var m = ProsignRe.Match(text, i);
                if (m.Success && m.Index == i && Prosigns.TryGetValue(m.Groups[1].Value, out var pc))
                { code = pc; i += m.Length - 1; }
            }
            else if (char.IsWhiteSpace(text[i]))
            {
                if (any) pending = Math.Max(pending, wordDots * dot);
                continue;
            }
            if (code is null && !Table.TryGetValue(char.ToUpperInvariant(text[i]), out code)) continue;
            t += any ? Vary(pending) : 0;
            for (int j = 0; j < code.Length; j++)
            {
                if (j > 0) t += Vary(dot);
                double len = Vary(code[j] == '-' ? 3 * dot : dot);
                plan.Add(new KeyElement(t, t + len, at));
                t += len;
            }
            any = true;
            pending = letterDots * dot;
        }
        return plan;
    }

    /// <summary>Czas planu w ms: koniec ostatniego elementu.</summary>
    public static double DurationMs(IReadOnlyList<KeyElement> plan) => plan.Count == 0 ? 0 : plan[^1].OffMs;
}
