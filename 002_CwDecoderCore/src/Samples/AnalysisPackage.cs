/*
 * Builds a submission zip from a recording and its scan result. PlanFor estimates output bytes per
 * second and asks AnalysisTrim.Choose for a time window and band that fit the byte limit. Build
 * then writes into one temporary file, in order, the audio entry, analiza.json and raport.txt. The
 * audio takes one of four paths: SDR WAV decimated and cut straight to FLAC, compressed audio
 * decoded and cut to mono 16-bit FLAC, low-rate WAV re-encoded to FLAC, or a byte-for-byte copy.
 * The same plan drives the audio cut, the source description and the JSON times, so conversations,
 * lines and words are shifted by plan.T0 to match the stored audio; a copy holds the whole recording,
 * so its plan becomes the whole recording first.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CwDecoder.Core.Scan;

namespace CwDecoder.Core.Samples;

/// <summary>
/// Pakiet zgłoszenia: zip = nagranie (FLAC albo kopia źródła) + analiza.json (linie/słowa spójne z przyciętym audio)
/// + raport.txt.
/// </summary>
public static class AnalysisPackage
{
    /// <summary>
    /// Edited is called once per exported word to fill its edited flag; StartUtc, when set,
    /// replaces the recording's start time in both analiza.json and the report.
    /// </summary>
    public sealed record Meta(string Id, string Install, string App, string Accuracy, double LoHz, double HiHz,
        double? CenterHz, DateTime? StartUtc, Func<ScanWord, bool> Edited);

    /// <summary>
    /// Seconds is copied from plan.Seconds, the requested cut length (the whole recording for a
    /// copy), not measured from the written audio.
    /// </summary>
    public sealed record Built(string ZipPath, long Bytes, bool Sdr, double Seconds, string AudioName);

    /// <summary>
    /// The invariant culture keeps the id identical on every locale: "A-", then year-month-day, a
    /// dash, hour-minute-second, a dash and the install string.
    /// </summary>
    public static string NewId(string install, DateTime nowUtc) =>
        "A-" + nowUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + install;

    /// <summary>Plan obcięcia pakietu do limitu bajtów na podstawie szacowanych bajtów na sekundę wyjścia.</summary>
    public static AnalysisTrim.Plan PlanFor(string src, FileScan.Result res, long limitBytes, Func<ScanWord, bool> edited, CancellationToken ct = default)
    {
        // The band is chosen first because the WAV bytes-per-second measurement runs on the
        // narrowed band.
        var band = AnalysisTrim.BandFor(res);
        var ext = Path.GetExtension(src).ToLowerInvariant();
        // Dla WAV bajty/s mierzone na 20 s najlepiej ocenionej minuty (po ograniczeniu do pasma);
        // w pozostałych przypadkach rozmiar pliku / czas trwania.
        double bytesPerS;
        // Only WAVs at up to 1048575 Hz are measured; higher rates and other formats fall back to
        // file size over duration.
        if (ext == ".wav" && band.SampleRate <= Flac.MaxRate)
        {
            var env = AnalysisTrim.MinuteScores(res, edited);
            // The first minute with the highest score wins; the 20 s window starts 30 s into it,
            // so minute 3 measures 210 s to 230 s.
            int best = Array.IndexOf(env, env.Max());
            using var f = IqFile.Open(src, res.Info.IsIq, res.Info.IsIq ? res.Info.CenterHz : null);
            bytesPerS = AnalysisTrim.MeasureBytesPerS(f, band, best * 60 + 30, 20, ct);
        }
        else bytesPerS = new FileInfo(src).Length / Math.Max(1, res.Info.Seconds);
        var plan = AnalysisTrim.Choose(res, band, bytesPerS, limitBytes, edited);
        // An untrimmed non-WAV is copied as is, so its file-size rate holds; a time-trimmed one is
        // re-encoded, so the estimate is redone, e.g. 44,100 Hz gives 39,690 bytes/s.
        if (ext != ".wav" && plan.TimeTrimmed)
        {
            // Przycięte zwykłe audio idzie do FLAC mono 16 bit: szacunek ~0,9 bajta na próbkę
            // zamiast rozmiaru skompresowanego źródła.
            var retry = res.Info.SampleRate * 0.9;
            // The second Choose may pick a different window than the first.
            plan = AnalysisTrim.Choose(res, band, retry, limitBytes, edited);
        }
        return plan;
    }

    /// <summary>
    /// Buduje zip w tymczasowym pliku i dopiero po komplecie zamienia na <paramref name="outDir"/>/{Id}.zip.
    /// Obcięta wersja IQ: FLAC od plan.T0 trwający plan.Seconds, center/rate nowej osi,
    /// w analiza.json sekcja "trim" z przesunięciem startu i zakresem pasma.
    /// </summary>
    public static Built Build(string src, FileScan.Result res, Meta m, AnalysisTrim.Plan plan, string outDir, Action<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(outDir);
        var final = Path.Combine(outDir, m.Id + ".zip");
        // Building beside the target under .tmp means a failed or cancelled build never leaves a
        // partial {Id}.zip behind.
        var tmp = final + ".tmp";
        var ext = Path.GetExtension(src).ToLowerInvariant();
        var sdr = res.Info.IsIq;
        double audioS = plan.Seconds;
        string audioName;
        try
        {
            // FileShare.None keeps other readers off the half-written zip until the Move.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                object source;
                // Taken only for IQ WAV when band or time is actually cut; an untrimmed SDR WAV
                // goes to the third branch.
                if (ext == ".wav" && sdr && plan.Band.SampleRate <= Flac.MaxRate && (plan.Band.Trimmed || plan.TimeTrimmed))
                {
                    // Decymacja / przycięcie w czasie wprost do FLAC: bez pośredniego pliku i jego zapisu.
                    audioName = "nagranie.flac";
                    // FLAC output is already compressed, so the entry is stored without deflate.
                    var entrySdr = zip.CreateEntry(audioName, CompressionLevel.NoCompression);
                    using var iqs = IqFile.Open(src, true, res.Info.CenterHz);
                    // start counts source-rate frames, frames counts band-rate frames: T0 = 12 s
                    // at 1,000,000 Hz gives 12,000,000, while 60 s at a 48,000 Hz band gives
                    // 2,880,000.
                    long start = (long)Math.Round(plan.T0 * res.Info.SampleRate);
                    long frames = (long)Math.Floor(plan.Seconds * plan.Band.SampleRate);
                    using (var es = entrySdr.Open())
                        Flac.EncodeTo(es, 2, plan.Band.SampleRate, frames, AnalysisTrim.Reader(iqs, plan.Band, start), progress, ct);
                    // A pure time cut keeps integer samples of at most 16 bits intact; narrowing
                    // the band always makes it lossy.
                    bool sdrLossless = !plan.Band.Trimmed && !iqs.IsFloat && iqs.Bits <= 16;
                    source = SourceJson(src, res.Info, m, iqs.Bits, iqs.IsFloat, 1f, sdrLossless, plan);
                }
                else if (ext != ".wav" && plan.TimeTrimmed)
                {
                    // Zwykłe audio (MP3/FLAC/OGG) przycięte w czasie: wycinek mono 16 bit do FLAC.
                    audioName = "nagranie.flac";
                    var entry = zip.CreateEntry(audioName, CompressionLevel.NoCompression);
                    // The whole file is decoded into memory before slicing.
                    var (samples, rate) = AudioFile.ReadMono(src);
                    // Both ends are clamped to the decoded length, so times past the end give a
                    // shorter or empty slice; T0 = 10, T1 = 70 at 48,000 Hz give s0 = 480,000 and
                    // n = 2,880,000.
                    int s0 = (int)Math.Clamp(plan.T0 * rate, 0, samples.Length), n = (int)Math.Clamp(plan.T1 * rate, s0, samples.Length) - s0;
                    var pcm = new short[n];
                    // Full scale 1.0 becomes 32768 and is clamped to 32767.
                    for (int i = 0; i < n; i++) pcm[i] = (short)Math.Clamp(Math.Round(samples[s0 + i] * 32768.0), -32768, 32767);
                    // The reader copies the requested span of pcm at offset s, cast to int.
                    using (var es = entry.Open()) Flac.EncodeTo(es, 1, rate, pcm.Length, (s, len) => new[] { pcm.AsSpan((int)s, len).ToArray() }, progress, ct);
                    source = SourceJson(src, res.Info, m, 16, false, 1f, false, plan);
                }
                else if (ext == ".wav" && res.Info.SampleRate <= Flac.MaxRate)
                {
                    audioName = "nagranie.flac";
                    var entry = zip.CreateEntry(audioName, CompressionLevel.NoCompression);
                    using var iq = IqFile.Open(src, sdr, sdr ? res.Info.CenterHz : null);
                    int chans = sdr ? 2 : 1;
                    // Bezstratnie tylko dla całkowitych próbek do 16 bit (IQ albo mono); inaczej wzmocnienie do szczytu.
                    bool lossless = !iq.IsFloat && iq.Bits <= 16 && (sdr || iq.Channels == 1);
                    float gain = 1f;
                    if (!lossless)
                    {
                        // The peak pass takes the first 20% of progress; encoding reports over the
                        // remaining 80%.
                        double peak = Peak(iq, ct, p => progress?.Invoke(0.2 * p));
                        while (gain < 256f && peak * gain * 2 < 0.99) gain *= 2;
                    }
                    // Ramki od plan.T0, nie dalej niż koniec pliku.
                    long start = (long)Math.Round(plan.T0 * iq.Info.SampleRate);
                    // Min with the remaining frames keeps the read from running past the end of
                    // the file.
                    long frames = Math.Min(iq.Info.Frames - start, (long)Math.Floor(plan.Seconds * iq.Info.SampleRate));
                    using (var es = entry.Open())
                        Flac.EncodeTo(es, chans, iq.Info.SampleRate, frames, (s0, n) =>
                        {
                            var i = new float[n]; var q = new float[n];
                            // s0 is relative to the cut; adding start maps it to the file frame.
                            iq.Read(start + s0, i, q);
                            var outc = new short[chans][];
                            outc[0] = ToPcm(i, gain);
                            if (chans == 2) outc[1] = ToPcm(q, gain);
                            return outc;
                        }, p => progress?.Invoke(lossless ? p : 0.2 + 0.8 * p), ct);
                    source = SourceJson(src, res.Info, m, iq.Bits, iq.IsFloat, gain, lossless, plan);
                }
                else
                {
                    // wav-wysokie-pasmo / mp3 / flac / ogg: kopia 1:1 (mp3/flac już skompresowane → store).
                    audioName = "nagranie" + ext;
                    // Kopia to całe nagranie w całym paśmie: opis i czasy w JSON liczone od jego początku.
                    plan = plan with { Band = AnalysisTrim.WholeBand(res.Info), T0 = 0, T1 = plan.TotalS };
                    audioS = plan.Seconds;
                    // PCM WAV gets Fastest deflate; already-compressed formats are stored.
                    using (var es = zip.CreateEntry(audioName, ext == ".wav" ? CompressionLevel.Fastest : CompressionLevel.NoCompression).Open())
                    using (var rs = File.OpenRead(src))
                    {
                        var buf = new byte[1 << 20]; long done = 0; int n;
                        // Cancellation is checked once per 1 MiB chunk; Max(1, …) guards an empty
                        // file.
                        while ((n = rs.Read(buf)) > 0) { ct.ThrowIfCancellationRequested(); es.Write(buf, 0, n); done += n; progress?.Invoke((double)done / Math.Max(1, rs.Length)); }
                    }
                    // bits is 0 because the copied stream is never decoded here.
                    source = SourceJson(src, res.Info, m, 0, false, 1f, true, plan);
                }

                // analiza.json is written after the audio, using the same plan so its times match
                // the stored cut.
                using (var es = zip.CreateEntry("analiza.json", CompressionLevel.Optimal).Open())
                    JsonSerializer.Serialize(es, Result(res, m, source, audioName, plan), new JsonSerializerOptions { WriteIndented = true });
                // UTF8Encoding(true) writes a byte-order mark at the start of raport.txt.
                using (var sw = new StreamWriter(zip.CreateEntry("raport.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(true)))
                    // Ręcznie podany start (Meta.StartUtc) trafia też do raportu.
                    sw.Write(new ScanReport(true).Txt(res with { Info = Started(res.Info, m) }, Path.GetFileName(src)));
            }
            // The zip is disposed before this line, so its central directory is complete;
            // overwrite replaces an earlier package with the same id.
            File.Move(tmp, final, true);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
        progress?.Invoke(1);
        // Bytes is read from the final file on disk.
        return new Built(final, new FileInfo(final).Length, sdr, audioS, audioName);
    }

    /// <summary>
    /// Used only for the report; SourceJson applies the same override itself.
    /// </summary>
    private static IqInfo Started(IqInfo i, Meta m) => m.StartUtc is { } t ? i with { StartUtc = t } : i;

    /// <summary>Max |I|, |Q| całego pliku (co najmniej 1e-9).</summary>
    private static double Peak(IqFile f, CancellationToken ct, Action<double>? progress)
    {
        // Starting at 1e-9 keeps the peak above zero; a silent file drives the gain loop up to
        // 256.
        var i = new float[1 << 18]; var q = new float[1 << 18]; double p = 1e-9;
        for (long at = 0; at < f.Info.Frames; at += 1 << 18)
        {
            ct.ThrowIfCancellationRequested();
            int n = f.Read(at, i, q);
            for (int k = 0; k < n; k++) p = Math.Max(p, Math.Max(Math.Abs(i[k]), Math.Abs(q[k])));
            // Progress is the fraction of frames read so far.
            progress?.Invoke((double)(at + n) / f.Info.Frames);
        }
        return p;
    }

    private static short[] ToPcm(float[] x, float gain)
    {
        var s = new short[x.Length];
        // Same scaling and clamping as the mono path: x * gain * 32768, limited to the short
        // range.
        for (int i = 0; i < x.Length; i++) s[i] = (short)Math.Clamp(Math.Round(x[i] * gain * 32768.0), -32768, 32767);
        return s;
    }

    /// <summary>
    /// null passes through as null; milliseconds are kept and a literal Z is appended without
    /// converting Kind.
    /// </summary>
    private static string? Utc(DateTime? t) => t?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>Źródło (co zostało przesłane). Przycięte SDR: sample_rate = rzeczywisty wynik FLAC (decymowany), start/center = nowa oś; „trim" opisuje oryginał.</summary>
    private static object SourceJson(string src, IqInfo info, Meta m, int bits, bool isFloat, float gain, bool lossless, AnalysisTrim.Plan p)
    {
        // A manual start takes precedence over the file's own start.
        var start = m.StartUtc ?? info.StartUtc;
        // IQ reports the decimated band rate that FLAC was written at; plain audio keeps its
        // source rate.
        int rate = info.IsIq ? p.Band.SampleRate : info.SampleRate;
        var audio = new
        {
            name = Path.GetFileName(src),
            bytes = new FileInfo(src).Length,
            kind = info.IsIq ? "sdr" : "audio",
            center_hz = info.IsIq ? p.Band.CenterHz : (double?)null,
            center_from = info.CenterFrom,
            sample_rate = rate,
            frames = (long)Math.Floor(p.Seconds * rate),
            seconds = Math.Round(p.Seconds, 3),
            start_utc = Utc(start is null ? null : start.Value.AddSeconds(p.T0)),
            start_manual = m.StartUtc != null,
            bits_in = bits, float_in = isFloat,
            gain, lossless,
            trim = new
            {
                t0 = Math.Round(p.T0, 3),
                t1 = Math.Round(p.T1, 3),
                orig_seconds = Math.Round(p.TotalS, 3),
                orig_center_hz = info.IsIq ? info.CenterHz : (double?)null,
                orig_sample_rate = info.SampleRate,
                orig_start_utc = Utc(start),
                band_lo_hz = info.IsIq ? Math.Round(p.Band.LoHz) : (double?)null,
                band_hi_hz = info.IsIq ? Math.Round(p.Band.HiHz) : (double?)null,
                score = Math.Round(p.Score, 1),
                score_all = Math.Round(p.ScoreAll, 1),
            },
        };
        return audio;
    }

    /// <summary>analiza.json: czytelny dla człowieka; rozmowy, linie i słowa w osi wysłanego pliku (czasy od plan.T0).</summary>
    private static object Result(FileScan.Result res, Meta m, object source, string audioName, AnalysisTrim.Plan p)
    {
        // Shifts a time onto the cut axis and clamps it to [0, Seconds]: with T0 = 120, 130.456
        // becomes 10.46 and 100 becomes 0.
        static double T(double t, AnalysisTrim.Plan p) => Math.Round(Math.Clamp(t - p.T0, 0, p.Seconds), 2);
        return new
        {
            format = "cwdecoder-analysis/1",
            id = m.Id, install = m.Install, app = m.App,
            created_utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            audio = audioName, source,
            accuracy = m.Accuracy, range_hz = new[] { m.LoHz, m.HiHz },
            conversations = res.Conversations.Where(c => c.Lines.Any(l => l.Words.Any(w => (w.T0 + w.T1) / 2 >= p.T0 && (w.T0 + w.T1) / 2 < p.T1))).Select(c => new
            {
                band = c.Band,
                hz = Math.Round(c.Hz, 1),
                t0 = T(c.T0, p), t1 = T(c.T1, p),
                level_db = Math.Round(c.LevelDb, 1), wpm = Math.Round(c.Wpm, 1),
                calls = c.Calls,
                lines = c.Lines.Where(l => !l.Own && l.Words.Any(w => (w.T0 + w.T1) / 2 >= p.T0 && (w.T0 + w.T1) / 2 < p.T1)).Select(l => new
                {
                    t0 = T(l.T0, p),
                    op = l.Op,
                    words = l.Words.Where(w => (w.T0 + w.T1) / 2 >= p.T0 && (w.T0 + w.T1) / 2 < p.T1).Select(w => new
                    {
                        text = w.Text, conf = Math.Round(w.Conf, 3), t0 = T(w.T0, p), t1 = T(w.T1, p),
                        classic = w.Classic, alts = w.Alts,
                        edited = m.Edited(w),
                    })
                })
            })
        };
    }
}
