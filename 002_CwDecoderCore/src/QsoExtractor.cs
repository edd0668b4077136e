/*
 * Reads a decoded word stream, where each word carries a confidence, and turns it into contact
 * details and a list of stations heard. Keyword first maps Morse near-misses onto anchor words.
 * Extract and CallChips then look for values just after or before those anchors. NormalizeRst,
 * CutNumber and UncutNumber turn cut letters into digits. Exchange uses the same RST-or-NR rule as
 * CutNumber to pick a received serial number. All members are static and keep no state between
 * calls.
 */
namespace CwDecoder.Core;

/// <summary>
/// Vytahuje z dekódovaných slov údaje spojení: volačku protistanice, RST,
/// jméno, QTH a lokátor.
/// </summary>
public static class QsoExtractor
{
    // Výplňová slova přeskočená při hledání hodnoty za kotvou
    private static readonly HashSet<string> Skip =
        ["IS", "HR", "NR", "=", "MY", "OP"];
    /// <summary>
    /// These anchors are the only targets of Keyword. Their order breaks ties between equal
    /// distances, because OrderBy is a stable sort.
    /// </summary>
    private static readonly string[] Keys = ["DE", "UR", "RST", "NAME", "OP", "QTH"];
    private static readonly HashSet<string> GridKeys = ["LOC", "LOCATOR", "QRA", "GRID", "WWL"];

    /// <summary>Slovo blízké v Morseově kódu některé kotvě (DE, UR, RST, NAME, OP, QTH)
    /// nahradí touto kotvou.</summary>
    public static string Keyword(string w)
    {
        // Words that are already anchors, shorter than 2 or longer than 6 characters, or
        // containing a character missing from Morse.Table come back uppercased but otherwise
        // unchanged.
        w = w.ToUpperInvariant();
        if (Keys.Contains(w) || w.Length < 2 || w.Length > 6 || !w.All(Morse.Table.ContainsKey))
            return w;
        var seq = Corrector.MorseSeq(w);
        var dist = Keys
            .Select(k => (k, d: Corrector.MorseDist(seq, Corrector.MorseSeq(k))))
            .OrderBy(x => x.d).ToList();
        // Three- and four-letter anchors (RST, NAME, QTH) allow a distance of 1.6. DE, UR and OP
        // allow only 1.0.
        double thr = dist[0].k.Length >= 3 ? 1.6 : 1.0;
        // Slovo končící stejnými dvěma znaky jako kotva smí mít větší vzdálenost.
        if (dist[0].k.Length >= 3) {
            var k = dist[0].k;
            if (w.EndsWith(k[^2..])) thr = Math.Max(thr, 0.35 * Corrector.MorseSeq(k).Length);
        }
        // The word must be within the threshold and at least 0.5 closer than the runner-up, so a
        // word halfway between two anchors is left alone. Keys has six entries, so dist[1] always
        // exists.
        if (dist[0].d <= thr && dist[1].d - dist[0].d >= 0.5) return dist[0].k;
        return w;
    }

    /// <summary>RST s cut čísly: N=9, T/O=0, A=1, E=5. Platné je jen trojmístné číslo
    /// začínající číslicí 1–5, jinak prázdný řetězec.</summary>
    public static string NormalizeRst(string w)
    {
        // Every listed letter is replaced, so "5NN" gives "599" and "ENN" gives "599". "TNN" gives
        // "099", which fails the leading-digit rule, and any other letter fails the digit check,
        // so both return "".
        var s = w.ToUpperInvariant().Replace('N', '9').Replace('T', '0').Replace('O', '0').
                  Replace('A', '1').Replace('E', '5');
        return s.Length == 3 && s.All(char.IsDigit) && s[0] is >= '1' and <= '5' ? s : "";
    }

