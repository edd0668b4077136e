/*
 * Plans and edits the multi-channel decode. MultiTick scans recent waterfall rows for keyed
 * stations off the UI thread. Replan combines those stations with the user's pinned channels
 * (_manual) and removed frequencies (_ignored) into one channel list, and passes it to the engine,
 * the panes and the waterfall marks. MultiLimits sets how many channels are allowed: from the
 * hardware profile when it matches the loaded model, otherwise from the model's measured live
 * time. When the profile says a group can't run the full model, slots 2–4 get a lighter eko
 * pipeline, loaded in the background and guarded by a generation counter. Click, drag and close
 * handlers only rewrite _manual and _ignored, move texts, and then call Replan, so every layout
 * change goes through one path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Wielokanałowe dekodowanie: wiele programów cw-eko jednocześnie. Gdy model to nie uciągnie, znów
/// wraca zwykłe jako auto: mniej kanałów, nie cały odbiornik naraz.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Returns the profile's multi-channel caps only when they were measured for the loaded model's
    /// setup: the same GPU flag and, on CPU, the same thread count. Otherwise it returns null and
    /// callers fall back to estimates. The parsed profile is cached and is parsed again only when
    /// the settings string changes.
    /// </summary>
    CwDecoder.Core.MultiCaps Caps(CwDecoder.Core.ModelChoice m)
    {
        var src = App.Settings.HwProfile;
        if (src != _capsSrc)
        {
            _capsSrc = src;
            _caps = CwDecoder.Core.HardwareProfile.Parse(src)?.Multi;
        }
        var c = _caps;
        return c is { } && c.Gpu == m.Gpu && (m.Gpu || c.Threads == m.Threads) ? c : null;
    }

    (int Max, int Search, int Fits) MultiLimits()
    {
        // Max is the allowed channel count and Search is how many stations the planner looks for.
        // Fits is the hardware count before the user's MultiMax cap, so ShowLimitHint can tell
        // which of the two blocked a slot. With multi mode off there is one channel; while the
        // model is still loading, the defaults are 4 allowed and 2 searched.
        var s = App.Settings;
        if (!s.MultiMode) return (1, 1, 1);
        var t = _modelTask;
        if (t is not { IsCompletedSuccessfully: true }) return (4, 2, 4);
        var m = t.Result;
        int max, search;
        var c = Caps(m);
        if (c is { })
        {
            (max, search) = c.Limits(App.Settings.Model, m.Tier == CwDecoder.Core.Settings.ModelTier.Eko);
        }
        else
        {
            // Without caps, the count comes from live decode time against the decode interval.
            // Example: LiveMs 400 with IntervalS 1 gives live 0.4, frac 0.4 and 3·0.2/0.4 = 1.5,
            // floored to 1, so n = 2. LiveMs 100 gives 1 + 15 = 16, clamped to 4. LiveMs 700 makes
            // the term negative, so n = 1. With no measurement (LiveMs ≤ 0), n is 2.
            var live = m.LiveMs / 1000.0;
            var frac = live / Math.Max(1.0, m.IntervalS);
            var n = m.LiveMs <= 0 ? 2 : Math.Clamp(1 + (int)Math.Floor(3 * (0.6 - frac) / Math.Max(0.05, live)), 1, 4);
            (max, search) = (n, n);
        }
        // Fits is taken before MultiMax lowers Max and Search; a MultiMax of 0 means no user cap.
        var fits = max;
        if (s.MultiMax > 0) { max = Math.Min(max, s.MultiMax); search = Math.Min(search, s.MultiMax); }
        return (max, search, fits);
    }

    ModelTier SlotTier(int slot, IReadOnlyList<Channel> plan, ModelChoice m)
    {
        var c = Caps(m);
        if (c is null) return m.Tier;
        // Position is the channel's rank among plan slots up to and including this one. With slots
        // 1, 3 and 4 planned, slot 3 is position 2 of 3, and the caps choose the tier for that
        // position and group size. Without caps, every slot gets the loaded model's tier.
        var pos = Math.Max(1, plan.Count(p => p.Slot <= slot));
        return c.TierFor(pos, plan.Count, App.Settings.Model, m.Tier == ModelTier.Eko);
    }

    // Eko dla kanałów 2.+ ładuje się z wyprzedzeniem — wtedy nie trzeba wyłączać eko dla wszystkich
    void PreloadEko()
    {
        var t = _modelTask;
        if (!MultiOn || t is not { IsCompletedSuccessfully: true, Result.Tier: ModelTier.Max }) return;
        var m = t.Result;
        var c = Caps(m);
        if (c is null || App.Settings.Model != ModelTier.Auto) return;
        var (max, _, _) = MultiLimits();
        // With max 4 this checks group sizes 2, 3 and 4. If the caps can't run all n channels for
        // any of them, the eko model starts loading now, before a plan asks for it.
        if (Enumerable.Range(2, Math.Max(0, max - 1)).Any(n => c.MaxSlots(n) < n)) EkoRoot(m);
    }

    /// <summary>Jakie modele trafiają do kanałów 2..4: eko tam, gdzie ich grupa by je nie zniosła (null gdy tak jak dla 1).</summary>
    System.Func<int, CwDecoder.Core.Pipeline> SlotRoots(IReadOnlyList<Channel> plan)
    {
        var t = _modelTask;
        // Null means every slot uses the main model: the model isn't loaded yet, there is a single
        // channel, or the main model is already eko.
        if (t is not { IsCompletedSuccessfully: true } || plan.Count <= 1 || t.Result.Tier != ModelTier.Max) return null;
        var m = t.Result;
        // Indexed directly by slot number, so entries 0 and 1 stay null and slot 1 always keeps
        // the main model.
        var roots = new CwDecoder.Core.Pipeline[5];
        var use = false;
        foreach (var p in plan)
        {
            if (p.Slot is < 2 or > 4 || SlotTier(p.Slot, plan, m) != ModelTier.Eko) continue;
            // EkoRoot returns null while it is loading. That slot then runs on the main model
            // until the load finishes and the follow-up Replan calls this again.
            if (EkoRoot(m) is { } r) { roots[p.Slot] = r; use = true; }
        }
        // Gives null instead of a lookup when no slot got an eko root; the lookup itself gives
        // null for slots outside 0..4.
        return use ? s => s is >= 0 and < 5 ? roots[s] : null : null;
    }

    /// <summary>Model eko dla kanałów 2..4. Zwraca gotowy; gdy go nie ma, ładuje w tle i przepisuje plan, gdy jest.</summary>
    CwDecoder.Core.Pipeline EkoRoot(ModelChoice m)
    {
        // Only one load runs at a time, and calls made during it get null. A failed load leaves
        // both fields cleared, so the next call tries again.
        if (_ekoRoot is not null || _ekoLoading) return _ekoRoot;
        var eko = ModelSelector.PathFor(ModelDir(), ModelTier.Eko);
        if (eko is null) return null;
        _ekoLoading = true;
        var gen = _ekoGen;  // bez tego przełączenie modelu w trakcie wczytywania podstawiłoby stary model
        // Thread count: the NetThreads setting if positive, else the model's own thread count,
        // else NetThreads().
        var thr = App.Settings.NetThreads > 0 ? App.Settings.NetThreads : m.Threads > 0 ? m.Threads : NetThreads();
        Task.Run(() =>
        {
            CwDecoder.Core.Pipeline p = null;
            try
            { p = new CwDecoder.Core.Pipeline(ModelDir(), CwDecoder.Core.LiveDecoder.Config, thr, eko, m.Gpu) { DisplayOpsFromGaps = true }; }
            catch (Exception) when (m.Gpu)
            {
                // A GPU failure retries the same model on CPU; any other failure leaves p null.
                try { p = new CwDecoder.Core.Pipeline(ModelDir(), CwDecoder.Core.LiveDecoder.Config, thr, eko, false) { DisplayOpsFromGaps = true }; }
                catch (Exception) { }
            }
            catch (Exception) { }
            Dispatcher.UIThread.Post(() =>
            {
                // If ResetEkoRoot ran during the load, the generation has changed and this result
                // belongs to an old model. It is disposed instead of installed; ResetEkoRoot has
                // already cleared the loading flag.
                if (gen != _ekoGen) { p?.Dispose(); return; }
                _ekoLoading = false;
                _ekoRoot = p;
                AppLog.Add("multi", p is { } ? "Eko dla sąsiadów gotowy" : "Eko dla sąsiadów nie wczytał się — sąsiedzi na modelu kanału 1");
                // Replan calls SlotRoots again, which now finds the loaded root.
                if (p is { }) Replan();
            });
        });
        return null;
    }

    void ResetEkoRoot()
    {
        _ekoGen++;  // wszystko z poprzedniego modelu umiera — także wywołanie, które właśnie leci
        _ekoLoading = false;
        _ekoRoot?.Dispose();
        _ekoRoot = null;
    }

    async Task MultiTick(IReadOnlyList<float[]> rows, double binHz)
    {
        if (!MultiOn || _engine is null) return;
        var (_, search, _) = MultiLimits();
        const int scanCap = 2500;
        (var lo, var hi, _) = RadioBand();
        // An empty or inverted band from RadioBand falls back to 200–1500 Hz before the scan range
        // is narrowed.
        if (hi <= lo) { lo = 200; hi = 1500; }
        (lo, hi) = KeyedStations.ScanRange(lo, hi, _manual.Values, 120, TuneIconsW, scanCap);
        // Only the newest 600 rows are scanned. Detection and dedup run on the thread pool, and
        // the results are stored so that Replan calls from clicks reuse the last scan.
        var win = rows.Count <= 600 ? rows : rows.Skip(rows.Count - 600).ToList();
        var stations = await Task.Run(() =>
            KeyedStations.Dedup(KeyedStations.FromRows(win, binHz, lo, hi), win, binHz));
        _lastStations = stations;
        _lastWin = win;
        _lastBin = binHz;
        Replan(search);
    }

    bool CanEditChannels => true;

    /// <summary>Układ kanałów wg radia — przy każdej takiej zmianie.</summary>
    void Replan(int? max = null)
    {
        if (!CanEditChannels) return;
        // _planNow keeps the last engine time, so Replan still has a clock when there is no
        // engine.
        var now = _planNow = _engine?.Now ?? _planNow;
        // wyrzucone z listy (śmietnik) nie biorą udziału
        var stations = _lastStations.Where(s => !_ignored.Any(i => Math.Abs(i - s.Hz) <= 30)).ToList();
        var win = _lastWin;
        var bin = _lastBin;
        // Unpinned panes are handed to the planner with their frequencies unless they have been
        // silent for 120 s or more; slot 2's pane is passed however long it has been silent.
        var paneHz = new Dictionary<int, double>();
        foreach (var p in _panes.Values)
            if (!_manual.ContainsKey(p.Slot)
                && (p.Slot == 2 || p.SilentSince is not { } s || now - s < 120))
                paneHz[p.Slot] = p.Hz;
        var (localMax, localSearch, _) = MultiLimits();
        // An explicit max from MultiTick overrides Search. The overlap test is supplied only when
        // a bin width is known and the window holds more than LiveLineMax rows.
        var target = _planner.Tick(now, _manual, stations, max ?? localSearch,
            App.Settings.WideFilterHz,
            bin > 0 && win.Count > LiveLineMax ? (a, b) => KeyedStations.Overlap(win, bin, a, b) : null,
            paneHz, localMax);
        var plan = target.Where(c => c.Hz > 0).ToList();
        // kanał, na którym radio nie pisze nic, co widać — zostaje na liście, ale jest wstrzymany; gdy ruch wróci, znów się zaczyna
        plan = plan.Select(c => c.Slot >= 2 && _planner.LastSeen(c.Hz) < now - 8
            ? c with { Paused = true } : c).ToList();
        string Sig(IEnumerable<Channel> p) => string.Join(" ", p.Select(c =>
            $"{c.Slot}:{c.Hz:0}{(c.Manual ? "r" : "")}{(c.Paused ? "~" : "")}"));
        // The log line is written only when the slot:Hz signature changes; r marks pinned channels
        // and ~ marks paused ones.
        if (Sig(plan) != Sig(_plan)) AppLog.Add("multi", plan.Count > 0 ? Sig(plan) : "bez kanałów (jeden kanał na całe pasmo)");
        // nota w tekście kanału 1, gdy kanał 1 przechodzi na inną stację
        var c1old = _plan.FirstOrDefault(c => c.Slot == 1);
        var c1new = plan.FirstOrDefault(c => c.Slot == 1);
        // A waiting note is written after 4 s; a new move of channel 1 before then replaces it.
        if (_mainNote is not null && now - _mainNoteAt >= 4) ShowMainNote();
        // A move of more than 60 Hz counts as a station change. The note is written at once when
        // channel 1 trades places with a field channel; otherwise a later Replan writes it once 4
        // s have passed.
        if (c1old is { } && c1new is { } && Math.Abs(c1old.Hz - c1new.Hz) > 60)
        {
            _mainNote = $"— {MainCall(_tr.Lines) ?? $"{c1old.Hz:0} Hz"} → {c1new.Hz:0} Hz —";
            _mainNoteAt = now;
            var moved = plan.Any(c => Math.Abs(c.Hz - c1old.Hz) <= 60);   // przechodzi na kanał z pola
            var swapped = _plan.Any(c => c.Slot != 1 && Math.Abs(c.Hz - c1new.Hz) <= 60);   // kanał z pola przechodzi na 1
            if (moved || swapped) ShowMainNote();
        }
        var mt = _modelTask;
        // Per-slot tiers are logged only when the set of slots changes, caps are known and there
        // are two or more channels.
        if (string.Join(",", plan.Select(c => c.Slot)) != string.Join(",", _plan.Select(c => c.Slot)) && mt is { IsCompletedSuccessfully: true } && Caps(mt.Result) is not null && plan.Count >= 2)
            AppLog.Add("multi", "modele: " + string.Join(" ", plan.Select(c => $"{c.Slot}:{SlotTier(c.Slot, plan, mt.Result)}")));
        _plan = plan;
        if (_engine is not null)
        {
            _engine.SlotModel = SlotRoots(plan);
            _engine.SetPlan(plan);
        }
        ApplyFastMain();
        // _selHz follows channel 1, or becomes null when the plan has no channel 1.
        _selHz = plan.FirstOrDefault(c => c.Slot == 1)?.Hz;
        UpdatePanes(now);
        ShowMarks();
        ShowTune();
        ShowMainHead();
        ShowMultiLabel();
    }

    /// <summary>Wpisuje oczekującą notę do tekstu kanału 1 — tylko raz.</summary>
    void ShowMainNote()
    {
        // Cleared before writing, so a note reaches channel 1's text only once.
        if (_mainNote is not { } n) return;
        _mainNote = null;
        _tr.AddNote(n, _mainNoteAt);
        Render();
    }

    // kółko kanału: puste = kanał dobiera program; pełne = program trzyma je ręcznie
    void OnChannelClicked(int slot, double hz)
    {
        if (!CanEditChannels) return;
        // The limit banner is hidden on every click and shown again only when this click is over
        // the limit.
        bdMulti.IsVisible = false;
        var lim = MultiLimits();
        if (slot > lim.Max) { ShowLimitHint(slot, lim); return; }
        // The nearest plan channel within TuneBigHz of the click counts as the hit.
        var hit = _plan.Where(c => Math.Abs(c.Hz - hz) <= TuneBigHz).OrderBy(c => Math.Abs(c.Hz - hz)).FirstOrDefault();
        if (hit is { })
        {
            if (hit.Slot == slot)
            {
                // kliknięcie NA KÓŁKO BEZ ZMIANY: ręczne → wraca dobieranie programem; programowe → staje się ręcznym
                if (_manual.Remove(slot)) AppLog.Add("multi", $"kanał {slot}: dobiera program (puste kółko)");
                else { _manual[slot] = hit.Hz; AppLog.Add("multi", $"kanał {slot}: wskazany ręcznie (pełne kółko)"); }
                Replan();
            }
            else
            {
                // kliknięcie INNEGO kółka na tej samej stacji = zamiana z kanałem, który na niej stał
                // (dowolna para kanałów 1-4); pole 1 nigdy nie zostaje puste
                var cur = _plan.FirstOrDefault(c => c.Slot == slot);
                // Example: slot 3 is on 700 Hz and slot 1 on 600 Hz. Clicking slot 3's circle on
                // 600 Hz pins 3 to 600 and 1 to 700. If the clicked slot has no channel and the
                // station belongs to slot 1, nothing changes.
                if (cur is null && hit.Slot == 1) { AppLog.Add("multi", $"klik {slot} na kółku 1 — bez zmian (1 nie zostaje pusta)"); return; }
                // Both slots' old pins are dropped from a copy before the new ones are set, so
                // neither slot keeps its former frequency.
                var m = new Dictionary<int, double>(_manual);
                m.Remove(hit.Slot);
                m.Remove(slot);
                m[slot] = hit.Hz;
                if (cur is { }) m[hit.Slot] = cur.Hz;
                _manual = m;
                AppLog.Add("multi", cur is { } ? $"zamiana: {hit.Slot} ↔ {slot}" : $"stacja {hit.Hz:0} Hz: kanał {hit.Slot} → {slot}");
                // MoveChannelText also renumbers _plan. Replan's slot-1 check therefore compares
                // against the swapped plan and adds no note for a swap.
                MoveChannelText(hit.Slot, slot);
                Replan();
            }
            return;
        }
        // A click on empty waterfall snaps to the tone, un-ignores anything within 30 Hz and lets
        // ChannelPlan.Click pin the slot there.
        hz = Math.Round(SnapTone(hz), 1);
        _ignored.RemoveAll(i => Math.Abs(i - hz) <= 30);
        _manual = ChannelPlan.Click(_manual, slot, hz);
        AppLog.Add("multi", $"klik: kanał {slot} = {hz:0} Hz (ręcznie: {string.Join(", ", _manual.Select(kv => $"{kv.Key}:{kv.Value:0}"))})");
        Replan();
    }

    /// <summary>Przeniesienie kanału na inne miejsce: kanał przechodzi razem z całym
    /// swoim stanem (tekst, częstotliwość, cisza), jakby nowe miejsce było tylko inną nazwą.</summary>
    void MoveChannelText(int from, int to)
    {
        if (from == to) return;
        // The two plan entries swap slot numbers, so each station keeps its frequency under the
        // new slot.
        _plan = _plan.Select(c => c.Slot == from ? c with { Slot = to }
            : c.Slot == to ? c with { Slot = from } : c).ToList();
        if (from == 1 || to == 1)
        {
            var other = from == 1 ? to : from;
            if (!_panes.TryGetValue(other, out var pane)) return;
            _tr.SwapContent(pane.Tr);           // kanał 1 jest bez okienka: cała zawartość z tamtej strony do niego
            _mainNote = null;
            spLines.Children.Clear();
            _renderedLines = 0;
            _qsoLine = 0;
            Render();
            FillQso();
            pane.Hz = _plan.FirstOrDefault(c => c.Slot == other)?.Hz ?? 0;
            // A pane left with no frequency and no text is removed and the layout rebuilt;
            // otherwise it is redrawn with its new content.
            if (pane.Hz == 0 && pane.Tr.Lines.Count == 0 && pane.Tr.Pending.Length == 0)
            {
                RemovePane(other);
                BuildPaneLayout();
            }
            else RenderPane(pane);
            return;
        }
        if (!_panes.TryGetValue(from, out var fromPane)) return;
        // When both slots have panes, text, frequency and silence time are swapped in place.
        if (_panes.TryGetValue(to, out var toPane))
        {
            (fromPane.Tr, toPane.Tr) = (toPane.Tr, fromPane.Tr);
            (fromPane.Hz, toPane.Hz) = (toPane.Hz, fromPane.Hz);
            (fromPane.SilentSince, toPane.SilentSince) = (toPane.SilentSince, fromPane.SilentSince);
            RenderPane(fromPane);
            RenderPane(toPane);
            return;
        }
        // When only the source has a pane, a new pane is built for the target from its plan entry
        // and takes over the text and silence time; then the old pane is removed.
        var chan = _plan.FirstOrDefault(c => c.Slot == to);
        if (chan is null) return;
        var np = NewPane(chan);
        np.Tr = fromPane.Tr;
        np.SilentSince = fromPane.SilentSince;
        _panes[to] = np;
        RemovePane(from);
        BuildPaneLayout();
        RenderPane(np);
    }

    /// <summary>Filtr kanału 1 w trybie wielokanałowym: środek i szerokość wg kanału 1 z planu.</summary>
    void ApplyFastMain()
    {
        var f = _fileBp;
        if (f is null) return;
        var c = MultiOn ? _plan.FirstOrDefault(p => p.Slot == 1) : null;
        _fastMainFilter = c is not null;
        // Example: LoHz 580 and HiHz 620 center the filter at 600 Hz with the channel's WidthHz.
        // With multi mode off or no channel 1, only the flag is cleared and the filter keeps its
        // setting.
        if (c is not null) f.Set((c.LoHz + c.HiHz) / 2, c.WidthHz);
    }

    void ShowLimitHint(int slot, (int Max, int Search, int Fits) lim)
    {
        // Max below Fits means the user's setting blocked the slot; otherwise the hardware
        // measurement did.
        tbMulti.Text = lim.Max < lim.Fits
            ? Tn("multiLimitSet", "Kanał # jest wyłączony: „Najwięcej stacji naraz” = # (Ustawienia → Dekoder).", $"{slot}", $"{lim.Max}")
            : Tn("multiLimitHw", "Kanału # nie ma: ten komputer czyta naraz najwyżej # stacje — tyle zmieścił pomiar wydajności sprzętu.", $"{slot}", $"{lim.Max}");
        btnMultiNever.IsVisible = false;
        bdMulti.IsVisible = true;
        AppLog.Add("multi", $"klik {slot} ponad limit {lim.Max} (sprzęt {lim.Fits})");
    }

    string MultiLimitNote()
    {
        var (max, _, _) = MultiLimits();
        // The extra line is returned only when fewer than four channels are allowed.
        return max < 4 ? "\n" + Tn("wfLimit", "Ten komputer: najwyżej # stacje naraz (kliki ponad to nic nie robią).", $"{max}") : "";
    }

    void ClosePane(int slot)
    {
        // Closing unpins the slot and ignores its frequency. The station stays out of the plan
        // until a click or drag within 30 Hz of it, or FullAuto.
        if (!_panes.TryGetValue(slot, out var p)) return;
        _manual.Remove(slot);
        _ignored.Add(p.Hz);                  // stacja nie wraca do planu
        _planner.Forget(p.Hz);               // plan nie „pamięta” go dalej
        AppLog.Add("multi", $"pole {slot} ({p.Hz:0} Hz) zamknięte");
        RemovePane(slot);
        BuildPaneLayout();
        Replan();
    }

    /// <summary>Usunięcie kanału: gdy ma pole, zamyka je; inaczej kółko znika z wodospadu i powstaje nowy plan.</summary>
    void RemoveChannel(int slot)
    {
        if (!CanEditChannels) return;
        if (_panes.ContainsKey(slot)) { ClosePane(slot); return; }
        // Without a pane, the same unpin, ignore and forget steps run on the plan entry alone.
        var c = _plan.FirstOrDefault(p => p.Slot == slot);
        if (c is null) return;
        _manual.Remove(slot);
        _ignored.Add(c.Hz);
        _planner.Forget(c.Hz);
        AppLog.Add("multi", $"kanał {slot} ({c.Hz:0} Hz) usunięty z wodospadu");
        Replan();
    }

    /// <summary>Przeciągnięcie kółka na tle wodospadu: trafiło na inną stację = zamiana, w próżnię = kanał za nim.</summary>
    void MoveChannel(int slot, double hz)
    {
        if (!CanEditChannels) return;
        hz = Math.Round(SnapTone(hz), 1);
        // Other channels within TuneBigHz of the drop point count as a hit; the dragged slot
        // itself is excluded.
        var hit = _plan.Where(c => c.Slot != slot && Math.Abs(c.Hz - hz) <= TuneBigHz)
            .OrderBy(c => Math.Abs(c.Hz - hz)).FirstOrDefault();
        if (hit is { }) { OnChannelClicked(slot, hit.Hz); return; }   // trafił kółkiem innego kanału: zamiana miejscami
        // A drop on empty waterfall works like a click there: the slot is pinned to the snapped
        // tone.
        _ignored.RemoveAll(i => Math.Abs(i - hz) <= 30);
        _manual = ChannelPlan.Click(_manual, slot, hz);
        AppLog.Add("multi", $"kanał {slot} przeciągnięty na {hz:0} Hz");
        Replan();
    }

    void FullAuto()
    {
        // Drops every pin, every ignored frequency and the planner's memory, then replans from the
        // last scan alone.
        _manual.Clear();
        _ignored.Clear();
        _planner.Reset();
        AppLog.Add("multi", "pełne auto");
        Replan();
    }
}
