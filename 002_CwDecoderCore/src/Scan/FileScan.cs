/*
 * Finds the recording's tracks with a band scan, turns each track's active stretches into padded
 * segments, and reads the segments in parallel, longest first, with forks of the root pipeline
 * lent out from a shared bag. Each segment's extracted signal is cut into pieces at quiet points,
 * and each piece becomes a Part: its words, timings, optional alternatives and classic readings,
 * and station features per block of words. Parts of one track are merged in time order into at
 * most one conversation. Conversations then lose ghosts, then duplicates, then get their calls
 * settled by voting, and are sorted for output.
 */
using System.Collections.Concurrent;
using CwDecoder.Core.Classic;
using System.Text.Json;

namespace CwDecoder.Core.Scan;

/// <summary>Find the tracks, read each, cluster what turns out to be one station, and hand back conversations.</summary>
public static class FileScan
{
    /// <summary>A ghost sits within this distance of the signal it copies and at least this much weaker.</summary>
    internal const double GhostHz = 1500, GhostDb = 12;

    /// <summary>
    /// A positive Threads is used as given and is not clamped to 16; only 0 or a negative value is
    /// computed from the core count.
    /// </summary>
    public sealed record Options(
        int Threads = 0,            // 0 = half of the cores, 1 to 16
        double PieceS = 60,         // step between windows read over a track longer than FullMaxS
        double FullMaxS = 90,       // a track this long and shorter is read once
        double MarginS = 3,         // read before and after each active stretch
        double HalfWidthHz = 250,
        double MinConf = 0.5,
        int MinGoodWords = 2,       // a slot with fewer words of at least that confidence is not a conversation
        int AltsPerWord = 3,        // second-best readings worth keeping, 0 = none
        int AltsPerPiece = 80,      // at most this many words per piece get them
        double SameStationHz = 150, // conversations closer than this may be the same emission
        double MinHalfWidthHz = 70, // the narrowest a close neighbour may make the half width
        double MinLevelDb = 0,      // a track weaker than this is not read at all
        bool Classic = false);      // also decode every piece with the classic decoder

    /// <summary>
    /// ScanS is the wall time of the band scan and the level filter; ReadS is the wall time of
    /// everything after it, clustering and voting included.
    /// </summary>
    public sealed record Result(IqInfo Info, List<Track> Tracks, List<Conversation> Conversations,
                                double ScanS = 0, double ReadS = 0)
    {
        // Where the reading went: CPU-seconds, and the useful fraction of them.
        public double ExtractCpuS { get; init; }    // channelizing
        public double DecodeCpuS { get; init; }     // the inference, and joining it at piece borders
        public double AudioS { get; init; }         // airtime read - extraction pads each window, so this is not the file's length
        public int Pieces { get; init; }
        public int Threads { get; init; }
    }

    /// <summary>
    /// Reports progress under two stage labels, first the scan and then the reading, each from 0 to
    /// 1. Cancellation is honoured by the scan, by Parallel.ForEach and before every piece.
    /// </summary>
    public static Result Run(IqFile file, Pipeline root, BandScan.Options? scan = null, Options? options = null,
                            Action<string, double>? progress = null, System.Threading.CancellationToken ct = default)
    {
        var o = options ?? new Options();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var tracks = BandScan.Find(file, scan, p => progress?.Invoke("przegląd", p), ct);
        // The level filter only applies when MinLevelDb is positive, so 0 or below reads every
        // track.
        if (o.MinLevelDb > 0) tracks = tracks.Where(t => t.LevelDb >= o.MinLevelDb).ToList();
        // The clock restarts here, so ReadS will not include the scan.
        double scanS = clock.Elapsed.TotalSeconds; clock.Restart();

        // For example, 12 cores give 6 threads, 1 core gives 0 and is raised to 1, and 64 cores
        // give 32 and are cut to 16.
        int threads = o.Threads > 0 ? o.Threads : Math.Clamp(Environment.ProcessorCount / 2, 1, 16);
        var par = new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct };

        // These sum Stopwatch ticks across all threads, so their totals can exceed the wall time
        // of the read.
        long extractTicks = 0, decodeTicks = 0;                     // thread-seconds, split by what the thread was doing
        var segs = new List<(int Track, double A, double B)>();
        // A track without active stretches is read over its whole span. Each stretch is widened by
        // MarginS and clipped to the file, e.g. 1..5 s with a 3 s margin becomes 0..8 s. Padded
        // stretches that overlap are not merged, so neighbouring segments may share audio.
        for (int i = 0; i < tracks.Count; i++)
            foreach (var (a, b) in tracks[i].Active.Count > 0 ? tracks[i].Active : [(tracks[i].T0, tracks[i].T1)])
                segs.Add((i, Math.Max(0, a - o.MarginS), Math.Min(file.Info.Seconds, b + o.MarginS)));

