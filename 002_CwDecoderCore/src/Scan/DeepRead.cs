/*
 * Decodes a stretch of one channel several times over and settles each word by vote. Run pads and
 * extracts the audio, cuts it into pieces once per reading, and sends each piece through the
 * pipeline's decoder. It keeps alternatives for uncertain words and, on the first reading only,
 * the classic decoder's words. Choose merges overlapping candidates from all readings into places
 * and picks a winner for each place. Station profiles then give every word an Op, rhythm and
 * dictionary gluing join fragments, and element respelling runs last. All times stay relative to
 * the extracted buffer until the final shift into file time.
 */
namespace CwDecoder.Core.Scan;

using System.Runtime.CompilerServices;
using CwDecoder.Core.Classic;

/// <summary>Cel kanały fragmentami; każdy kawałek przez pełny dwustopniowy potok;
/// wypowiedź wygrywa słowem. Zamiast geometrii — głosowanie nad odczytami.</summary>
public static class DeepRead
{
    /// Różne pory wypowiedzi wpadają w kawałki i aprecyzje inne — zbiór słowa nie
    /// rozkłada się po równo między odczyty, zysk rośnie z ich liczbą. Domyślnie
    /// jeden (pomiar: CZR-11006 63/68→64/68, zero zmian osobniczych, 8 słów rzadszych
    /// niż przy trójce, 10 razy szybciej); do trzech — <c>CW_DOKLADNA_ODCZYTY</c>.
    public static readonly double[] PieceLengths = [60, 45, 75];

    /// <summary>
    /// Pads the window by two seconds on each side, clamped to zero and to the file length, so
    /// words cut at the edges still decode. t0c becomes the shift that maps buffer times back to
    /// file time; for example, t0=1 and t1=10 in a 9-second file give 0 to 9.
    /// </summary>
    public static Result Run(IqFile file, double hz, double t0, double t1, Pipeline pipe,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        var t0c = Math.Max(0, t0 - 2);
        var t1c = Math.Min(file.Info.Seconds, t1 + 2);
        var x = Channelizer.Extract(file, hz, t0c, t1c, 600, 250);
        return Run(x, t0c, pipe, progress, ct);
    }

