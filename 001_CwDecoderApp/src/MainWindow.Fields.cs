/*
 * The main window's shared state: the constants and fields that its partial files read and write.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CwDecoder.App.Audio;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Audio;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow
{
    private const string Sect = "MainWindow";
    /// <summary>Odległość tonów (Hz), przy której to już inna stacja albo wyraźne przestrojenie.</summary>
    private const double TuneBigHz = 40;
    /// <summary>Szerokości kolumn: lewa część i prawy panel QSO.</summary>
    private const double LeftMin = 400, RightMin = 240, RightMax = 420;
    /// <summary>Najmniejsza szerokość okna bez panelu QSO i z nim.</summary>
    private const double WinMinNarrow = 560, WinMinWide = 820;
    /// <summary>Górna granica widma (Hz).</summary>
    private const double SpecHz = 3000;
    /// <summary>Miejsce na ikony strojenia; ta sama liczba to też dolna granica tonu (Hz).</summary>
    private const double TuneIconsW = 150;
    /// <summary>Ostatnią literę pisaną na żywo program wstrzymuje tyle sekund (może zaraz przyjść następna).</summary>
    private const double LiveLazyS = 1.0;
    /// <summary>Co ile dni pasek wsparcia; to samo 10 to dziesiąty percentyl.</summary>
    private const int CoffeeEveryDays = 10;
    /// <summary>Ile słów liczy sesję.</summary>
    private const int CoffeeMinWords = 30;
    /// <summary>Wiersze widma na sekundę; ta sama liczba to krok oczekiwania (ms) i długość linii na żywo.</summary>
    private const int LiveLineMax = 50;
    /// <summary>Początek notatki z nadanym tekstem.</summary>
    private const string TxNote = "TX: ";
    private const string DalvoBexName = "DalvoBex";
    /// <summary>Ikony modelu: błyskawica (karta graficzna) i układ scalony (procesor).</summary>
    private const string Bolt = "M9,1 L3,9 H7 L6,15 L13,6 H9 Z";
    private const string Chip = "M4,4 H12 V12 H4 Z M6,1 V4 M10,1 V4 M6,12 V15 M10,12 V15 M1,6 H4 M1,10 H4 M12,6 H15 M12,10 H15";

    internal static MainWindow? Instance =>
        (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;

    // Dekodowanie
    private DecoderEngine? _engine;
    private FileSess? _fsn;
    private Task<ModelChoice>? _modelTask;
    private static Task<HardwareProfile>? _measureRun;
    private Task? _preload;
    private Pipeline? _livePipe, _filePipe, _ekoRoot;
    private FileReplaySource? _replay;
    private FileDecodeJob? _job;
    private Prediction? _filePred;
    private RecordingFilter.Result? _fileBand, _liveBand;
    private ProgramFilter? _bp, _fileBp;
    private CwBandpass? _monBp;
    private InputLevel? _inLevel;
    private ChannelPicker? _picker;
    private Spectrum? _spec;
    private AudioRing? _ring;
    private int _ringFs;
    private SampleBuffer? _sampleBuf;
    private MultiCaps? _caps;
    private string? _capsSrc;
    private Corrector? _corrector;
    private List<TLine>? _fileLines;
    private (bool, double?, int) _fileMachine;
    private CancellationTokenSource? _fileCts;
    private TaskCompletionSource? _fileDone;
    private long _samplesIn, _droppedSeen;
    private double _listenHz, _planNow, _lastBin;
    private double? _selHz, _viewUser;
    private int _openGen, _ekoGen, _multiTicks, _lastSkipped, _renderedLines;
    private bool _softOn, _autoSel, _classicAuto, _fastMainFilter, _ekoLoading, _remeasure, _silent, _bandBusy,
        _starting, _startSet, _startManual, _startRunning, _startFilling, _devLoading, _devWired, _multiShown,
        _slowHwShown, _hwCrashShowing, _renderPending, _chipsAll;
    private Gloss? _startGloss;

    // Odsłuch i nagrywanie
    private AudioMonitor? _monitor;
    private SessionRecorder? _rec, _recDone;
    private double _recCarryS;
    private bool _recResume, _recResumeStart, _sessionCounted;
    private string? _lastRecBase, _sessionAudio, _savedPath;
    private StreamWriter? _log;

    // Radio
    private RigStatus? _rig;
    private static IRigSource? _rigSrc;
    private double? _rigPitch, _tuneStuckHz;
    private int _rigMiss;
    private bool _rigBusy, _lcdBusy, _tuning, _cmdBusy;

    // Nadawanie
    private ICwKeyer? _keyer;
    private TxSidetone? _sidetone;
    private TxEvent? _txCur;
    private TxBackend _txBackendSeen;
    private (string Label, Func<string?> Do)? _txFix;
    private Func<string?>? _txFixDo;
    /// <summary>Dodatkowy odbiorca zdarzeń klucza (wciśnięty / puszczony).</summary>
    private Action<bool>? _txKeyTap;
    private int _txGen, _livePos, _lockSent;
    private DispatcherTimer? _txLockTimer;
    private DateTime? _txLockBeat, _txLockIdle, _liveBurstAt;
    private DateTime _tapeSendAt, _tapeStartUtc, _liveSwallowUntil;
    private volatile bool _liveMore;
    private bool _tapeRun, _tapeHold, _tapeSending, _tapeSetting, _tapeEscClear, _liveSending, _liveSetting, _liveHold,
        _liveClearWhenDone, _txPreparing, _txCancelPrep, _txErrShown, _txNoAir, _txMuted, _txLockSent, _txHostHooked,
        _txTestRunning, _serialSeen;
    private Window? _macroList, _phrases;
    private TextBlock? _macroErr, _macroTx;

    // QSO, log, spoty
    private QsoQueue? _qsoQueue;
    private CancellationTokenSource? _queueQrzCts;
    private (string, QrzRecord)? _qrzRec;
    private int _qsoLine;
    private double _loggedOffset;
    private bool _filling, _contestFilling, _repeatFilled, _qsoLogging, _queueBusy, _saveAnyway;

    // Okno, tekst, podpowiedzi
    private Lg _lg;
    private int _lgOps;
    private Flyout? _editFly;
    private TaskCompletionSource? _editClosed;
    private DispatcherTimer? _blinkTimer;
    private DateTime _blinkAboutUntil, _blinkHelpUntil;
    private bool _blinkAbout, _blinkHelp, _blinkPhase, _helpAsked, _updTipShown, _closing, _windowOpened,
        _compactHooked, _barWatch, _wrapWatch, _widthDrag;
    /// <summary>--analyze-shot: zamknięcie okna analizy kończy program (raz).</summary>
    private bool _exitOnClose = true;
    private object? _helpTip;
    private string? _mainNote, _mainHeadKey;
    private double _mainNoteAt, _barBlockBelow, _bottomNeed, _radioBarW, _toolbarMin;
}

/// <summary>Tekst do schowka okna głównego.</summary>
internal static class Copied
{
    public static async Task Copy(string text)
    {
        if (MainWindow.Instance?.Clipboard is { } cb) await cb.SetTextAsync(text);
    }
}
