/*
 * Decodes a recorded file from a chosen second on a worker task, feeding raw samples to the
 * spectrum and, when multi mode is on, to a per-slot channel decoder whose final states are
 * flushed once the run ends. Progress goes back to the UI thread through Dispatcher posts. Field
 * identity checks on _fileCts, _fsn and _plan discard results from a decode that has since been
 * replaced. The transmit test keys the text, polls until the event has aired, stops the Kiwi
 * recorders, and keeps only recordings of near-full length. It then uploads a JSON-style report
 * with FLAC files and marks the template as used in settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Kiwi;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    // dekodowanie pliku od pozycji pos (s); kanały multi dostają ostatnie stany po zakończeniu
    async Task DecodeFileAsync(FileSess f, double pos)
    {
        var s = App.Settings;
        var cts = _fileCts = new CancellationTokenSource();
        // The start index is in samples: pos 2.5 s at Fs 8000 gives 20000. A range slice of an
        // array copies the tail, so dur counts only the part still to decode.
        int start = (int)(pos * f.Fs);
        float[] x = start > 0 ? f.X[start..] : f.X;
        double dur = (double)x.Length / f.Fs;
        var spec = NewSpectrum(f.Fs);
        var job = _job = new FileDecodeJob();
        var bp1 = _fileBp = new ProgramFilter(f.Fs, s.WideToneHz, s.WideFilterHz);
        ApplyFastMain();
        job.Preprocess = a => bp1.Process(a);
        // Reports the filter's tone shift, as the live path does.
        job.ToneOffset = () => bp1.OffsetHz;
        ShowMarks();
        job.RawSamples += (buf, _) => spec.Push(buf);
        var sw = _decodeSw;
        sw.Restart();
        // t is the fraction of the slice decoded, so pos + t·dur gives the position within the
        // whole file.
        job.Updated += (st, t) => Dispatcher.UIThread.Post(() =>
        {
            if (!cts.IsCancellationRequested) ShowFileState(f, st, pos + t * dur, dur, sw.Elapsed);
        });
        SetHealth(Health.Busy, T("decodingFile", "dekoduję plik…"));
        var live = LivePipe();
        // Only slots 2 and above go to the multi decoder.
        var chans = MultiOn ? _plan.Where(c => c.Slot >= 2).ToList() : new List<Channel>();
        MultiLive? multi = null;
        if (MultiOn)
        {
            _mtext = new MultiText();
            var roots = SlotRoots(_plan);
            multi = new MultiLive(f.Fs, slot => roots?.Invoke(slot) ?? live, s.WindowS, s.CommitDelayS, null, 3d, null, null);
            multi.SetChannels(chans, 0d);
            var m = multi;
            // The plan is captured at start; if _plan is replaced mid-run, samples stop reaching
            // this decoder.
            var applied = _plan;
            job.RawSamples += (buf, _) => { if (ReferenceEquals(applied, _plan)) m.Feed(buf); };
        }
        try
        {
            await Task.Run(() => job.Run(x, f.Fs, live, null, s.WindowS, s.CommitDelayS, cts.Token), cts.Token);
            // An empty callback at Background priority runs after the Updated posts already queued
            // at higher priority, so the last progress shows before the final flush.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Drops the result if the run was cancelled or another file or decode has taken its
            // place.
            if (cts.IsCancellationRequested || _fsn != f || _fileCts != cts) return;
            if (multi != null)
            {
                var m = multi;
                var bySlot = m.Channels.ToDictionary(c => c.Def.Slot);
                double now = m.Now;
                // now is read before flushing, and each flushed state is matched to its channel by
                // slot and passed as final.
                foreach (var (slot, st) in await Task.Run(() => m.FlushAll()))
                    if (bySlot.TryGetValue(slot, out var ch)) OnChannel(ch, st, true, now);
            }
            // The fields are cleared before FinishFile, so the guard above fails for any later
            // callback from this run.
            _fileCts = null;
            _job = null;
            await FinishFile();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            App.LogError("okno", ex);
            SetHealth(Health.Overloaded, App.Tc(ex.Message));
        }
        finally { multi?.Dispose(); }
    }

    // nadaje tekst testu, czeka aż pójdzie w eter, zbiera nagrania Kiwi i wysyła raport
    async Task RunTxTestAsync(TxTestPreviewWindow w, TxTestChoice choice, string text, int wpm, double total, TxTestConfig cfg,
        List<(KiwiRecorder, double)> kiwi, List<(DateTime, DateTime)> rytm, HashSet<string> used, Func<bool> aborted, CancellationToken ct)
    {
        var s = App.Settings;
        // On failure, a user abort ends quietly; otherwise the done screen shows the last message
        // and, if the radio-fix button is visible, an action that runs it and logs the result.
        if (!await TxSend(text, false, "test do nauki", false, wpm, true))
        {
            if (aborted()) return;
            (string, Func<string>)? fix = null;
            if (btnTxFix.IsVisible && _txFixDo is { } act)
                fix = (btnTxFix.Content as string ?? "", () =>
                {
                    string r = act();
                    AppLog.Add("nadawanie", "naprawa w radiu (okno testu): " + (r ?? "zrobione"));
                    return r;
                });
            await w.ShowDone(T("txTestNotSent", "Nie udało się zacząć nadawania:") + " " + _txLastMsg, true, fix);
            return;
        }

        // The current event is captured now, because the loop below tracks that object.
        var ev = _txCur;
        var started = DateTime.UtcNow;
        AppLog.Add("test do nauki", $"{choice.Band.Name} {choice.FreqKhz:0.0} kHz, {(choice.Long ? "długi" : "krótki")}, {wpm} WPM, równo, szablon {w.TemplateId}");
        // Deadline in seconds is TxMaxS plus CoffeeMinWords after sending started.
        var deadline = started.AddSeconds(s.TxMaxS + CoffeeMinWords);
        // Polls every 150 ms while the keyer is busy, still preparing, or the event is still in
        // the log.
        while (!aborted() && DateTime.UtcNow < deadline && ev != null && !ev.Done &&
               ((_keyer?.Busy ?? false) || _txPreparing || _txLog.Contains(ev)))
        {
            w.ShowSending(_txSent + 1, (DateTime.UtcNow - started).TotalSeconds, total);
            await Task.Delay(150);
        }
        if (aborted()) return;
        await Task.Delay(300);
        // A report is sent only for an event that completed and was not aborted.
        if (ev == null || !ev.Done || ev.Aborted)
        {
            await w.ShowDone(T("txTestNotAired", "Test nie poszedł w eter, raport nie został wysłany."), true, null);
            return;
        }

        var ended = DateTime.UtcNow;
        w.ShowReporting();
        var files = new List<(string, byte[])>();
        var kiwiMeta = new List<object>();
        if (kiwi.Count > 0)
        {
            // The 1.5 s pause lets the receivers capture the tail before they are stopped.
            await Task.Delay(1500);
            int n = 0;
            foreach (var (rec, km) in kiwi)
            {
                short[] pcm = await rec.StopAsync();
                double got = pcm.Length / rec.SampleRate;
                // want is the time from the first received sample to the end of sending. With no
                // first sample it is MaxValue, so the length check rejects the recording. Example:
                // want 60 s, got 54 s; 54 < 55, so it is rejected.
                double want = rec.FirstSampleUtc is { } first ? (ended - first).TotalSeconds : double.MaxValue;
                if (rec.Error != null || pcm.Length == 0 || got < want - 5d)
                {
                    AppLog.Add("test do nauki", $"Kiwi {rec.Receiver}: nagrał {got:0} s z {Math.Max(0d, want):0} s ({rec.Error ?? "przerwa w dźwięku"}) — bez nagrania, odtąd pomijany");
                    // Receivers whose km is NaN are never added to the skip list or the ranking.
                    if (!double.IsNaN(km))
                    {
                        KiwiSkipAdd(rec.Receiver.ToString());
                        KiwiRank.Fail(rec.Receiver, rec.Error ?? $"przerwa w dźwięku ({Math.Max(0d, want - got):0} s)", null);
                    }
                }
                else
                {
                    // File names count only accepted recordings, giving _kiwi1.flac, _kiwi2.flac
                    // and so on.
                    string name = $"_kiwi{++n}.flac";
                    files.Add((name, Flac.Encode(pcm, (int)Math.Round(rec.SampleRate), null, default)));
                    if (!double.IsNaN(km))
                        KiwiRank.Recorded(rec.Receiver, KiwiRanking.BandOf(choice.FreqKhz * 1000d), null);
                    kiwiMeta.Add(new
                    {
                        host = rec.Receiver.Host,
                        port = rec.Receiver.Port,
                        name = rec.Receiver.Name,
                        lat = rec.Receiver.Lat,
                        lon = rec.Receiver.Lon,
                        km = double.IsNaN(km) ? null : (double?)Math.Round(km),
                        file_suffix = name,
                        sample_rate = rec.SampleRate,
                        samples = pcm.Length,
                        first_sample_utc = rec.FirstSampleUtc is { } t ? NetClock.Iso(t) : null,
                        mode = "usb",
                        tone_hz = 1000d,
                        missing_s = Math.Round(Math.Max(0d, want - got), 1)
                    });
                }
            }
            AppLog.Add("test do nauki", $"nagrania Kiwi: {files.Count}");
            KiwiRank.Save();
        }

        // rytm_ms holds each pair as millisecond offsets from the first start: if the first entry
        // starts at T and another runs from T+1.2 s to T+1.5 s, it becomes [1200, 1500].
        var report = new
        {
            format = "cwdecoder-txtest/1",
            created_utc = NetClock.Fix(DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            clock_offset_ms = NetClock.OffsetMs,
            clock_source = NetClock.Source,
            install = HelpSender.InstallId,
            app = "CwDecoder " + AppInfo.Version,
            call = s.MyCall.Trim().ToUpperInvariant(),
            locator = s.MyGrid.Trim(),
            band = choice.Band.Name,
            freq_khz = Math.Round(choice.FreqKhz, 1),
            rig_freq_hz = ev?.FreqHz,
            rig_mode = ev?.Mode,
            kind = choice.Long ? "long" : "short",
            template = w.TemplateId,
            languages = cfg.Languages,
            wpm,
            keyer = ev?.Keyer ?? s.TxBackend.ToString(),
            text,
            start_utc = ev?.Utc is { } u ? NetClock.Iso(u) : null,
            end_utc = NetClock.Iso(ended),
            kiwi = kiwiMeta,
            keyer_timing = (_keyer as LineKeyer)?.LastTiming,
            rytm_start_utc = rytm.Count > 0 ? NetClock.Iso(rytm[0].Item1) : null,
            rytm_ms = rytm.Count > 0
                ? rytm.Select(r => new[] { (r.Item1 - rytm[0].Item1).TotalMilliseconds, (r.Item2 - rytm[0].Item1).TotalMilliseconds }).ToList()
                : null
        };

        string? err;
        // Cancellation ends silently; other exceptions from the upload propagate to the caller.
        try { err = await HelpSender.SendTxTestReportAsync(report, ct, files); }
        catch (OperationCanceledException) { return; }
        // After an abort during upload, nothing more is shown.
        if (aborted()) return;
        AppLog.Add("test do nauki", err == null ? "raport wysłany" : "raport nie poszedł: " + err);
        if (err != null)
        {
            await w.ShowDone(T("txTestReportFail", "Raport z testu nie poszedł:") + " " + App.Tc(err), true, null);
            return;
        }
        HelpSender.TxTestCountUp();
        used.Add(w.TemplateId);
        // The used template IDs are stored sorted and comma-joined. A failed save leaves only the
        // in-memory set updated.
        s.TxTestUsed = string.Join(",", used.OrderBy(x => x));
        try { s.Save(); } catch { }
        await w.ShowDone(T("txTestThanks", "Dziękujemy! Raport z testu wysłany, przetwarzamy."), false, null);
    }
}