    /// <summary>Číslo v cut zápisu (T=0, O=0, A=1, N=9, E=5) za RST s třetí číslicí
    /// alespoň 7 nebo za „NR“. Druhá hodnota říká, zda slovo končí skutečnou číslicí.</summary>
    public static (string num, bool elemental)? CutNumber(string prev, string word)
    {
        var w = word.ToUpperInvariant();
        var p = (prev ?? "").ToUpperInvariant();
        // The previous word must be an RST whose third digit is 7–9 (for example "5NN"), or the
        // word NR.
        if ((NormalizeRst(p) is not ({ Length: 3 } n) || n[2] < '7') && p != "NR") return null;
        // All-digit words are rejected here because Exchange takes them directly. Only TOANE
        // letters and digits are allowed, up to four characters.
        if (w.Length == 0 || w.Length > 4 || w.All(char.IsDigit) || !w.All(c => char.IsDigit(c) || CutAll.Contains(c))) return null;
        // CutAll and CutDigit line up by position, so "1TT" becomes "100" with elemental false,
        // since it ends in a letter.
        var digits = new string(w.Select(c => char.IsDigit(c) ? c : CutDigit[CutAll.IndexOf(c)]).ToArray());
        // Mixed words may have four characters, but words made only of letters may have at most
        // three.
        if (w.Any(char.IsDigit)) return (digits, char.IsDigit(w[^1]));
        if (w.Length > 3) return null;
        return (digits, false);
    }

    // Cut písmena a jim odpovídající číslice
    private const string CutAll = "TOANE";
    private const string CutDigit = "00195";

    /// <summary>Převede cut písmena (T, O, A, U, V, E, B, D, N) na číslice, ale jen ve slově
    /// do šesti znaků, které aspoň jednu číslici obsahuje.</summary>
    public static string UncutNumber(string s)
    {
        // A null input counts as empty. The mapping string lines up with "TOAUVEBDN", so "1TT"
        // becomes "100", while "TEN" has no digit and comes back as "TEN".
        var x = (s ?? "").Trim().ToUpperInvariant();
        return x.Length > 0 && x.Length <= 6 && x.Any(char.IsDigit) &&
            x.All(c => char.IsDigit(c) || "TOAUVEBDN".Contains(c))
            ? new string(x.Select(c => char.IsDigit(c) ? c : "001235789"["TOAUVEBDN".IndexOf(c)]).ToArray())
            : x;
    }

    /// <summary>Poslední číslo exchange za RST nebo „NR“, které se neshoduje s odeslaným
    /// číslem.</summary>
    public static QsoGuess? Exchange(IReadOnlyList<(string W, double Conf)> words, string sent)
    {
        // Leading zeros are stripped so that a sent "005" also matches a received "05". A sent
        // value that is all zeros becomes empty and then filters nothing.
        var snt = (sent ?? "").Trim().TrimStart('0');
        QsoGuess? g = null;
        // Each hit overwrites g, so the last qualifying pair in the stream wins.
        for (int i = 0; i + 1 < words.Count; i++)
        {
            var prev = words[i].W;
            var a = words[i + 1].W.ToUpperInvariant();
            // && binds tighter than ||, so this reads as a strong RST or NR.
            if (NormalizeRst(prev) is ({ Length: 3 } r) && r[2] >= '7' || prev.Equals("NR", StringComparison.OrdinalIgnoreCase))
            {
                // Číslo zapsané jen cut písmeny dostane jistotu nejvýš 0.5.
                string? t = null;
                double sc = words[i + 1].Conf;
                if (a.Length is >= 1 and <= 4 && a.All(char.IsDigit)) t = a;
                else if (CutNumber(prev, a) is var (c,u)) { t = c; if (!u) sc = Math.Min(sc, 0.50); }
                // A number equal to our own sent number is skipped as an echo of our exchange.
                if (t != null && (snt.Length == 0 || t.TrimStart('0') != snt)) g = new(t, sc);
            }
        }
        return g;
    }

    /// <summary>
    /// Last is the word index where the call was last credited, and Runner marks the station
    /// calling CQ.
    /// </summary>
    public sealed record CallChip(string Call, bool Runner, string Why, int Last);