        // Longest first: the scan is as long as the longest thread's run, not their sum.
        var order = Enumerable.Range(0, segs.Count).OrderByDescending(i => segs[i].B - segs[i].A).ToArray();
        // One slot per segment, filled by the worker that handles it; a slot stays null when its
        // signal was too short, and the clustering below skips it.
        var parts = new List<Part>[segs.Count];
        var segAudioS = new double[segs.Count];                      // airtime extracted per segment
        var pipes = new ConcurrentBag<Pipeline>();
        // The tiny floor keeps the progress division finite when there are no segments.
        double totalS = Math.Max(1e-9, segs.Sum(q => q.B - q.A)), doneS = 0;
        int pieces = 0;
        var gate = new object();
        progress?.Invoke("czytanie", 0);

        // The running total is updated under the lock, but the callback is invoked outside it,
        // with the fraction capped at 1.
        void AddDone(double s)
        {
            double done;
            lock (gate) done = doneS += s;
            progress?.Invoke("czytanie", Math.Min(1, done / totalS));
        }

        // NoBuffering makes each worker take one index at a time, so the longest-first order is
        // kept instead of handing out chunks.
        try
        {
        Parallel.ForEach(Partitioner.Create(order, EnumerablePartitionerOptions.NoBuffering), par, i =>
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The half width depends on the neighbours live during this segment's own time span,
            // so one track may be read with different widths in different segments.
            var sig = Channelizer.Extract(file, tracks[segs[i].Track].Hz, segs[i].A, segs[i].B, 600, HalfWidth(tracks, segs[i].Track, segs[i].A, segs[i].B, o));
            Interlocked.Add(ref extractTicks, System.Diagnostics.Stopwatch.GetTimestamp() - t0);
            // Each index is handled by exactly one worker, so these array writes need no lock.
            segAudioS[i] = sig.Length / 8000.0;
            // Under 16000 samples, i.e. two seconds at the 8000 samples per second used
            // throughout, the segment is skipped, but its whole span is still credited so progress
            // reaches 1.
            if (sig.Length < 16000) { AddDone(segs[i].B - segs[i].A); return; }

            // Reuse an idle fork of the root pipeline, or make one.
            if (!pipes.TryTake(out var pipe)) pipe = root.Fork();
            try
            {
                var pieces2 = new List<Part>();
                double credited = 0;
                foreach (var (a, b) in Pieces(sig, o))
                {
                    ct.ThrowIfCancellationRequested();
                    long d0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The shift converts piece-relative word times into file seconds: the segment
                    // start plus the piece's offset in samples divided by 8000.
                    pieces2.Add(ReadPiece(pipe, sig[a..b], segs[i].A + a / 8000.0, o));
                    Interlocked.Add(ref decodeTicks, System.Diagnostics.Stopwatch.GetTimestamp() - d0);
                    Interlocked.Increment(ref pieces);
                    // The extracted signal can be longer than B - A, so each piece is credited
                    // only up to what the segment span has left; together with the remainder
                    // credited after the loop, every segment adds exactly its span to the progress
                    // total.
                    double c = Math.Max(0, Math.Min((b - a) / 8000.0, segs[i].B - segs[i].A - credited));
                    credited += c; AddDone(c);
                }
                parts[i] = pieces2;
                AddDone(Math.Max(0, segs[i].B - segs[i].A - credited));
            }
            finally { pipes.Add(pipe); }
        });
        }
        // Once ForEach returns or throws, every fork is back in the bag and can be disposed.
        finally { foreach (var p in pipes) p.Dispose(); }

        var convs = new List<Conversation>();
        // Segments are grouped by track, and the parts of all of a track's segments are merged in
        // shift order, so each track gives at most one conversation.
        foreach (var slot in Enumerable.Range(0, segs.Count).Where(i => parts[i] != null).GroupBy(i => segs[i].Track))
        {
            var all = slot.SelectMany(i => parts[i]).OrderBy(q => q.Shift).ToList();
            var c = Build(file.Info, tracks[slot.Key], all, o);
            if (c != null) convs.Add(c);
        }
        // The order matters: ghosts are removed before deduplication and voting, so a reflection
        // can neither win as the kept reading nor add to another conversation's call totals.
        convs = VoteCalls(Dedupe(DropGhosts(convs), o.SameStationHz));
        // Rounding Hz / 50 puts close tones into one step, e.g. 7012 and 7020 both give 140, so
        // they sort by start time.
        var result = convs.OrderBy(c => c.Band, StringComparer.Ordinal).ThenBy(c => Math.Round(c.Hz / 50)).ThenBy(c => c.T0).ToList();
        double f = System.Diagnostics.Stopwatch.Frequency;
        return new Result(file.Info, tracks, result, scanS, clock.Elapsed.TotalSeconds)
            { ExtractCpuS = extractTicks / f, DecodeCpuS = decodeTicks / f, Pieces = pieces, Threads = threads, AudioS = segAudioS.Sum() };
    }

    /// <summary>0.45 of the distance to the nearest track within (2.2*<paramref name="o"/>.HalfWidthHz) that is live at the same time,
    /// clamped to the allowed range, or the full half width when there is none.</summary>
    private static double HalfWidth(List<Track> tracks, int me, double t0, double t1, Options o)
    {
        // Example with HalfWidthHz 250: a live neighbour 120 Hz away gives 54, which is raised to
        // MinHalfWidthHz 70; one 300 Hz away gives 135; one beyond 550 Hz is ignored.
        double nearest = double.MaxValue;
        for (int j = 0; j < tracks.Count; j++)
        {
            if (j == me) continue;
            double d = Math.Abs(tracks[j].Hz - tracks[me].Hz);
            // Frequency checks come first, so the liveness test only runs for a neighbour closer
            // than the best found so far.
            if (d >= nearest || d > 2.2 * o.HalfWidthHz) continue;
            // Overlap uses strict inequalities, so a neighbour whose activity only touches this
            // span's edge does not count as live.
            bool live = (tracks[j].Active.Count > 0 ? tracks[j].Active : [(tracks[j].T0, tracks[j].T1)])
                .Any(a => a.Item1 < t1 && a.Item2 > t0);
            if (live) nearest = d;
        }
        return nearest == double.MaxValue ? o.HalfWidthHz : Math.Clamp(0.45 * nearest, o.MinHalfWidthHz, o.HalfWidthHz);
    }

    /// <summary>How many threads this machine should spend: half of the cores (0.8 of them at full power, at most 16 with a GPU),
    /// and few enough that a fixed cost plus a cost per thread fit in half (0.75 at full power) of the free memory.</summary>
    public static (int Threads, string Why) AutoThreads(bool gpu, bool full = false, long? availableBytes = null, int? cores = null)
    {
        int cpu = cores ?? Environment.ProcessorCount;
        // For example, 12 cores give 6 at half and 9 at full power; the result is never below 1.
        int byCpu = Math.Max(1, (int)Math.Floor((full ? 0.8 : 0.5) * cpu));
        if (gpu) byCpu = Math.Min(byCpu, 16);
        long? avail = availableBytes ?? Settings.SystemMemory.AvailableBytes();
        string which = full ? "pełna moc" : "połowa";
        // When free memory cannot be read, the CPU limit alone decides.
        if (avail is not { } b) return (byCpu, $"{byCpu} ({which}, rdzeni {cpu}; wolnej pamięci nie odczytano)");
        double budgetGb = (full ? 0.75 : 0.5) * b / (1024.0 * 1024 * 1024);
        // Fixed cost and cost per thread, in GB.
        double fixedGb = gpu ? 0.8 : 4.5, threadCost = gpu ? 0.3 : 0.35;
        // Example without a GPU: 16 GiB free at half gives a budget of 8 GB, (8 - 4.5) / 0.35 = 10
        // threads. A budget below the fixed cost makes this negative, and the Max below turns it
        // into 1.
        int byRam = (int)Math.Floor((budgetGb - fixedGb) / threadCost);
        int n = Math.Max(1, Math.Min(byCpu, byRam));
        return (n, $"{n} ({which}, rdzeni {cpu}, wolnej pamięci {b / (1024.0 * 1024 * 1024):F1} GB{(byRam < byCpu ? ", ograniczone pamięcią)" : ")")}");
    }

    /// <summary>Strong machine = at least 12 cores and at least 30 GiB of memory available to the process.</summary>
    public static bool StrongComputer(int? cores = null, long? totalBytes = null)
    {
        // TotalAvailableMemoryBytes is the memory the GC considers available to the process, which
        // can be lower than the machine's total under a container limit.
        long total = totalBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return (cores ?? Environment.ProcessorCount) >= 12 && total >= 30L * 1024 * 1024 * 1024;
    }

    /// <summary>
    /// Decodes one piece at 8000 samples per second and gathers what Build needs per word, all
    /// indexed by the word's position in decode.Words.
    /// </summary>
    private static Part ReadPiece(Pipeline pipe, float[] piece, double shift, Options o)
    {
        var decode = pipe.Decode(piece, 8000);
        string[]? classic = null;
        // The classic decoder runs only when the pipeline found words. Each classic word goes to
        // the first pipeline word whose span, widened by 0.05 s on each side, holds the classic
        // word's midpoint; ??= keeps the first classic word that lands on a slot.
        if (o.Classic && decode.Words.Count > 0)
        {
            var cl = ClassicDecoder.Decode(piece, 600);
            classic = new string[decode.Words.Count];
            foreach (var w in cl.Words)
            {
                double m = (w.T0 + w.T1) / 2;
                for (int i = 0; i < decode.Words.Count; i++)
                    if (m >= decode.Words[i].T0 - .05 && m <= decode.Words[i].T1 + .05) { classic[i] ??= w.Text; break; }
            }
        }
        Dictionary<int, string[]>? alts = null;
        if (o.AltsPerWord > 0)
        {
            alts = new Dictionary<int, string[]>();
            // Only words below MinConf with at least two characters get alternatives, and at most
            // AltsPerPiece of them. One more candidate than needed is requested because the word's
            // own text, or an empty one, is filtered out.
            for (int i = 0; i < decode.Words.Count && alts.Count < o.AltsPerPiece; i++)
            {
                var w = decode.Words[i];
                if (w.Conf >= o.MinConf || w.Text.Length < 2) continue;
                var a = pipe.Alternatives(decode.Prediction, w.T0, w.T1, o.AltsPerWord + 1)
                            .Select(x => x.Item1).Where(t => t.Length > 0 && t != w.Text).Take(o.AltsPerWord).ToArray();
                if (a.Length > 0) alts[i] = a;
            }
        }
        // Station features, measured once per block of words.
        var blocks = new List<(int B0, int B1, StationMemory.Features Feat)>();
        if (decode.Words.Count > 0)
        {
            // The envelope is computed once per piece and shared by every block. Each block's
            // features are measured over its first word's start to its last word's end, padded by
            // 0.05 s.
            var env = StationMemory.Envelope(piece, 8000, 600);
            foreach (var (b0, b1) in StationMemory.Blocks(decode.Words.Select(w => (w.T0, w.T1)).ToList(), 0.9))
                blocks.Add((b0, b1, StationMemory.Measure(piece, 8000, env,
                    decode.Words[b0].T0 - 0.05, decode.Words[b1].T1 + 0.05, 600)));
        }
        // Timing values are copied into a new array here.
        return new Part(decode.Words, [.. decode.Timings.Values], shift, alts, classic) { Blocks = blocks };
    }

    private static Conversation? Build(IqInfo info, Track t, List<Part> parts, Options o)
    {
        var words = new List<ScanWord>();
        var wpms = new List<double>();
        var gBlocks = new List<(int B0, int B1)>(); var gFeat = new List<StationMemory.Features>();
        // The offset turns a block's word indices within its piece into indices over all of the
        // track's words, the same order used by allT, fill and the counter k below.
        int off = 0;
        foreach (var pt in parts)
        {
            foreach (var (b0, b1, feat) in pt.Blocks) { gBlocks.Add((off + b0, off + b1)); gFeat.Add(feat); }
            off += pt.Words.Count;
        }
        var allT = parts.SelectMany(p => p.Words.Select(w => (p.Shift + w.T0, p.Shift + w.T1, w.Text))).ToList();
        // The first block never continues; each later block is judged from the previous block's
        // last word and the silence between the two blocks.
        var gCont = gBlocks.Select((b, i) => i > 0 && StationMemory.Continues(allT[gBlocks[i - 1].B1].Text,
            allT[b.B0].Item1 - allT[gBlocks[i - 1].B1].Item2, StationMemory.WholeFile)).ToList();
        var labs = StationMemory.Whole(gFeat, null, gCont);
        // fill is read once per word through k below, so it gives every word of the track its
        // operator label.
        var fill = StationMemory.Fill(gBlocks, labs, off);

        // CW_PODPIS_BLOKI names a file that gets one JSON line per track with its blocks and their labels.
        var dump = Environment.GetEnvironmentVariable("CW_PODPIS_BLOKI");
        // The dump is written only when the variable names a file; the shared lock serializes the
        // appends.
        if (!string.IsNullOrEmpty(dump))
        {
            var allW = parts.SelectMany(p => p.Words.Select(w => (p.Shift + w.T0, p.Shift + w.T1, w.Text))).ToList();
            // A non-finite dash ratio is written as null because System.Text.Json by default
            // refuses NaN and infinities.
            var bloki = gBlocks.Select((b, i) => new { t0 = allW[b.B0].Item1, t1 = allW[b.B1].Item2,
                text = string.Join(' ', allW.Skip(b.B0).Take(b.B1 - b.B0 + 1).Select(x => x.Text)),
                f = gFeat[i] is { } e ? new { e.Tone, e.LevelDb, e.Unit,
                                              r = double.IsFinite(e.DashRatio) ? e.DashRatio : (double?)null,
                                              e.N, e.Fit } : null,
                op = labs[i], cont = gCont[i] }).ToList();
            lock (DumpGate)
                File.AppendAllText(dump, JsonSerializer.Serialize(new { hz = t.Hz, blocks = bloki }) + Environment.NewLine);
        }

        int k = 0;
        // Deconstructs each Part positionally: words, timings, shift, alternatives by word index,
        // and classic readings.
        foreach (var (ws, timings, shift, altd, cl) in parts)
        {
            for (int i = 0; i < ws.Count; i++)
            {
                var w = ws[i];
                words.Add(new ScanWord(w.Text, w.Conf, shift + w.T0, shift + w.T1, fill[k++])
                    { Alts = altd != null && altd.TryGetValue(i, out var alt) ? alt : [], Classic = cl?[i] });
            }
            // Only timings with a positive Dot count. Example: Dot 0.06 and Elem 0.06 give 1.2 /
            // 0.06 = 20. The median of these values is taken when the conversation is built.
            foreach (var ti in timings.Where(x => x.Dot > 0)) wpms.Add(1.2 / ((ti.Dot + ti.Elem) / 2));
        }

        // Rhythm gluing runs first, then dictionary gluing on its result; both merge only
        // neighbours with the same operator.
        words = GlueByRhythm(words);
        words = GlueByDictionary(words, WordList.Default);
        int good = words.Count(w => w.Conf >= o.MinConf && w.Text.Length >= 2);
        if (good < o.MinGoodWords) return null;                        // a lone estimate is not a conversation

        var lines = new List<ScanLine>();
        ScanWord? prev = null;
        foreach (var w in words)
        {
            // A new line starts on the first word, when the operator changes, or after a silence
            // of 2.5 s or more.
            if (prev is null || w.Op != prev.Op || w.T0 - prev.T1 >= 2.5) lines.Add(new ScanLine(w.T0, w.Op, []));
            lines[^1].Words.Add(w);
            prev = w;
        }

        // Calls read with confidence: the most frequent one, then any other seen at least twice, at most three.
        var calls = words.Where(w => w.Conf >= o.MinConf && Calls.IsCall(w.Text))
                         .GroupBy(w => w.Text).OrderByDescending(g => g.Count()).ThenBy(g => g.Min(w => w.T0))
                         .Where((g, i) => i == 0 || g.Count() >= 2).Select(g => g.Key).Take(3).ToList();
        // Sorting lets the middle element serve as the median; with an even count this is the
        // upper of the two middle values.
        wpms.Sort();
        return new Conversation(info.IsIq ? BandScan.BandOf(t.Hz) : "", t.Hz, words[0].T0, words[^1].T1, t.LevelDb,
                                wpms.Count > 0 ? wpms[wpms.Count / 2] : 0, calls, lines);
    }

    /// <summary>Joins adjacent words of one operator where that operator's typical gap between words says the break
    /// fell inside a word.</summary>
    internal static List<ScanWord> GlueByRhythm(List<ScanWord> words)
    {
        // The typical gap is computed per operator from gaps strictly between 0 and 3 s between
        // consecutive words of that operator; RhythmGlue.Typical may return null for an operator.
        var typical = words.Select((w, i) => (i, w)).Where(x => x.i + 1 < words.Count && words[x.i].Op == words[x.i + 1].Op)
            .Select(x => (x.w.Op, Gap: words[x.i + 1].T0 - x.w.T1)).Where(x => x.Gap is > 0 and < 3)
            .GroupBy(x => x.Op).ToDictionary(g => g.Key, g => RhythmGlue.Typical([.. g.Select(x => x.Gap)]));
        // If no operator has a typical gap, the list is returned unchanged.
        if (!typical.Values.Any(v => v != null)) return words;
        var glued = new List<ScanWord>(words.Count);
        foreach (var w in words)
        {
            // Comparing against the last glued word lets a chain of fragments keep growing. The
            // merged word takes the lower confidence, the outer times and the first classic
            // reading, and puts the split reading first among at most six alternatives.
            if (glued.Count > 0 && glued[^1] is var prev && prev.Op == w.Op && RhythmGlue.ShouldGlue(
                prev.Text, w.Text, w.T0 - prev.T1, typical.GetValueOrDefault(w.Op)))
                glued[^1] = new ScanWord(prev.Text + w.Text, Math.Min(prev.Conf, w.Conf), prev.T0, w.T1, prev.Op)
                    { Classic = prev.Classic ?? w.Classic, Alts = new[] { $"{prev.Text} {w.Text}" }.Concat(prev.Alts).Take(6).ToArray() };
            else glued.Add(w);
        }
        return glued;
    }

    /// <summary>Joins two adjacent words of one operator when together they make a dictionary word and the gap between
    /// them is no longer than that operator's typical gap.</summary>
    internal static List<ScanWord> GlueByDictionary(List<ScanWord> words, WordList lex)
    {
        if (lex.Count == 0 || words.Count < 2) return words;
        // The typical gap is measured per operator, with the median over all of them as the fallback.
        var typical = words.Select((w, i) => (i, w)).Where(x => x.i + 1 < words.Count && words[x.i].Op == words[x.i + 1].Op)
            .Select(x => (Op: x.w.Op, Gap: words[x.i + 1].T0 - x.w.T1)).Where(x => x.Gap is > 0 and < 3).ToList();
        // With fewer than three usable gaps across all operators, nothing is glued.
        if (typical.Count < 3) return words;
        // all is sorted, so the middle element is the median gap, the upper one for an even count.
        var all = typical.Select(x => x.Gap).OrderBy(x => x).ToList(); double global = all[all.Count / 2];
        // An operator whose own typical gap is null falls back to the global median.
        var typicalByOp = typical.GroupBy(x => x.Op).ToDictionary(g => g.Key, g => RhythmGlue.Typical([.. g.Select(x => x.Gap)])?? global);
        var glued = new List<ScanWord>(words.Count);
        foreach (var w in words)
        {
            // An operator with no usable gaps at all also uses the global median.
            if (glued.Count > 0 && glued[^1] is var prev && prev.Op == w.Op && ShouldGlueWords(prev.Text, w.Text, w.T0 - prev.T1, typicalByOp.GetValueOrDefault(w.Op, global), lex))
                glued[^1] = new ScanWord(prev.Text + w.Text, Math.Min(prev.Conf, w.Conf), prev.T0, w.T1, prev.Op)
                    { Classic = prev.Classic ?? w.Classic, Alts = new[] { $"{prev.Text} {w.Text}" }.Concat(prev.Alts).Take(6).ToArray() };
            else glued.Add(w);
        }
        return glued;
    }

    static bool Hard(string w) => w.Any(char.IsDigit) || Calls.IsCall(w);

    /// <summary>Two words glue when the gap is short enough and their join is a dictionary word of at least four letters -
    /// not when either part holds a digit or is a call, is a QSO word next to a short part, when the join is made of CW
    /// tokens, or when both parts are words of the same language on their own.</summary>
    internal static bool ShouldGlueWords(string a, string b, double gapS, double typicalS, WordList lex)
    {
        // The gap must be positive and no longer than the operator's typical gap, e.g. 0.4 s
        // against a typical 0.5 s passes, 0.6 s does not.
        if (gapS <= 0 || gapS > typicalS || a.Length == 0 || b.Length == 0) return false;
        string join = a + b;
        // The join needs at least four characters, one part of at least three, and an entry in the
        // lexicon, e.g. HEL and LO give HELLO only when the lexicon holds it.
        if (join.Length < 4 || Math.Max(a.Length, b.Length) < 3 || !lex.Contains(join)) return false;
        if (Hard(a) || Hard(b)) return false;
        // A QSO word beside a short part stands on its own.
        if (RhythmGlue.IsQsoWord(a) && b.Length < 4 || RhythmGlue.IsQsoWord(b) && a.Length < 4) return false;
        if (RhythmGlue.MadeOfCwTokens(join)) return false;
        // Two real words of the same language stay apart even if their join is also a word;
        // single-character parts skip this test.
        if (a.Length > 1 && b.Length > 1 && lex.SameLanguageWords(a, b, join)) return false;
        return true;
    }

    /// <summary>Drops a conversation that is a weaker copy of a stronger one on the same band within <see cref="GhostHz"/>:
    /// most of its airtime falls inside the other's, well beyond what the other's duty cycle alone would explain.</summary>
    internal static List<Conversation> DropGhosts(List<Conversation> all)
    {
        // Each conversation becomes disjoint voiced intervals, and its total is the sum of their
        // lengths.
        var sets = all.Select(Voiced).ToList();
        var total = sets.Select(b => b.Sum(x => x.B - x.A)).ToList();
        var keep = new List<Conversation>();
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            bool ghost = false;
            for (int j = 0; j < all.Count && !ghost; j++)
            {
                var o = all[j];
                // The other conversation must be on the same band, within 1500 Hz, and at least 12
                // dB stronger. Every input conversation serves as a reference, even one that is
                // dropped itself.
                if (j == i || o.Band != c.Band || Math.Abs(o.Hz - c.Hz) > GhostHz || o.LevelDb - c.LevelDb < GhostDb || total[i] <= 0) continue;
                // Example: 36 of 40 voiced seconds inside the stronger one gives overlap 0.9; the
                // stronger one voiced 60 s over a 100 s span gives duty 0.6; 0.9 - 0.6 = 0.3 makes
                // a ghost. With duty 0.8 the excess is only 0.1, so coincidence could explain it
                // and the conversation stays.
                double overlap = Air(sets[i], sets[j]) / total[i], duty = total[j] / Math.Max(1e-9, o.T1 - o.T0);
                ghost = overlap >= .85 && overlap - duty >= 0.2;
            }
            if (!ghost) keep.Add(c);
        }
        return keep;
    }

    internal static List<(double A, double B)> Voiced(Conversation c) =>
        c.Lines.SelectMany(l => l.Words).Select(w => (T0: w.T0, T1: w.T1)).OrderBy(x => x.Item1)
            .Aggregate(new List<(double A, double B)>(), (acc, x) =>
        {
            // Word spans are sorted by start; each one that starts at or before the current
            // interval's end extends it, otherwise it opens a new interval.
            if (acc.Count > 0 && x.Item1 <= acc[^1].B) acc[^1] = (acc[^1].A, Math.Max(acc[^1].B, x.Item2)); else acc.Add(x);
            return acc;
        });

    /// <summary>
    /// Intersection length of two sorted, disjoint interval lists by walking both with two indices.
    /// Example: x = [0,5],[8,10] and y = [4,9] share 1 + 1 = 2 seconds.
    /// </summary>
    internal static double Air(List<(double A, double B)> x, List<(double A, double B)> y)
    {
        int i = 0, j = 0; double s = 0;
        while (i < x.Count && j < y.Count)
        {
            double lo = Math.Max(x[i].A, y[j].A), hi = Math.Min(x[i].B, y[j].B);
            if (hi > lo) s += hi - lo;
            // The interval that ends first cannot meet anything further in the other list, so its
            // index is the one advanced.
            if (x[i].B < y[j].B) i++; else j++;
        }
        return s;
    }

    /// <summary>Of conversations close in frequency that overlap in time and share at least half of the smaller set of
    /// their longer words, keeps the most confident one.</summary>
    static List<Conversation> Dedupe(List<Conversation> all, double sameHz)
    {
        // Only words of at least three characters count, and each distinct text once.
        static HashSet<string> Bag(Conversation c) => c.Lines.SelectMany(l => l.Words).Where(w => w.Text.Length >= 3).Select(w => w.Text).ToHashSet();
        // Summed confidence decides which reading of one emission comes first and is kept.
        static double Good(Conversation q) => q.Lines.Sum(r => r.Words.Sum(w => w.Conf));
        // Candidates are visited from most to least confident and compared only with those already
        // kept, so of a duplicate pair the stronger one always survives.
        var order = all.OrderByDescending(Good).ToList();
        var bag = order.Select(Bag).ToList();
        var kept = new List<int>();
        for (int i = 0; i < order.Count; i++)
        {
            bool dup = kept.Any(k =>
            {
                var (p, q) = (order[i], order[k]);
                // Time overlap includes touching ends.
                if (Math.Abs(p.Hz - q.Hz) > sameHz || p.T0 > q.T1 || q.T0 > p.T1) return false;
                int m = Math.Min(bag[i].Count, bag[k].Count);
                // Example: bags of 6 and 4 words give m = 4, so two shared words make a duplicate.
                // An empty bag never matches.
                return m > 0 && bag[i].Count(bag[k].Contains) >= .5 * m;
            });
            if (!dup) kept.Add(i);
        }
        return kept.Select(i => order[i]).ToList();
    }

    /// <summary>Scores the call readings of every conversation, adds a share of what the other conversations score for
    /// the same call, folds spellings one edit apart into the strongest, and keeps up to three calls scoring at least 1.5.</summary>
    internal static List<Conversation> VoteCalls(List<Conversation> convs)
    {
        // A conversation's own score counts fully, the others' at 0.3.
        var per = convs.Select(CallScores).ToList();
        var total = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var d in per) foreach (var (k, v) in d) total[k] = total.GetValueOrDefault(k) + v;
        var outc = new List<Conversation>(convs.Count);
        for (int i = 0; i < convs.Count; i++)
        {
            var c = convs[i]; var mine = per[i];
            // Example: own score 2.0 and a total of 3.0 give 2.0 + 0.3 * 1.0 = 2.3.
            var s2 = mine.ToDictionary(kv => kv.Key, kv => kv.Value + .3 * (total[kv.Key] - kv.Value), StringComparer.Ordinal);
            var repl = new Dictionary<string, string>(StringComparer.Ordinal);
            // Spellings close to a stronger root are gathered under it and replaced by it when it clearly wins.
            var cliq = new List<(string Root, List<string> Keys)>();
            // Keys are visited strongest first, then longest, then ordinally, so each clique's
            // root is the strongest spelling in it; a key joins the first clique whose root
            // matches it.
            foreach (var k in s2.Keys.OrderByDescending(k => s2[k]).ThenByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal))
            {
                int at = cliq.FindIndex(q => SameCall(k, q.Root));
                if (at >= 0) cliq[at].Keys.Add(k); else cliq.Add((k, [k]));
            }
            foreach (var (k, keys) in cliq)
                foreach (var x in keys)
                    if (x != k && k.Length >= x.Length && s2[k] >= 1 && s2[k] >= 1.5 * s2[x]) repl[x] = k;
            var lines = c.Lines.Select(l => l with { Words = [.. l.Words.Select(w =>
                repl.TryGetValue(w.Text, out var nw) ? w with { Text = nw, Alts = [w.Text, .. w.Alts.Where(a => a != nw && a != w.Text)] } : w)] }).ToList();
            var tally = new Dictionary<string, double>(StringComparer.Ordinal);
            // The tally uses only this conversation's own scores, folded under their replacements;
            // the boosted scores only decide the replacements.
            foreach (var (k, v) in mine) { var r = repl.GetValueOrDefault(k, k); tally[r] = tally.GetValueOrDefault(r) + v; }
            // Deterministic order: weight first, then the call itself.
            var calls = tally.Where(kv => kv.Value >= 1.5).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(3).Select(kv => kv.Key).ToList();
            outc.Add(c with { Lines = lines, Calls = calls });
        }
        return outc;
    }

    /// <summary>Every call reading in a conversation: the word itself by its confidence (at least 0.2), the classic
    /// reading at 0.5, and the alternatives at 0.4 divided by their rank.</summary>
    internal static Dictionary<string, double> CallScores(Conversation c)
    {
        var scores = new Dictionary<string, double>(StringComparer.Ordinal);
        void Add(string? k, double v)
        {
            if (k != null && Calls.IsCall(k)) scores[k] = scores.GetValueOrDefault(k) + v;
        }
        foreach (var w in c.Lines.SelectMany(l => l.Words))
        {
            // Even a low-confidence reading counts 0.2. Alternatives count 0.4, 0.2, 0.133 and so
            // on by rank.
            Add(w.Text, Math.Max(0.2, w.Conf));
            Add(w.Classic, 0.5);
            for (int e = 0; e < w.Alts.Count; e++) Add(w.Alts[e], 0.4 / (e + 1));
        }
        return scores;
    }

    /// <summary>Two readings of one call: equal, or - for three characters and more - one character different, one
    /// character inserted or deleted, or the shorter one a prefix or suffix of a longer one by at most two characters.</summary>
    internal static bool SameCall(string a, string b)
    {
        if (a == b) return true;
        // Below three characters, only an exact match counts.
        if (Math.Min(a.Length, b.Length) < 3) return false;
        // With equal lengths, exactly one position must differ.
        if (a.Length == b.Length) return a.Zip(b, (x, y) => x != y).Count(t => t) == 1;
        var (s, l) = a.Length < b.Length ? (a, b) : (b, a);
        if (l.Length - s.Length == 1)
            for (int i = 0; i < l.Length; i++) if (l.Remove(i, 1) == s) return true;
        // Otherwise, e.g. ABC against ABCDE, the shorter must start or end the longer, and the
        // lengths differ by at most two.
        return l.Length - s.Length <= 2 && (l.StartsWith(s, StringComparison.Ordinal) || l.EndsWith(s, StringComparison.Ordinal));
    }

    internal static List<(int A, int B)> Pieces(float[] x, Options o)
    {
        var pieces = new List<(int A, int B)>();
        // Example: a 200 s signal has 1,600,000 samples; with FullMaxS 90 the limit is 720,000, so
        // it is cut.
        if (x.Length <= o.FullMaxS * 8000) { pieces.Add((0, x.Length)); return pieces; }
        int start = 0;
        while (x.Length - start > o.FullMaxS * 8000)
        {
            // The cut is sought within 15 s of PieceS after start, in 2000-sample steps, and the
            // candidate with the lowest energy over the surrounding second is chosen. Candidates
            // whose window leaves the piece or the signal are skipped; if all are skipped, the
            // target itself is used.
            int target = start + (int)(o.PieceS * 8000);
            int cut = target;
            double best = double.MaxValue;
            for (int c = target - 120000; c <= target + 120000; c += 2000)
            {
                if (c - 4000 < start || c + 4000 > x.Length) continue;
                double e = 0; for (int j = c - 4000; j < c + 4000; j++) e += x[j] * x[j];
                if (e < best) { best = e; cut = c; }
            }
            // The cut is rounded down to a multiple of 16 samples.
            cut -= cut % 16;
            pieces.Add((start, cut));
            start = cut;
        }
        // The last piece holds the rest, at most FullMaxS long.
        pieces.Add((start, x.Length));
        return pieces;
    }

    private static readonly object DumpGate = new();

    /// <summary>
    /// Alts keys and Cl positions are word indices into Words; Shift is the piece's start in file
    /// seconds.
    /// </summary>
    private sealed record Part(List<Stage2.Word> Words, IReadOnlyCollection<Stage2.Timing> Timings, double Shift,
                               Dictionary<int, string[]>? Alts, string[]? Cl)
    {
        public List<(int B0, int B1, StationMemory.Features Feat)> Blocks { get; init; } = [];
    }
}
