/*
 * Remembers words heard clearly during one contact and uses them to replace later noisy readings
 * of the same word. Add collects tokens from confident words that are absent from the general
 * vocabulary. Correct asks Best for a replacement for each low-confidence word. OnFrequency clears
 * the memory when the listening frequency jumps. Best tries a Morse-distance match first and a
 * long shared substring second, and gives up whenever two candidates are too close to tell apart.
 */
using System.Text.RegularExpressions;
using static CwDecoder.Core.Stage2;

namespace CwDecoder.Core;

/// <summary>
/// Session memory that patches what the 4 gram dictionary cannot know: your own
/// callsign, a fellow ham's name, a ham city, a rare suffix.
///
/// The contact's word was first heard well (≥0.7), gathered here; the next time
/// the same word passes noisily, select it from these words — not only from
/// General but also from the contact's own ones. When the contact changes
/// (frequency+1kHz) the memory is cleared — we are talking about someone else.
/// </summary>
public sealed class ContactMemory
{
    /// <summary>A trustworthy word enters memory only when heard at least this well.</summary>
    public const double MemConf = 0.7;

    /// <summary>The heard word counts as "noisy" — fix it — only at a confidence below this.</summary>
    public const double FixConf = 0.7;

    /// <summary>Acceptable distance (in dit-dah units) and an unambiguous margin over the runner-up.</summary>
    public const double MaxDist = 2.0;

    public const double Margin = 0.6;

    /// <summary>Contact-change jump in hertz.</summary>
    public const double FreqJumpHz = 1000.0;

    /// <summary>
    /// _words maps each remembered token to how many times it was heard. The counts are exposed
    /// through Words but play no part in choosing a replacement.
    /// </summary>
    private readonly HashSet<string> _vocab;
    private readonly Dictionary<string, int> _words = new(StringComparer.Ordinal);
    private double? _freqHz;

    public ContactMemory(IEnumerable<string> generalVocab)
    {
        _vocab = new HashSet<string>(generalVocab, StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, int> Words => _words;

    public void Clear() => _words.Clear();

    /// <summary>
    /// Contact change: <see cref="Clear"/> and <c>true</c> when the frequency
    /// has shifted by more than <see cref="FreqJumpHz"/> from the last one.
    /// </summary>
    public bool OnFrequency(double hz, double jumpHz = FreqJumpHz)
    {
        // The first call only records the frequency. Example: 7030000 then 7031500 Hz differ by
        // 1500 > 1000 and clear the memory, while a difference of exactly 1000 does not.
        bool jump = _freqHz is { } prev ? Math.Abs(hz - prev) > jumpHz : false;
        _freqHz = hz;
        if (jump)
        {
            Clear();
        }

        return jump;
    }

    /// <summary>A trustworthy word not in General is remembered.</summary>
    public void Add(IEnumerable<Word> words)
    {
        foreach (var w in words)
        {
            // Only words from the plain source or "granice" are learned; anything from another
            // source, or below 0.7, is skipped.
            if (w.Conf < MemConf || w.Src is not ("" or "granice"))
            {
                continue;
            }

            foreach (Match m in Token.Matches(w.Text))
            {
                string t = m.Value;
                // Tokens shorter than 3, known general words and tokens made only of digits and
                // slashes are not stored, so a number such as 123 is never remembered.
                if (t.Length < 3 || _vocab.Contains(t) || !t.Any(char.IsLetter))
                {
                    continue;
                }

                _words[t] = _words.TryGetValue(t, out int c) ? c + 1 : 1;
            }
        }
    }

    private static int LongestCommon(string a, string b)
    {
        int best = 0;
        for (int i = 0; i < a.Length; i++)
        {
            for (int j = 0; j < b.Length; j++)
            {
                int k = 0;
                while (i + k < a.Length && j + k < b.Length && a[i + k] == b[j + k])
                {
                    k++;
                }

                best = Math.Max(best, k);
            }
        }

        return best;
    }

    private string? Best(string t)
    {
        if (_words.Count == 0 || t.Length < 3)
        {
            return null;
        }

        string seq = Corrector.MorseSeq(t);

        // 1. By Morse distance — the main signal, immune to length.
        var ranked = _words.Keys.Where(m => m != t)
            .Select(m => (d: Corrector.MorseDist(seq, Corrector.MorseSeq(m)), m))
            .OrderBy(x => x.d).ThenBy(x => x.m, StringComparer.Ordinal).ToList();
        // Example: distances 0.5 and 1.3 leave a margin of 0.8, so the nearest word wins. With 0.5
        // and 0.9 the margin is only 0.4, and the substring test decides instead.
        if (ranked.Count > 0 && ranked[0].d <= MaxDist
            && (ranked.Count == 1 || ranked[1].d - ranked[0].d >= Margin))
        {
            return ranked[0].m;
        }

        // 2. By the longest common substring — the decoder has swallowed other letters,
        // but the remembered word still sits inside what was heard.
        var fuzzy = _words.Keys.Where(m => m.Length >= 4)
            .Select(m => (m, c: LongestCommon(t, m)))
            .Where(x => x.c >= 4 && x.c >= Margin * x.m.Length).ToList();
        return fuzzy.Count == 1 ? fuzzy[0].m : null; // two candidates of equal weight: unsure
    }

    /// <summary>Replaces noisy words with remembered ones. Copies; does not change the trusted or unknown.</summary>
    public List<Word> Correct(IEnumerable<Word> words)
    {
        var outp = new List<Word>();
        foreach (var w in words)
        {
            // A word is left as it is when it is confident, comes from another source, or already
            // is a remembered word.
            string? m = !(w.Conf < FixConf) || w.Src is not ("" or "granice")
                || _words.ContainsKey(w.Text)
                    ? null
                    : Best(w.Text);
            // The record is copied with the new text and Src "kontekst"; the input words are not
            // modified.
            outp.Add(m != null ? w with { Text = m, Src = "kontekst" } : w);
        }

        return outp;
    }

    private static readonly Regex Token = new("[A-Z0-9/]+", RegexOptions.Compiled);
}
