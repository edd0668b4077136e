/*
 * Decodes CTC network output into words and then repairs them, and finds callsigns repeated inside
 * key islands. DecodeCtc first runs Decode for operator timings and repeats, then beam-decodes the
 * cloned log-probabilities and maps each decoded character back to a frame, time and operator. The
 * words then pass, in a fixed order and each behind its own config flag, through rhythm fusion,
 * boundary resegmentation, transcript consistency, dictionary correction and contact memory.
 * Repeat detection works separately: it autocorrelates key log-odds to find periods, sums the
 * aligned copies in log-odds, decodes the stacked signal with a reduced inner Stage2, and keeps a
 * call only when the words at every copy agree with it.
 */
namespace CwDecoder.Core;

/// <summary>Stage 2: phrase LM + CTC decoding and island-based repeat detection.</summary>
public sealed partial class Stage2 {
    /// <summary>
    /// Restoration of broken word boundaries: a word fused by unrecorded fading (an
    /// unconfident run) is split at a resegmentation boundary, gated by the LM.
    /// </summary>
    private List<Word> FixBoundariesCore(List<Word> words, double minConf) {
        // Suspicious token: short or not a real word/call (e.g. "UIS" instead of "US").
        bool Suspicious(Word w) => (w.Text.Length <= 3 || (!_vocab.Words.Contains(w.Text) && !StrictCallRe.IsMatch(w.Text)));
        // Only alphanumeric runs: a token with punctuation is not a fusion of two words.
        static bool AlNum(string t) => t.Length > 0 && t.All(u => (u is >= 'A' and <= 'Z') || (u is >= '0' and <= '9') || (u is >= 'a' and <= 'z'));
        // Each pass of the loop either copies one word, copies a whole run unchanged, or replaces
        // the run with its resegmentation; i always jumps past what was consumed.
        var outWords = new List<Word>();
        int i = 0;
        while (i < words.Count) {
            int j = i;
            // The first word of a run only needs to be suspicious and alphanumeric; later words
            // must also share its operator and start less than 1.5 s after the previous word ends.
            while (j < words.Count && Suspicious(words[j]) && AlNum(words[j].Text) &&
                   (j == i || (words[j].Op == words[i].Op && words[j].T0 - words[j - 1].T1 < 1.5))) j++;
            var run = words.GetRange(i, j - i);
            // A single word must have at least 6 characters: a shorter one is too cheap a
            // near-collision for the LM and stays as decoded.
            if (run.Count >= 1 && (run.Count >= 2 || run[0].Text.Length >= 6) &&
                (run.Sum(w => w.Text.Length) >= 3)) {
                // Resegment receives the run's texts and returns a new word split with its score,
                // which is compared against the run's current score.
                var (seg, segScore) = Resegment(run.Select(w => w.Text).ToList());
                // The current split is scored word by word, subtracting CtcCharS for each word, so
                // a run of two words is charged twice.
                double before = 0; foreach (var w in run) before += SegScore(w.Text) - CtcCharS;
                double confAvg = 1.0;
                // Geometric mean of the word confidences, e.g. 0.81 and 1.0 give sqrt(0.81) = 0.9.
                foreach (var w in run) confAvg *= Math.Pow(w.Conf, 1.0 / run.Count);
                // The new split must beat the old one by more than 0.5, really differ from it, and
                // come from a run confident enough; otherwise the run is kept as decoded.
                if (segScore > before + 0.5 && !run.Select(w => w.Text).SequenceEqual(seg) && confAvg >= minConf) {
                    var tN = new List<(double A, double B)>();
                    foreach (var w in run) {
                        // Each word's span is shared evenly among its letters, e.g. "ABC" from 1.0
                        // to 1.6 s gives slots 1.0–1.2, 1.2–1.4 and 1.4–1.6.
                        var d = (w.T1 - w.T0) / w.Text.Length;
                        for (int k = 0; k < w.Text.Length; k++) tN.Add((w.T0 + k * d, w.T0 + (k + 1) * d));
                    }
                    // off walks the per-letter slots, so each new word spans from its first
                    // letter's slot start to its last letter's slot end; this needs the segments'
                    // letters to add up to the run's letters.
                    double conf = confAvg; int off = 0;
                    foreach (var s in seg) {
                        outWords.Add(new Word(s, conf, tN[off].A, tN[off + s.Length - 1].B, "granice", run[0].Op));
                        off += s.Length;
                    }
                    i = j; continue;
                }
            }
            // A run that was not resegmented is copied as is; an empty run (the current word is
            // not suspicious) copies just that word.
            if (j == i) { outWords.Add(words[i]); i++; } else { outWords.AddRange(run); i = j; }
        }
        return outWords;
    }