    /// <summary>Volačky v odposlechu: tahoun volající CQ/TEST a další stanice za DE nebo
    /// před RST. Why: <c>CQ</c>/<c>TXT</c>/<c>DE</c>/<c>RST</c> podle původu.</summary>
    public static List<CallChip> CallChips(IReadOnlyList<(string W, double Conf)> words, string myCall, Vocab vocab, int max = 3, IReadOnlyList<bool?>? callMarks = null)
    {
        string my = myCall.Trim().ToUpperInvariant();
        // other maps a call to its index and its DE or RST origin, and later hits overwrite
        // earlier ones. txt counts calls after CQ/TEST, keeping the index of the CQ word. bot
        // counts every word that passes IsCallAt.
        var other = new Dictionary<string, (int, string)>();
        var txt = new Dictionary<string, (int n, int idx)>();
        var bot = new Dictionary<string, (int n, int idx)>();
        for (int i = 0; i < words.Count; i++)
        {
            var w = Keyword(words[i].W);
            // IsCallAt(k) rejects indexes out of range and our own call. A non-null callMarks entry
            // decides alone. Otherwise the word needs confidence ≥0.5, at least three characters,
            // a call in the vocabulary, no glued abbreviation, and must not be a cut number.
            bool IsCallAt(int k) => k >= 0 && k < words.Count && !words[k].W.Equals(my, StringComparison.OrdinalIgnoreCase) &&
                (callMarks is { Count: > 0 } && k < callMarks.Count && callMarks[k] is { } cm ? cm
                 : words[k].Conf >= 0.5 && words[k].W.Length >= 3 &&
                    vocab.IsCall(words[k].W.ToUpperInvariant()) && !Calls.GluedAbbrev(words[k].W.ToUpperInvariant()) &&
                    (k == 0 || CutNumber(words[k - 1].W, words[k].W) == null));
            if (IsCallAt(i)) { var e = bot.GetValueOrDefault(words[i].W.ToUpperInvariant()); bot[words[i].W.ToUpperInvariant()] = (e.n + 1, i); }
            var raw = words[i].W.ToUpperInvariant();
            // Matches both "CQ X" and "CQ DE X", crediting X.
            if ((raw is "CQ" or "TEST") && (IsCallAt(i + 1) || (i + 2 < words.Count && Keyword(words[i + 1].W) == "DE" && IsCallAt(i + 2))))
            { var b = words[IsCallAt(i + 1) ? i + 1 : i + 2].W.ToUpperInvariant(); var e = txt.GetValueOrDefault(b); txt[b] = (e.n + 1, i); }
            else if (w == "DE" && IsCallAt(i + 1)) other[words[i + 1].W.ToUpperInvariant()] = (i + 1, "DE");
            var rst = NormalizeRst(words[i].W);
            // A call directly before a strong RST report (third digit 7–9) is taken as the station
            // being worked.
            if (rst.Length == 3 && rst[2] >= '7' && IsCallAt(i - 1)) other[words[i - 1].W.ToUpperInvariant()] = (i - 1, "RST");
        }
        // The runner is the call with the most CQ hits, with ties going to the most recent.
        var run = txt
            .OrderByDescending(kv => kv.Value.n).ThenByDescending(kv => kv.Value.idx)
            .Select(kv => kv.Key).FirstOrDefault();
        // Without a CQ, the fallback is a call heard at least twice that never appeared after DE
        // or before an RST.
        run ??= bot.Where(kv => kv.Value.n >= 2 && !other.ContainsKey(kv.Key))
            .OrderByDescending(kv => kv.Value.n).ThenByDescending(kv => kv.Value.idx)
            .Select(kv => kv.Key).FirstOrDefault();
        var chips = other.Where(kv => kv.Key != run).Select(kv => new CallChip(kv.Key, false, kv.Value.Item2, kv.Value.Item1));
        var tail = bot.Where(kv => kv.Key != run && !other.ContainsKey(kv.Key))
            .Select(kv => new CallChip(kv.Key, false, "TXT", kv.Value.idx));
        var rest = new List<CallChip>();
        if (run != null) rest.Add(new(run, true, "CQ", txt.TryGetValue(run, out var r) ? r.idx : bot[run].idx));
        // When max is above 0, only DE/RST chips are listed, newest first, capped so the total
        // including the runner is max. When max is 0 or less, bare bot calls are added and nothing
        // is capped.
        var ordered = (max > 0 ? chips : chips.Concat(tail)).OrderByDescending(c => c.Last);
        rest.AddRange(max > 0 ? ordered.Take(run != null ? max - 1 : max) : ordered);
        return rest;
    }

