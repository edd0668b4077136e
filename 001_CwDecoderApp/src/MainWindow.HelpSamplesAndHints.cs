/*
 * Builds help-sample packages from the current session and drives the spot and callsign hints. The
 * plan's time segments are cut either from the live sample buffer or from the loaded file
 * resampled to 8 kHz, then joined, FLAC-encoded and zipped with a SampleInfo record and the
 * session text. The same audio parts feed tag estimation, and an automation path can mark words as
 * corrected, save a package and take a snapshot of the sample window. Timers refresh spots and
 * debounce online call lookups, and ApplyHintSettings rebuilds that state from the settings. Spots
 * are only used with live radio input, never while a file session is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs synchronously and can throw OperationCanceledException through ct, so callers run it on
    /// a worker with Task.Run. It returns the zipped bytes together with the SampleInfo written
    /// into them.
    /// </summary>
    internal (byte[] Data, SampleInfo Info) BuildSample(SamplePlan plan, string? thanks, IReadOnlyList<string> tags,
        IReadOnlyList<string>? autoTags, Action<double>? progress, CancellationToken ct, bool noFix = false,
        string? note = null, bool includeTx = false)
    {
        var id = SamplePackage.NewId(DateTime.UtcNow);
        var file = plan.FromFile ? _fsn : null;
        var parts = SampleParts(plan, ct);
        // Each segment keeps its planned start, but its end comes from the audio actually
        // extracted: a segment at 12.0 s whose part holds 16000 samples becomes (12.0, 14.0). The
        // second lambda turns a span back into a sample count, so 2.0 s gives 16000.
        var segs = SampleRange.Layout(
            plan.Segs.Zip(parts).Select(z => (z.First.Item1, z.First.Item1 + z.Second.Length / (double)SampleBuffer.Fs)),
            (a, b) => (int)Math.Round((b - a) * SampleBuffer.Fs));
        var audio = SamplePackage.Concat(parts);
        // The progress callback is wrapped so that a null progress is tolerated.
        var flac = Flac.Encode(audio, SampleBuffer.Fs, v => progress?.Invoke(v), ct);
        var rig = file == null ? _rig : null; // z pliku: radio nie ma nic wspólnego z nagraniem
        // The model is only used if its load task has already succeeded. A pending or failed load
        // leaves the model fields empty instead of blocking.
        var model = _modelTask is { IsCompletedSuccessfully: true } mt ? mt.Result : null;
        var modelName = model?.Short ?? "";
        // A file session takes the machine-decoder state from _fileMachine. Live input records
        // only whether the button and the mode are both on, with no WPM and zero replacements, so
        // Decoder becomes "siec".
        var (machineOn, machineWpm, machineReplaced) = file == null
            ? (App.Settings.MachineButton && App.Settings.MachineMode, (double?)null, 0)
            : _fileMachine;
        var appName = "CwDecoder " + AppInfo.Version;
        // The source offset is the first segment's start, or 0 when there are no segments.
        var meta = new SessionMeta(appName, modelName, file != null ? "plik" : "radio", _sessionStartUtc,
            rig?.FreqHz, rig?.Mode, id + ".flac", segs.Count > 0 ? segs[0].SrcT0 : 0d, true, "");
        var hw = HardwareProfile.Parse(App.Settings.HwProfile);
        // AudioS is the total sample count at 8 kHz, so 240000 samples gives 30 s. The note is
        // trimmed and cut to 300 characters, and Tx is only included when requested and non-empty.
        var info = new SampleInfo
        {
            Id = id,
            CreatedUtc = DateTime.UtcNow,
            App = appName,
            Model = modelName,
            Install = HelpSender.InstallId,
            Net = model?.Tier.ToString() ?? "",
            NetDevice = model == null ? "" : model.Gpu ? "gpu" : "cpu",
            NetFile = model == null ? "" : Path.GetFileName(model.OnnxPath),
            Decoder = machineWpm.HasValue && machineReplaced > 0 ? "siec+automat" : "siec",
            MachineOn = machineOn,
            MachineWpm = machineWpm,
            MachineReplaced = machineReplaced,
            Os = $"{OsName()} {RuntimeInformation.OSArchitecture}".ToLowerInvariant(),
            HwCpu = ModelSelector.CpuName(),
            HwThreads = Environment.ProcessorCount,
            HwGpu = ModelSelector.GpuName(),
            HwRamGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024d / 1024d / 1024d, 1),
            LiveMs = model?.LiveMs,
            LiveIntervalS = model?.IntervalS,
            HwCosts = hw?.Serialize().Split(';')[2],
            Source = file != null ? "plik" : "radio",
            FileFormat = file != null ? Path.GetExtension(file.Path).TrimStart('.').ToLowerInvariant() : null,
            FreqHz = rig?.FreqHz,
            Mode = rig?.Mode,
            PassbandHz = rig is { PassbandHz: > 0 } ? rig.PassbandHz : null,
            PitchHz = file != null ? null : Pitch(),
            Channel = file == null ? _picker?.Current : null,
            AudioS = audio.Length / (double)SampleBuffer.Fs,
            Words = plan.Words,
            Corrections = plan.Corrections,
            Consent = true,
            Thanks = string.IsNullOrWhiteSpace(thanks) ? null : thanks.Trim(),
            Segments = segs,
            Tags = tags,
            AutoTags = autoTags,
            NoFix = noFix,
            Tx = includeTx && plan.Tx.Count > 0 ? plan.Tx : null,
            UserNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(300, note.Trim().Length)],
        };
        // The package holds the info, the FLAC audio, the session JSON and the plain text built
        // from plan.Lines.
        var pack = SamplePackage.Zip(info, flac, SessionData.Json(plan.Lines, meta), SessionData.Text(plan.Lines));
        AppLog.Add("pomoc", $"paczka {id}: {info.AudioS:0} s dźwięku w {segs.Count} kawałkach, {info.Words} słów, "
            + $"{info.Corrections} poprawek, {pack.Length / 1024} KB, oznaczenia [{string.Join(", ", tags)}]"
            + (autoTags != null ? " (program: [" + string.Join(", ", autoTags) + "])" : ""));
        return (pack, info);
    }

    /// <summary>
    /// Adds exactly one part per segment, in order, so that the Zip in BuildSample lines segments
    /// up with their audio. Cancellation is checked before each segment. With no live buffer, a
    /// segment yields an empty part.
    /// </summary>
    private List<short[]> SampleParts(SamplePlan plan, CancellationToken ct)
    {
        var file = plan.FromFile ? _fsn : null;
        var parts = new List<short[]>();
        foreach (var (t0, t1) in plan.Segs)
        {
            ct.ThrowIfCancellationRequested();
            parts.Add(file == null ? _sampleBuf?.Extract(t0, t1) ?? Array.Empty<short>() : FileSlice8k(file, t0, t1));
        }
        return parts;
    }

    /// <summary>
    /// Tags are estimated on the same audio that goes into the package, scaled to floats in [-1, 1)
    /// by dividing by 32768.
    /// </summary>
    internal SampleTags.Result EstimateSampleTags(SamplePlan plan, CancellationToken ct)
    {
        var pcm = SamplePackage.Concat(SampleParts(plan, ct));
        var x = new float[pcm.Length];
        for (int i = 0; i < x.Length; i++) x[i] = pcm[i] / 32768f;
        var res = SampleTags.Estimate(x, SampleBuffer.Fs);
        AppLog.Add("pomoc", "ocena fragmentu: [" + string.Join(", ", res.Tags) + "] — " + res.Detail);
        return res;
    }

    /// <summary>
    /// Gives a lowercase OS name, with "inny" for any other platform.
    /// </summary>
    private static string OsName()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return "linux";
        return "inny";
    }

    /// <summary>
    /// Seconds are converted to sample indices clamped to the file, and i1 is never below i0, so a
    /// reversed or out-of-range span gives an empty slice. For example, at Fs 48000 a = 1.5 gives
    /// index 72000. The resampled floats are scaled by 32767 and clamped, so overshoot beyond ±1
    /// saturates instead of wrapping.
    /// </summary>
    private static short[] FileSlice8k(FileSess f, double a, double b)
    {
        int i0 = Math.Clamp((int)(a * f.Fs), 0, f.X.Length);
        int i1 = Math.Clamp((int)(b * f.Fs), i0, f.X.Length);
        var x = Resampler.Resample(f.X[i0..i1], f.Fs, SampleBuffer.Fs);
        var pcm = new short[x.Length];
        for (int i = 0; i < x.Length; i++)
            pcm[i] = (short)Math.Clamp(Math.Round(x[i] * 32767d), -32768d, 32767d);
        return pcm;
    }

    /// <summary>
    /// Waits for file decoding to finish, then marks up to `fix` unedited words as edited, then
    /// optionally saves a package and takes a screenshot.
    /// </summary>
    private async Task HelpAutomationAsync(int fix, string? shot, string? save)
    {
        if (_fileDone is { } done) await done.Task;
        // Heard keeps the current text only if it is unset, and Text is untouched. The words
        // therefore count as corrections without their text changing.
        foreach (var w in ShownLines.SelectMany(l => l.Words).Where(w => !w.Edited).Take(fix))
        {
            w.Heard ??= w.Text;
            w.Edited = true;
        }
        RebuildText();
        MaybeAskHelp();
        // Saves only when the plan has no Why. The estimated tags are passed both as the user tags
        // and as the automatic tags.
        if (save != null && PlanSample() is { Why: null } plan)
        {
            var thanks = App.Settings.HelpThanks && App.Settings.HelpName.Length > 0 ? App.Settings.HelpName : null;
            var auto = await Task.Run(() => EstimateSampleTags(plan, CancellationToken.None));
            var (data, _) = await Task.Run(() => BuildSample(plan, thanks, auto.Tags, auto.Tags, null,
                CancellationToken.None, false, null, App.Settings.HelpTx));
            await File.WriteAllBytesAsync(save, data);
        }
        if (shot != null)
        {
            // Transmission is stopped first. The sample window is shown off screen, and the 1200
            // ms wait gives it time to render before the snapshot at scale 1.
            TxStop();
            var w = new SampleWindow(this);
            OffScreen(w);
            w.Show(this);
            await Task.Delay(1200);
            // Without a composition visual no image is written, but the window is still closed.
            if (ElementComposition.GetElementVisual(w) is { } visual)
            {
                using (var bmp = await visual.Compositor.CreateCompositionVisualSnapshot(visual, 1d))
                    bmp.Save(shot);
            }
            w.Close();
        }
    }

    /// <summary>
    /// async void, so exceptions from the dialog are not returned to the caller. In shot-only mode
    /// the dialog is moved off screen.
    /// </summary>
    private async void OpenSampleWindow()
    {
        var w = new SampleWindow(this);
        if (ShotOnly) OffScreen(w);
        await w.ShowDialog(this);
    }

    /// <summary>
    /// Forwards to the static SharedQrz, so every window uses one client. Replacing it in
    /// ApplyHintSettings affects all of them.
    /// </summary>
    private QrzClient? _qrz
    {
        get => SharedQrz;
        set => SharedQrz = value;
    }

    internal static QrzClient? SharedQrz { get; private set; }

    private bool SpotsLive => App.Settings.SpotsEnabled && _fsn == null; // z pliku: częstotliwość radia nie pasuje

    private string DataDir() => Path.Combine(App.DataDir, "DATA");

    /// <summary>
    /// Wires handlers without removing earlier ones, so calling it twice would attach each handler
    /// twice.
    /// </summary>
    private void InitHints()
    {
        _spotTimer.Tick += async (_, _) => await RefreshSpots();
        // Every text change restarts this timer, so a lookup only runs once typing pauses.
        // Stopping the timer inside the tick limits it to one lookup per pause.
        _qrzDebounce.Tick += async (_, _) =>
        {
            _qrzDebounce.Stop();
            await QrzLookup();
        };
        tbQrz.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(tbQrz, T("qrzLineTip", "kliknij — dane z QRZ i strona QRZ.com"));
        tbQrz.PointerPressed += async (_, _) =>
        {
            var call = (txCall.Text ?? "").Trim().ToUpperInvariant();
            // Calls shorter than 3 characters are ignored.
            if (call.Length >= 3) await QrzCheck(tbQrz, call);
        };
        txCall.TextChanged += (_, _) =>
        {
            ShowSpotHint();
            // The spot hint is always refreshed, but lookups are skipped while QRZ is disabled,
            // paused for a contest, or the network is paused.
            if (App.Settings.QrzEnabled && !QrzPausedByContest && !NetPaused)
            {
                _qrzDebounce.Stop();
                _qrzDebounce.Start();
            }
        };
        // The near-spot list is re-evaluated on every rig tick. The key check in ShowNearSpots
        // avoids rebuilding it when nothing has changed.
        _rigTimer.Tick += (_, _) => ShowNearSpots();
        ApplyHintSettings();
    }

    /// <summary>
    /// Can be rerun after a settings change. It always stops the spot timer and restarts it only
    /// when spots are on and the network is not paused. It then loads stored spots and starts a
    /// refresh without awaiting it.
    /// </summary>
    private void ApplyHintSettings()
    {
        var s = App.Settings;
        _spots.MaxAge = TimeSpan.FromHours(s.SpotsKeepH);
        _spotTimer.Stop();
        exSpots.IsVisible = s.SpotsEnabled && !NetPaused;
        if (s.SpotsEnabled && !NetPaused)
        {
            _spots.Load(Path.Combine(DataDir(), "spots.json"), DateTime.UtcNow);
            _spotTimer.Interval = TimeSpan.FromMinutes(s.SpotsEveryMin);
            _spotTimer.Start();
            _ = RefreshSpots();
        }
        // A client is built only when lookups are enabled and a user name is set; otherwise null
        // clears it. The previous lookup state is then reset.
        QrzClient? qrz = null;
        if (s.QrzEnabled && s.QrzUser.Length > 0)
        {
            qrz = new QrzClient(Path.Combine(DataDir(), "qrz_cache.json"), null)
            {
                User = s.QrzUser,
                Password = Secret.Unprotect(s.QrzPasswordProtected),
                DailyMax = s.QrzDailyMax,
            };
        }
        _qrz = qrz;
        tbQrz.IsVisible = false;
        _qrzAsked = "";
        _qrzRec = null;
        ShowSpotHint();
        ShowNearSpots();
    }

    private void ShowNearSpots()
    {
        var rig = _rig;
        // Near spots are those within 3 kHz of the rig frequency from the last 30 minutes, limited
        // to what SpotsFit says fits on screen.
        var near = SpotsLive && rig != null
            ? _spots.Near(rig.FreqHz / 1000d, 3d, TimeSpan.FromMinutes(30), DateTime.UtcNow).Take(SpotsFit()).ToList()
            : new List<Spot>();
        // The key encodes the panel state. Ages are in whole minutes, so the list redraws as ages
        // tick over.
        var key = !App.Settings.SpotsEnabled ? "off"
            : _fsn != null ? "file"
            : rig == null ? "norig"
            : string.Join(";", near.Select(sp =>
                $"{sp.Call}|{sp.FreqKhz:0.0}|{(int)(DateTime.UtcNow - sp.TimeUtc).TotalMinutes}|{sp.Source}|{sp.Info}"));
        // Skips the redraw when the key is unchanged and the panel's fill state matches: empty for
        // "off", populated otherwise.
        if (key == _nearSpotsKey && spSpots.Children.Count > 0 == (key != "off")) return;
        _nearSpotsKey = key;
        spSpots.Children.Clear();
        if (!App.Settings.SpotsEnabled) return;
        if (_fsn != null)
        {
            spSpots.Children.Add(new TextBlock
            {
                Text = T("spotsFile", "przy pliku spoty nie działają — częstotliwość radia to nie częstotliwość nagrania"),
                FontSize = 11d,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        if (rig == null)
        {
            spSpots.Children.Add(new TextBlock
            {
                Text = T("spotsNoRig", "brak odczytu częstotliwości z radia"),
                FontSize = 11d,
                Opacity = 0.7,
            });
            return;
        }
        if (near.Count == 0)
        {
            spSpots.Children.Add(new TextBlock
            {
                Text = T("spotsNone", "nic w pobliżu (±3 kHz, 30 min)"),
                FontSize = 11d,
                Opacity = 0.7,
            });
        }
        foreach (var sp in near)
        {
            // The age is in whole minutes, truncated.
            int age = (int)(DateTime.UtcNow - sp.TimeUtc).TotalMinutes;
            var b = new Button
            {
                Content = $"{sp.Call}  {sp.FreqKhz:0.0}  · {age} min",
                FontSize = 12d,
                Padding = new Thickness(6d, 1d),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace"),
            };
            ToolTip.SetTip(b, (sp.Source + " · " + sp.Info).Trim(' ', '·') + " · " + T("spotClick", "kliknij, aby wpisać znak"));
            var call = sp.Call;
            // A click copies the spot's call into the call field, adds the field to _userEdited
            // and clears its border brush.
            b.Click += (_, _) =>
            {
                txCall.Text = call;
                _userEdited.Add(txCall);
                txCall.ClearValue(TemplatedControl.BorderBrushProperty);
            };
            spSpots.Children.Add(b);
        }
    }

    /// <summary>
    /// Returns 8 when the list is hidden, collapsed or the viewport is unmeasured. Otherwise it
    /// counts the rows that fit between the list's top and the bottom of svQso, less 8 px, using
    /// the first button's height plus 2 or else 24, clamped to 3–40. For example, a 500 px viewport
    /// with the list at 140 gives (500-140-8)/24 = 14.
    /// </summary>
    private int SpotsFit() // ile spotów zmieści się pod rozwiniętą listą w widoku
    {
        if (!exSpots.IsVisible || !exSpots.IsExpanded || svQso.Viewport.Height <= 0d) return 8;
        if (spSpots.TranslatePoint(new Point(0d, 0d), svQso) is not { } at) return 8;
        var first = spSpots.Children.OfType<Button>().FirstOrDefault();
        double rowH = first is { Bounds.Height: > 0d } ? first.Bounds.Height + 2d : 24d;
        return Math.Clamp((int)((svQso.Viewport.Height - at.Y - 8d) / rowH), 3, 40);
    }

    private void ShowSpotHint()
    {
        // Cleared and hidden first, so every early return leaves no stale hint.
        wpSpotHint.Children.Clear();
        wpSpotHint.IsVisible = false;
        var call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        var rig = SpotsLive ? _rig : null;
        if (rig == null || call.Length < 3) return;
        if (_spots.Hint(call, rig.FreqHz / 1000d, DateTime.UtcNow, 1.5, 2d, 30) is not { } hit) return;
        var spot = hit.Item1;
        int age = (int)(DateTime.UtcNow - spot.TimeUtc).TotalMinutes;
        // An exact match only confirms the call. A different call becomes a button that offers the
        // spotted call.
        if (spot.Call == call)
        {
            wpSpotHint.Children.Add(new TextBlock
            {
                Text = $"✓ {T("spotConfirms", "zgodny ze spotem")} ({spot.FreqKhz:0.0} kHz, {age} min)",
                FontSize = 11d,
                Opacity = 0.75,
            });
        }
        else
        {
            var b = new Button
            {
                Content = T("spotMaybe", "spot") + ": " + spot.Call + "?",
                FontSize = 12d,
                Padding = new Thickness(6d, 1d),
            };
            ToolTip.SetTip(b, $"{spot.Source} {spot.FreqKhz:0.0} kHz · {age} min · "
                + T("spotHintTip", "podobny do odczytu — to tylko podpowiedź; kliknij, jeśli to ten znak"));
            var spotCall = spot.Call;
            b.Click += (_, _) =>
            {
                txCall.Text = spotCall;
                _userEdited.Add(txCall);
                txCall.ClearValue(TemplatedControl.BorderBrushProperty);
            };
            wpSpotHint.Children.Add(b);
        }
        wpSpotHint.IsVisible = true;
    }

    /// <summary>
    /// Uses the same ±3 kHz and 30-minute window as the near list but without a count limit. The
    /// sequence is evaluated lazily by the caller.
    /// </summary>
    private IEnumerable<string> SpotCallsNearRig()
    {
        var rig = SpotsLive ? _rig : null;
        if (rig == null) return Enumerable.Empty<string>();
        return _spots.Near(rig.FreqHz / 1000d, 3d, TimeSpan.FromMinutes(30), DateTime.UtcNow).Select(s => s.Call);
    }
}
