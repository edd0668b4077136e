/*
 * Holds every user option as a typed property with a built-in default, and maps each one to a
 * section and key of an INI file. Load opens the file, builds an instance and overwrites each
 * default with the stored value, clamping numeric ranges, rejecting unknown enum names and
 * migrating older stored forms. Save writes every property back through the same IniFile instance
 * and then calls its Save. Transmit macros exist in three sets of twelve entries: a live set that
 * callers edit, and two per-mode stores for normal and contest use, which SetContest swaps and
 * Save folds back together. Small helpers keep a per-band frequency list packed into one string.
 */
using System.Globalization;

namespace CwDecoder.Core.Settings;

/// <summary>
/// Persistent user settings — one typed property per option, read from and
/// written to an INI file on demand. Missing or bad values just mean the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The IniFile opened by Load; Save writes into this same instance, so an instance always
    /// writes back to the file it was loaded from. The constructor is private, so Load is the only
    /// way to get an instance.
    /// </summary>
    private readonly IniFile _ini;

    /// <summary>
    /// Bounds for FontSize; Load clamps the stored value into 8..24, so a stored 30 comes back as
    /// 24.
    /// </summary>
    public const double FontMin = 8d;
    public const double FontMax = 24d;
    /// <summary>
    /// Number of LOG TargetN keys that Load reads and Save writes. DefaultTargets returns exactly
    /// this many entries, which lets Load overwrite targets[i] by index without growing the list.
    /// </summary>
    public const int LogTargetSlots = 3;

    // AUDIO
    public string AudioDevice { get; set; } = "";
    /// <summary>
    /// Starts at the enum's zero value. Load keeps it when the stored name is missing or is not a
    /// name of the enum; case is ignored.
    /// </summary>
    public AudioChannel AudioChannel { get; set; }
    /// <summary>
    /// WideToneHz and WideFilterHz are read as stored, with no range check.
    /// </summary>
    public double WideToneHz { get; set; } = 700d;
    public double WideFilterHz { get; set; } = 300d;
    public bool AutoStationFilter { get; set; } = true;
    /// <summary>
    /// Load clamps this to 0..1. A value set at runtime is written unchecked and is clamped only on
    /// the next Load.
    /// </summary>
    public double MonitorVolume { get; set; } = 0.7;
    public bool MonitorMuted { get; set; }
    public bool MonitorFiltered { get; set; } = true;
    public bool AutoStartLive { get; set; }

    // DECODER
    public double WindowS { get; set; } = 30d;
    /// <summary>
    /// Load rewrites a stored 8 to 3 only while the file lacks the CommitDelay3 marker. Save always
    /// writes that marker, so after one save a value of 8 chosen by the user is kept.
    /// </summary>
    public double CommitDelayS { get; set; } = 3d;
    public double UpdateIntervalS { get; set; } = 1d;
    /// <summary>
    /// Read without a range check; 0 is the default.
    /// </summary>
    public int NetThreads { get; set; }
    /// <summary>
    /// Model and Accel follow the enum rule: a missing or unknown stored name keeps the zero value.
    /// </summary>
    public ModelTier Model { get; set; }
    public Acceleration Accel { get; set; }
    public string HwProfile { get; set; } = "";
    public bool GpuBlocked { get; set; }
    public string GpuBlockedSig { get; set; } = "";
    public string GpuUnusableSig { get; set; } = "";
    public int MeasureUnfinished { get; set; }
    public string MeasureUnfinishedSig { get; set; } = "";
    public bool MultiMode { get; set; } = true;
    /// <summary>
    /// Load clamps this to 0..4.
    /// </summary>
    public int MultiMax { get; set; }
    public bool MachineMode { get; set; }
    public bool MachineButton { get; set; }

    // UI
    public string Language { get; set; } = "";
    public string Theme { get; set; } = "auto";
    public double FontSize { get; set; } = 16d;
    public WaterfallMode Waterfall { get; set; }
    public bool ShowKeyStrip { get; set; } = true;
    public bool AbbrevTips { get; set; }
    /// <summary>
    /// Read as stored, with no range check, unlike HideBelow.
    /// </summary>
    public double UncertainBelow { get; set; } = 0.6;
    public bool ProvisionalGrey { get; set; } = true;
    public bool LegendHelp { get; set; } = true;
    public bool ShowSenders { get; set; } = true;
    public bool CompactView { get; set; }
    public bool ShowTooltips { get; set; } = true;
    public bool ShowQsoPanel { get; set; } = true;
    public bool DebugLog { get; set; }
    /// <summary>
    /// Load clamps this to 0..0.95 and, for files without the HideDefault2 marker, turns a stored 0
    /// into 0.15.
    /// </summary>
    public double HideBelow { get; set; } = 0.15;
    /// <summary>
    /// Migration marker for HideBelow; after Load it is always true, and Save writes it back.
    /// </summary>
    public bool HideDefault2 { get; set; }
    public bool AboutShown { get; set; }
    public bool HintMultiNever { get; set; }
    public bool HintSlowHwNever { get; set; }
    public bool AnalysisMap { get; set; } = true;
    public bool HwCrashNoAsk { get; set; }
    public string MultiLayout { get; set; } = "";
    public string WinPlaces { get; set; } = "";
    public string OpenWindows { get; set; } = "";
    public string RecentFiles { get; set; } = "";
    public string WinScreen { get; set; } = "";
    public bool WizardShown { get; set; }
    /// <summary>
    /// Load floors a negative stored count at 0.
    /// </summary>
    public int Starts { get; set; }
    /// <summary>
    /// Stays int.MinValue until a caller sets a position. Save writes it and Load reads it back
    /// unchanged, so the value survives round trips and callers can test for it.
    /// </summary>
    public int WinX { get; set; } = int.MinValue;
    public int WinY { get; set; } = int.MinValue;
    /// <summary>
    /// WinW, WinH, WfHeight and RightWidth are read without range checks; 0 is the default.
    /// </summary>
    public double WinW { get; set; }
    public double WinH { get; set; }
    public bool WinMax { get; set; }
    public double WfHeight { get; set; }
    public double RightWidth { get; set; }

    // TXTEST
    public string TxTestDay { get; set; } = "";
    public int TxTestCount { get; set; }
    public string TxTestUsed { get; set; } = "";
    public bool TxTestShow { get; set; } = true;
    public bool TxTestKiwi { get; set; } = true;
    public string TxTestKiwiHosts { get; set; } = "";
    /// <summary>
    /// Load clamps this to 1..4.
    /// </summary>
    public int TxTestKiwiCount { get; set; } = 3;
    public string TxTestKiwiSkip { get; set; } = "";

    // UPD
    public string UpdLastCheckUtc { get; set; } = "";
    public string UpdLatest { get; set; } = "";
    public string UpdUrl { get; set; } = "https://downloads.example/download/adds/CwDecoder/wersja.json";

    // RIG
    public bool RigEnabled { get; set; }
    public string RigHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// Read without validation; the port is not range-checked.
    /// </summary>
    public int RigPort { get; set; } = 4532;
    public bool TuneEnabled { get; set; }
    /// <summary>
    /// Packed list "band=hz;band=hz", kept sorted by SetBandLast, with whole-hertz values in
    /// invariant format, e.g. "20m=14025000;40m=7030000". BandLast splits on ';' and '=' and keeps
    /// only two-part entries whose band matches exactly, case included. It parses the number with
    /// invariant culture and returns the first positive one. An empty string, an unparsable or
    /// non-positive number, or no match gives null. With the example, BandLast("40m") is 7030000
    /// and BandLast("80m") is null.
    /// </summary>
    public string BandLastHz { get; set; } = "";
    public RigBackend RigBackend { get; set; }
    public int OmniRigNo { get; set; } = 1;
    public double CwPitchHz { get; set; }

    /// <summary>Last dial frequency remembered for a band, or null if none.</summary>
    public double? BandLast(string band) =>
        BandLastHz.Split(';')
            .Select(x => x.Split('='))
            .Where(x => x.Length == 2 && x[0] == band)
            .Select(x => double.TryParse(x[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hz)
                ? hz : (double?)null)
            .FirstOrDefault(v => v > 0);

    /// <summary>
    /// Replaces the entry for one band. It drops every existing pair with that band name, along
    /// with empty pieces and pieces that don't split into exactly two parts. It then appends the
    /// new value rounded to whole hertz and re-sorts the pairs. An empty band or a non-positive hz
    /// leaves the string unchanged. Example: from "40m=7030000", SetBandLast("20m", 14025000.4)
    /// gives "20m=14025000;40m=7030000".
    /// </summary>
    public void SetBandLast(string band, double hz)
    {
        if (band.Length == 0 || hz <= 0) return;
        var entries = BandLastHz.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('='))
            .Where(x => x.Length == 2 && x[0] != band)
            .Select(x => x[0] + "=" + x[1])
            .Append(band + "=" + Math.Round(hz).ToString(CultureInfo.InvariantCulture));
        // Sorting compares whole "band=hz" strings, so the order follows the band names and
        // repeated calls give the same text for the same content.
        BandLastHz = string.Join(";", entries.OrderBy(x => x));
    }

    // LOG
    public bool TextLogEnabled { get; set; } = true;
    /// <summary>
    /// TextLogFolder, AdifFile and RecordingsFolder default to relative paths; Resolve anchors such
    /// a path to a base folder and returns an absolute one unchanged.
    /// </summary>
    public string TextLogFolder { get; set; } = "LOGS";
    public string AdifFile { get; set; } = Path.Combine("LOGS", "cwdecoder.adi");
    public bool AdifEnabled { get; set; } = true;
    public bool UdpEnabled { get; set; }
    public string UdpHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// UdpHost and UdpPort also seed the first default log target when Load builds LogTargets.
    /// </summary>
    public int UdpPort { get; set; } = 2237;
    /// <summary>
    /// The initializer uses the fixed loopback host and port; Load replaces the list with one built
    /// from the stored UdpHost and UdpPort.
    /// </summary>
    public List<LogTarget> LogTargets { get; set; } = DefaultTargets("127.0.0.1", 2237);
    public string RecordingsFolder { get; set; } = "RECORDINGS";
    /// <summary>
    /// Load accepts only "wav" or "flac" in exactly that case, and turns anything else into "txt".
    /// </summary>
    public string SaveKind { get; set; } = "txt";
    public bool SaveText { get; set; } = true;
    public bool SaveAudio { get; set; } = true;
    /// <summary>
    /// Load clamps this to 0..30.
    /// </summary>
    public int SaveRangeMin { get; set; }
    public bool RecordingsConsent { get; set; }

    /// <summary>
    /// Returns a new list on every call, so callers can change it freely. Only the first slot is
    /// enabled and takes the given host and port. The second uses the same protocol on fixed
    /// loopback port 2238, and the third uses AdifUdp on 2239; both are disabled.
    /// </summary>
    public static List<LogTarget> DefaultTargets(string host, int port) => new()
    {
        new LogTarget(true, "Log (WSJT-X UDP)", LogProtocol.Wsjtx, host, port),
        new LogTarget(false, "", LogProtocol.Wsjtx, "127.0.0.1", 2238),
        new LogTarget(false, "", LogProtocol.Adif, "127.0.0.1", 2239),
    };

    // HELP
    public bool HelpOptOut { get; set; }
    public bool HelpThanks { get; set; }
    public bool HelpTx { get; set; } = true;
    public string HelpName { get; set; } = "";
    public string HelpersCache { get; set; } = "";
    public string HelpInstall { get; set; } = "";
    public bool HelpTester { get; set; }
    public bool HelpClosed { get; set; }
    public bool HelpHidden { get; set; }
    public string HelpRequestUtc { get; set; } = "";
    public string HelpContactUrl { get; set; } = "https://dalvobex.com/kontakt/";
    public string HelpersUrl { get; set; } = "https://dalvobex.com/download/adds/CwDecoder/pomogli.json";
    public string HelpAuthorUrl { get; set; } = "https://author.example/";
    public bool CoffeeNever { get; set; }
    public string CoffeeUtc { get; set; } = "";
    public int CoffeeSessions { get; set; }

    // QSO / SPOTS / QRZ
    public string MyCall { get; set; } = "";
    public bool AdifQrz { get; set; }
    public string MyGrid { get; set; } = "";
    public bool SpotsEnabled { get; set; }
    /// <summary>
    /// Default is a comma-separated list; Load keeps the stored text as is, without checking the
    /// names.
    /// </summary>
    public string SpotSources { get; set; } = "POTA,SOTA,DXSummit,DXHeat";
    /// <summary>
    /// Load clamps the refresh interval to 2..60 minutes and SpotsKeepH to 1..72 hours.
    /// </summary>
    public int SpotsEveryMin { get; set; } = 5;
    public int SpotsKeepH { get; set; } = 24;
    public bool QrzEnabled { get; set; }
    public string QrzUser { get; set; } = "";
    /// <summary>
    /// Stored under the QRZ Password key and copied verbatim in both directions; this class applies
    /// no transformation of its own.
    /// </summary>
    public string QrzPasswordProtected { get; set; } = "";
    /// <summary>
    /// Load clamps this to 20..1000.
    /// </summary>
    public int QrzDailyMax { get; set; } = 200;
    /// <summary>
    /// Address of the flag images (ISO code + ".png" is appended).
    /// </summary>
    public string QrzFlagsUrl { get; set; } = "https://static.qrz.com/static/flags-iso/flat/32/";

    // TX
    public bool TxShow { get; set; }
    public bool TxMacroListOnTx { get; set; }
    public bool TxShowFKeys { get; set; } = true;
    public bool TxBigMacros { get; set; }
    public bool DeepAi { get; set; }
    public string DeepAiPath { get; set; } = "claude";
    public bool DeepAiAsked { get; set; }
    /// <summary>
    /// Load keeps None when the stored backend name is missing or unknown. TxKeyLine and TxPttLine
    /// follow the same rule with Dtr and Rts as fallbacks.
    /// </summary>
    public Tx.TxBackend TxBackend { get; set; } = Tx.TxBackend.None;
    public string TxPort { get; set; } = "";
    public string TxWkPort { get; set; } = "";
    public Tx.KeyLine TxKeyLine { get; set; } = Tx.KeyLine.Dtr;
    public Tx.KeyLine TxPttLine { get; set; } = Tx.KeyLine.Rts;
    /// <summary>
    /// Load clamps both the lead and the tail delay to 0..1000.
    /// </summary>
    public int TxLeadMs { get; set; } = 30;
    public int TxTailMs { get; set; }
    /// <summary>
    /// Load clamps this to 5..50.
    /// </summary>
    public int TxWpm { get; set; } = 20;
    public bool TxHandOn { get; set; }
    /// <summary>
    /// Load clamps this to 1..20 when the HandPct key exists; otherwise it may come from the legacy
    /// Hand key. TxHand clamps it again, so a runtime value of 25 acts as 20, and TxHandOn false
    /// gives 0 whatever the percentage.
    /// </summary>
    public int TxHandPct { get; set; } = 8;

    /// <summary>Effective hand-keying percentage, 0 when off.</summary>
    public int TxHand => TxHandOn ? Math.Clamp(TxHandPct, 1, 20) : 0;
    /// <summary>Kształt rytmu ręki; 0 = zwykły (jedyny, jaki zna nadawanie).</summary>
    public int TxHandShape { get; set; }

    public bool TxWkOwn { get; set; }
    /// <summary>
    /// Load clamps this to 10..600.
    /// </summary>
    public int TxMaxS { get; set; } = 120;
    public bool TxSidetone { get; set; } = true;
    public bool TxLive { get; set; }
    public bool TxLiveChars { get; set; }
    public bool TxAirCheck { get; set; } = true;
    public string TxMyName { get; set; } = "";
    public string TxMyQth { get; set; } = "";
    public string TxMyRig { get; set; } = "";
    public string TxMyAntenna { get; set; } = "";
    public string TxMyPower { get; set; } = "";
    public string TxMyCountry { get; set; } = "";
    public string TxMyAddInfo { get; set; } = "";

    // live macro set (whichever mode is active)
    public string[] TxMacroNames { get; set; } = Tx.TxMacros.Defaults.Select(d => d.Fkey).ToArray();
    /// <summary>
    /// The live arrays are what callers edit. Load and Save index entries 0..11, so every macro
    /// array, including the shipped defaults it starts from, must hold at least 12 entries. Colors
    /// start empty, and Load replaces each one with Tx.MacroColors.Normalize of the stored text.
    /// </summary>
    public string[] TxMacroTexts { get; set; } = Tx.TxMacros.Defaults.Select(d => d.Macro).ToArray();
    public string[] TxMacroColors { get; set; } = Enumerable.Repeat("", Tx.TxMacros.Count).ToArray();

    // per-mode stores
    public string[] NormalMacroNames { get; set; } = Tx.TxMacros.Defaults.Select(d => d.Fkey).ToArray();
    /// <summary>
    /// The per-mode stores hold the set that is not live. The store of the active mode goes stale
    /// as soon as the live arrays change, until SyncMacroStores or SetContest copies the live set
    /// into it. Normal starts from the shipped normal defaults and Contest from the contest
    /// defaults.
    /// </summary>
    public string[] NormalMacroTexts { get; set; } = Tx.TxMacros.Defaults.Select(d => d.Macro).ToArray();
    public string[] NormalMacroColors { get; set; } = Enumerable.Repeat("", Tx.TxMacros.Count).ToArray();
    public string[] ContestMacroNames { get; set; } = Tx.TxMacros.ContestDefaults.Select(d => d.Fkey).ToArray();
    public string[] ContestMacroTexts { get; set; } = Tx.TxMacros.ContestDefaults.Select(d => d.Macro).ToArray();
    public string[] ContestMacroColors { get; set; } = Enumerable.Repeat("", Tx.TxMacros.Count).ToArray();

    // CONTEST
    public bool ContestOn { get; private set; }
    /// <summary>
    /// Not read by Load, so it starts false on each run. Save records it only as FromRal, and only
    /// while ContestOn is true.
    /// </summary>
    public bool ContestFromRal { get; set; }
    public bool ContestRal { get; set; } = true;
    public bool ContestNoQrz { get; set; } = true;
    public bool ContestNoNet { get; set; } = true;
    /// <summary>
    /// Load clamps this to 0..2.
    /// </summary>
    public int ContestCut { get; set; } = 1;
    public string ContestName { get; set; } = "";
    public string ContestSent { get; set; } = "";

    /// <summary>Switch Contest mode, swapping the live macro set with the
    /// per-mode store. Returns false when already in that mode.</summary>
    public bool SetContest(bool on)
    {
        // The early return matters: without it, a second SetContest(true) would copy the contest
        // set, now in the live arrays, over the normal store.
        if (on == ContestOn) return false;
        // Each branch first saves the live set into the outgoing mode's store and only then loads
        // the incoming store; the reverse order would lose the live edits. ToArray makes fresh
        // copies, so live and stored arrays never share an instance and later edits to
        // TxMacroNames[i] don't reach a store.
        if (on)
        {
            NormalMacroNames = TxMacroNames.ToArray();
            NormalMacroTexts = TxMacroTexts.ToArray();
            NormalMacroColors = TxMacroColors.ToArray();
            TxMacroNames = ContestMacroNames.ToArray();
            TxMacroTexts = ContestMacroTexts.ToArray();
            TxMacroColors = ContestMacroColors.ToArray();
        }
        else
        {
            ContestMacroNames = TxMacroNames.ToArray();
            ContestMacroTexts = TxMacroTexts.ToArray();
            ContestMacroColors = TxMacroColors.ToArray();
            TxMacroNames = NormalMacroNames.ToArray();
            TxMacroTexts = NormalMacroTexts.ToArray();
            TxMacroColors = NormalMacroColors.ToArray();
        }
        ContestOn = on;
        return true;
    }

    /// <summary>
    /// Copies the live set into the store of the current mode only and leaves the other store as it
    /// is. Save calls it before writing, so both sections of the file get current content.
    /// </summary>
    private void SyncMacroStores()
    {
        if (ContestOn)
        {
            ContestMacroNames = TxMacroNames.ToArray();
            ContestMacroTexts = TxMacroTexts.ToArray();
            ContestMacroColors = TxMacroColors.ToArray();
            return;
        }
        NormalMacroNames = TxMacroNames.ToArray();
        NormalMacroTexts = TxMacroTexts.ToArray();
        NormalMacroColors = TxMacroColors.ToArray();
    }

    private AppSettings(IniFile ini) { _ini = ini; }

    /// <summary>Absolute path of the file backing these settings.</summary>
    public string FilePath => _ini.Path;

    /// <summary>True when the backing file has this key (present-but-garbled also
    /// counts — callers that want "missing or invalid" check the value they read).
    /// Lets a caller tell "first time on this machine" (no key yet) from "the
    /// user explicitly chose" even when the value read equals the default.</summary>
    public bool HasKey(string section, string key) => _ini.Has(section, key);

    /// <summary>
    /// Each property starts at its initializer value and is passed as the fallback to its read, so
    /// a missing key keeps the default; clamps and enum checks apply to the value read. Some steps
    /// rely on order. MachineMode is read before MachineButton, and UdpHost and UdpPort before the
    /// log targets. The macro arrays are filled before the normal copies, and SetContest runs last,
    /// after both stores are filled.
    /// </summary>
    public static AppSettings Load(string path)
    {
        var ini = IniFile.Open(path);
        var s = new AppSettings(ini);
        s.AudioDevice = ini.Read("AUDIO", "Device", s.AudioDevice);
        // Read with "" as the fallback, so a missing key and an unknown name both fail TryParse
        // and keep the default.
        s.AudioChannel = Enum.TryParse<AudioChannel>(ini.Read("AUDIO", "Channel", ""),
            ignoreCase: true, out var ch) ? ch : s.AudioChannel;
        s.WideToneHz = ini.ReadDouble("AUDIO", "WideToneHz", s.WideToneHz);
        s.WideFilterHz = ini.ReadDouble("AUDIO", "WideFilterHz", s.WideFilterHz);
        s.AutoStationFilter = ini.ReadBool("AUDIO", "AutoStationFilter", s.AutoStationFilter);
        s.MonitorVolume = Math.Clamp(ini.ReadDouble("AUDIO", "MonitorVolume", s.MonitorVolume), 0, 1);
        s.MonitorMuted = ini.ReadBool("AUDIO", "MonitorMuted", s.MonitorMuted);
        s.MonitorFiltered = ini.ReadBool("AUDIO", "MonitorFiltered", s.MonitorFiltered);
        s.AutoStartLive = ini.ReadBool("AUDIO", "AutoStartLive", s.AutoStartLive);
        s.WindowS = ini.ReadDouble("DECODER", "WindowS", s.WindowS);
        s.CommitDelayS = ini.ReadDouble("DECODER", "CommitDelayS", s.CommitDelayS);
        // an old stored 8 s default becomes the current 3 s, once
        if (!ini.ReadBool("DECODER", "CommitDelay3", false) && s.CommitDelayS == 8d)
            s.CommitDelayS = 3d;
        s.UpdateIntervalS = ini.ReadDouble("DECODER", "UpdateIntervalS", s.UpdateIntervalS);
        s.NetThreads = ini.ReadInt("DECODER", "NetThreads", s.NetThreads);
        s.Model = Enum.TryParse<ModelTier>(ini.Read("DECODER", "Model", ""),
            ignoreCase: true, out var mt) ? mt : s.Model;
        s.Accel = Enum.TryParse<Acceleration>(ini.Read("DECODER", "Accel", ""),
            ignoreCase: true, out var ac) ? ac : s.Accel;
        s.HwProfile = ini.Read("DECODER", "HwProfile", s.HwProfile);
        s.GpuBlocked = ini.ReadBool("DECODER", "GpuBlocked", s.GpuBlocked);
        s.GpuBlockedSig = ini.Read("DECODER", "GpuBlockedSig", s.GpuBlockedSig);
        s.GpuUnusableSig = ini.Read("DECODER", "GpuUnusableSig", s.GpuUnusableSig);
        s.MeasureUnfinished = ini.ReadInt("DECODER", "MeasureUnfinished", s.MeasureUnfinished);
        s.MeasureUnfinishedSig = ini.Read("DECODER", "MeasureUnfinishedSig", s.MeasureUnfinishedSig);
        s.MultiMode = ini.ReadBool("DECODER", "MultiMode", s.MultiMode);
        s.MultiMax = Math.Clamp(ini.ReadInt("DECODER", "MultiMax", s.MultiMax), 0, 4);
        // MachineButton falls back to MachineMode when it was never stored
        s.MachineMode = ini.ReadBool("DECODER", "MachineMode", s.MachineMode);
        s.MachineButton = ini.ReadBool("DECODER", "MachineButton", s.MachineMode);
        s.Language = ini.Read("UI", "Language", s.Language);
        s.Theme = ini.Read("UI", "Theme", s.Theme);
        s.FontSize = Math.Clamp(ini.ReadDouble("UI", "FontSize", s.FontSize), FontMin, FontMax);
        s.HideBelow = Math.Clamp(ini.ReadDouble("UI", "HideBelow", s.HideBelow), 0.0, 0.95);
        // The marker is read with false as the fallback, not the property default. Example: a file
        // with HideBelow=0 and no HideDefault2 key loads as 0.15. Once Save has written
        // HideDefault2=true, a HideBelow of 0 chosen later loads as 0.
        s.HideDefault2 = ini.ReadBool("UI", "HideDefault2", false);
        if (!s.HideDefault2)
        {
            if (s.HideBelow == 0d) s.HideBelow = 0.15;
            s.HideDefault2 = true;
        }
        s.AboutShown = ini.ReadBool("UI", "AboutShown", s.AboutShown);
        s.HintMultiNever = ini.ReadBool("UI", "HintMultiNever", s.HintMultiNever);
        s.HintSlowHwNever = ini.ReadBool("UI", "HintSlowHwNever", s.HintSlowHwNever);
        s.AnalysisMap = ini.ReadBool("UI", "AnalysisMap", s.AnalysisMap);
        s.HwCrashNoAsk = ini.ReadBool("UI", "HwCrashNoAsk", s.HwCrashNoAsk);
        s.MultiLayout = ini.Read("UI", "MultiLayout", s.MultiLayout);
        s.WinPlaces = ini.Read("UI", "Places", s.WinPlaces);
        s.OpenWindows = ini.Read("UI", "OpenWindows", s.OpenWindows);
        s.RecentFiles = ini.Read("UI", "RecentFiles", s.RecentFiles);
        s.WinScreen = ini.Read("UI", "WinScreen", s.WinScreen);
        s.WizardShown = ini.ReadBool("UI", "WizardShown", s.WizardShown);
        s.Starts = Math.Max(0, ini.ReadInt("UI", "Starts", s.Starts));
        s.TxTestDay = ini.Read("TXTEST", "Day", s.TxTestDay);
        s.TxTestCount = Math.Max(0, ini.ReadInt("TXTEST", "Count", s.TxTestCount));
        s.TxTestUsed = ini.Read("TXTEST", "Used", s.TxTestUsed);
        s.TxTestShow = ini.ReadBool("TXTEST", "Show", s.TxTestShow);
        s.TxTestKiwi = ini.ReadBool("TXTEST", "Kiwi", s.TxTestKiwi);
        s.TxTestKiwiHosts = ini.Read("TXTEST", "KiwiHosts", s.TxTestKiwiHosts);
        s.TxTestKiwiCount = Math.Clamp(ini.ReadInt("TXTEST", "KiwiCount", s.TxTestKiwiCount), 1, 4);
        s.TxTestKiwiSkip = ini.Read("TXTEST", "KiwiSkip", s.TxTestKiwiSkip);
        s.UpdLastCheckUtc = ini.Read("UPD", "LastCheckUtc", s.UpdLastCheckUtc);
        s.UpdLatest = ini.Read("UPD", "Latest", s.UpdLatest);
        s.UpdUrl = ini.Read("UPD", "Url", s.UpdUrl);
        s.WinX = ini.ReadInt("UI", "WinX", s.WinX);
        s.WinY = ini.ReadInt("UI", "WinY", s.WinY);
        s.WinW = ini.ReadDouble("UI", "WinW", s.WinW);
        s.WinH = ini.ReadDouble("UI", "WinH", s.WinH);
        s.WinMax = ini.ReadBool("UI", "WinMax", s.WinMax);
        s.WfHeight = ini.ReadDouble("UI", "WfHeight", s.WfHeight);
        s.RightWidth = ini.ReadDouble("UI", "RightWidth", s.RightWidth);
        s.DebugLog = ini.ReadBool("UI", "DebugLog", s.DebugLog);
        s.Waterfall = Enum.TryParse<WaterfallMode>(ini.Read("UI", "Waterfall", ""),
            ignoreCase: true, out var wf) ? wf : s.Waterfall;
        s.ShowKeyStrip = ini.ReadBool("UI", "ShowKeyStrip", s.ShowKeyStrip);
        s.AbbrevTips = ini.ReadBool("UI", "AbbrevTips", s.AbbrevTips);
        s.UncertainBelow = ini.ReadDouble("UI", "UncertainBelow", s.UncertainBelow);
        s.ProvisionalGrey = ini.ReadBool("UI", "ProvisionalGrey", s.ProvisionalGrey);
        s.LegendHelp = ini.ReadBool("UI", "LegendHelp", s.LegendHelp);
        s.ShowSenders = ini.ReadBool("UI", "ShowSenders", s.ShowSenders);
        s.CompactView = ini.ReadBool("UI", "CompactView", s.CompactView);
        s.ShowTooltips = ini.ReadBool("UI", "ShowTooltips", s.ShowTooltips);
        s.ShowQsoPanel = ini.ReadBool("UI", "ShowQsoPanel", s.ShowQsoPanel);
        s.RigEnabled = ini.ReadBool("RIG", "Enabled", s.RigEnabled);
        s.RigHost = ini.Read("RIG", "Host", s.RigHost);
        s.RigPort = ini.ReadInt("RIG", "Port", s.RigPort);
        s.TuneEnabled = ini.ReadBool("RIG", "TuneEnabled", s.TuneEnabled);
        s.BandLastHz = ini.Read("RIG", "BandLastHz", s.BandLastHz);
        s.RigBackend = Enum.TryParse<RigBackend>(ini.Read("RIG", "Backend", ""), ignoreCase: true, out var rb) ? rb : s.RigBackend;
        // Only rig numbers 1 and 2 are kept; any other stored value is clamped to the nearer one.
        s.OmniRigNo = Math.Clamp(ini.ReadInt("RIG", "OmniRigNo", s.OmniRigNo), 1, 2);
        // Clamped to 0..1200; 0 is also the default.
        s.CwPitchHz = Math.Clamp(ini.ReadDouble("RIG", "CwPitchHz", s.CwPitchHz), 0, 1200);
        s.TextLogEnabled = ini.ReadBool("LOG", "TextLog", s.TextLogEnabled);
        s.TextLogFolder = ini.Read("LOG", "TextLogFolder", s.TextLogFolder);
        s.AdifFile = ini.Read("LOG", "AdifFile", s.AdifFile);
        s.AdifEnabled = ini.ReadBool("LOG", "Adif", s.AdifEnabled);
        s.UdpEnabled = ini.ReadBool("LOG", "Udp", s.UdpEnabled);
        s.UdpHost = ini.Read("LOG", "UdpHost", s.UdpHost);
        s.UdpPort = ini.ReadInt("LOG", "UdpPort", s.UdpPort);
        // The defaults are built from the UdpHost and UdpPort just read, so slot 1 follows them
        // unless Target1 holds its own entry. A slot is replaced only when LogTarget.Parse returns
        // a non-null target for its stored text.
        var targets = DefaultTargets(s.UdpHost, s.UdpPort);
        for (int i = 0; i < LogTargetSlots; i++)
        {
            var t = LogTarget.Parse(ini.Read("LOG", $"Target{i + 1}", ""));
            if (t is not null) targets[i] = t;
        }
        s.LogTargets = targets;
        s.RecordingsFolder = ini.Read("LOG", "RecordingsFolder", s.RecordingsFolder);
        // The key is read twice, once for the check and once for the value; "WAV" or any other
        // spelling becomes "txt".
        s.SaveKind = ini.Read("LOG", "SaveKind", s.SaveKind) is "wav" or "flac"
            ? ini.Read("LOG", "SaveKind", s.SaveKind) : "txt";
        s.SaveText = ini.ReadBool("LOG", "SaveText", s.SaveText);
        s.SaveAudio = ini.ReadBool("LOG", "SaveAudio", s.SaveAudio);
        s.SaveRangeMin = Math.Clamp(ini.ReadInt("LOG", "SaveRangeMin", s.SaveRangeMin), 0, 30);
        s.RecordingsConsent = ini.ReadBool("LOG", "RecordingsConsent", s.RecordingsConsent);
        s.HelpOptOut = ini.ReadBool("HELP", "OptOut", s.HelpOptOut);
        s.HelpThanks = ini.ReadBool("HELP", "Thanks", s.HelpThanks);
        s.HelpTx = ini.ReadBool("HELP", "Tx", s.HelpTx);
        s.HelpName = ini.Read("HELP", "Name", s.HelpName);
        s.HelpersCache = ini.Read("HELP", "Helpers", s.HelpersCache);
        s.HelpInstall = ini.Read("HELP", "Install", s.HelpInstall);
        s.HelpTester = ini.ReadBool("HELP", "Tester", s.HelpTester);
        s.HelpClosed = ini.ReadBool("HELP", "Closed", s.HelpClosed);
        s.HelpHidden = ini.ReadBool("HELP", "Hidden", s.HelpHidden);
        s.HelpRequestUtc = ini.Read("HELP", "RequestUtc", s.HelpRequestUtc);
        s.HelpContactUrl = ini.Read("HELP", "ContactUrl", s.HelpContactUrl);
        s.HelpersUrl = ini.Read("HELP", "HelpersUrl", s.HelpersUrl);
        s.HelpAuthorUrl = ini.Read("HELP", "AuthorUrl", s.HelpAuthorUrl);
        s.CoffeeNever = ini.ReadBool("HELP", "CoffeeNever", s.CoffeeNever);
        s.CoffeeUtc = ini.Read("HELP", "CoffeeUtc", s.CoffeeUtc);
        s.CoffeeSessions = ini.ReadInt("HELP", "CoffeeSessions", s.CoffeeSessions);
        s.MyCall = ini.Read("QSO", "MyCall", s.MyCall);
        s.AdifQrz = ini.ReadBool("QSO", "AdifQrz", s.AdifQrz);
        s.MyGrid = ini.Read("QSO", "MyGrid", s.MyGrid);
        s.SpotsEnabled = ini.ReadBool("SPOTS", "Enabled", s.SpotsEnabled);
        s.SpotSources = ini.Read("SPOTS", "Sources", s.SpotSources);
        s.SpotsEveryMin = Math.Clamp(ini.ReadInt("SPOTS", "EveryMin", s.SpotsEveryMin), 2, 60);
        s.SpotsKeepH = Math.Clamp(ini.ReadInt("SPOTS", "KeepHours", s.SpotsKeepH), 1, 72);
        s.QrzEnabled = ini.ReadBool("QRZ", "Enabled", s.QrzEnabled);
        s.QrzUser = ini.Read("QRZ", "User", s.QrzUser);
        s.QrzPasswordProtected = ini.Read("QRZ", "Password", s.QrzPasswordProtected);
        s.QrzDailyMax = Math.Clamp(ini.ReadInt("QRZ", "DailyMax", s.QrzDailyMax), 20, 1000);
        s.QrzFlagsUrl = ini.Read("QRZ", "FlagsUrl", s.QrzFlagsUrl);
        s.TxShow = ini.ReadBool("TX", "Show", s.TxShow);
        s.TxMacroListOnTx = ini.ReadBool("TX", "MacroListOnTx", s.TxMacroListOnTx);
        s.TxShowFKeys = ini.ReadBool("TX", "ShowFKeys", s.TxShowFKeys);
        s.TxBigMacros = ini.ReadBool("TX", "BigMacros", s.TxBigMacros);
        s.DeepAi = ini.ReadBool("Deep", "Ai", s.DeepAi);
        s.DeepAiPath = ini.Read("Deep", "AiPath", s.DeepAiPath);
        s.DeepAiAsked = ini.ReadBool("Deep", "AiAsked", s.DeepAiAsked);
        s.TxBackend = Enum.TryParse<Tx.TxBackend>(ini.Read("TX", "Backend", ""), ignoreCase: true, out var tb) ? tb : s.TxBackend;
        s.TxPort = ini.Read("TX", "Port", s.TxPort);
        s.TxWkPort = ini.Read("TX", "WkPort", s.TxWkPort);
        s.TxKeyLine = Enum.TryParse<Tx.KeyLine>(ini.Read("TX", "KeyLine", ""), ignoreCase: true, out var kl) ? kl : s.TxKeyLine;
        s.TxPttLine = Enum.TryParse<Tx.KeyLine>(ini.Read("TX", "PttLine", ""), ignoreCase: true, out var pl) ? pl : s.TxPttLine;
        s.TxLeadMs = Math.Clamp(ini.ReadInt("TX", "LeadMs", s.TxLeadMs), 0, 1000);
        s.TxTailMs = Math.Clamp(ini.ReadInt("TX", "TailMs", s.TxTailMs), 0, 1000);
        s.TxWpm = Math.Clamp(ini.ReadInt("TX", "Wpm", s.TxWpm), 5, 50);
        // HandOn/HandPct, with migration of the legacy Hand value
        if (ini.Read("TX", "HandPct", "") != "")
        {
            // The empty-string fallback in the test above is a presence check: once HandPct is
            // stored, the legacy Hand key is ignored even if it is still in the file.
            s.TxHandOn = ini.ReadBool("TX", "HandOn", s.TxHandOn);
            s.TxHandPct = Math.Clamp(ini.ReadInt("TX", "HandPct", s.TxHandPct), 1, 20);
        }
        else if (ini.ReadInt("TX", "Hand", 0) is var legacyHand && legacyHand > 0)
        {
            // The legacy Hand value is scaled by 20/100, rounded and clamped to 2..20: Hand=50
            // gives 10, Hand=5 gives 1 and then 2, and Hand=150 gives 30 and then 20. A missing or
            // non-positive Hand leaves TxHandOn false and TxHandPct at 8.
            s.TxHandOn = true;
            s.TxHandPct = Math.Clamp((int)Math.Round(legacyHand * 20 / 100.0), 2, 20);
        }
        s.TxWkOwn = ini.ReadBool("TX", "WkOwn", s.TxWkOwn);
        s.TxMaxS = Math.Clamp(ini.ReadInt("TX", "MaxS", s.TxMaxS), 10, 600);
        s.TxSidetone = ini.ReadBool("TX", "Sidetone", s.TxSidetone);
        s.TxLive = ini.ReadBool("TX", "Live", s.TxLive);
        s.TxLiveChars = ini.ReadBool("TX", "LiveChars", s.TxLiveChars);
        s.TxAirCheck = ini.ReadBool("TX", "AirCheck", s.TxAirCheck);
        s.TxMyName = ini.Read("TX", "MyName", s.TxMyName);
        s.TxMyQth = ini.Read("TX", "MyQth", s.TxMyQth);
        s.TxMyRig = ini.Read("TX", "MyRig", s.TxMyRig);
        s.TxMyAntenna = ini.Read("TX", "MyAntenna", s.TxMyAntenna);
        s.TxMyPower = ini.Read("TX", "MyPower", s.TxMyPower);
        s.TxMyCountry = ini.Read("TX", "MyCountry", s.TxMyCountry);
        s.TxMyAddInfo = ini.Read("TX", "MyAddInfo", s.TxMyAddInfo);
        // per-mode sets, starting from the shipped content
        for (int i = 0; i < Tx.TxMacros.Count; i++)
        {
            // Names and texts fall back to the shipped entry at the same index, while colors fall
            // back to "" and are normalized. The TX section fills the live arrays and the CONTEST
            // section fills the contest store, because Save always writes the normal store to TX.
            s.TxMacroNames[i] = ini.Read("TX", $"Name{i + 1}", s.TxMacroNames[i]);
            s.TxMacroTexts[i] = ini.Read("TX", $"Macro{i + 1}", s.TxMacroTexts[i]);
            s.TxMacroColors[i] = Tx.MacroColors.Normalize(ini.Read("TX", $"Color{i + 1}", ""));
            s.ContestMacroNames[i] = ini.Read("CONTEST", $"Name{i + 1}", s.ContestMacroNames[i]);
            s.ContestMacroTexts[i] = ini.Read("CONTEST", $"Macro{i + 1}", s.ContestMacroTexts[i]);
            s.ContestMacroColors[i] = Tx.MacroColors.Normalize(ini.Read("CONTEST", $"Color{i + 1}", ""));
        }
        // ContestOn is still false here, so the live set is the normal set and is copied into the
        // normal store before SetContest runs.
        s.NormalMacroNames = s.TxMacroNames.ToArray();
        s.NormalMacroTexts = s.TxMacroTexts.ToArray();
        s.NormalMacroColors = s.TxMacroColors.ToArray();
        s.ContestRal = ini.ReadBool("CONTEST", "DalvoBex", s.ContestRal);
        s.ContestNoQrz = ini.ReadBool("CONTEST", "NoQrz", s.ContestNoQrz);
        s.ContestNoNet = ini.ReadBool("CONTEST", "NoNet", s.ContestNoNet);
        s.ContestCut = Math.Clamp(ini.ReadInt("CONTEST", "Cut", s.ContestCut), 0, 2);
        // The contest name shares the CONTEST section with the macro keys Name1..Name12; only the
        // numeric suffix keeps these keys apart.
        s.ContestName = ini.Read("CONTEST", "Name", s.ContestName);
        s.ContestSent = ini.Read("CONTEST", "Sent", s.ContestSent);
        // a Contest mode that was switched on via DalvoBex does not survive a
        // restart — only an explicit ON does
        var ralManaged = ini.ReadBool("CONTEST", "FromRal", false);
        // setter keeps the per-mode macro stores aligned with the loaded flag
        s.SetContest(ini.ReadBool("CONTEST", "On", false) && !ralManaged);
        return s;
    }

    /// <summary>
    /// Writes every property under the same section and key names that Load reads. Several keys
    /// differ from their property names: UI Places, LOG TextLog, Adif and Udp, SPOTS KeepHours, QRZ
    /// Password and HELP Helpers. A rename on one side must therefore be made on the other. Values
    /// are written as held, without Load's clamps; only macro colors are normalized here. The
    /// method ends with Save on the same IniFile.
    /// </summary>
    public void Save()
    {
        var ini = _ini;
        ini.Write("AUDIO", "Device", AudioDevice);
        ini.Write("AUDIO", "Channel", AudioChannel.ToString());
        ini.Write("AUDIO", "WideToneHz", WideToneHz);
        ini.Write("AUDIO", "WideFilterHz", WideFilterHz);
        ini.Write("AUDIO", "AutoStationFilter", AutoStationFilter);
        ini.Write("AUDIO", "MonitorVolume", MonitorVolume);
        ini.Write("AUDIO", "MonitorMuted", MonitorMuted);
        ini.Write("AUDIO", "MonitorFiltered", MonitorFiltered);
        ini.Write("AUDIO", "AutoStartLive", AutoStartLive);
        ini.Write("DECODER", "WindowS", WindowS);
        ini.Write("DECODER", "CommitDelayS", CommitDelayS);
        // Always writes the marker that switches off Load's 8 s to 3 s rewrite for this file.
        ini.Write("DECODER", "CommitDelay3", true);
        ini.Write("DECODER", "UpdateIntervalS", UpdateIntervalS);
        ini.Write("DECODER", "NetThreads", NetThreads);
        ini.Write("DECODER", "Model", Model.ToString());
        ini.Write("DECODER", "Accel", Accel.ToString());
        ini.Write("DECODER", "HwProfile", HwProfile);
        ini.Write("DECODER", "GpuBlocked", GpuBlocked);
        ini.Write("DECODER", "GpuBlockedSig", GpuBlockedSig);
        ini.Write("DECODER", "GpuUnusableSig", GpuUnusableSig);
        ini.Write("DECODER", "MeasureUnfinished", MeasureUnfinished);
        ini.Write("DECODER", "MeasureUnfinishedSig", MeasureUnfinishedSig);
        ini.Write("DECODER", "MultiMode", MultiMode);
        ini.Write("DECODER", "MultiMax", MultiMax);
        ini.Write("DECODER", "MachineMode", MachineMode);
        ini.Write("DECODER", "MachineButton", MachineButton);
        ini.Write("UI", "Language", Language);
        ini.Write("UI", "Theme", Theme);
        ini.Write("UI", "FontSize", FontSize);
        ini.Write("UI", "Waterfall", Waterfall.ToString());
        ini.Write("UI", "ShowKeyStrip", ShowKeyStrip);
        ini.Write("UI", "AbbrevTips", AbbrevTips);
        ini.Write("UI", "ProvisionalGrey", ProvisionalGrey);
        ini.Write("UI", "LegendHelp", LegendHelp);
        ini.Write("UI", "ShowSenders", ShowSenders);
        ini.Write("UI", "CompactView", CompactView);
        ini.Write("UI", "ShowTooltips", ShowTooltips);
        ini.Write("UI", "ShowQsoPanel", ShowQsoPanel);
        ini.Write("UI", "UncertainBelow", UncertainBelow);
        ini.Write("UI", "HideBelow", HideBelow);
        // Always true after Load, so this write ends the HideBelow migration for this file.
        ini.Write("UI", "HideDefault2", HideDefault2);
        ini.Write("UI", "AboutShown", AboutShown);
        ini.Write("UI", "HintMultiNever", HintMultiNever);
        ini.Write("UI", "HintSlowHwNever", HintSlowHwNever);
        ini.Write("UI", "AnalysisMap", AnalysisMap);
        ini.Write("UI", "HwCrashNoAsk", HwCrashNoAsk);
        ini.Write("UI", "MultiLayout", MultiLayout);
        ini.Write("UI", "Places", WinPlaces);
        ini.Write("UI", "OpenWindows", OpenWindows);
        ini.Write("UI", "RecentFiles", RecentFiles);
        ini.Write("UI", "WinScreen", WinScreen);
        ini.Write("UI", "WizardShown", WizardShown);
        ini.Write("UI", "Starts", Starts);
        ini.Write("TXTEST", "Day", TxTestDay);
        ini.Write("TXTEST", "Count", TxTestCount);
        ini.Write("TXTEST", "Used", TxTestUsed);
        ini.Write("TXTEST", "Show", TxTestShow);
        ini.Write("TXTEST", "Kiwi", TxTestKiwi);
        ini.Write("TXTEST", "KiwiHosts", TxTestKiwiHosts);
        ini.Write("TXTEST", "KiwiCount", TxTestKiwiCount);
        ini.Write("TXTEST", "KiwiSkip", TxTestKiwiSkip);
        ini.Write("UPD", "LastCheckUtc", UpdLastCheckUtc);
        ini.Write("UPD", "Latest", UpdLatest);
        ini.Write("UPD", "Url", UpdUrl);
        ini.Write("UI", "WinX", WinX);
        ini.Write("UI", "WinY", WinY);
        ini.Write("UI", "WinW", WinW);
        ini.Write("UI", "WinH", WinH);
        ini.Write("UI", "WinMax", WinMax);
        ini.Write("UI", "WfHeight", WfHeight);
        ini.Write("UI", "RightWidth", RightWidth);
        ini.Write("UI", "DebugLog", DebugLog);
        ini.Write("RIG", "Enabled", RigEnabled);
        ini.Write("RIG", "Host", RigHost);
        ini.Write("RIG", "Port", RigPort);
        ini.Write("RIG", "TuneEnabled", TuneEnabled);
        ini.Write("RIG", "BandLastHz", BandLastHz);
        ini.Write("RIG", "Backend", RigBackend.ToString());
        ini.Write("RIG", "OmniRigNo", OmniRigNo);
        ini.Write("RIG", "CwPitchHz", CwPitchHz);
        ini.Write("LOG", "TextLog", TextLogEnabled);
        ini.Write("LOG", "TextLogFolder", TextLogFolder);
        ini.Write("LOG", "AdifFile", AdifFile);
        ini.Write("LOG", "Adif", AdifEnabled);
        ini.Write("LOG", "Udp", UdpEnabled);
        ini.Write("LOG", "UdpHost", UdpHost);
        ini.Write("LOG", "UdpPort", UdpPort);
        ini.Write("LOG", "RecordingsFolder", RecordingsFolder);
        ini.Write("LOG", "SaveKind", SaveKind);
        ini.Write("LOG", "SaveText", SaveText);
        ini.Write("LOG", "SaveAudio", SaveAudio);
        ini.Write("LOG", "SaveRangeMin", SaveRangeMin);
        ini.Write("LOG", "RecordingsConsent", RecordingsConsent);
        ini.Write("HELP", "OptOut", HelpOptOut);
        ini.Write("HELP", "Thanks", HelpThanks);
        ini.Write("HELP", "Name", HelpName);
        ini.Write("HELP", "Helpers", HelpersCache);
        ini.Write("HELP", "Install", HelpInstall);
        ini.Write("HELP", "Tx", HelpTx);
        ini.Write("HELP", "Tester", HelpTester);
        ini.Write("HELP", "Closed", HelpClosed);
        ini.Write("HELP", "Hidden", HelpHidden);
        ini.Write("HELP", "RequestUtc", HelpRequestUtc);
        ini.Write("HELP", "ContactUrl", HelpContactUrl);
        ini.Write("HELP", "HelpersUrl", HelpersUrl);
        ini.Write("HELP", "AuthorUrl", HelpAuthorUrl);
        ini.Write("HELP", "CoffeeNever", CoffeeNever);
        ini.Write("HELP", "CoffeeUtc", CoffeeUtc);
        ini.Write("HELP", "CoffeeSessions", CoffeeSessions);
        ini.Write("QSO", "MyCall", MyCall);
        ini.Write("QSO", "MyGrid", MyGrid);
        ini.Write("QSO", "AdifQrz", AdifQrz);
        ini.Write("SPOTS", "Enabled", SpotsEnabled);
        ini.Write("SPOTS", "Sources", SpotSources);
        ini.Write("SPOTS", "EveryMin", SpotsEveryMin);
        ini.Write("SPOTS", "KeepHours", SpotsKeepH);
        ini.Write("QRZ", "Enabled", QrzEnabled);
        ini.Write("QRZ", "User", QrzUser);
        ini.Write("QRZ", "Password", QrzPasswordProtected);
        ini.Write("QRZ", "DailyMax", QrzDailyMax);
        ini.Write("QRZ", "FlagsUrl", QrzFlagsUrl);
        // Writes at most LogTargetSlots entries; if LogTargets holds fewer, this call writes no
        // higher TargetN keys.
        for (int i = 0; i < LogTargets.Count && i < LogTargetSlots; i++)
            ini.Write("LOG", $"Target{i + 1}", LogTargets[i].Serialize());
        ini.Write("TX", "Show", TxShow);
        ini.Write("TX", "MacroListOnTx", TxMacroListOnTx);
        ini.Write("TX", "ShowFKeys", TxShowFKeys);
        ini.Write("Deep", "Ai", DeepAi);
        ini.Write("Deep", "AiPath", DeepAiPath);
        ini.Write("Deep", "AiAsked", DeepAiAsked);
        ini.Write("TX", "Backend", TxBackend.ToString());
        ini.Write("TX", "Port", TxPort);
        ini.Write("TX", "WkPort", TxWkPort);
        ini.Write("TX", "KeyLine", TxKeyLine.ToString());
        ini.Write("TX", "PttLine", TxPttLine.ToString());
        ini.Write("TX", "LeadMs", TxLeadMs);
        ini.Write("TX", "TailMs", TxTailMs);
        ini.Write("TX", "Wpm", TxWpm);
        ini.Write("TX", "HandOn", TxHandOn);
        ini.Write("TX", "HandPct", TxHandPct);
        ini.Write("TX", "WkOwn", TxWkOwn);
        ini.Write("TX", "MaxS", TxMaxS);
        ini.Write("TX", "Sidetone", TxSidetone);
        ini.Write("TX", "Live", TxLive);
        ini.Write("TX", "LiveChars", TxLiveChars);
        ini.Write("TX", "AirCheck", TxAirCheck);
        ini.Write("TX", "MyName", TxMyName);
        ini.Write("TX", "MyQth", TxMyQth);
        ini.Write("TX", "MyRig", TxMyRig);
        ini.Write("TX", "MyAntenna", TxMyAntenna);
        ini.Write("TX", "MyPower", TxMyPower);
        ini.Write("TX", "MyCountry", TxMyCountry);
        ini.Write("TX", "MyAddInfo", TxMyAddInfo);
        // both per-mode sets, always (live state folds into its own)
        SyncMacroStores();
        // The TX section always receives the normal store and the CONTEST section the contest
        // store, whichever mode is live. This matches the way Load reads them back.
        for (int i = 0; i < Tx.TxMacros.Count; i++)
        {
            ini.Write("TX", $"Name{i + 1}", NormalMacroNames[i]);
            ini.Write("TX", $"Macro{i + 1}", NormalMacroTexts[i]);
            ini.Write("CONTEST", $"Name{i + 1}", ContestMacroNames[i]);
            ini.Write("CONTEST", $"Macro{i + 1}", ContestMacroTexts[i]);
            // normalized again at the write so a bad caller cant plant one
            ini.Write("TX", $"Color{i + 1}", Tx.MacroColors.Normalize(NormalMacroColors[i]));
            ini.Write("CONTEST", $"Color{i + 1}", Tx.MacroColors.Normalize(ContestMacroColors[i]));
        }
        ini.Write("TX", "BigMacros", TxBigMacros);
        // On and FromRal together decide the mode at the next Load. FromRal is true only when
        // ContestOn and ContestFromRal are both set, and a true FromRal makes Load start in normal
        // mode.
        ini.Write("CONTEST", "On", ContestOn);
        ini.Write("CONTEST", "FromRal", ContestOn && ContestFromRal);
        ini.Write("CONTEST", "DalvoBex", ContestRal);
        ini.Write("CONTEST", "NoQrz", ContestNoQrz);
        ini.Write("CONTEST", "NoNet", ContestNoNet);
        ini.Write("CONTEST", "Cut", ContestCut);
        ini.Write("CONTEST", "Name", ContestName);
        ini.Write("CONTEST", "Sent", ContestSent);
        ini.Save();
    }

    /// <summary>Resolve a settings path the user typed: absolute paths win,
    /// relative ones anchor to the given base folder.</summary>
    public static string Resolve(string baseDir, string path) =>
        Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path);
}