    public static Result Run(float[] x, double shift, Pipeline pipe,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        var readings = new List<List<Cand>>();
        var classic = new List<(string T, double A, double B)>();
        // An unparsable or missing value gives one reading, and a value such as 7 is clamped to 3,
        // the length of PieceLengths. Reading r therefore always has a piece length.
        var nr = int.TryParse(Environment.GetEnvironmentVariable("CW_DOKLADNA_ODCZYTY"), out var n)
            ? Math.Clamp(n, 1, PieceLengths.Length) : 1;
        // One extra share is reserved for the work after the readings, so the loop reports at most
        // nr/total before the final Invoke(1). With one reading, the loop covers 0 to 0.5.
        var total = nr + 1;
        var done = 0;
        for (var r = 0; r < nr; r++)
        {
            var cs = new List<Cand>();
            var cuts = FileScan.Pieces(x, new FileScan.Options(0, PieceLengths[r]));
            var done2 = 0;
            foreach (var (a, b) in cuts)
            {
                ct.ThrowIfCancellationRequested();
                // For example, in reading 0 of a single-reading run, before piece 2 of 4 the value
                // is (0 + 2/4) / 2 = 0.25.
                progress?.Invoke((done + done2++ / (double)cuts.Count) / total);
                var piece = x[a..b];
                // Samples are at 8000 per second, so the piece's start index divided by 8000 is
                // its offset in seconds. Adding it to every word time makes the times relative to
                // the buffer.
                var offset = a / 8000.0;
                var r1 = pipe.Decode(piece, 8000);
                foreach (var w in r1.Words)
                {
                    // Alternatives are requested only for words under 0.95 confidence with at
                    // least two characters. Four are asked for, empty ones and the chosen text are
                    // dropped, and at most three are kept.
                    var alts = w.Conf < 0.95 && w.Text.Length >= 2
                        ? pipe.Alternatives(r1.Prediction, w.T0, w.T1, 4).Select(q => q.Text)
                              .Where(t => t.Length > 0 && t != w.Text).Take(3).ToArray()
                        : [];
                    cs.Add(new Cand(r, w.Text, w.Conf, offset + w.T0, offset + w.T1, alts));
                }
                // The classic decoder runs only on the first reading's pieces, so classic words
                // are collected once however many readings there are. Empty words are skipped.
                if (r == 0)
                    foreach (var c in Classic.ClassicDecoder.Decode(piece, 600).Words)
                        if (c.Text.Length > 0) classic.Add((c.Text, offset + c.T0, offset + c.T1));
            }
            readings.Add(cs);
            progress?.Invoke((++done) / (double)total);
        }

        var words = Choose(readings, classic, WordList.Default);
        var env = StationMemory.Envelope(x, 8000, 600);
        // Blocks hold first and last word indices (a, b). Each block's profile is measured on the
        // audio from 50 ms before its first word to 50 ms after its last.
        var blocks = StationMemory.Blocks(words.Select(w => (w.T0, w.T1)).ToList(), 0.9);
        var profile = blocks.Select(b => StationMemory.Measure(x, 8000, env,
            words[b.a].T0 - 0.05, words[b.b].T1 + 0.05, 600)).ToList();
        var ms = StationMemory.Whole(profile, null, null);
        // Fill yields one Op per word, indexed like words, and the Select below copies each one
        // into its word.
        var ops = StationMemory.Fill(blocks, ms, words.Count);
        // The debug output prints, for each block, its start time, its profile fields (zero where
        // the profile is null) and its words padded or cut to 40 characters.
        if (Environment.GetEnvironmentVariable("CW_DOKLADNA_DEBUG") != null)
            for (var i = 0; i < blocks.Count; i++)
                Console.Error.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{words[blocks[i].a].T0,7:F1} n={profile[i]?.N ?? 0,3} ton={profile[i]?.Tone ?? 0,7:F2} " +
                    $"lev={profile[i]?.LevelDb ?? 0,6:F1} u={1000 * (profile[i]?.Unit ?? 0),5:F1} " +
                    $"r={profile[i]?.DashRatio ?? 0,4:F2}  {string.Join(' ', words.Skip(blocks[i].a).Take(blocks[i].b - blocks[i].a + 1).Select(w => w.Text)).PadRight(40)[..40]}"));
        words = words.Select((w, i) => w with { Op = ops[i] }).ToList();

        // Both gluing steps run after the Op values are set, because Glue only joins words that
        // share an Op.
        words = FileScan.GlueByRhythm(words);

        // Język rozpoznawany na pełnym słowniku; sklejanie bierze słownik tego języka,
        // poprawki elementów — pełny słownik.
        var all = WordList.Default;
        var lang = MorseRespell.DetectLanguage(words.Select(w => w.Text), all);
        // A negative language index means no language was found, so gluing falls back to the full
        // list.
        var lex = lang >= 0 ? new WordList([all.Language(lang)]) : all;
        words = Glue(words, lex);

        if (Environment.GetEnvironmentVariable("CW_DOKLADNA_BEZ_ELEMENTOW") == null)
            words = MorseRespell.Apply(words, all, lang);

        progress?.Invoke(1);
        // Every time is shifted from buffer time to file time here and nowhere earlier.
        return new Result(words.Select(w => w with { T0 = w.T0 + shift, T1 = w.T1 + shift }).ToList(), readings.Count, x.Length / 8000.0);
    }

    /// <summary>
    /// With a single reading, each candidate becomes a word as it is. It gets a classic word only
    /// when exactly one classic word's midpoint falls within its span widened by 50 ms.
    /// </summary>
    internal static List<ScanWord> Choose(List<List<Cand>> readings,
        List<(string T, double A, double B)> classic, WordList lex)
    {
        if (readings.Count == 1)
            return readings[0].OrderBy(c => c.T0)
                .Select(c =>
                {
                    var cl = classic.Where(q => (q.A + q.B) / 2 >= c.T0 - 0.05 && (q.A + q.B) / 2 <= c.T1 + 0.05)
                        .Select(q => q.T).ToList();
                    return new ScanWord(c.Text, c.Conf, c.T0, c.T1, 0) { Alts = c.Alts, Classic = cl.Count == 1 ? cl[0] : null };
                }).ToList();
        // Candidates from all readings are sorted by start and swept into places. A candidate
        // opens a new place unless it starts at least 30 ms before the latest end so far; with an
        // end of 2.00, a start at 1.98 opens a new place, while 1.96 joins.
        var all = readings.SelectMany(r => r).OrderBy(c => c.T0).ToList();
        var places = new List<List<Cand>>();
        var placeEnd = double.NegativeInfinity;
        foreach (var c in all)
        {
            if (places.Count == 0 || c.T0 > placeEnd - 0.03)
            {
                places.Add([]);
                placeEnd = c.T1;
            }
            places[^1].Add(c);
            placeEnd = Math.Max(placeEnd, c.T1);
        }
        var result = new List<ScanWord>();
        foreach (var place in places)
        {
            var g0 = place.Min(c => c.T0);
            var g1 = place.Max(c => c.T1);
            var votes = new Dictionary<string, (double Score, double Sum, int N, string Parts)>();
            // Votes are keyed by the text with spaces removed, so "AB C" and "ABC" share one
            // entry, which keeps the spacing of the first voter. Empty keys are dropped. Score
            // adds weights, while Sum and N hold the confidences for the tie-break.
            void Cast(string spaced, double v, double conf)
            {
                var key = spaced.Replace(" ", "");
                if (key.Length == 0)
                    return;
                var s = votes.TryGetValue(key, out var cur) ? cur : (0, 0, 0, spaced);
                votes[key] = (s.Score + v, s.Sum + conf, s.N + 1, s.Parts);
            }
            var byReading = place.GroupBy(c => c.Reading).ToList();
            // Each reading casts a full vote for its words in the place, joined by spaces, with
            // their mean confidence. Only a reading with a single word there also casts its
            // alternatives, at weight 0.3.
            foreach (var rg in byReading)
            {
                var ws = rg.OrderBy(c => c.T0).ToList();
                Cast(string.Join(' ', ws.Select(c => c.Text)), 1.0, ws.Average(c => c.Conf));
                if (ws.Count == 1)
                    foreach (var alt in ws[0].Alts)
                        Cast(alt, 0.3, 0);
            }
            // The classic words whose midpoints lie in the place, widened by 50 ms, add one joined
            // half-vote.
            var here = classic.Where(q => (q.A + q.B) / 2 >= g0 - 0.05 && (q.A + q.B) / 2 <= g1 + 0.05).Select(q => q.T).ToList();
            if (here.Count > 0)
                Cast(string.Join(' ', here), 0.5, 0);
            // The highest score wins, with 0.4 added for a dictionary word of three or more
            // letters, and ties go to the higher mean confidence. For example, if one reading
            // gives HELLO (in the dictionary, 1.4) and another gives HELP O with classic agreement
            // (1.5), HELP O wins.
            var best = votes.OrderByDescending(kv => kv.Value.Score + (OneWord(kv.Key, lex) ? 0.4 : 0))
                            .ThenByDescending(kv => kv.Value.N > 0 ? kv.Value.Sum / kv.Value.N : 0).First();
            var alts = votes.Where(kv => kv.Key != best.Key).OrderByDescending(kv => kv.Value.Score)
                            .Select(kv => kv.Value.Parts).Take(4).ToArray();
            // Pewność to udział głosów zwycięzcy w liczbie odczytów.
            var score = Math.Min(1.0, best.Value.Score / readings.Count);
            // A dictionary winner stays one word even if its first voter spaced it; otherwise the
            // stored spacing splits it.
            var parts = OneWord(best.Key, lex) ? [best.Key] : best.Value.Parts.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Granice słów pochodzą z odczytu, którego podział zgadza się ze zwycięzcą;
            // bez takiego odczytu miejsce dzielone jest po równo.
            var saved = byReading.Where(rg => string.Join(' ', rg.OrderBy(c => c.T0).Select(c => c.Text)) == string.Join(' ', parts))
                                 .Select(rg => rg.OrderBy(c => c.T0).ToList()).FirstOrDefault();
            // In an equal split, a place from 1.0 to 2.2 with three parts gets 1.0–1.4, 1.4–1.8
            // and 1.8–2.2.
            for (var k = 0; k < parts.Length; k++)
            {
                var a0 = saved != null ? saved[k].T0 : g0 + (g1 - g0) * k / parts.Length;
                var a1 = saved != null ? saved[k].T1 : g0 + (g1 - g0) * (k + 1) / parts.Length;
                result.Add(new ScanWord(parts[k], score, a0, a1, 0) { Alts = alts, Classic = here.Count == 1 ? here[0] : null });
            }
        }
        return result;
    }

    /// Łączenie dwuwyrazowych odczytów: mały przerywnik i słowo leksykonowe dłuższe
    /// niż składowe — da się (diabły w wiadrze, wypowiedzi 82 i 95). Wynik jest
    /// pewny tyle, ile najsłabszy składnik; odczyt rozdzielony trafia w alternatywy.
    internal static List<ScanWord> Glue(List<ScanWord> words, WordList lex)
    {
        // Gluing needs at least three positive gaps under 3 s between neighbours with the same Op.
        // The middle gap after sorting, times 1.3, is the typical gap; for example, gaps 0.2, 0.3
        // and 0.4 give 0.39.
        if (lex.Count == 0 || words.Count < 2)
            return words;
        var gaps = new List<double>();
        for (var i = 0; i + 1 < words.Count; i++)
            if (words[i].Op == words[i + 1].Op)
            {
                var gap = words[i + 1].T0 - words[i].T1;
                if (gap > 0 && gap < 3)
                    gaps.Add(gap);
            }
        if (gaps.Count < 3)
            return words;
        gaps.Sort();
        var typical = gaps[gaps.Count / 2] * 1.30;
        var outList = new List<ScanWord>();
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            // Trzy człony składające się w słowo leksykonu łączą się razem.
            if (i + 2 < words.Count && Three(words[i], words[i + 1], words[i + 2], typical, lex))
            {
                var mid = words[i + 1];
                var third = words[i + 2];
                outList.Add(new ScanWord(w.Text + mid.Text + third.Text, Math.Min(w.Conf, Math.Min(mid.Conf, third.Conf)), w.T0, third.T1, w.Op)
                {
                    Alts = new[] { $"{w.Text} {mid.Text} {third.Text}" }.Concat(w.Alts).Take(6).ToArray(),
                    Classic = w.Classic
                });
                // The triple is consumed, and the merged word is never tried against the output
                // word before it.
                i += 2;
                continue;
            }
            if (outList.Count > 0)
            {
                var prev = outList[^1];
                // Otherwise the word may join the last output word, which can itself be a merge,
                // so a run of pairs collapses into one word. The split form goes first in the
                // alternatives, capped at six.
                if (prev.Op == w.Op && FileScan.ShouldGlueWords(prev.Text, w.Text, w.T0 - prev.T1, typical, lex))
                {
                    outList[^1] = new ScanWord(prev.Text + w.Text, Math.Min(prev.Conf, w.Conf), prev.T0, w.T1, prev.Op)
                    {
                        Alts = new[] { prev.Text + " " + w.Text }.Concat(prev.Alts).Take(6).ToArray(),
                        Classic = prev.Classic ?? w.Classic
                    };
                    continue;
                }
            }
            outList.Add(w);
        }
        return outList;
    }

    /// Odstępy obu stykających się załatane drobnym kawałkiem w zwykłej przerwie
    /// ("BJTTUVOO777" = BJ TTUVOO 777) — tylko dla członu powyżej przerwy typowej.
    private static bool Three(ScanWord a, ScanWord b, ScanWord c, double typical, WordList lex)
    {
        if (a.Op != b.Op || b.Op != c.Op)
            return false;
        var gap = b.T0 - a.T1;
        var gap2 = c.T0 - b.T1;
        // A gap equal to the typical gap still passes; an overlap or a touching pair does not.
        if (gap <= 0 || gap2 <= 0 || gap > typical || gap2 > typical)
            return false;
        var word = a.Text + b.Text + c.Text;
        if (word.Length < 6 || !lex.Contains(word))
            return false;
        // Wyznaczniki nie są treścią zgłoszenia: znak (nazwa stacji) nie wchodzi do
        // żadnego słowa, więc jego człon wskrzesza fałszywe „ciąże"; wchłonięty w
        // środek człon wyznacznika powstaje z literowego stempla paskowanego dalej
        // i nie może sam zrobić nim słowa.
        if (new[] { a.Text, b.Text, c.Text }.Any(t => t.Any(char.IsDigit) || Calls.IsCall(t)))
            return false;
        if (RhythmGlue.MadeOfCwTokens(word))
            return false;
        // A triple is refused when two neighbours already form a dictionary word, which leaves
        // that case to pairwise gluing.
        return !(lex.Contains(a.Text + b.Text) || lex.Contains(b.Text + c.Text));
    }

    /// Co najmniej trzyliterowe słowo z leksykonu zostaje wyborem jako całość.
    private static bool OneWord(string text, WordList lex)
    {
        return text.Length >= 3 && lex.Contains(text);
    }

    /// <param name="Words">czas sumowany z przesunięciem kawałka</param>
    /// <param name="Readings">liczba odczytów, które przeszły potok bez błędu</param>
    public sealed record Result(List<ScanWord> Words, int Readings, double AudioS);

    /// <summary>
    /// One word from one reading, timed in seconds from the start of the buffer. Reading is the
    /// index into PieceLengths that produced it.
    /// </summary>
    internal sealed record Cand(int Reading, string Text, double Conf, double T0, double T1, string[] Alts);
}
