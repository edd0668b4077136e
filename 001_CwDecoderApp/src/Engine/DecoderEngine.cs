/*
 * Runs a live Morse decoding pipeline on three threads. The audio source callback only counts
 * incoming chunks and queues them. An audio thread applies muting and preprocessing. A decoder
 * thread feeds each chunk to the main decoder, the channel splitter and a ring buffer for rhythm
 * reading. Only the decoder thread touches the decoder objects, so plan changes, tone locks, model
 * swaps and the switch to the classic decoder are requested through volatile fields and applied
 * there; the last two wait for a quiet moment on the listened stream. Results reach callers
 * through events, and each update carries a health and audio-loss assessment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CwDecoder.Core;
using CwDecoder.Core.Classic;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;
using static CwDecoder.Core.Stage2;

namespace CwDecoder.App.Engine;

/// <summary>
/// Live pipeline runner: takes audio from a source, runs the decoder on
/// a worker thread, and fires UI callbacks. The UI thread stays free.
/// </summary>
public sealed class DecoderEngine : IDisposable
{
    /// <summary>
    /// Current model, replaced only on the decoder thread once a swap has been requested.
    /// </summary>
    Pipeline _pipe;
    /// <summary>
    /// Pending model swap, written by SwapPipeline from any thread and cleared by the decoder
    /// thread after it is applied.
    /// </summary>
    volatile Pipeline? _swapTo;
    /// <summary>
    /// Added to by the audio thread and subtracted by the decoder thread, hence Interlocked; more
    /// than one second of samples (fs) counts as a backlog.
    /// </summary>
    long _queuedN;          // queued samples; a backlog widens the processing window
    bool _tooSlowSent;
    /// <summary>
    /// Splits the stream into parallel channels; created anew on each Start.
    /// </summary>
    MultiLive? _multi;
    /// <summary>
    /// Requested channel plan; null means a single stream.
    /// </summary>
    volatile IReadOnlyList<Channel>? _plan;
    /// <summary>
    /// Plan last pushed to the splitter, compared by reference, so handing over a new list object
    /// reapplies it even with equal contents.
    /// </summary>
    IReadOnlyList<Channel>? _applied;
    /// <summary>
    /// True while slot 1 exists, meaning the listened text comes from the splitter rather than from
    /// _live.
    /// </summary>
    bool _multiOn;
    /// <summary>
    /// Absolute stream time up to which the main text is final; a channel split starts feeding from
    /// here so no audio is decoded twice or skipped.
    /// </summary>
    double _mainReadAbs;              // main stream consumed (stream time)
    /// <summary>
    /// Per-slot model factory; a null result or null factory falls back to _pipe, and a model swap
    /// clears it.
    /// </summary>
    public volatile Func<int, Pipeline>? SlotModel;  // pipeline model per decode slot
    public event Action? TooSlow;
    /// <summary>
    /// Sums the skipped-quiet counts of the main decoder and every split channel.
    /// </summary>
    public int SkippedQuiet => (_live?.SkippedQuiet ?? 0)
                               + (_multi?.Channels.Sum(c => c.Live.SkippedQuiet) ?? 0);
    public Pipeline Pipe => _pipe;

    public event Action<MultiLive.Ch, LiveState>? ChannelUpdated;  // text of slot > 1
    public event Action<MultiLive.Ch, LiveState>? ChannelClosed;   // slot over (final)
    /// <summary>
    /// An empty list is normalised to null, so an empty plan means the same as no split.
    /// </summary>
    public void SetPlan(IReadOnlyList<Channel>? plan)              // plan takes effect on the decoder thread
        => _plan = plan is { Count: > 0 } ? plan : null;
    public IReadOnlyCollection<MultiLive.Ch> MultiChannels => _multi?.Channels ?? Array.Empty<MultiLive.Ch>();
    /// <summary>
    /// Stream time as counted by the splitter; 0 before Start.
    /// </summary>
    public double Now => _multi?.Now ?? 0;
    public bool Classic { get; set; }
    /// <summary>
    /// Set from any thread and consumed by the decoder loop once the stream is quiet.
    /// </summary>
    volatile bool _toClassic;
    /// <summary>Switch to noise-resistant tactics — at the next pause, no loss.</summary>
    public void SwitchToClassic() => _toClassic = true;

    /// <summary>
    /// Optional transform of each chunk, run on the audio thread; its output goes to the main
    /// decoder, while split channels get the untransformed chunk.
    /// </summary>
    public volatile Func<float[], float[]>? Preprocess;
    /// <summary>
    /// Read once per chunk, right after preprocessing, and carried with that chunk to the decoder
    /// as its tone offset.
    /// </summary>
    public volatile Func<double>? ToneOffset;
    public volatile Func<double, bool>? KeepTone;
    public volatile float FixedToneHz;
    public volatile bool Mute;
    public volatile bool MachineMode;

    // Tone lock: KeepTone for the neural decoder, FixedToneHz for the classic one.
    void ApplyLock()
    {
        // Reads the volatile field once so both assignments below use the same value. This runs on
        // every decoder loop pass, so a new lock also reaches a freshly created decoder.
        var f = FixedToneHz;
        if (_live is LiveDecoder ld) ld.KeepTone = KeepTone;
        else if (_live is ClassicLive c)
        {
            // The fixed tone is moved into the frame of the current tone offset: with 700 Hz fixed
            // and a 100 Hz offset, the classic decoder is held at 600 Hz. 0 or less releases the
            // lock.
            c.Tone = f > 0 ? f - c.ToneOffsetHz : null;
            c.SilenceGate = f > 0 ? 0.3 : 0;   // on a frozen tone, apply a gate
        }
    }

    /// <summary>
    /// Builds the main-stream decoder for the current mode. The neural decoder uses the current
    /// model, window and commit delay; the classic decoder uses only the window.
    /// </summary>
    ILiveReader NewLive(int fs)
    {
        if (!Classic) return new LiveDecoder(_pipe, fs, _window, _delay);
        return new ClassicLive(fs, _window, 2.5, 2, true);
    }

    readonly double _baseInterval, _window, _delay;
    /// <summary>
    /// Starts at the base interval and grows by 1 s steps up to 3 s under load (see Assess).
    /// </summary>
    double _interval;                 // current analysis interval (s), readjusts to health
    /// <summary>
    /// Total samples delivered by the capture callback, read by LostPct for the loss estimate.
    /// </summary>
    long _received;
    const double LostWindowS = 30;    // window for "discarded %"
    /// <summary>
    /// Longest gap between capture callbacks since the last loss log line, reset each time it is
    /// logged.
    /// </summary>
    double _maxGapMs; readonly Stopwatch _cbGap = new();
    Stopwatch _lostLog = new();       // thins out the audio loss log lines
    public event Action<LiveState, EngineStats>? Updated;
    public event Action? MainClosed;  // main stream over — multiplex slot 1 may appear
    public event Action<string?>? SourceStopped;   // chain break: why
    public event Action<float[], int>? RawSamples;
    /// <summary>
    /// Reason given by the source when it stopped, passed on by SourceStopped.
    /// </summary>
    volatile string? _stopWhy;
    /// <summary>
    /// Set by the audio thread on the end-of-stream marker; the decoder loop then flushes instead
    /// of updating.
    /// </summary>
    volatile bool _finalRequested;
    /// <summary>
    /// Tells the next ApplyPlan that a model swap happened while split, so the new channels start
    /// from the current time instead of replaying from 0.
    /// </summary>
    bool _modelSwapped;
    ILiveReader? _live;
    Thread? _thread;
    volatile bool _stop;

    public bool Running => _thread is not null;

    /// <summary>
    /// Only the neural decoder supports shifting station tones; for the classic decoder this does
    /// nothing.
    /// </summary>
    public void ShiftStationTones(double dHz)
    {
        if (_live is LiveDecoder ld) ld.ShiftStationTones(dHz);
    }

    /// <summary>Last prediction of the listened stream (slot 1 when split), in stream time.</summary>
    public (Prediction, double)? LastPrediction
    {
        get
        {
            // When split, slot 1 is the listened stream; its window-local time is moved to stream
            // time by adding the channel's start.
            if (_multiOn && _multi?.Channels.FirstOrDefault(c => c.Def.Slot == 1) is { } ch)
                return ch.Live.LastPrediction is { } lp ? (lp.Item1, lp.Item2 + ch.StartAbs) : null;
            return _live?.LastPrediction;
        }
    }

    public double TooSlowAfterS { get; set; } = 120;
    public double OtherIntervalS { get; set; } = 3;

    public DecoderEngine(Pipeline pipe, double windowS, double commitDelayS, double intervalS)
    {
        _pipe = pipe;
        _window = windowS; _delay = commitDelayS;
        // The interval never drops below 0.5 s, so a requested 0.2 s runs at 0.5 s; the base value
        // is also the floor Assess returns to.
        _baseInterval = _interval = Math.Max(0.5, intervalS);
    }

    IAudioSource? _source;
    Thread? _audio;
    /// <summary>
    /// Chunks ready for the decoder: the processed samples, the tone offset read with them, and the
    /// muted but otherwise untransformed samples for the split channels.
    /// </summary>
    readonly ConcurrentQueue<(float[] Dsp, double Tone, float[] Raw)> _queue = new();
    readonly AutoResetEvent _wake = new(false);       // decoder (grouped analysis)
    readonly ConcurrentQueue<float[]?> _in = new();   // incoming audio — its own thread
    readonly AutoResetEvent _inWake = new(false);     //   picks it up fast (callback stays free)
    Stopwatch _clock = new();
    /// <summary>
    /// Time and total received count pairs, sampled on each assessment, covering about the last
    /// LostWindowS seconds.
    /// </summary>
    readonly Queue<(double T, long N)> _lostHist = new();
    public double RepeatIntervalS { get; set; } = 10; // transcription repeats: frozen copy
    Stopwatch _repClock = new();
    public double MachineIntervalS { get; set; } = 10; // rhythm reading: ring copy → small model
    public double MachineWindowS { get; set; } = 60;  //   length of undecoded audio kept for it
    public event Action<CwDecoder.Core.TimingLock.Result>? MachineRead;
    /// <summary>
    /// Chunks of the main stream, trimmed from the front to keep about MachineWindowS seconds;
    /// touched only on the decoder thread.
    /// </summary>
    readonly LinkedList<float[]> _ring = new();       // recent undecoded samples (main stream)
    long _ringLen;
    Stopwatch _machineClock = new();
    /// <summary>
    /// Each background job runs alone; a new one is refused while its flag is still set.
    /// </summary>
    volatile bool _repBusy, _machineBusy;
    readonly Dictionary<int, List<double>> _mcost = new();  // DEBUG — measure, don't guess
    Stopwatch _mcostLog = new();
    public event Action<List<RepeatCandidate>, double>? RepeatsFound;

    public void Start(IAudioSource source)
    {
        // Stop detaches and disposes any previous source and joins the old threads before the
        // shared state below is reset.
        Stop();
        _source = source;
        _live = NewLive(source.SampleRate);
        _multi?.Dispose();
        int fs0 = source.SampleRate;
        // model per slot — the factory decides, else the main one
        _multi = new MultiLive(fs0, slot => SlotModel?.Invoke(slot) ?? _pipe, _window, _delay,
            () => _interval, OtherIntervalS, () => _interval > _baseInterval || Interlocked.Read(ref _queuedN) > fs0, () => { _wake.Set(); });
        _applied = null; _multiOn = false; _mainReadAbs = 0;
        _interval = _baseInterval;
        _received = 0; _clock = new();
        _lostHist.Clear();
        _maxGapMs = 0;
        _lostLog = new();
        _cbGap.Reset();
        _repClock = new();
        _machineClock = new();
        _ring.Clear(); _ringLen = 0;
        while (_queue.TryDequeue(out _)) { }
        _queuedN = 0; _overSince.Reset(); _tooSlowSent = false;
        _swapTo = null;
        while (_in.TryDequeue(out _)) { }
        // The handlers are attached and both threads started before the source is started, so the
        // first chunk finds empty queues and running consumers.
        source.Samples += OnSamples;
        source.Stopped += OnStopped;
        _stop = false;
        _thread = new Thread(Run) { IsBackground = true, Name = "dekoder", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
        // preprocessing is on its own thread — the callback never waits for DSP
        _audio = new Thread(AudioRun) { IsBackground = true, Name = "obróbka dźwięku", Priority = ThreadPriority.AboveNormal };
        _audio.Start();
        source.Start();
    }

    /// <summary>
    /// Runs on the capture callback. It only counts, records callback gaps and queues the chunk, so
    /// audio capture never waits on processing.
    /// </summary>
    void OnSamples(float[] x)
    {
        // The first chunk starts the loss clock; later chunks update the longest gap since the
        // previous callback.
        if (!_clock.IsRunning) _clock.Start();
        else _maxGapMs = Math.Max(_maxGapMs, _cbGap.Elapsed.TotalMilliseconds);
        _cbGap.Restart();
        Interlocked.Add(ref _received, x.Length);
        _in.Enqueue(x); _inWake.Set();      // callback ends there — no DSP
    }

    void OnStopped(string? why)
    {
        _stopWhy = why;
        // A null chunk behind all pending audio makes the end arrive after the last real samples.
        _in.Enqueue(null); _inWake.Set();   // end-of-stream marker through the same door
    }

    /// <summary>
    /// Runs on the audio thread. The 50 ms wait bounds how long a stop request goes unnoticed even
    /// without a wake signal.
    /// </summary>
    void AudioRun()
    {
        while (!_stop)
        {
            _inWake.WaitOne(50);
            while (!_stop && _in.TryDequeue(out var x))
            {
                // End of stream stops the loss clock so no loss is charged afterwards, and asks
                // the decoder loop for a final flush.
                if (x is null) { _clock.Stop(); _finalRequested = true; _wake.Set(); continue; }
                try
                {
                    RawSamples?.Invoke(x, _source?.SampleRate ?? 8000);
                    // Muting swaps in a zero buffer of the same length, so stream time keeps
                    // advancing while no tone reaches the decoder.
                    var dsp = Mute ? new float[x.Length] : x;
                    var pre = Preprocess;
                    (float[] Dsp, double Tone, float[] Raw) item = pre is null ? (dsp, 0.0, dsp)
                        : (pre(dsp), ToneOffset?.Invoke() ?? 0, dsp);
                    _queue.Enqueue(item);
                    // Counted only after enqueueing, so the decoder's matching subtraction never
                    // races ahead of it by more than one chunk.
                    Interlocked.Add(ref _queuedN, item.Dsp.Length);
                }
                catch (Exception ex) { AppLog.Add("nasłuch", "obróbka dźwięku: " + ex.Message); }
                // Wakes the decoder after every chunk, including a failed one.
                _wake.Set();
            }
        }
    }

    /// <summary>
    /// Decoder thread loop. Each pass drains the queue, applies the plan and tone lock, handles a
    /// pending switch or swap at a quiet moment, and then either relays split-channel results or
    /// updates the main decoder once per analysis interval.
    /// </summary>
    void Run()
    {
        var sw = Stopwatch.StartNew();
        while (!_stop)
        {
            _wake.WaitOne(50);
            // preprocessing runs on the audio thread — decoder gets clean samples
            while (_queue.TryDequeue(out var item))
            {
                Interlocked.Add(ref _queuedN, -item.Dsp.Length);
                // The main decoder is always fed, even while split, so it holds current audio if
                // the split is dissolved.
                _live!.ToneOffsetHz = item.Tone;
                _live.Feed(item.Dsp);              // main stream: its own analysis window
                _multi!.Feed(item.Raw);            // side channels: every raw sample of this chunk
                KeepForMachine(item.Dsp);          // rhythm reading: undecoded head (main stream)
            }
            ApplyPlan();
            ApplyLock();
            bool final = _finalRequested;
            int fs = _source?.SampleRate ?? 8000;
            // The switch to the classic decoder waits for silence on the listened stream, so no
            // character is cut mid-tone, and never happens during the final flush.
            if (_toClassic && !final && Quiet())
            {
                _toClassic = false;
                try
                {
                    // When not split, the old decoder's pending text is flushed to the UI before
                    // it is replaced.
                    if (!_multiOn) Updated?.Invoke(_live!.Flush(), Assess(0)); // pending text out first
                    Classic = true;
                    _live = NewLive(fs);
                    // Clearing the applied plan makes ApplyPlan re-evaluate; in classic mode it
                    // resolves to no split.
                    _applied = null;
                    _modelSwapped = _multiOn;     // pending text was flushed — no model restart
                    _overSince.Reset();
                    _tooSlowSent = false; _interval = _baseInterval;
                }
                catch (Exception) { }             // stream over? — shutting down
                // Starts a new pass so the new decoder is used from its first update.
                continue;
            }
            // model swap at the same door — on a pause, not mid-word
            var swap = _swapTo;
            // Checked after the classic switch, so one pass never does both; a swap requested
            // during the switch waits for a later quiet pass.
            if (swap is not null && !final && Quiet())
            {
                var oldPipe = _pipe;
                try
                {
                    if (!_multiOn) Updated?.Invoke(_live!.Flush(), Assess(0)); // pending text out first
                    _pipe = swap;
                    _swapTo = null;
                    _live = NewLive(fs);
                    SlotModel = null;            // slot decoders reload on the new model as well
                    _applied = null;              // forces plan push
                    _modelSwapped = _multiOn;     // pending text was flushed — no model restart
                    _overSince.Reset();
                    _tooSlowSent = false; _interval = _baseInterval;
                }
                catch (Exception ex) { _pipe = oldPipe; AppLog.Add("model", "zmiana modelu: " + ex.Message); }   // language model missing etc.
                continue;
            }
            if (_multiOn)
            {
                // At end of stream every channel emits its last text before results are drained
                // and the loop ends.
                if (final) _multi!.FlushAll();    // last per-channel text before exit
                DrainMulti();
                if (final) { EndOfSource(); return; }
                // Per-channel analysis runs on the splitter's own thread, so this loop only relays
                // its results and keeps no timing of its own.
                continue;   // per-channel analysis runs on its own thread; no stats yet
            }
            DrainMulti();
            // Updates the main decoder at most once per interval, except for the final flush,
            // which runs at once.
            if (sw.Elapsed.TotalSeconds < _interval && !final) continue;
            sw.Restart();
            var rw = Stopwatch.StartNew();
            // Slow pacing or a backlog over one second asks the decoder to look at all buffered
            // audio.
            var problem = _interval > _baseInterval
                          || Interlocked.Read(ref _queuedN) > fs;      // backlog → see all audio
            LiveState state;
            try { state = final ? _live!.Flush() : _live!.Update(false, problem); }
            catch (Exception) { if (!final) continue; EndOfSource(); break; }   // stream over? — shutting down
            double decodeS = rw.Elapsed.TotalSeconds;
            Updated?.Invoke(state, Assess(decodeS));
            MaybeRepeats(final, _live, _pipe, 0);
            MaybeMachine();
            if (final) { EndOfSource(); return; }
        }
    }

    /// <summary>End of stream for the processing loop: clear the flag and
    /// notify the UI — it snapshots from the thread that owns the decoder, then shuts down.</summary>
    void EndOfSource()
    {
        _finalRequested = false;
        SourceStopped?.Invoke(_stopWhy);
    }

    /// <summary>
    /// Relays queued split-channel results. Slot 1 becomes the main text in stream time and can run
    /// repetition search and rhythm reading; other slots go to the per-channel events.
    /// </summary>
    void DrainMulti()
    {
        while (_multi!.Results.TryDequeue(out var res))
        {
            if (AppLog.DebugMode && !res.Final) LogMultiCost(res);
            try
            {
                if (res.Slot == 1)
                {
                    if (res.State.CommittedNewChars.Count > 0)   // main stream is at the end
                    {                                            // of the listened chunk
                        var last = res.State.CommittedNewChars[^1];
                        // Moves the final-text mark forward to the end of the last committed
                        // character in stream time; it never moves back.
                        _mainReadAbs = Math.Max(_mainReadAbs, last.T1 + res.Ch.StartAbs);
                    }
                    var st1 = Shift(res.State, res.Ch.StartAbs);
                    // last listened slot pays its word break here — slot decoders hold theirs
                    if (res.Final && _multi.Get(1) is null)
                        st1 = st1 with { CommittedNew = st1.CommittedNew + " " };
                    // A final result carries no analysis time, so Assess does not adjust the pace
                    // for it.
                    Updated?.Invoke(st1, Assess(res.Final ? 0 : res.DecodeS));
                    if (res.Final) MainClosed?.Invoke();
                    else            // main analysis is live — repetitions and rhythm reading
                    {
                        MaybeRepeats(false, res.Ch.Live, res.Ch.Pipe, res.Ch.StartAbs);
                        MaybeMachine();
                    }
                }
                else if (res.Final) ChannelClosed?.Invoke(res.Ch, res.State);
                else ChannelUpdated?.Invoke(res.Ch, res.State);
            }
            catch (Exception ex) { AppLog.Add("multi", $"wynik kanału {res.Slot}: " + ex.Message); }
        }
    }

    void ApplyPlan()
    {
        // The classic decoder ignores the plan and always runs a single stream.
        var cur = Classic ? null : _plan;   // noise-resistant tactics: always one stream
        if (ReferenceEquals(cur, _applied)) return;
        _applied = cur;
        try
        {
            if (!_multiOn && _live is { CommittedT: > 0 })   // handoff: text up to here is final
                _mainReadAbs = Math.Max(_mainReadAbs, _multi!.Now - (_live.Now - _live.CommittedT));
            // handoff: slot-1 decoder starts from the start of audio no one has decoded yet
            double feedFrom = !_multiOn ? _mainReadAbs : (_modelSwapped ? _multi!.Now : 0);
            _modelSwapped = false;   // single queue → old channels are closed before new results
            _multi!.SetChannels(cur ?? Array.Empty<Channel>(), feedFrom);
            // The split counts as on only if the new plan actually yields a slot 1.
            bool on = cur is not null && _multi.Get(1) is not null;
            if (!on && _multiOn)   // dissolved (otherwise): fresh plain decoder stream
                _live = NewLive(_source?.SampleRate ?? 8000);
            _multiOn = on;
        }
        catch (Exception ex) { AppLog.Add("multi", "podział kanałów: " + ex.Message); }
    }

    /// <summary>Main stream carries absolute stream time since start (channels bridge
    /// from there); the rest of the app speaks window-local time — correct view only.</summary>
    static LiveState Shift(LiveState st, double startAbs) => startAbs == 0 ? st : st with
    {
        CommittedNewChars = st.CommittedNewChars.Select(c => c with { T1 = c.T1 + startAbs }).ToList(),
        ProvisionalChars = st.ProvisionalChars.Select(c => c with { T1 = c.T1 + startAbs }).ToList()
    };

    /// <summary>DEBUG: median / max analysis time per slot over a 10 s window (one line).</summary>
    void LogMultiCost(MultiLive.Result r)
    {
        (_mcost.TryGetValue(r.Slot, out var l) ? l : _mcost[r.Slot] = new()).Add(r.DecodeS * 1000);
        if (!_mcostLog.IsRunning) _mcostLog.Start();
        if (_mcostLog.Elapsed.TotalSeconds < 10) return;
        _mcostLog.Restart();
        AppLog.Add("multi", $"analizy (10 s), co {_interval:0} s: " + string.Join(", ",
            _mcost.OrderBy(kv => kv.Key).Select(kv =>
            {
                var v = kv.Value.OrderBy(x => x).ToList();
                return $"kanał {kv.Key} {v[v.Count / 2]:0} ms (najdł. {v[^1]:0}, {v.Count}×)";
            })));
        _mcost.Clear();
    }

    /// <summary>Repetition candidates for the last prediction: non-final calls are
    /// throttled to <see cref="RepeatIntervalS"/>, the search runs on a background
    /// thread so the decoder loop keeps going.</summary>
    void MaybeRepeats(bool final, ILiveReader? live, Pipeline pipe, double startAbs)
    {
        // Does nothing when no one listens, a search is still running, or there is no prediction
        // yet.
        if (RepeatsFound is null || _repBusy || live?.LastPrediction is not { } lp) return;
        // A final call skips the throttle, so the last prediction is always searched unless a
        // search is still running.
        if (!final && _repClock.IsRunning && _repClock.Elapsed.TotalSeconds < RepeatIntervalS) return;
        // The throttle clock restarts before the thread starts, so the interval counts from
        // launch, not from completion.
        _repClock = Stopwatch.StartNew();
        _repBusy = true;
        // own thread: the decoder loop doesn't wait for it
        new Thread(() =>
        {
            // The prediction time is moved to stream time by adding the channel's start; the busy
            // flag is cleared even if the search throws.
            try { RepeatsFound?.Invoke(pipe.RepeatsOf(lp.Item1), lp.Item2 + startAbs); }
            catch (Exception) { }   // shutting down — callback meaningless
            finally { _repBusy = false; }
        }) { IsBackground = true, Name = "powtórzenia", Priority = ThreadPriority.Lowest }.Start();
    }

    /// <summary>Rhythm reading: keep recent undecoded samples in separate ring buffer.</summary>
    void KeepForMachine(float[] x)
    {
        int fs = _source?.SampleRate ?? 8000;
        _ring.AddLast(x); _ringLen += x.Length;
        // Whole chunks are dropped from the front only while the rest still exceeds the window, so
        // the ring holds at least MachineWindowS seconds once filled (480000 samples at 8000 Hz
        // and 60 s).
        while (_ringLen - _ring.First!.Value.Length > MachineWindowS * fs)
        { _ringLen -= _ring.First.Value.Length; _ring.RemoveFirst(); }
    }

    /// <summary>Rhythm reading: non-real-time pass over buffered undecoded
    /// samples on its own thread, at most every <see cref="MachineIntervalS"/>.</summary>
    void MaybeMachine()
    {
        int fs = _source?.SampleRate ?? 8000;
        // Runs only in machine mode on the neural decoder, with a listener, no job running, and at
        // least 20 s of audio buffered.
        if (!MachineMode || Classic || MachineRead is null || _machineBusy || _ringLen < 20 * fs) return;
        if (_machineClock.IsRunning && _machineClock.Elapsed.TotalSeconds < MachineIntervalS) return;
        _machineClock = Stopwatch.StartNew();
        var buf = new float[_ringLen];
        int o = 0;
        // The ring is copied into one array here on the decoder thread, so the background job
        // never touches the ring while it changes.
        foreach (var c in _ring) { c.CopyTo(buf, o); o += c.Length; }
        _machineBusy = true;
        new Thread(() =>
        {
            try { MachineRead?.Invoke(_pipe.MachineRead(Pipeline.To8k(buf, fs))); }
            catch (Exception) { }   // shutting down
            finally { _machineBusy = false; }
        }) { IsBackground = true, Name = "rytm", Priority = ThreadPriority.Lowest }.Start();
    }

    /// <summary>Model swap. Same door as the noise-resistant
    /// switch: changes hands on a pause, no text lost.</summary>
    public void SwapPipeline(Pipeline p) => _swapTo = p;

    /// <summary>True when the last key envelope samples of the listened stream
    /// (slot 1 when split into channels) carry no tone.</summary>
    bool Quiet()
    {
        // When split, uses slot 1's last envelope; before the first result, or with no decoder,
        // the tail is empty and counts as quiet.
        var tail = _multiOn ? _multi?.Get(1)?.Last?.KeyTail : _live?.LastKeyTail;
        tail ??= Array.Empty<float>();
        int n = Math.Min(1000, tail.Length);
        // Checks at most the last 1000 envelope samples; any value over 0.4 means a tone is
        // present.
        for (int i = tail.Length - n; i < tail.Length; i++) if (tail[i] > 0.4f) return false;
        return true;
    }

    /// <summary>
    /// Runs while each assessment in a row finds overload and is reset by any other result.
    /// </summary>
    readonly Stopwatch _overSince = new();

    /// <summary>Sound quality and analysis health: sound loss, analysis time vs
    /// interval — slow the pace when it gets heavy and warn in one sentence.
    /// <see cref="TooSlow"/> after <see cref="TooSlowAfterS"/> of Overloaded.</summary>
    EngineStats Assess(double decodeS)
    {
        int fs = _source?.SampleRate ?? 8000;
        // Replay from a file cannot lose samples, so its loss is always 0.
        double lost = _source is FileReplaySource ? 0 : LostPct(fs);
        var health = Health.Ok; string note = "";

        if (decodeS > 0.8 * _interval)        // analysis takes >80 % of its window
        {
            if (_interval < 3) { _interval = Math.Min(3, _interval + 1); health = Health.Busy; note = "sieć nie nadąża — rzadsza analiza"; }
            else { health = Health.Overloaded; note = "sieć przeciążona"; }
        }
        else if (decodeS < 0.3 * _interval && _interval > _baseInterval)
            _interval = Math.Max(_baseInterval, _interval - 1);
        // Any pace above the base shows at least as busy.
        if (_interval > _baseInterval && health == 0) { health = Health.Busy; note = $"analiza co {_interval:0} s"; }
        if (health == Health.Overloaded)
        { if (!_overSince.IsRunning) _overSince.Start(); }
        else _overSince.Reset();
        // Sent once per run, reset on Start or after a switch or swap.
        if (!_tooSlowSent && _overSince.IsRunning && _overSince.Elapsed.TotalSeconds >= TooSlowAfterS)
        { _tooSlowSent = true; TooSlow?.Invoke(); }

        // debug: audio loss summary at most every 10 s
        if (AppLog.DebugMode && _source is not FileReplaySource && lost <= 2
            && (!_lostLog.IsRunning || _lostLog.Elapsed.TotalSeconds > 10))
        {
            _lostLog = Stopwatch.StartNew();
            AppLog.Add("nasłuch", $"dźwięk: zgubione {lost:0.0}% w ostatnich {LostWindowS:0} s, " +
                       $"najdłuższa przerwa karty {_maxGapMs:0} ms");
            _maxGapMs = 0;
        }
        // sound lost: health warning, log line at most once a minute
        if (lost > 2)
        {
            // Audio loss over 2% overrides the pacing health and note.
            health = Health.Overloaded; note = $"gubione próbki audio ({lost:0}%)";
            if (!_lostLog.IsRunning || _lostLog.Elapsed.TotalSeconds > 60)
            {
                _lostLog = Stopwatch.StartNew();
                AppLog.Add("nasłuch", $"gubione próbki audio: {lost:0.0}% w ostatnich {LostWindowS:0} s, " +
                           $"najdłuższa przerwa karty {_maxGapMs:0} ms");
                _maxGapMs = 0;
            }
        }
        return new(decodeS, _interval, lost, health, note);
    }

    /// <summary>Last 30 s of tracking: ratio of samples the capture reported
    /// to elapsed time in a window (both from audio source chain).</summary>
    double LostPct(int fs)
    {
        long rx = Interlocked.Read(ref _received);
        // Before any audio arrives, nothing can be lost.
        if (rx == 0) return 0;
        double now = _clock.Elapsed.TotalSeconds;
        _lostHist.Enqueue((now, rx));
        while (_lostHist.Count > 1 && now - _lostHist.Peek().T > LostWindowS) _lostHist.Dequeue();
        double t0 = now <= LostWindowS ? 0 : _lostHist.Peek().T;
        long n0 = now <= LostWindowS ? 0 : _lostHist.Peek().N;
        double dt = now - t0;
        // Windows shorter than 5 s report 0; a surplus of samples is clamped to 0 rather than a
        // negative loss.
        return dt < 5 ? 0 : Math.Max(0, 1 - (rx - n0) / (dt * fs)) * 100;
    }

    public void Stop()
    {
        if (_source is not null)
        {
            // Handlers are removed before the source is stopped, so a late callback cannot queue
            // audio during shutdown.
            _source.Samples -= OnSamples;              // no events after stop
            _source.Stopped -= OnStopped;
            _source.Stop(); _source.Dispose(); _source = null;
        }
        _stop = true;
        // Both waits are released at once, so the threads see the stop flag without waiting out
        // their 50 ms timeout.
        _wake.Set(); _inWake.Set();
        // Each join waits at most 3 s; a thread still running after that is let go, as both are
        // background threads.
        _thread?.Join(3000); _thread = null;
        _audio?.Join(3000); _audio = null;
        _multi?.Dispose();
    }
    public void Dispose() => Stop();
}