    /// <summary>
    /// Language consistency of the transcript: within one session the operators send similar words,
    /// so two neighbouring words whose fusion occurs elsewhere are fused, and a word seen only once
    /// is split into two parts that occur elsewhere or are known melodies.
    /// </summary>
    public string Consistency(string text, int minLen = 4) {
        var ws = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Plain text is wrapped as words with confidence 1, zero times and operator 0, so only the
        // texts matter; fewer than three words come back unchanged.
        return ws.Count < 3 ? text : string.Join(" ", ConsistencyWords(ws.Select(w => new Word(w, 1, 0, 0, "", 0)).ToList(), minLen).Select(w => w.Text));
    }

    /// <inheritdoc cref="Consistency"/>
    /// <remarks>Returns words with segment timing and inherited confidence/op.</remarks>
    public List<Word> ConsistencyWords(List<Word> words, int minLen = 4) {
        static Dictionary<string, int> Count(IEnumerable<string> ws) => ws.GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());
        static int C(Dictionary<string, int> cnt, string w) => cnt.TryGetValue(w, out int n) ? n : 0;
        // Fewer than three words give no useful frequency counts, so the list is returned as is.
        if (words.Count < 3) return words;
        var cnt = Count(words.Select(w => w.Text));
        var pass1 = new List<Word>();
        int i = 0;
        while (i < words.Count) {
            // Pass 1 fuses neighbours left to right; a fused pair is consumed whole, so its second
            // word is never tried with the word after it.
            if (i + 1 < words.Count) {
                var (x, y) = (words[i], words[i + 1]);
                var merged = x.Text + y.Text;
                // Fuse only when the fused form already occurs in the transcript and the first
                // part is not much more frequent than it.
                if (merged.Length >= minLen && C(cnt, merged) >= 1 &&
                    C(cnt, x.Text) <= C(cnt, merged) + 1) { pass1.Add(new Word(merged, x.Conf * y.Conf, x.T0, y.T1, "spójność", x.Op)); i += 2; continue; }
            }
            pass1.Add(words[i]); i++;
        }
        // Counts are rebuilt after pass 1, since fusions have changed which forms occur and how
        // often.
        cnt = Count(pass1.Select(w => w.Text));
        var pass2 = new List<Word>();
        foreach (var w in pass1) {
            var t = w.Text; (string,string)? split = null; double bestScore = 0;
            // Only a form seen once and at least 4 letters long is split; k runs from 2 to
            // length−2, so both parts keep at least 2 letters.
            if (C(cnt, t) == 1 && t.Length >= 4)
                for (int k = 2; k < t.Length - 1; k++) {
                    var (left, right) = (t[..k], t[k..]);
                    bool lk = C(cnt, left) >= 1, rk = C(cnt, right) >= 1, lm = _vocab.Melodies.Contains(left), rm = _vocab.Melodies.Contains(right);
                    // Each part must occur in the transcript or be a known melody, and at least
                    // one part must occur in the transcript.
                    if (!((lk || lm) && (rk || rm) && (lk || rk))) continue;
                    // Transcript counts plus 2 for each melody part; since one part always occurs,
                    // sc is at least 1, and on a tie the earliest split point stays.
                    double sc = C(cnt, left) + C(cnt, right) + (lm ? 2.0 : 0) + (rm ? 2.0 : 0);
                    if (sc > bestScore) { split = (left, right); bestScore = sc; }
                }
            if (split != null) {
                var (left, right) = split.Value;
                // The time is split in proportion to letters, e.g. "ABCDEF" from 2 to 3 s split
                // after 2 letters puts mid at 2.333 s.
                double mid = w.T0 + (w.T1 - w.T0) * left.Length / t.Length;
                pass2.Add(new Word(left, w.Conf, w.T0, mid, "spójność", w.Op));
                pass2.Add(new Word(right, w.Conf, mid, w.T1, "spójność", w.Op));
            } else pass2.Add(w);
        }
        return pass2;
    }

    /// <summary>
    /// n marks give n−1 gaps, each from the end of one mark to the start of the next.
    /// </summary>
    private static double[] Gaps(List<Mark> ms) => [.. Enumerable.Range(0, ms.Count - 1).Select(j => ms[j + 1].T0 - ms[j].T1)];

    /// <summary>
    /// Returns the operator of the word overlapping [t0, t1] the longest; an empty word list gives
    /// operator 0.
    /// </summary>
    private static int OpAt(double t0, double t1, List<Word> words2) {
        int best = 0; double score = double.NegativeInfinity;
        foreach (var w in words2) {
            double ol = Math.Min(t1, w.T1) - Math.Max(t0, w.T0);
            double dist = -Math.Min(Math.Abs(w.T0 - t1), Math.Abs(t0 - w.T1)); // niedotykający: karny
            // Subtracting 1000 puts every non-overlapping word below any overlapping one, and
            // among those the nearest edge wins.
            double sc = ol > 0 ? ol : (dist - 1000);
            if (sc > score) { score = sc; best = w.Op; }
        }
        return best;
    }

    /// <summary>
    /// Longest unbroken interval of an island with NO mark, counted between key-on frames.
    /// </summary>
    private static double? LongestOff(double[] key, double[] conf, int a, int b, double visDb) {
        // The window is clipped to the key array, and fewer than 4 frames give no answer.
        a = Math.Max(0, a); b = Math.Min(key.Length, b);
        if (b - a < 4) return null;
        // The gap counts only in a fairly high key (median conf >= visibility threshold): a
        // pause in a deep fade is a disappearance, not a pause between characters.
        var sorted = conf[a..b]; Array.Sort(sorted);
        if ((sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2) < visDb ||
            key[a] < 0.5) return null;
        // An off run counts only after a first key-on frame and only once another on frame closes
        // it, e.g. key 1,1,0,0,0,1,0 gives 3 frames, the trailing off frame being ignored.
        int best = 0, run = 0; bool seen = false;
        for (int t = a; t < b; t++) {
            if (key[t] >= 0.5) { if (seen && run > best) best = run; run = 0; seen = true; }
            else if (seen) run++;
        }
        // Frames are converted to seconds; a window with no closed gap returns null rather than
        // zero.
        return best > 0 ? best * FrameS : null;
    }

    /// <summary>
    /// Accepts Unicode letters and digits, unlike the ASCII-only check in FixBoundariesCore.
    /// </summary>
    private static bool AlNumWord(string t) => t.Length > 0 && t.All(char.IsLetterOrDigit);

    /// <summary>
    /// Known means a vocabulary word of 2+ characters, a strict callsign, or a token with digits
    /// and no letters such as "73".
    /// </summary>
    private bool KnownWord(string t) => (t.Length >= 2 && _vocab.Words.Contains(t)) || StrictCallRe.IsMatch(t) || (t.Any(char.IsDigit) && !t.Any(char.IsLetter));

    /// <summary>
    /// Rhythm spaces: two neighbouring alphanumeric words of the same operator, of which the second
    /// (and the first, unless it is "DE") is unknown, are fused when the longest key-off gap between
    /// them is, by the operator's timing, more likely no word space by a margin.
    /// </summary>
    public List<Word> RhythmSpaces(List<Word> words, double[] key, double[] conf, Dictionary<int, Timing> timings) {
        // An empty list is returned as is; otherwise the first word seeds the result.
        if (words.Count == 0) return words;
        var res = new List<Word> { words[0] };
        foreach (var w in words.Skip(1)) {
            // prev is the last result word, which may already be a fusion, so a chain of fused
            // pieces can keep growing.
            var prev = res[^1];
            // Fusion needs the operator's timing, one operator for both words, alphanumeric texts
            // and an unknown second word; "DE" is the only known first word let through.
            if (timings.TryGetValue(prev.Op, out var t) && prev.Op == w.Op && AlNumWord(prev.Text) && AlNumWord(w.Text) && !KnownWord(w.Text) &&
                (prev.Text == "DE" || !KnownWord(prev.Text))) {
                int fa = (int)((prev.T1 - 0.1) / FrameS);   // a window 100 ms before the end of the candidate + the gap: the context before it
                if (_cfg.RhythmBackoffS > 0) {
                    // af starts at the clamped frame and walks back over key-off frames, at most
                    // RhythmBackoffS worth, so the window starts at the last key-on frame before
                    // the quiet tail.
                    int back = (int)(_cfg.RhythmBackoffS / FrameS); int af = Math.Clamp(fa, 0, key.Length - 1);
                    while (af > 0 && fa - af < back && key[af] < 0.5) af--;  // the longest quiet tail no more than "the back" from the end
                    fa = af;
                }
                // The window ends one CtcCharS after the second word's start, and the median
                // confidence must pass the higher of the two visibility thresholds.
                var g = LongestOff(key, conf, fa, (int)((w.T0 + CtcCharS) / FrameS), Math.Max(_cfg.ConfVisibleDb, _cfg.RhythmMinDb));
                // The gap is measured only where the signal is visible enough (at least RhythmMinDb).
                if (g is { } gap) {
                    var (elemLl, charLl, wordLl) = GapLl(t, gap);
                    // The pair is fused only when GapLl's second value beats its third by more
                    // than RhythmSpaceMargin.
                    if (charLl - wordLl > _cfg.RhythmSpaceMargin) {
                        // The fused word replaces prev in place and w is not added; confidences
                        // multiply.
                        res[^1] = new Word(prev.Text + w.Text, prev.Conf * w.Conf, prev.T0, w.T1, "rytm", prev.Op); continue;
                    }
                }
            }
            res.Add(w);
        }
        return res;
    }

    /// <summary>CTC decoding: beam search over the network's log-probabilities, followed by the word post-processing.</summary>
    public Result DecodeCtc(double[] key, double[] conf, double[] freq, double[][] logp, string alphabet, double blankPen = 2.0,
                            double lmW = 0.3, int beam = 12, ContactMemory? memory = null) {
        var res = Decode(key, conf, freq);
        // The rows are cloned so that lowering the first row by blankPen leaves the caller's logp
        // unchanged.
        var lp = logp.Select(r => (double[])r.Clone()).ToArray();
        for (int i = 0; i < lp[0].Length; i++) lp[0][i] -= blankPen;
        var (text, path) = Ctc.BeamDecode(lp, alphabet, _lm, lmW, beam);
        // Runs of spaces from the beam search are collapsed to single spaces.
        var rawText = string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var words = new List<Word>();
        var chars = new List<DecodedChar>();
        int pos = 0;
        foreach (var rw in rawText.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            // path holds one entry per non-space character, so each word takes the next rw.Length
            // entries in order.
            var grp = path.Skip(pos).Take(rw.Length).ToList(); pos += rw.Length;
            if (grp.Count == 0) continue;
            // A word starts one CtcCharS before its first character's frame and ends at its last
            // character's frame.
            double t0 = grp[0].frame * CtcStepS - CtcCharS;
            double t1 = grp[^1].frame * CtcStepS;
            // Confidence is the product of character gammas clamped to [0.001, 1], e.g. 0.9 and
            // 0.5 give 0.45; the floor keeps a zero gamma from zeroing the word.
            double conf2 = 1.0; foreach (var g in grp) conf2 *= Math.Min(Math.Max(g.gamma, 0.001), 1);
            int op = OpAt(t0, t1, res.Words);
            words.Add(new Word(rw, conf2, t0, t1, "", op));
            foreach (var g in grp) chars.Add(new DecodedChar(g.ch, g.frame * CtcStepS - CtcCharS, g.frame * CtcStepS, op, Math.Min(Math.Max(g.gamma, 0.001), 1)));
        }
        // The post-processing order is fixed: rhythm fusion uses raw CTC words, and later stages
        // see the results of earlier ones.
        if (_cfg.RhythmSpaces) words = RhythmSpaces(words, key, conf, res.Timings);
        if (_cfg.Boundaries) words = FixBoundaries(words, _cfg.BoundariesMinConf);
        if (_cfg.Consistency) words = ConsistencyWords(words, 4);
        if (_cfg.Dictionary) words = _corrector.CorrectWords(words);
        if (_cfg.Contact) {
            // A passed-in memory is shared across calls and grows with each; without one a fresh
            // memory per call sees only this transcript.
            var mem = memory ?? new ContactMemory(_vocab.Words);
            mem.Add(words);
            words = mem.Correct(words);
        }
        return new Result(string.Join(" ", words.Select(w => w.Text)), chars, res.Timings) { Words = words, RawText = rawText, Repeats = res.Repeats };
    }

    // ---------------- Repeat detection -----------------

    private static double[] RepDsSum(double[] x) {
        // Sums blocks of 5 frames and drops any leftover frames, e.g. 12 frames give 2 values.
        int n = x.Length / RepDs; var d = new double[n];
        for (int i = 0; i < n; i++) { double s = x[i*RepDs]; for (int k = 1; k < RepDs; k++) s += x[i*RepDs+k]; d[i] = s; }
        return d;
    }
    private static double Dot(ReadOnlySpan<double> a, ReadOnlySpan<double> b) { double s = 0; for (int i = 0; i < a.Length; i++) s += a[i] * b[i]; return s; }
    private static double NCorr(ReadOnlySpan<double> a, ReadOnlySpan<double> b) {
        // Normalised correlation; near-zero energy on either side returns 0 instead of dividing.
        double d = Dot(a, a) * Dot(b, b); return d > 1e-12 ? Dot(a, b) / Math.Sqrt(d) : 0;
    }

    /// <summary>Main peak(s) of the autocorrelation of the key log-odds, refined to full frame resolution.</summary>
    public List<int> RepeatPeriods(double[] llr) {
        // The mean is removed first so that a constant offset does not dominate the correlation.
        double mean = PairwiseSum(llr, 0, llr.Length) / llr.Length;
        var cs = new double[llr.Length]; for (int i = 0; i < llr.Length; i++) cs[i] = llr[i] - mean;
        var d = RepDsSum(cs);
        // Lag limits are in 5-frame blocks at 0.01 s each; pHi is at most half the block count, so
        // the compared segments always overlap by at least half.
        int pLo = Math.Max(2, (int)Math.Round(_cfg.RepMinS / 0.01));
        int pHi = Math.Min((int)Math.Round(_cfg.RepMaxS / 0.01), d.Length / 2);
        var peaks = new List<int>();
        if (pHi <= pLo + 2) return peaks;
        var r = new double[pHi - pLo + 1];
        for (int p = pLo; p <= pHi; p++) r[p - pLo] = NCorr(d.AsSpan(0, d.Length - p), d.AsSpan(p));
        var loc = new List<int>();
        // Local maxima, with a plateau counted once at its right end (>= on the left, > on the
        // right).
        for (int i = 1; i < r.Length - 1; i++) if (r[i] >= r[i - 1] && r[i] > r[i + 1]) loc.Add(i);
        loc = [.. loc.OrderByDescending(j => r[j]).ThenBy(j => j)];
        int sep = 30; // separation 0.3 s
        var top = new List<int>();
        // The highest peaks are kept first, each more than 30 blocks from those already chosen,
        // until RepPeriods are found.
        foreach (var j in loc) if (top.All(o => Math.Abs(j - o) > sep)) { top.Add(j); if (top.Count == _cfg.RepPeriods) break; }
        foreach (var idx in top) {
            int P = pLo + idx;
            int bestD = -1; double best = double.NegativeInfinity;
            // The coarse lag is refined at full frame resolution within ±5 frames of P·5, never
            // below 5, e.g. P = 120 searches 595 to 605.
            for (int cand = Math.Max(5, P * RepDs - 5); cand <= P * RepDs + 5; cand++) {
                var r5 = NCorr(cs.AsSpan(0, cs.Length - cand), cs.AsSpan(cand));
                if (r5 > best) { best = r5; bestD = cand; }
            }
            peaks.Add(bestD);
        }
        return peaks;
    }

    /// <summary>Stacking of marks with interval P: informative prior log-odds (-RepPriorLlr) per repeat beyond the first.</summary>
    public static (double[] Prob, double[] Conf, double[] Freq) Stacked(ReadOnlySpan<double> p, ReadOnlySpan<double> conf, ReadOnlySpan<double> freq, int P, int n) {
        // E.g. 1000 frames with P = 300 and n = 3 give m = 400 stacked frames.
        int m = p.Length - (n - 1) * P;   // stack as far as the last repeat
        var sl = new double[m]; var sc = new double[m];
        for (int k = 0; k < n; k++) for (int i = 0; i < m; i++) {
            // Clamping keeps the logit finite for probabilities of exactly 0 or 1.
            var pk = Math.Clamp(p[k * P + i], 1e-4, 1 - 1e-4);
            sl[i] += Math.Log(pk / (1 - pk)); sc[i] += conf[k * P + i];
        }
        var prob = new double[m]; double gain = 10 * Math.Log10(n);
        for (int i = 0; i < m; i++) {
            // Summed log-odds are lowered by RepPriorLlr for each copy beyond the first, so
            // agreeing copies must outweigh that prior.
            sl[i] -= (n - 1) * RepPriorLlr;
            // Confidence is the mean over copies plus 10·log10(n), about 3 dB for two copies;
            // frequency comes from the first copy only.
            prob[i] = 1 / (1 + Math.Exp(-sl[i])); sc[i] = sc[i] / n + gain;
        }
        return (prob, sc, freq.Slice(0, m).ToArray());
    }

    /// <summary>Standard Levenshtein distance (two words).</summary>
    public static int Lev(string a, string b) {
        // Two-row dynamic programme: row holds distances for the previous prefix of a, nw for the
        // current one.
        int[] row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++) {
            var nw = new int[b.Length + 1]; nw[0] = i;
            for (int j = 1; j <= b.Length; j++) nw[j] = Math.Min(Math.Min(row[j] + 1, nw[j - 1] + 1), row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            row = nw;
        }
        return row[^1];
    }

    /// <summary>Recognition tolerance: spaces ignored, edit distance ≤ max(1, length/3).</summary>
    public static bool Near(string a, string b) {
        a = a.Replace(" ", ""); b = b.Replace(" ", "");
        // The tolerance depends on b's length, e.g. a 6-letter b allows 2 edits; an a that is
        // empty once spaces are removed never matches.
        return a.Length > 0 && Lev(a, b) <= Math.Max(1, b.Length / 3);
    }

    private bool IsCallCandidate(string w) => _vocab.IsCall(w) && !_vocab.Words.Contains(w) && !RstRe.IsMatch(w);

    /// <summary>Repetitions within key islands: calls decoded from stacked repeats, checked against the words at every repeat.</summary>
    internal List<RepInst> RepeatInstances(double[] key, double[] conf, double[] freq, List<Word> words, List<(int A, int B)> islands) {
        // The inner decoder shares the LM, vocabulary and phrase model but runs with ContextPass,
        // StackRepeats and Consistency switched off.
        var inner = new Stage2(_lm, _vocab, _cfg with { ContextPass = false, StackRepeats = false, Consistency = false }, _phrase);
        // log-odds of the key for the period search
        var keyL = new double[key.Length];
        for (int i = 0; i < key.Length; i++) { double pp = Math.Clamp(key[i], 1e-4, 1 - 1e-4); keyL[i] = Math.Log(pp / (1 - pp)); }
        // Without configured copy counts, stacks of 2 and 3 copies are tried.
        var copies = _cfg.RepCopies ?? [2, 3];
        var inst = new List<RepInst>();
        foreach (var (A, B) in islands) {
            if ((B - A) * FrameS < 2 * _cfg.RepMinS) continue; // island too narrow for two segments
            // Periods are in frames and relative to the island, because the log-odds slice starts
            // at A.
            foreach (var P in RepeatPeriods(keyL[A..B])) {
                foreach (var n in copies) {
                    // All n copies must fit inside the island.
                    if (n * P > B - A) continue;
                    var (pS, cS, fS) = Stacked(key.AsSpan(A, B - A), conf.AsSpan(A, B - A), freq.AsSpan(A, B - A), P, n);
                    // Words from the stacked signal have times relative to the island start.
                    foreach (var w in inner.DecodeOnce(pS, cS, fS).Words) {
                        if (w.Text.Length < _cfg.RepMinLen || w.Text.Length > _cfg.RepMaxLen || !IsCallCandidate(w.Text)) continue;
                        // The operator sends the same call in every repeat, so the words decoded at each
                        // repeat must match it, unless they are absent or not confident.
                        var occ = new List<(int[] Idx, string Text)>();
                        bool ok = true;
                        for (int k = 0; k < n; k++) {
                            // The word's span is shifted into the k-th copy: island start plus k
                            // periods, converted to seconds.
                            double t0 = (A + k * P) * FrameS + w.T0, t1 = (A + k * P) * FrameS + w.T1;
                            // Transcript words overlapping that span, widened by CtcCharS on each
                            // side, count as what was decoded at this copy.
                            var ids = Enumerable.Range(0, words.Count).Where(i => words[i].T1 > t0 - CtcCharS && words[i].T0 < t1 + CtcCharS).ToArray();
                            double cf = 1.0; foreach (var i in ids) cf *= words[i].Conf;
                            string tx = string.Join(" ", ids.Select(i => words[i].Text));
                            // A copy passes when nothing was decoded there, the decoded words'
                            // combined confidence is below RepTrust, or their joined text is
                            // within Near tolerance.
                            if (ids.Length == 0 || cf < _cfg.RepTrust || Near(tx, w.Text)) { occ.Add((ids, tx)); continue; }
                            ok = false; break;
                        }
                        // Accepted instances carry absolute times, the period in seconds, the copy
                        // count and the words seen at each copy.
                        if (ok) inst.Add(new RepInst(w.Text, w.Conf, A * FrameS + w.T0, A * FrameS + w.T1, P * FrameS, n, occ));
                    }
                }
            }
        }
        return inst;
    }
}
