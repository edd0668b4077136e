/*
 * Runs the program without a window: it parses the command line, then takes one of three paths:
 * live decoding from a sound device, decoding of audio files, or a scan of whole recordings for
 * every station. Live mode feeds an engine whose update events are turned into printed lines by
 * TextOut, while the main thread polls for file rotation and the stop time under a shared lock.
 * File mode decodes each file in one pass, or through the live pipeline when the file is long, and
 * can append contact-log candidates built by AdifCandidates. Scan mode hands each recording to
 * FileScan and writes reports and, on request, one output per conversation. Transcript text and
 * reports go to standard output and progress and messages go to the error output, so the two
 * streams can be redirected separately.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CwDecoder.App.Analysis;
using CwDecoder.App.Audio;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Scan;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>
/// Running without a window: --live from the sound card, --file for audio files.
/// Text goes to the console (or to the files given by --out), messages and errors to the
/// error output, so lines can be piped or redirected.
/// </summary>
internal static class Headless
{
    /// <summary>
    /// Wants treats the program as a console run when one of these appears. Options such as --debug
    /// or --tone given alone do not count, so they still open the window.
    /// </summary>
    private static readonly string[] Commands =
        ["--help", "-h", "-?", "/?", "--list-devices", "--live", "--file", "--scan", "--version"];

    /// <summary>
    /// Start turns this into exit code 2, while any other exception gives 1. Files rethrows it past
    /// its per-file handler, so an option error stops the whole run instead of being counted as one
    /// failed file.
    /// </summary>
    internal sealed class UsageException : Exception
    {
        public UsageException(string m) : base(m) { }
    }

    /// <summary>Does this invocation want CLI mode (rather than the window)?</summary>
    public static bool Wants(string[] args) =>
        args.Any(a => Commands.Contains(a, StringComparer.OrdinalIgnoreCase))
        // the debug command below has its own internal modes (screenshot, settings walk) -
        // they render a window instead of running in the console
        && !args.Any(a => a.EndsWith("screenshot", StringComparison.OrdinalIgnoreCase) ||
                          a.Equals("--settings-walk", StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the console mode and returns the exit code (0 ok, 1 error, 2 bad options).</summary>
    public static int Start(string[] args)
    {
        // This must come before anything is printed, because on Windows it replaces Console.Out
        // and Console.Error with new writers.
        AttachParentConsole();
        // With the invariant culture, printed numbers use a dot and the time formats do not depend
        // on the user's regional settings.
        var c = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = c; CultureInfo.CurrentCulture = c;
        try { return Run(args); }
        catch (UsageException u) { Console.Error.WriteLine($"Error: {u.Message}"); Console.Error.WriteLine("Run with --help to see all options."); return 2; }
        catch (Exception e) { Console.Error.WriteLine($"Error: {e.Message}"); AppLog.AddException(e, "bez okna"); return 1; }
        finally { Console.Out.Flush(); }
    }

    private static int Run(string[] args)
    {
        // Parse rejects unknown options before anything else runs, so even "--help --typo" ends
        // with exit code 2 and not with the help text.
        var o = Opts.Parse(args);
        // Debug mode is switched on before AppLog.Init, so it is already set when the log is
        // initialised.
        if (o.Has("--debug")) AppLog.EnableDebugMode();
        AppLog.Init(App.DataDir);
        // Version, help and the device list are checked first and return at once, so "--version
        // --live --file" prints the version and never reaches the conflict check below.
        if (o.Has("--version")) { Console.WriteLine("CW Decoder " + AppInfo.Version); return 0; }
        if (o.Has("--help") || o.Has("-h") || o.Has("-?") || o.Has("/?")) { Console.Write(HelpText()); return 0; }
        if (o.Has("--list-devices")) return ListDevices();
        if (o.Has("--live") && o.Has("--file")) throw new UsageException("use either --live or --file, not both");
        // The start is logged only for real runs, not for the informational commands above.
        AppLog.Add("bez okna", $"start (PID {Environment.ProcessId}): {string.Join(' ', args)}");
        // Parse collects the file names of --scan and --file into the same Files list, so a mix of
        // the two has to be refused.
        if (o.Has("--scan") && (o.Has("--live") || o.Has("--file")))
            throw new UsageException("use --scan alone, without --live or --file");
        if (o.Has("--scan")) return Scan(o);
        if (o.Has("--live")) return Live(o);
        if (o.Has("--file")) return Files(o);
        // This is reached only when no mode option is present, so the help text is shown and the
        // exit code marks the call as wrong options.
        Console.Write(HelpText());
        return 2;
    }

    // ---- options

    internal sealed class Opts
    {
        /// <summary>
        /// Each of these options takes the next argument as its value, even when that argument
        /// starts with "--". When an option is repeated, the last value wins.
        /// </summary>
        private static readonly HashSet<string> Valued = new(StringComparer.OrdinalIgnoreCase)
        { "--device", "--channel", "--tone", "--width", "--out", "--split", "--stop-after",
          "--adif", "--freq", "--mycall", "--start", "--net", "--hide", "--threads", "--interval",
          "--models", "--replay", "--speed", "--qso-gap", "--center", "--accuracy", "--range",
          "--conversations" };
        /// <summary>
        /// These are bare switches that take no value. Has finds them in Set.
        /// </summary>
        private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
        { "--help", "-h", "-?", "/?", "--list-devices", "--live", "--version", "--remeasure",
          "--debug", "--sdr", "--audio", "--swap-iq", "--whole-span", "--cpu", "--full-power" };

        /// <summary>
        /// Values are keyed case-insensitively, so "--OUT x" is the same as "--out x".
        /// </summary>
        public readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Set = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Audio or recording paths gathered after --file or --scan, in command-line order.
        /// </summary>
        public readonly List<string> Files = [];

        public static Opts Parse(string[] args)
        {
            var o = new Opts();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // --scan takes every following argument up to the next one that starts with "--"
                // as a file name. A path beginning with "--" therefore cannot be given.
                if (a.Equals("--scan", StringComparison.OrdinalIgnoreCase))
                {
                    o.Set.Add("--scan");
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        o.Files.Add(args[++i]);
                    // The count covers all files collected so far, so it only fails when nothing
                    // at all has been gathered.
                    if (o.Files.Count == 0) throw new UsageException("--scan needs at least one .wav file (SDR IQ or audio)");
                    continue;
                }
                if (a.Equals("--file", StringComparison.OrdinalIgnoreCase))
                {
                    o.Set.Add("--file");
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        o.Files.Add(args[++i]);
                    if (o.Files.Count == 0) throw new UsageException("--file needs at least one audio file (.wav or .mp3)");
                    continue;
                }
                // A valued option at the very end of the line has nothing to take, which is a
                // usage error and not a silent default.
                if (Valued.Contains(a))
                {
                    if (i + 1 >= args.Length) throw new UsageException(a + " needs a value");
                    o.Values[a] = args[++i];
                    continue;
                }
                if (Flags.Contains(a)) { o.Set.Add(a); continue; }
                // the window's language option: the console text is English and
                // culture-invariant, so the option and its value are skipped rather than rejected
                if (a.Equals("--lang", StringComparison.OrdinalIgnoreCase) || a.Equals("/LANG", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                // Anything else, including a stray path that does not follow --file or --scan, is
                // refused here.
                throw new UsageException("unknown option: " + a);
            }
            return o;
        }

        /// <summary>
        /// True for both switches and valued options, so callers can test any option name without
        /// knowing its kind.
        /// </summary>
        public bool Has(string k) => Set.Contains(k) || Values.ContainsKey(k);
        public string? Str(string k) => Values.TryGetValue(k, out string? v) ? v : null;
        /// <summary>
        /// This returns null when the option is absent, so callers apply their default with ??. A
        /// comma is read as a decimal point, so "1,5" gives 1.5. The limits are inclusive:
        /// "--interval 0.5" with limits 1 to 3 throws a usage error, while 3 is accepted.
        /// </summary>
        public double? Num(string k, double min, double max)
        {
            string? s = Str(k);
            if (s is null) return null;
            if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d < min || d > max)
                throw new UsageException($"{k} must be a number from {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)}");
            return d;
        }
        /// <summary>--net: which decoder network the console mode uses (Auto = live-like choice).</summary>
        public ModelTier? Net() => (Str("--net")?.ToLowerInvariant()) switch
        {
            null => null,
            "auto" => ModelTier.Auto,
            "max" => ModelTier.Max,
            "eko" or "eco" => ModelTier.Eko,
            "classic" or "klasyczny" => ModelTier.Classic,
            _ => throw new UsageException("--net must be auto, max, eko or classic"),
        };
        /// <summary>
        /// An absent --channel means Auto, which is the same as giving "auto".
        /// </summary>
        public AudioChannel Channel() => (Str("--channel")?.ToLowerInvariant()) switch
        {
            null or "auto" => AudioChannel.Auto,
            "left" or "main" => AudioChannel.Left,
            "right" or "sub" => AudioChannel.Right,
            "mix" => AudioChannel.Mix,
            _ => throw new UsageException("--channel must be auto, left, right or mix"),
        };
    }

    // ---- the final transcript, printed as lines close, in the app's format

    internal sealed class TextOut : IDisposable
    {
        /// <summary>
        /// When this is null, nothing is printed and only the files are written.
        /// </summary>
        private readonly TextWriter? _screen;
        /// <summary>
        /// When this is null, no files are written. When it is set, the folder is created at
        /// construction, before any text arrives.
        /// </summary>
        private readonly string? _dir;
        /// <summary>
        /// A value of zero or less means one file for the whole run.
        /// </summary>
        private readonly double _splitMin;
        /// <summary>
        /// Words whose confidence is below this get a percentage suffix in WordText.
        /// </summary>
        private readonly double _uncertain;
        /// <summary>
        /// Words below this confidence are skipped without printing, but they still count as
        /// handled.
        /// </summary>
        private readonly double _hide;
        /// <summary>
        /// This clock sets file names and split deadlines. The constructor defaults it to UTC now.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// The file is opened lazily on the first written word, so a run that hears nothing leaves
        /// no empty file.
        /// </summary>
        private StreamWriter? _file;
        /// <summary>
        /// This holds MaxValue while no split is set, so Rotate never closes the file early.
        /// </summary>
        private DateTime _fileUntil = DateTime.MaxValue;
        /// <summary>
        /// This is the line currently being printed. It is recognised by reference and not by
        /// content, so a line object that was replaced counts as a new line.
        /// </summary>
        private TLine? _cur;
        /// <summary>
        /// The number of words of _cur already handled, whether printed or hidden. Words before
        /// this index are never looked at again, so a later change to their text does not show.
        /// </summary>
        private int _done;
        /// <summary>
        /// The screen and the file track their line heads separately, because a file may rotate in
        /// the middle of a line and the next file then needs its own timestamp head.
        /// </summary>
        private bool _fileHead, _screenHead;
        public string? FilePath { get; private set; }
        /// <summary>
        /// Counts only words actually printed (those at or above the hide threshold), for the final
        /// summary.
        /// </summary>
        public int Words { get; private set; }

        /// <summary>
        /// hideBelow defaults to 0, so by default every word is shown.
        /// </summary>
        public TextOut(TextWriter? screen, string? dir, double splitMin, double uncertainBelow,
            double hideBelow = 0, Func<DateTime>? now = null)
        {
            _screen = screen; _hide = hideBelow; _dir = dir; _splitMin = splitMin;
            _uncertain = uncertainBelow; _now = now ?? (() => DateTime.UtcNow);
            if (_dir is not null) Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Called whenever the transcript changed: prints the new finished words (a line is
        /// final once the line below it appears; the last line is printed when closed).
        /// </summary>
        public void Push(IReadOnlyList<TLine> lines)
        {
            // Printing resumes at the current line's position in the new list. On the first call,
            // or when that line is no longer in the list, it starts from the top.
            int start = _cur is null ? 0 : IndexOf(lines, _cur);
            if (start < 0) start = 0;
            for (int i = start; i < lines.Count; i++)
            {
                TLine l = lines[i];
                // Notes and empty lines are skipped without ending the current line, and WordUtc
                // needs at least one word anyway.
                if (l.Note is not null || l.Words.Count == 0) continue;
                // A different line object means the previous line is complete. It gets its newline
                // and the counters reset for the new one.
                if (!ReferenceEquals(l, _cur))
                {
                    EndLine();
                    _cur = l; _done = 0; _fileHead = false; _screenHead = false;
                }
                // Only words added since the last call are written. A growing last line is
                // therefore printed piece by piece over several calls to Push.
                while (_done < l.Words.Count)
                {
                    TWord w = l.Words[_done];
                    if (w.Conf >= _hide)                 // the same hiding as the window's list
                    {
                        string t = WordText(w, _uncertain);
                        // The first visible word of a line writes the head, carrying that word's
                        // own time. Every later word is written as a space followed by its text.
                        _screen?.Write((_screenHead ? " " : LineHead(WordUtc(l, w), l.Op)) + t);
                        _screenHead = true;
                        WriteFile(l, w, t);
                        Words++;
                    }
                    _done++;
                }
            }
            // Flushing after each update makes words appear at once even when the output is piped.
            _screen?.Flush();
        }

        /// <summary>
        /// The search runs from the end because the line being printed is normally the newest or
        /// close to it.
        /// </summary>
        private static int IndexOf(IReadOnlyList<TLine> lines, TLine l)
        {
            for (int i = lines.Count - 1; i >= 0; i--) if (ReferenceEquals(lines[i], l)) return i;
            return -1;
        }

        /// <summary>
        /// Rotate runs first so that a file whose split time has passed is closed before this word
        /// is written. For example, with --split 10 and a file opened at 12:00:00, a word at
        /// 12:10:05 closes that file and opens one named for 12:10:05, and the line continues there
        /// with a fresh timestamp head.
        /// </summary>
        private void WriteFile(TLine l, TWord w, string t)
        {
            if (_dir is null) return;
            Rotate();
            if (_file is null)
            {
                var now = _now();
                // The name has a resolution of one second, and the file is opened for appending,
                // so a second file opened in the same second adds to the first one instead of
                // overwriting it.
                FilePath = Path.Combine(_dir, $"cw_{now:yyyy-MM-dd_HHmmss}.txt");
                _file = new StreamWriter(FilePath, true, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                // The deadline is counted from the moment the file is opened, not from the start
                // of the run.
                _fileUntil = _splitMin > 0 ? now.AddMinutes(_splitMin) : DateTime.MaxValue;
                _fileHead = false;
            }
            if (!_fileHead) { _file.Write(LineHead(WordUtc(l, w), l.Op) + t); _fileHead = true; }
            else _file.Write(" " + t);
        }

        /// <summary>Closes the current file once its --split window has passed (even if nothing to write).</summary>
        public void Rotate()
        {
            // Live calls this about every half second even in silence, so a split file is closed
            // on time even when no word arrives.
            if (_file is null || _now() < _fileUntil) return;
            // A partly written line is ended with a newline before the file closes.
            if (_fileHead) _file.WriteLine();
            _file.Dispose(); _file = null; _fileHead = false;
        }

        private void EndLine()
        {
            // With no current line there is nothing to end, which is what makes a second Dispose
            // harmless.
            if (_cur is null) return;
            if (_screenHead) _screen?.WriteLine();
            // The file gets a newline only when this line actually wrote to it. After a rotation
            // with no new words, the new file is not opened at all.
            if (_file is not null && _fileHead) _file.WriteLine();
            _fileHead = _screenHead = false;
            _cur = null;
        }

        /// <summary>
        /// EndLine, the flush and the file close are all safe to repeat, so the explicit Dispose in
        /// Live and the later using-dispose do not conflict.
        /// </summary>
        public void Dispose() { EndLine(); _screen?.Flush(); _file?.Dispose(); _file = null; }
    }

    // the lines as in the window and in the ADIF import: word text then {raw} when the raw
    // form differs, (NN%) when unsure. UTC of a word = line start + (word start - first word start).
    internal static string WordText(TWord w, double uncertainBelow)
    {
        // For example, Text "TEST", Heard "TQST" and Conf 0.45 with a threshold of 0.6 give
        // "TEST{TQST}(45%)". A Heard value that is null or "?" adds no braces.
        var sb = new System.Text.StringBuilder(w.Text);
        string h = w.Heard;
        if (h is not null && h != "?") sb.Append('{').Append(h).Append('}');
        // The percentage is rounded to a whole number, so a confidence of 0.455 prints as 46%.
        if (w.Conf < uncertainBelow) sb.Append('(').Append((w.Conf * 100).ToString("0", CultureInfo.InvariantCulture)).Append("%)");
        return sb.ToString();
    }

    /// <summary>
    /// For example, a line starting at 12:00:00 whose first word has T0 = 3.2 s, and a word with T0
    /// = 5.7 s, gives 12:00:02.5. The Max keeps a word that starts before the first one at the line
    /// start. The line must contain at least one word.
    /// </summary>
    internal static DateTime WordUtc(TLine l, TWord w) => l.StartUtc.AddSeconds(Math.Max(0, w.T0 - l.Words[0].T0));

    /// <summary>
    /// The operator number becomes a letter that wraps every 26, so op 0 gives "A" and op 27 gives
    /// "B". The head looks like "YYYY-MM-DD HH:mm:ssZ  A  ".
    /// </summary>
    internal static string LineHead(DateTime utc, int op) =>
        utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z  " + (char)('A' + op % 26) + "  ";

    // ---------------------------------------------------------------- live

    // where the console mode keeps the last measurement of this computer
    internal static string ProfilePath => Path.Combine(App.DataDir, "cli_profile.txt");

    // the same measurement as in the window, just printed once:
    // warm up, then both networks at the candidate thread counts
    private static HardwareProfile Profile(string md, int threads, int maxThreads, bool remeasure)
    {
        // The fingerprint ties the saved measurement to this computer and this model folder. When
        // it changes, the computer is measured again.
        string fp = HardwareProfile.CurrentFingerprint(md);
        if (!remeasure)
        {
            // A saved profile is reused only when it parses, its fingerprint matches and it holds
            // at least one cost. A read or parse error falls through to a new measurement.
            try
            {
                if (File.Exists(ProfilePath))
                {
                    var p = HardwareProfile.Parse(File.ReadAllText(ProfilePath).Trim());
                    if (p is not null && p.Fingerprint == fp && p.Costs.Count > 0) return p;
                }
            }
            catch (Exception) { }
        }
        // This goes to the error output so that standard output carries only the transcript.
        Console.Error.WriteLine("Measuring this computer once (up to a minute on slow computers)...");
        LiveBench.WarmUp(md, threads, 4.0, WindowS);
        var costs = new List<LiveCost>();
        // Only the two network tiers are timed. A tier with no model file in the folder is
        // skipped, so the profile may hold costs for one tier only.
        foreach (ModelTier tier in new[] { ModelTier.Max, ModelTier.Eko })
        {
            string? onnx = ModelSelector.PathFor(md, tier);
            if (onnx is null) continue;
            // Distinct avoids timing the same count twice. With 8 cores the counts are 4 and 7,
            // giving two timings per tier. With 32 cores both are clamped to 8, giving one.
            foreach (int th in new[] { threads, maxThreads }.Distinct())
            {
                double ms = LiveBench.Measure(md, onnx, false, th, WindowS);
                // A NaN result means this combination could not be timed, so it is left out of the
                // profile.
                if (double.IsNaN(ms)) continue;
                costs.Add(new LiveCost(tier, false, th, ms));
                Console.Error.WriteLine($"  {tier} with {th} threads: {ms:0} ms per analysis");
            }
        }
        var result = new HardwareProfile(fp, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture), costs);
        // If saving fails, the measurement is still used for this run, and the next run measures
        // again.
        try { File.WriteAllText(ProfilePath, result.Serialize()); } catch (Exception) { }
        AppLog.Add("bez okna", "pomiar: " + result.Serialize());
        return result;
    }

    private static int Live(Opts o)
    {
        // This throws a usage error when --models points to a folder without cwnet.onnx.
        string md = ModelDir(o);
        ModelTier tier = o.Net() ?? ModelTier.Auto;
        // Zero means --threads was not given. The values below then come from the core count and
        // the measurement.
        int threads = (int)(o.Num("--threads", 1, 64) ?? 0);
        // th is the thread count for the first timing and maxTh the larger one. For example, 12 cores
        // give 6 and 8.
        int th = threads > 0 ? threads : Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        int maxTh = threads > 0 ? threads : Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
        // When --interval is absent this stays null, and the measured plan's interval is used.
        double? interval = o.Num("--interval", 1, 3);
        double? splitMin = o.Num("--split", 0.1, 1440);
        double? stopAfter = o.Num("--stop-after", 0.05, 525600);
        double? tone = o.Num("--tone", 100, 3000);
        double width = o.Num("--width", 50, 2000) ?? 300;
        double speed = o.Num("--speed", 0.1, 100) ?? 1;
        // The percentage becomes a fraction here, so the default of 15 becomes 0.15, the same
        // scale as word confidence.
        double hide = (o.Num("--hide", 0, 95) ?? HideBelowPct) / 100.0;
        string? outArg = o.Str("--out");
        // Live output is a folder of time-named files, so a name ending in .txt is refused instead
        // of being created as a folder.
        if (splitMin is not null && outArg is null) throw new UsageException("--split needs --out <folder>");
        if (outArg is not null && Path.GetExtension(outArg).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            throw new UsageException("live --out needs a folder (files are named by time)");

        // ---- the sound
        string? replay = o.Str("--replay");
        IAudioSource source;
        if (replay is not null)
        {
            if (!File.Exists(replay)) throw new UsageException("file not found: " + replay);
            // The replay source stands in for the sound device. Speed changes how fast the file is
            // fed to the decoder.
            source = new FileReplaySource(replay) { Speed = speed };
        }
        else
        {
            // An empty list stops the run with exit code 1, and the PortAudio error text is added
            // when there is one.
            var devs = Devices();
            if (devs.Count == 0) throw new InvalidOperationException("no input devices" +
                (Pa.Use && Pa.Error != null ? " (PortAudio: " + Pa.Error + ")" : ""));
            // An empty --device gives an empty id, which the source takes as the system default
            // input.
            string id = ResolveDevice(o.Str("--device"), devs);
            // Construction is wrapped in Quiet because device probing can write native error text
            // to the error output off Windows.
            source = Pa.Use
                ? Quiet(() => new PortAudioSource(id, o.Channel()))   // the host prints probe errors
                : new WasapiSource(id, o.Channel());
        }

        // stopping cleanly: after --stop-after, or at Ctrl+C
        var end = new EndableSource(source);

        // The profile is measured or loaded after the sound source is set up, so a device error is
        // reported before the possibly long measurement.
        var profile = Profile(md, th, maxTh, o.Has("--remeasure"));
        // Classic is planned as if it were Eco, so the pipeline below still loads a network file
        // while the engine runs with Classic set.
        bool cliClassic = tier == ModelTier.Classic;     // the user asked for the classic decoder
        var plan = LivePlan.Choose(profile, cliClassic ? ModelTier.Eko : tier, Acceleration.Auto,
            interval ?? 1.0);
        // An explicit --threads wins. Otherwise the measured thread count of the chosen plan is
        // used, and the earlier default only when the plan has none.
        th = threads > 0 ? threads : (plan.Cost.Threads > 0 ? plan.Cost.Threads : th);
        double iv = interval ?? plan.IntervalS;
        // even Eko cannot keep up at the longest interval: the classic decoder instead
        if (tier == ModelTier.Auto && plan.Cost.Tier == ModelTier.Eko
            && plan.IntervalS >= 3 && plan.Cost.UpdateMs > 1200) cliClassic = true;

        // The network file follows the plan's tier, falling back to Max or failing in Onnx when
        // that file is missing.
        var pipe = new Pipeline(md, LiveDecoder.Config, th, Onnx(md, plan.Cost.Tier), false)
        { DisplayOpsFromGaps = true };
        // The engine analyses a WindowS-second window every iv seconds and holds words back by
        // CommitDelayS before they count as final.
        var engine = new DecoderEngine(pipe, WindowS, CommitDelayS, iv) { Classic = cliClassic };
        try
        {
            // the band filter around the chosen tone runs before the decoder
            if (tone is not null)
            {
                double hz = tone.Value;
                // The filter works at the source's own sample rate and runs on every block before
                // decoding. ToneOffset reports the filter's frequency shift so the engine can
                // place tones correctly.
                var bp = new ProgramFilter(source.SampleRate, hz, width);
                engine.Preprocess = x => bp.Process(x);
                engine.ToneOffset = () => bp.OffsetHz;
                engine.KeepTone = t => Math.Abs(t - hz) <= width / 2 + WindowS;
                engine.FixedToneHz = (float)hz;
            }

            // The settings summary goes to the error output, so standard output still carries only
            // decoded lines.
            Console.Error.WriteLine($"Listening: {source.Name}, {source.SampleRate} Hz" +
                (tone is not null ? $", tone {tone.Value:0} Hz +-{width / 2:0}" : "") +
                (cliClassic ? $" | classic decoder (no network), every {iv:0} s" :
                $" | network {plan.Cost.Tier} ({plan.Cost.UpdateMs:0} ms per analysis, every {iv:0} s, {th} threads)") +
                $"{(outArg is null ? "" : " | files in " + Path.GetFullPath(outArg))}" +
                $"{(stopAfter is null ? " | Ctrl+C to stop" : $" | stop after {stopAfter:0.#} min")}");
            AppLog.Add("bez okna", $"nasłuch: {source.Name} {source.SampleRate} Hz, {plan.Cost.Tier} co {iv:0} s, {th} wątków");

            // This is the UTC base for every line time in the transcript.
            var start = DateTime.UtcNow;
            var tr = new Transcript(pipe.Vocabulary, start);
            // TextOut is also disposed explicitly below, so its file is closed and FilePath is
            // final before the summary. The using statement still covers early exits through
            // exceptions.
            using var outp = new TextOut(Console.Out, outArg, splitMin ?? 0, UncertainBelow, hide);

            // This lock guards the transcript and TextOut, because updates arrive on a worker
            // thread while the main loop below rotates files.
            var gate = new object();   // the engine's update event comes from a worker thread
            // The main loop waits on this. It is set only through SourceStopped.
            var done = new ManualResetEventSlim();
            string? stopWhy = null;

            // Each engine state is merged into the transcript, and newly finished words are
            // printed at once.
            engine.Updated += (st, _) => { lock (gate) { tr.Apply(st); outp.Push(tr.Lines); } };
            // The final message and exit code read a non-null reason as a device failure or the
            // end of a replayed file.
            engine.SourceStopped += why => { stopWhy = why; done.Set(); };       // device died / end of file
            engine.TooSlow += () =>
            {
                // Auto on Eko falls back to the classic decoder; Max that was not asked for
                // falls back to Eko
                if (tier == ModelTier.Auto && plan.Cost.Tier == ModelTier.Eko && !engine.Classic)
                {
                    engine.SwitchToClassic();
                    Console.Error.WriteLine("\n(the computer is too slow even for Eko - switching to the classic decoder)");
                    AppLog.Add("bez okna", "za wolno — przejście na dekoder klasyczny");
                }
                else if (plan.Cost.Tier == ModelTier.Max && tier != ModelTier.Max)
                {
                    string? eko = ModelSelector.PathFor(md, ModelTier.Eko);
                    // Without an Eco model file there is nothing to fall back to, and Max stays in
                    // use.
                    if (eko is null) return;
                    try
                    {
                        // The Eco pipeline gets the same thread count and display setting as the
                        // original. If building it fails, the failure is logged and Max stays in
                        // use.
                        engine.SwapPipeline(new Pipeline(md, LiveDecoder.Config, th, eko, false) { DisplayOpsFromGaps = true });
                        Console.Error.WriteLine("\n(the computer is too slow for Max - switching to Eko)");
                        AppLog.Add("bez okna", "za wolno — przejście na Eko");
                    }
                    catch (Exception e) { AppLog.Add("bez okna", "Eko: " + e.Message); }
                }
            };

            // Setting Cancel keeps the process alive, so Ctrl+C ends the source through the
            // wrapper and the run then finishes cleanly: the last line is flushed, files are
            // closed and the summary is printed.
            ConsoleCancelEventHandler onBreak = (_, e) => { e.Cancel = true; end.End(); };
            Console.CancelKeyPress += onBreak;
            try
            {
                // the PortAudio probe steps print native error text to fd 2
                Quiet(() => { engine.Start(end); return 0; });
                // --stop-after is counted from here, after the measurement, so the time it took
                // does not count.
                var clock = Stopwatch.StartNew();
                // The loop checks about twice a second, so file splits and --stop-after react
                // within half a second. For example, --stop-after 0.05 ends the run after 3
                // seconds.
                while (!done.Wait(500))
                {
                    lock (gate) outp.Rotate();
                    if (stopAfter is double m && clock.Elapsed.TotalMinutes >= m) end.End();
                }
                // Closing the transcript finishes the last open line, and the final Push prints
                // it.
                lock (gate) { tr.Close(); outp.Push(tr.Lines); }   // flush the last line
            }
            finally { Console.CancelKeyPress -= onBreak; engine.Stop(); }

            // Disposing here ends the last printed line and closes the file, so the summary below
            // starts on a new line and names a closed file.
            outp.Dispose();
            if (stopWhy is not null)
                Console.Error.WriteLine(o.Str("--replay") is not null ? "End of file." : "Stopped: the sound device stopped recording.");
            Console.Error.WriteLine($"Done: {outp.Words} words{(outp.FilePath is null ? "" : ", last file " + outp.FilePath)}.");
            AppLog.Add("bez okna", $"koniec nasłuchu: {outp.Words} słów{(stopWhy is not null ? ", " + stopWhy : "")}");
            // A replay always ends with 0. A live run ends with 0 when stopped by Ctrl+C or
            // --stop-after, and with 1 when the device stopped by itself.
            return stopWhy is null || o.Str("--replay") is not null ? 0 : 1;
        }
        finally
        {
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Wraps a sound source so that Ctrl+C and --stop-after end the input along the same Stopped
    /// path as a device failure, and that path is taken only once.
    /// </summary>
    private sealed class EndableSource : IAudioSource
    {
        private readonly IAudioSource _inner;
        /// <summary>
        /// The value is 0 while running and 1 after End. It is an int so that Interlocked and
        /// Volatile can work on it across threads.
        /// </summary>
        private int _ended;
        public EndableSource(IAudioSource inner) => _inner = inner;
        public event Action<float[]>? Samples;
        public event Action<string?>? Stopped;
        public int SampleRate => _inner.SampleRate;
        public string Name => _inner.Name;
        public void Start()
        {
            // After End, blocks still delivered by the inner source are dropped until the engine
            // calls Stop.
            _inner.Samples += x => { if (Volatile.Read(ref _ended) == 0) Samples?.Invoke(x); };
            // An inner stop, such as a failing device or the end of a replayed file, goes through
            // End and carries its reason.
            _inner.Stopped += why => End(why);
            _inner.Start();
        }
        public void End(string? why = null)
        {
            // Exchange lets only the first caller raise Stopped, even when Ctrl+C, the stop timer
            // and a device stop race each other.
            if (Interlocked.Exchange(ref _ended, 1) == 0) Stopped?.Invoke(why);
        }
        public void Stop() => _inner.Stop();
        public void Dispose() => _inner.Dispose();
    }

    // ---------------------------------------------------------------- file

    private static int Files(Opts o)
    {
        string md = ModelDir(o);
        // Files always use a network. Auto and Classic both become Max here.
        ModelTier tier = o.Net() ?? ModelTier.Max;
        if (tier is ModelTier.Auto or ModelTier.Classic) tier = ModelTier.Max;
        // The default is one fewer than the cores, clamped to 1 to 8, so 4 cores give 3 threads.
        int th = (int)(o.Num("--threads", 1, 64) ?? Math.Clamp(Environment.ProcessorCount - 1, 1, 8));
        double? tone = o.Num("--tone", 100, 3000);
        double width = o.Num("--width", 50, 2000) ?? 300;
        // The value is in kHz and is multiplied by 1000 only when it is passed to AdifCandidates.
        double? freq = o.Num("--freq", 100, 3e7);
        // This is the default silence, in seconds, that splits the decoded text into separate
        // contacts.
        double gap = o.Num("--qso-gap", 10, 3600) ?? 120;
        double hide = (o.Num("--hide", 0, 95) ?? HideBelowPct) / 100.0;
        string? outArg = o.Str("--out");
        string? adif = o.Str("--adif");
        // The call is trimmed and upper-cased, so "sp9xyz " and "SP9XYZ" give the same records.
        string? myCall = o.Str("--mycall")?.Trim().ToUpperInvariant();
        DateTime? fileStart = null;
        string? start = o.Str("--start");
        if (start is not null)
        {
            // A time without a zone is read as UTC, and a time with an offset is converted to UTC.
            if (!DateTime.TryParse(start, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var sst))
                throw new UsageException("--start must be a UTC time like 2026-11-09T19:25:00Z");
            fileStart = sst;
            if (o.Files.Count > 1) throw new UsageException("--start works with one file only");
        }
        // Only a name ending in .txt is treated as a single output file. Anything else is a
        // folder.
        bool outIsFile = outArg is not null && Path.GetExtension(outArg).Equals(".txt", StringComparison.OrdinalIgnoreCase);
        if (outIsFile && o.Files.Count > 1) throw new UsageException("--out <file.txt> works with one audio file; give a folder for more");
        // Every file is checked before any decoding starts, so a wrong path fails at once with
        // exit code 2 and no partial output.
        foreach (string f in o.Files)
        {
            if (!File.Exists(f)) throw new UsageException("file not found: " + f);
            // The extension test ignores case, and the accepted list is AudioFile.Extensions.
            if (Array.IndexOf(AudioFile.Extensions, Path.GetExtension(f).ToLowerInvariant()) < 0)
                throw new UsageException("only .wav, .mp3 and .flac files: " + f);
        }

        // Files up to ten minutes long are decoded in one pass by this pipeline, with its own
        // fixed configuration and not the live one.
        var pipe = new Pipeline(md, new Stage2.Config(-6, 2, 0.3, 8, 35, 8, 64, 0.3, 25, 0.3, 1.5, true, true, true, true,
            15, true, null, 1, 2, true, -0.9, -0.3, 0.25, 0.5, 0.95, true, 0.35, 0.6, 0.25, 0.1, true, 0.5, 6, 0.06,
            0.32, true, 0.15, true, 3, 0, 0, true, 1, 8, 2, null, 3, 10, 0.8, 3, 4, 2, 3, -15, 3, true),
            th, Onnx(md, tier), false)
        { DisplayOpsFromGaps = true };       // as in the live view and the deep analysis
        try
        {
            // This pipeline is built on the first long file and reused for every later one, then
            // disposed once after the loop.
            Pipeline? livePipe = null;       // the live pipeline is built once, for long files
            // candidates counts added contact candidates, and failed counts files
            // that raised an error.
            int candidates = 0, failed = 0;
            try
            {
                foreach (string file in o.Files)
                {
                    try
                    {
                        var (mono, fs) = AudioFile.ReadMono(file);
                        double len = (double)mono.Length / fs;
                        // Without --start, the recording is assumed to have ended when the file
                        // was last written. A 600-second file written at 20:30:00 therefore starts
                        // at 20:20:00.
                        DateTime begin = fileStart ?? File.GetLastWriteTimeUtc(file).AddSeconds(-len);
                        // The per-file progress line appears only with several files or with
                        // --out, when the transcript is not the only output.
                        if (o.Files.Count > 1 || outArg is not null)
                            Console.Error.WriteLine($"{Path.GetFileName(file)}: {len / 60:0.0} min, network {tier}...");

                        List<TLine> lines;
                        // A file of exactly 600 seconds still takes the one-pass path. Anything
                        // longer goes through DecodeLong.
                        if (len <= 600)
                        {
                            // Without --tone this is null, and the whole band is decoded.
                            var filter = ToneFilter(tone, width, fs);
                            lines = Transcript.FromWords(pipe.Decode(filter is not null ? filter(mono) : mono, fs).Words, begin);
                        }
                        else
                            // longer recordings go through the live pipeline
                            lines = DecodeLong(ref livePipe, md, th, tier, mono, fs, begin, tone, width);

                        // Lines are written before the contact candidates, so a failure while
                        // building candidates still leaves the transcript.
                        WriteLines(lines, outArg, outIsFile, file, hide);
                        if (adif is not null)
                        {
                            // Without --mycall an empty call is passed, which produces listener
                            // (SWL) records. Without --freq the frequency is 0, and the band is
                            // left empty.
                            var qsos = AdifCandidates(lines, myCall ?? "", pipe.Vocabulary, gap, (freq ?? 0) * 1000);
                            foreach (Qso q in qsos) q.AppendToAdif(adif);
                            candidates += qsos.Count;
                        }
                    }
                    catch (UsageException) { throw; }
                    catch (Exception e) { failed++; Console.Error.WriteLine(Path.GetFileName(file) + ": " + e.Message); AppLog.Add("bez okna", "plik " + Path.GetFileName(file) + ": " + e.Message); }
                }
            }
            finally { livePipe?.Dispose(); }
            if (adif is not null) Console.Error.WriteLine($"ADIF: {candidates} QSO candidates added to {Path.GetFullPath(adif)} - check them before import.");
            // One failed file is enough to make the exit code 1, even when the other files were
            // decoded.
            return failed > 0 ? 1 : 0;
        }
        finally { pipe?.Dispose(); }
    }

    // ---------------------------------------------------------------- --scan
    static int Scan(Opts o)
    {
        string md = ModelDir(o);
        // The names "balanced" and "max" are accepted but treated as "full".
        string acc = (o.Str("--accuracy") ?? "full").ToLowerInvariant(); // balanced and max are taken as full
        if (acc is "balanced" or "max") acc = "full";
        else if (acc is not "fast" and not "full")
            throw new UsageException("--accuracy must be fast or full");
        // An explicit --net wins over the accuracy default. Auto and Classic become Max because a
        // scan needs a network.
        ModelTier tier = o.Net() ?? (acc == "fast" ? ModelTier.Eko : ModelTier.Max);
        if (tier is ModelTier.Auto or ModelTier.Classic) tier = ModelTier.Max;
        // When this is null, FileScan.AutoThreads picks the count below.
        int? threads = (int?)o.Num("--threads", 1, 64);
        double? scanCenterKhz = o.Num("--center", 1, 3e7);
        // Null leaves the choice between SDR and audio to IqFile, based on the file itself.
        bool? sdrArg = o.Has("--sdr") ? true : o.Has("--audio") ? false : null;
        if (o.Has("--sdr") && o.Has("--audio")) throw new UsageException("use either --sdr or --audio, not both");
        string? outArg = o.Str("--out");
        // With several recordings each one gets a subfolder of --out, so an existing file at that
        // path cannot be used.
        if (outArg is not null && o.Files.Count > 1 && File.Exists(outArg)) throw new UsageException("--out must be a folder");
        // --range: kHz for SDR, tone Hz for audio (the same as the frequency map)
        double rangeFrom = 0, rangeTo = 0;
        if (o.Str("--range") is string rs)
        {
            // Only the first dash splits the value, so "7000-7040" gives 7000 and 7040. The start
            // must be above zero and the end above the start.
            var rp = rs.Split('-', 2);
            if (rp.Length != 2 || !double.TryParse(rp[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out rangeFrom)
                || !double.TryParse(rp[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out rangeTo)
                || rangeFrom <= 0 || rangeTo <= rangeFrom)
                throw new UsageException("--range must be <from>-<to>, e.g. 7000-7040 (kHz, SDR) or 300-1200 (Hz, audio)");
            if (o.Has("--whole-span")) throw new UsageException("use either --range or --whole-span, not both");
        }
        // --conversations: every conversation on its own, wav/flac/txt (mp3 on Windows only)
        string? convFmt = o.Str("--conversations")?.ToLowerInvariant();
        if (convFmt is not null and not "wav" and not "flac" and not "mp3" and not "txt")
            throw new UsageException("--conversations must be wav, flac, mp3 or txt");
        // The mp3 check happens here, before the scan, so a long scan does not run only to fail at
        // the last step.
        if (convFmt == "mp3" && !OperatingSystem.IsWindows())
            throw new UsageException("--conversations mp3 works on Windows only; use wav or flac");
        DateTime? fileStart = null;
        string? start = o.Str("--start");
        if (start is not null)
        {
            if (!DateTime.TryParse(start, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var sst))
                throw new UsageException("--start must be a UTC time like 2026-11-09T19:25:00Z");
            // One start time cannot belong to several recordings.
            if (o.Files.Count > 1) throw new UsageException("--start works with one file only");
            fileStart = sst;
        }

        foreach (string f in o.Files)
        {
            if (!File.Exists(f)) throw new UsageException("file not found: " + f);
            // Only .wav is accepted, in any letter case.
            if (!Path.GetExtension(f).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                throw new UsageException("--scan reads .wav files only: " + f);
        }

        // the graphics card when there is one, otherwise the processor
        Pipeline? gpuPipe = null;
        // This stays true only when the graphics-card pipeline was actually built. It sets the
        // thread choice and the messages.
        bool gpu = false;
        if (!o.Has("--cpu") && CwNet.GpuAvailable)
        {
            try
            {
                // If building the graphics-card pipeline fails, the first line of the error is
                // logged and the scan falls back to the processor.
                gpuPipe = new Pipeline(md, null, 0, Onnx(md, tier), true);
                gpu = true;
            }
            catch (Exception e) { AppLog.Add("skan", "karta niedostępna: " + e.Message.Split('\n')[0]); }
        }
        // This pipeline gets 1 thread. The scan's own parallelism comes from the thread count
        // passed in FileScan.Options.
        Pipeline pipe = gpuPipe ?? new Pipeline(md, null, 1, Onnx(md, tier), false);
        try
        {
            bool fullPower = o.Has("--full-power");
            // --full-power takes effect only on a strong computer. Otherwise the message is shown
            // and the half setting is used.
            if (fullPower && !FileScan.StrongComputer()) Console.Error.WriteLine(
                "--full-power: this computer has fewer than 12 cores or 32 GB of memory, using half");
            // how is the text explaining the automatic count, and it is logged only when --threads
            // is absent.
            var (auto, how) = FileScan.AutoThreads(gpu, fullPower && FileScan.StrongComputer());
            int th = threads ?? auto;
            AppLog.Add("skan", threads is null ? "wątków " + how : $"wątków {th} (--threads)");
            // The settings summary goes to standard output here, unlike live mode, because scan
            // results are written to files.
            Console.WriteLine($"network: {tier} on the {(gpu ? "graphics card" : "processor")}, {th} threads" +
                $"{(threads is null ? (fullPower ? " (full power)" : " (half of cores and free memory)") : "")}, accuracy {acc}");

            var report = new ScanReport(true);
            // The two accuracy settings differ only in a few of these values. The thread count
            // comes first in both.
            var sopt = acc == "fast"
                ? new FileScan.Options(th, 60, 90, 3, 250, 0.5, 2, 0, 80, 150, 70, 20, false)
                : new FileScan.Options(th, 60, 90, 3, 250, 0.5, 2, 5, 400, 150, 70, 0, true);
            foreach (string f in o.Files)
            {
                // last holds the last progress text, so that unchanged percentages are not printed
                // again. conv counts saved conversations for this file.
                string? last = ""; int conv = 0;
                // The reader is disposed at the end of each file's loop pass. The conversation
                // workers below open their own readers.
                using var iq = IqFile.Open(f, sdrArg, scanCenterKhz * 1000, o.Has("--swap-iq"));
                IqInfo info = iq.Info;
                Console.WriteLine($"{Path.GetFileName(f)}: " +
                    $"{(info.IsIq ? $"SDR, centre {info.CenterHz / 1000:F3} kHz (from: {CenterFrom(info.CenterFrom)})" : "audio")}, {info.SampleRate} samples/s, {info.Seconds / 60:F1} min" +
                    $"{(info.StartUtc is DateTime t ? $", start {t:yyyy-MM-dd HH:mm:ss} UTC" : "")}");
                // For SDR files the range is in kHz and becomes Hz, so 7000-7040 gives 7,000,000
                // to 7,040,000. For audio files it stays as tone Hz. Zero means no range.
                double fromHz = rangeFrom > 0 ? (info.IsIq ? rangeFrom * 1000 : rangeFrom) : 0;             // kHz (SDR) or tone Hz
                double toHz = rangeTo > 0 ? (info.IsIq ? rangeTo * 1000 : rangeTo) : 0;
                // The recording covers the centre plus or minus half the sample rate. With a
                // centre of 7,050,000 Hz and 192,000 samples/s that is 6954 to 7146 kHz, so
                // 7200-7300 is refused. A range that only partly overlaps is accepted, and audio
                // ranges are not checked.
                if (toHz > 0 && info.IsIq && (toHz < info.CenterHz - info.SampleRate / 2 || fromHz > info.CenterHz + info.SampleRate / 2))
                    throw new UsageException($"--range {rangeFrom:0.###}-{rangeTo:0.###} kHz is outside the recording " +
                        $"({(info.CenterHz - info.SampleRate / 2) / 1000:F1}-{(info.CenterHz + info.SampleRate / 2) / 1000:F1} kHz)");
                // Besides the fixed values, only the whole-span switch and the Hz range come from
                // the command line.
                var bopt = new BandScan.Options(25, 12, 6, 120, 80, o.Has("--whole-span"), 200, 3000, 20, fromHz, toHz);
                // Each report overwrites the same console line with "\r". The line is reprinted
                // only when its text changes, and the internal phase names become English words.
                var res = FileScan.Run(iq, pipe, bopt, sopt, (what, part) =>
                {
                    string line = (what == "przegląd" ? "looking for stations" : what == "wycinanie" ? "cutting out stations" : "reading") + $" {part * 100:F0}%";
                    if (line != last) { last = line; Console.Error.Write("\r" + line + "      "); }
                }, default);
                // This ends the progress line, so later output starts on a new line.
                Console.Error.WriteLine();
                // --start replaces the start time taken from the file by copying the result with
                // the new value.
                if (fileStart is DateTime fs) res = res with { Info = res.Info with { StartUtc = fs } };
                // For example, "--scan a.wav b.wav --out R" writes to R/a and R/b, "--scan a.wav
                // --out R" writes to R, and with no --out the folder is "a_scan" next to the file.
                string outDir = outArg is not null
                    ? (o.Files.Count > 1 ? Path.Combine(outArg, Path.GetFileNameWithoutExtension(f)) : outArg)
                    : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(f))!, Path.GetFileNameWithoutExtension(f) + "_scan");
                // Write returns the paths it created, and they are printed at the end of this
                // file's block.
                var reports = report.Write(res, Path.GetFileName(f), outDir).ToList();
                // the machine-readable result next to the human ones
                string jsonPath = Path.Combine(outDir, "conversations.json");
                // The JSON gets the program version, the accuracy and the range in Hz, so the
                // result records how it was made.
                File.WriteAllText(jsonPath, ScanReport.Json(res, f, "CW Decoder " + AppInfo.Version, acc, fromHz, toHz),
                    new System.Text.UTF8Encoding(false));
                reports.Add(jsonPath);
                // --conversations: every station's sound (channelized, filtered) or text on
                // its own, at the centre frequency of its conversation, in parallel
                if (convFmt is not null && res.Conversations.Count > 0)
                {
                    // Each conversation gets its own file in a "conversations" subfolder of the
                    // output folder.
                    string cdir = Path.Combine(outDir, "conversations");
                    Directory.CreateDirectory(cdir);
                    var info2 = res.Info;
                    // This lock keeps the shared counter and the console progress line from mixing
                    // between workers.
                    var gateC = new object();
                    // one reader per worker, reused for every conversation extracted on that worker
                    Parallel.ForEach<Conversation, IqFile?>(res.Conversations,
                        new ParallelOptions { MaxDegreeOfParallelism = convFmt == "mp3" ? 1 : th },
                        () => convFmt == "txt" ? null : IqFile.Open(f, sdrArg, scanCenterKhz * 1000, o.Has("--swap-iq")),
                        (c, _, own) =>
                        {
                            // ConvName builds the name from the recording's info and the
                            // conversation, so each conversation gets its own name.
                            string name = ScanReport.ConvName(info2, c, f);
                            string dest = Path.Combine(cdir, name + "." + convFmt);
                            // Text mode needs no audio reader, so own is null. Only this text
                            // output is written with a byte-order mark.
                            if (own is null) File.WriteAllText(dest, report.TxtOne(info2, c, Path.GetFileName(f)), new System.Text.UTF8Encoding(true));
                            else
                            {
                                // The cut starts half a second before the conversation, but never
                                // before 0 s, and ends one second after it.
                                float[] aud = Channelizer.Extract(own, c.Hz, Math.Max(0, c.T0 - 0.5), c.T1 + 1, 600, 250);
                                AnalysisWindow.WriteAudio(dest, "." + convFmt, aud, Channelizer.FsOut);
                            }
                            // The increment happens inside the lock, so the count stays correct
                            // across workers.
                            lock (gateC) Console.Error.Write($"\rsaving conversations {++conv}/{res.Conversations.Count}      ");
                            // The reader goes back to the worker and is reused for its next
                            // conversation. Its last value is disposed by the final callback.
                            return own;
                        },
                        own => own?.Dispose());
                    // This ends the "saving conversations" progress line.
                    Console.Error.WriteLine();
                    // The trailing separator marks the printed path as a folder among the report
                    // file names.
                    reports.Add(cdir + Path.DirectorySeparatorChar);
                }
                // The speed factor is the recording length divided by scan plus read time: 3600 s
                // processed in 120 s prints "30.0x". The Max avoids division by zero.
                Console.WriteLine($"  conversations: {res.Conversations.Count}, words: {res.Conversations.Sum(c => c.WordCount)}, " +
                    $"time: {res.ScanS + res.ReadS:F0} s ({info.Seconds / Math.Max(0.001, res.ScanS + res.ReadS):F1}x faster than the recording)");
                if (o.Has("--debug")) Console.WriteLine($"  details: tracks {res.Tracks.Count}, looking {res.ScanS:F1} s, reading {res.ReadS:F1} s; in threads: cutting {res.ExtractCpuS:F0} s, " +
                    $"decoding {res.DecodeCpuS:F0} s; audio read {res.AudioS:F0} s in {res.Pieces} pieces, {res.Threads} threads");
                foreach (string r in reports) Console.WriteLine("  " + r);
                AppLog.Add("skan", $"{Path.GetFileName(f)}: śladów {res.Tracks.Count}, rozmów {res.Conversations.Count}, {res.ScanS + res.ReadS:F0} s, karta {gpu}; " +
                    $"przegląd {res.ScanS:F1} s, czytanie {res.ReadS:F1} s, wycinanie (wątki) {res.ExtractCpuS:F0} s, odczyt (wątki) {res.DecodeCpuS:F0} s, " +
                    $"dźwięku {res.AudioS:F0} s, kawałków {res.Pieces}");
            }
            // Exceptions during any recording are not caught here. They reach Start and end the
            // run with exit code 1.
            return 0;
        }
        finally { pipe.Dispose(); }
    }

    /// <summary>
    /// This turns the internal code for where the centre frequency came from into words for the
    /// console. An unknown code is printed as it is.
    /// </summary>
    private static string CenterFrom(string s) => s switch
    {
        "auxi" => "WAV header",
        "sigmf" => "SigMF file",
        "opis" => "description file",
        "nazwa" => "file name",
        "podany" => "--center",
        _ => s,
    };

    // ---- lines from a long recording, through the live pipeline

    private static List<TLine> DecodeLong(ref Pipeline? live, string md, int th, ModelTier tier, float[] mono, int fs,
        DateTime start, double? tone, double width)
    {
        // Through ref, this pipeline is created on the first long file and kept by Files for all
        // later ones. The caller disposes it.
        live ??= new Pipeline(md, LiveDecoder.Config, th, Onnx(md, tier), false) { DisplayOpsFromGaps = true };

        var tr = new Transcript(live.Vocabulary, start);
        // The job replays the whole recording through the same window and commit timing as live
        // decoding.
        var job = new FileDecodeJob();
        if (tone is not null)
        {
            var bp = new ProgramFilter(fs, tone.Value, width);
            job.Preprocess = bp.Process; job.ToneOffset = () => bp.OffsetHz;
        }
        // Starting at -1 does not print 0%: in integer division -1/10 is 0, the same as 0/10. The
        // first mark is therefore 10%, then 20% and so on.
        int lastPct = -1;
        job.Updated += (LiveState st, double prog) =>
        {
            tr.Apply(st);
            int pct = (int)(prog * 100);
            if (pct / 10 != lastPct / 10) { lastPct = pct; Console.Error.Write($"\r  {pct}%"); }
        };
        // The job runs to the end on this thread and cannot be cancelled.
        job.Run(mono, fs, live, null, WindowS, CommitDelayS, CancellationToken.None);
        Console.Error.WriteLine();
        // Closing makes the last open line final before the lines are copied.
        tr.Close();
        // The copy is independent of the transcript's internal list.
        return tr.Lines.ToList();
    }

    /// <summary>The lines as in the window and in the ADIF exports: time, speaker letter,
    /// words (raw form in {} when it differs, uncertain ones with their readability).</summary>
    private static void WriteLines(List<TLine> lines, string? outArg, bool outIsFile, string audio, double hide)
    {
        var all = new System.Text.StringBuilder();
        // Notes are left out of the text, as in TextOut.
        foreach (TLine l in lines.Where(l => l.Note is null))
        {
            var shown = l.Words.Where(w => w.Conf >= hide).ToList();   // same hiding as the transcript panel
            if (shown.Count == 0) continue;
            // The head uses the time of the first shown word, so when leading words are hidden the
            // line starts at the later time.
            all.Append(LineHead(WordUtc(l, shown[0]), l.Op))
               .AppendJoin(' ', shown.Select(w => WordText(w, UncertainBelow))).Append('\n');
        }
        // Without --out the whole text goes to standard output in one write.
        if (outArg is null) { Console.Out.Write(all.ToString()); return; }
        // A folder output gets one .txt per audio file, named after it: "rec.mp3" becomes
        // "rec.txt".
        string path = outIsFile ? outArg : Path.Combine(outArg, Path.GetFileNameWithoutExtension(audio) + ".txt");
        // The parent folder is created, so --out may name a folder that does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The file is overwritten, unlike live files, which are opened for appending.
        File.WriteAllText(path, all.ToString(), new System.Text.UTF8Encoding(false));
        // The written path goes to the error output, keeping standard output free for transcript
        // text.
        Console.Error.WriteLine("  -> " + path);
    }

    /// <summary>
    /// QSO candidates from decoded lines (check every one after import - these are
    /// extraction guesses). One per two-station exchange, or per decoded call when
    /// myCall is unknown (SWL records, callsign and time only).
    /// </summary>
    internal static List<Qso> AdifCandidates(IReadOnlyList<TLine> lines, string myCall,
        Vocab vocab, double gapS, double freqHz)
    {
        var result = new List<Qso>();
        // Every word gets an absolute start and end time, measured from its line start relative to
        // the line's first word, so words from several lines can be compared on one timeline.
        var words = lines.Where(l => l.Note is null).SelectMany(l =>
            l.Words.Select(w => (w, a: l.StartUtc.AddSeconds(w.T0 - l.Words[0].T0),
                                    b: l.StartUtc.AddSeconds(w.T1 - l.Words[0].T0)))).ToList();
        // seg collects the words of one possible contact until a long enough silence closes it.
        var seg = new List<(TWord w, DateTime a, DateTime b)>();

        void Close()
        {
            if (seg.Count == 0) return;
            // Only text and confidence are passed to the extractor. Timing stays in seg for the
            // record's start and end.
            var ws = seg.Select(x => (x.w.Text, x.w.Conf)).ToList();
            var g = QsoExtractor.Extract(ws, myCall, vocab);
            var chips = QsoExtractor.CallChips(ws, myCall, vocab);
            // The comment quotes at most the first 40 words and is then cut to 200 characters.
            string excerpt = string.Join(' ', seg.Take(40).Select(x => x.w.Text));
            // The band comes from the frequency. Without --freq it stays empty.
            string band = freqHz > 0 ? new RigStatus(freqHz, "CW").Band : "";

            // A record runs from the start of the first word to the end of the last word in the
            // segment.
            Qso New(string call) => new()
            {
                MyCall = myCall, Call = call, RstSent = "",
                StartUtc = seg[0].a, EndUtc = seg[^1].b,
                FreqHz = freqHz, Band = band,
                Comment = "CW Decoder guess, check: " + (excerpt.Length > 200 ? excerpt[..200] : excerpt),
            };

            // With your own call known, one record is made per segment: the extracted call, or
            // else the first call candidate. When neither exists, the segment adds nothing.
            if (myCall.Length > 0)
            {
                string? call = g.TryGetValue("Call", out var cg) ? cg.Value : chips.FirstOrDefault()?.Call;
                if (call is not null)
                {
                    var q = New(call);
                    // Fields the extractor did not find stay unset on the record.
                    if (g.TryGetValue("RstRcvd", out var r)) q.RstRcvd = r.Value;
                    if (g.TryGetValue("Name", out var n)) q.Name = n.Value;
                    if (g.TryGetValue("Qth", out var qt)) q.Qth = qt.Value;
                    if (g.TryGetValue("Grid", out var gr)) q.Grid = gr.Value;
                    result.Add(q);
                }
            }
            else
                foreach (string call in chips.Select(v => v.Call).Distinct())
                {
                    var q = New(call);
                    q.Swl = true;
                    result.Add(q);
                }
            // Clearing here lets the next segment start empty. The same Close also handles the
            // last segment after the loop.
            seg.Clear();
        }

        foreach (var item in words)
        {
            // The gap is measured from the previous word's end to this word's start. With
            // --qso-gap 120, a word ending at 20:00:00 followed by one starting at 20:02:00 splits
            // the contact. Segments may span several lines.
            if (seg.Count > 0 && (item.a - seg[^1].b).TotalSeconds >= gapS) Close();
            seg.Add(item);
        }
        // The segment still open at the end is turned into candidates too.
        Close();
        return result;
    }

    // ---------------------------------------------------------------- helpers

    private static Func<float[], float[]>? ToneFilter(double? tone, double width, int fs)
    {
        // Returning null, and not an identity function, lets the caller skip filtering entirely.
        if (tone is null) return null;
        return new ProgramFilter(fs, tone.Value, width).Process;
    }

    // ---------------------------------------------------------------- devices

    private static List<(string Id, string Name)> Devices() =>
        Pa.Use ? Quiet(Pa.InputDevices) : WasapiSource.Devices();

    private static int ListDevices()
    {
        // An empty device list ends with exit code 1.
        var devs = Devices();
        if (devs.Count == 0)
        {
            Console.WriteLine("No input devices found." +
                (Pa.Use && Pa.Error != null ? " PortAudio: " + Pa.Error : ""));
            return 1;
        }
        Console.WriteLine("Input devices (use the number or a part of the name with --device):");
        for (int i = 0; i < devs.Count; i++)
            Console.WriteLine($"  {i + 1,2}  {devs[i].Name}");
        return 0;
    }

    internal static string ResolveDevice(string? arg, IReadOnlyList<(string Id, string Name)> devs)
    {
        // Empty or blank input gives an empty id, which the sound sources take as the default
        // input.
        if (string.IsNullOrWhiteSpace(arg)) return "";                       // empty = the default input
        // A whole number is always read as a list position, so a device whose name is a number can
        // only be chosen by its position.
        if (int.TryParse(arg, out int n))
        {
            if (n < 1 || n > devs.Count) throw new UsageException($"--device {n}: there are {devs.Count} input devices (see --list-devices)");
            return devs[n - 1].Id;
        }
        // An exact name, ignoring case, wins over a partial match. Among partial matches the first
        // device in the list is taken.
        var hit = devs.FirstOrDefault(d => d.Name.Equals(arg, StringComparison.OrdinalIgnoreCase));
        // The default tuple has a null Id, which is how "no match" is detected.
        if (hit.Id == null) hit = devs.FirstOrDefault(d => d.Name.Contains(arg, StringComparison.OrdinalIgnoreCase));
        if (hit.Id == null) throw new UsageException("no input device matches \"" + arg + "\" (see --list-devices)");
        return hit.Id;
    }

    private static string ModelDir(Opts o)
    {
        // An explicit --models folder must contain cwnet.onnx. Otherwise the run stops with exit
        // code 2.
        string? m = o.Str("--models");
        if (m is not null)
        {
            if (!File.Exists(Path.Combine(m, "cwnet.onnx"))) throw new UsageException("no cwnet.onnx in " + m);
            return m;
        }
        // A models folder next to the program is used when it contains cwnet.onnx. Otherwise
        // Pipeline.FindModelDir searches further.
        string next = Path.Combine(App.BaseDir, "models");
        return File.Exists(Path.Combine(next, "cwnet.onnx")) ? next : Pipeline.FindModelDir();
    }

    /// <summary>
    /// A missing tier falls back to Max. When Max is missing too, this is a runtime error with exit
    /// code 1, not a usage error.
    /// </summary>
    private static string Onnx(string md, ModelTier tier) =>
        ModelSelector.PathFor(md, tier) ?? ModelSelector.PathFor(md, ModelTier.Max)
        ?? throw new InvalidOperationException("no decoder network in " + md);

    /// <summary>Runs f with the native console stream (fd 2) pointed at /dev/null.</summary>
    private static T Quiet<T>(Func<T> f)
    {
        // Nothing is redirected on Windows or in debug mode, and f simply runs.
        if (OperatingSystem.IsWindows() || AppLog.DebugMode) return f();   // debug wants the host's messages
        int saved = -1;
        // The managed buffer is flushed first, so earlier messages are not lost to /dev/null. The
        // saved copy of fd 2 is restored afterwards. If any step fails, f still runs without
        // redirection.
        try { Console.Error.Flush(); saved = Dup(2); int nul = Open("/dev/null", 1); if (nul >= 0) { Dup2(nul, 2); Close(nul); } }
        catch (Exception) { saved = -1; }
        // The original fd 2 is restored in finally, even when f throws.
        try { return f(); }
        finally { if (saved >= 0) { Dup2(saved, 2); Close(saved); } }
    }

    // Keep the app a GUI binary (no console window flash) while still printing when it was
    // started from a terminal or with redirected output.
    private static void AttachParentConsole()
    {
        // Off Windows the normal console streams are already attached, so nothing is done.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // redirected output is written straight to the redirected handles
            bool outRedirected = Console.IsOutputRedirected;
            bool errRedirected = Console.IsErrorRedirected;
            if (outRedirected)
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            if (errRedirected)
                Console.SetError(new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            // When both streams go to a caller, attaching a console would add nothing.
            if (outRedirected && errRedirected) return;   // fully capturing caller: keep our redirected writers

            // The argument -1 attaches to the parent process's console. Without a terminal parent,
            // output stays unattached and nothing is printed.
            if (!AttachConsole(-1)) return;   // no parent console
            // Only the streams that are not redirected are reopened on the attached console, after
            // AttachConsole.
            if (!outRedirected)
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            if (!errRedirected)
                Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            // start on a fresh line below the shell prompt
            Console.WriteLine();
        }
        catch (Exception) { }
    }
    /// <summary>
    /// The kernel32 import is called only on Windows and the libc imports only elsewhere, because
    /// of the checks in AttachParentConsole and Quiet.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")] private static extern bool AttachConsole(int processId);
    [DllImport("libc", EntryPoint = "dup")] private static extern int Dup(int fd);
    [DllImport("libc", EntryPoint = "dup2")] private static extern int Dup2(int fd, int fd2);
    [DllImport("libc", EntryPoint = "close")] private static extern int Close(int fd);
    /// <summary>
    /// Quiet passes 1 as the flags, which opens /dev/null for writing only.
    /// </summary>
    [DllImport("libc", EntryPoint = "open")] private static extern int Open(string path, int flags);

    // ---------------------------------------------------------------- help

    private const double WindowS = 30, CommitDelayS = 3,
        UncertainBelow = 0.6, HideBelowPct = 15;   // 15%: leave noise words out

    /// <summary>
    /// The $$ raw string means single braces such as WORD{WQRD} print literally, while doubled
    /// braces insert values.
    /// </summary>
    public static string HelpText() => $$"""
        CW Decoder {{AppInfo.Version}} - command line mode (no window)

        Usage:
          CwDecoder --list-devices
          CwDecoder --live [options]
          CwDecoder --file <audio> [<audio> ...] [options]
          CwDecoder --scan <recording.wav> [<recording.wav> ...] [options]
          CwDecoder --help | --version

        Live decoding (sound card):
          --device <number|name>  input device from --list-devices (a part of the name is enough).
                                  Default: the system default input.
          --channel auto|left|right|mix
                                  stereo input: radios with two receivers give MAIN on the left
                                  and SUB on the right. Default: auto.
          --tone <Hz>             decode only the station on this tone (like a click on the
                                  waterfall); --width <Hz> sets the filter width (default 300).
          --out <folder>          also write the text to files in this folder.
          --split <minutes>       start a new file every N minutes (with --out). Default: one
                                  file for the whole run.
          --stop-after <minutes>  stop after N minutes. Default: run until Ctrl+C.
          --replay <file>         play an audio file as if it came from the radio (for tests);
                                  --speed <x> plays it faster (default 1).

        File decoding (.wav, .mp3):
          --out <folder|file.txt> write the text there instead of the screen (a folder gets one
                                  .txt per audio file).
          --start <time>          UTC time of the recording start, e.g. 2026-11-09T19:25:00Z.
                                  Default: file time minus its length.
          --adif <file.adi>       append QSO candidates to this ADIF file. They are guesses
                                  from the decoded text: check them before you import them.
          --freq <kHz>            dial frequency for ADIF (FREQ and BAND).
          --mycall <call>         your call for ADIF. Without it the records are marked SWL.
          --qso-gap <seconds>     silence that separates two QSOs (default 120).

        Scan of a whole recording (finds every CW station and reads each one):
          --scan <file.wav>       an SDR recording (IQ, two channels) or plain audio from a radio.
                                  Result: conversations.txt, .csv, .html and .json in a folder
                                  next to the file (or in --out), ordered by band, frequency
                                  and time. The same as File > Deep analysis in the window.
          --accuracy fast|full    fast: Eko network, only clear stations, no word versions.
                                  full: Max network, the classic decoder as a second reader
                                  and up to 5 versions of each uncertain word. Default: full.
          --full-power            use up to 80% of the processor cores and 75% of free memory
                                  (only on computers with 12+ cores and 32+ GB). Default: half.
          --range <from>-<to>     scan only this range: kHz for SDR (e.g. 7000-7040), tone Hz
                                  for audio (e.g. 300-1200). Default: the CW parts of the ham
                                  bands (SDR) or the whole audio band.
          --start <time>          UTC time of the recording start when the file does not have
                                  it, e.g. 2026-11-09T19:25:00Z.
          --conversations wav|flac|mp3|txt
                                  also save every conversation on its own in the folder
                                  "conversations": the station's sound on a 600 Hz tone
                                  (mp3: Windows only) or its text.
          --sdr | --audio         say what the file is. Default: two channels with a centre
                                  frequency or a high sample rate mean SDR.
          --center <kHz>          centre frequency of an SDR file. Default: read from the WAV
                                  header (auxi), a .sigmf-meta / .json / .txt file next to it,
                                  or the file name (..._7050000Hz_...).
          --swap-iq               swap I and Q (mirrored spectrum).
          --whole-span            SDR: scan the whole recorded span, not only the CW parts
                                  of the ham bands.
          --cpu                   do not use the graphics card for the network.

        Common:
          --net auto|max|eko|classic
                                  decoder network. Max reads best, Eko is about 3x faster,
                                  classic needs no network (very slow computers, live only,
                                  one station, reads less). Default: live - the best one that
                                  keeps up on this computer (classic when even Eko cannot);
                                  file - max.
          --threads <n>           CPU threads for the network.
          --interval <seconds>    live: time between analyses, 1 to 3 (default: measured).
          --remeasure             live: measure this computer again (the result is kept).
          --models <folder>       folder with cwnet.onnx (default: next to the program).
          --hide <percent>        leave out words less readable than this - mostly noise
                                  (default 15, 0 = show everything).
          --debug                 more details in the program log (LOGS folder).

        Program window that is already running:
          --spot <call> [<grid>]  put the call (and the grid) into its QSO panel, e.g. on a click
                                  on a spot in a logging program. The window does not come to
                                  the front. Exit code 0 = done, 1 = the program is not running.

        Text lines: UTC time, station letter (A, B... = different senders), words.
          WORD(45%)   uncertain word with its readability
          WORD{WQRD}  word corrected by the dictionary, {...} = what the signal said
        Exit codes: 0 = done, 1 = error, 2 = wrong options.

        """;
}