    /// <summary>Údaje spojení za kotvami DE, UR/RST, NAME/OP, QTH a LOC/LOCATOR/QRA/GRID/WWL.
    /// Volačkou je stanice nejčastěji uvedená za DE.</summary>
    public static Dictionary<string, QsoGuess> Extract(IReadOnlyList<(string W, double Conf)> words, string myCall, Vocab vocab)
    {
        var ex = new Dictionary<string, QsoGuess>();
        string my = myCall.ToUpperInvariant();
        var calls = new Dictionary<string, (int n, double conf)>();
        for (int i = 0; i < words.Count; i++)
        {
            (string W, double Conf)? NextWord(int k = 1)
            {
                // Looks up to three words past i, skipping filler such as IS or OP, and returns
                // the first other word, or null.
                for (int j = i + k; j < words.Count && j <= i + 3; j++)
                    if (!Skip.Contains(words[j].W.ToUpperInvariant())) return words[j];
                return null;
            }
            var w = Keyword(words[i].W);
            if (w == "DE"
                && NextWord(1) is var (c, cConf) && c.Length >= 3 && vocab.IsCall(c.ToUpperInvariant())
                && !c.Equals(my, StringComparison.OrdinalIgnoreCase))
            {
                var k = c.ToUpperInvariant();
                var e = calls.GetValueOrDefault(k);
                calls[k] = (e.n + 1, Math.Max(e.conf, cConf));
            }
            // Only a three-character result counts, and a later report overwrites an earlier one.
            if (w is "UR" or "RST" && NextWord(1) is var (r, rConf)
                && NormalizeRst(r) is var rc && rc.Length == 3)
                ex["RstRcvd"] = new(rc, rConf);
            // Names must be all letters and not a known vocabulary word.
            if ((w is "NAME" or "OP") && i + 1 < words.Count && NextWord(1) is var (n, nConf)
                && !vocab.Words.Contains(n.ToUpperInvariant()) && n.All(char.IsLetter))
                ex["Name"] = new(n.ToUpperInvariant(), nConf);
            // A locator after a grid anchor always sets Grid. A bare six-character locator fills
            // it only while Grid is still empty.
            if (GridKeys.Contains(w) && NextWord(1) is var (g, gConf) && Maidenhead.IsGrid(g))
                ex["Grid"] = new(Maidenhead.Normalize(g), gConf);
            else if (w.Length == 6 && Maidenhead.IsGrid(w) && !ex.ContainsKey("Grid"))
                ex["Grid"] = new(Maidenhead.Normalize(w), words[i].Conf);
            // A locator after QTH overwrites Grid. Any other word after QTH goes to Qth, unless it
            // is a vocabulary word or a call.
            if (w == "QTH" && NextWord(1) is var (q, qConf) && Maidenhead.IsGrid(q))
                ex["Grid"] = new(Maidenhead.Normalize(q), qConf);
            else if (w == "QTH" && NextWord(1) is var (qth, qthConf) && !vocab.Words.Contains(qth.ToUpperInvariant()) &&
                !vocab.IsCall(qth.ToUpperInvariant()))
                ex["Qth"] = new(qth.ToUpperInvariant(), qthConf);
        }
        if (calls.Count > 0)
        {
            // The score is twice the DE count plus every occurrence in the stream. For example,
            // two DE hits and three appearances give 2·2+3 = 7.
            foreach (var k in calls.Keys.ToList()) calls[k] = (calls[k].n * 2 + words.Count(x => x.W.Equals(k, StringComparison.OrdinalIgnoreCase)), calls[k].conf);
            var best = calls.OrderByDescending(kv => kv.Value.n).ThenByDescending(kv => kv.Value.conf).First();
            // The confidence reported is the highest one seen after DE, and ties in score also go
            // to the higher confidence.
            ex["Call"] = new(best.Key, best.Value.conf);
        }
        return ex;
    }
}
