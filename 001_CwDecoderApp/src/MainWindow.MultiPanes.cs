/*
 * Runs the window's multi-station mode. Decoder channel events are posted to the UI thread, and
 * OnChannel feeds each channel's committed characters into the shared collector _mtext. The words
 * it releases are split between the main transcript, for words near the plan's slot-1 frequency,
 * and the station panes, matched by frequency or else by slot. UpdatePanes brings the _panes
 * dictionary in line with the current _plan, and ShowPaneHead rebuilds each header from pane state
 * whenever that state changes. ResetMulti drops pins, ignored frequencies and every pane, while
 * ClearMultiKeepChannels only wipes text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Audio;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Tryb wielu stacji: kanały dekodowane równolegle, każdy poza kanałem 1 we własnym polu
/// z transkrypcją i nagłówkiem.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Full reset of multi mode: pins, ignored frequencies, planner, plan, last stations and all
    /// panes are discarded, then the layout, main header and marks are redrawn.
    /// </summary>
    void ResetMulti()
    {
        _manual = new();
        _ignored.Clear();
        _planner.Reset();
        _mtext = new();
        _plan = Array.Empty<Channel>();
        _lastStations = Array.Empty<KeyedStations.Station>();
        _lastWin = Array.Empty<float[]>();
        _mainNote = null;
        // Iterates a ToList copy because RemovePane removes entries from _panes, and changing the
        // dictionary while enumerating its Keys would throw.
        foreach (var slot in _panes.Keys.ToList()) RemovePane(slot);
        BuildPaneLayout();
        ShowMainHead();
        ShowMarks();
    }

    /// <summary>Czyści tekst pól i zbiorówki, ale zostawia rozpoznane kanały: przypięcia i plan
    /// zostają bez zmian.</summary>
    void ClearMultiKeepChannels()
    {
        // Only text goes: pane objects keep their slot and Hz, and _plan, _manual and _ignored are
        // untouched.
        ClearPanes();
        _mtext = new();
        _lastStations = Array.Empty<KeyedStations.Station>();
        _lastWin = Array.Empty<float[]>();
        _mainNote = null;
        ShowMainHead();
        ShowMarks();
    }

    /// <summary>Po starcie nowego dekodera zbiorówka i planista zaczynają od zera, pola tracą
    /// znacznik ciszy, a plan jest liczony na nowo, gdy są kanały.</summary>
    void MultiEngineStarted()
    {
        _mainNote = null;
        _mtext = new();
        _planner.Reset();
        // SilentSince values are times on the previous engine's clock, which ShowPaneHead
        // subtracts from _engine.Now, so they are cleared instead of carried across.
        foreach (var p in _panes.Values) p.SilentSince = null;
        // Replans only when something exists to plan for: pinned channels or panes already on
        // screen.
        if (MultiOn && (_manual.Count > 0 || _panes.Count > 0)) Replan();
    }

    /// <summary>Podpina zdarzenia kanałów dekodera; obsługa idzie w wątku UI i tylko dla bieżącego
    /// <see cref="_engine"/>.</summary>
    void WireMulti(DecoderEngine eng)
    {
        // The handler captures eng, and the posted work runs later on the UI thread.
        eng.ChannelUpdated += (ch, st) => Dispatcher.UIThread.Post(() =>
        {
            // Drops events that an engine queued before it was replaced by a newer one.
            if (!ReferenceEquals(_engine, eng)) return;
            OnChannel(ch, st, false);
        });
        eng.ChannelClosed += (ch, st) => Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_engine, eng)) return;
            OnChannel(ch, st, true);
        });
        eng.MainClosed += () => Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_engine, eng)) ShowMainNote();
        });
    }

    /// <summary>Dodaje stan jednego kanału do zbiorówki i rozsyła gotowe słowa: te przy kanale 1
    /// do głównej transkrypcji, pozostałe do transkrypcji ich pól.</summary>
    void OnChannel(MultiLive.Ch ch, LiveState st, bool closed, double? atNow = null)
    {
        // The explicit time wins, then the engine clock, and 0 when there is neither.
        double now = atNow ?? _engine?.Now ?? 0;
        _mtext.Add(ch.Id, ch.Def.Slot, ch.Def.Hz, ch.Def.LevelDb, ch.StartAbs,
                   st.CommittedNew, st.CommittedNewChars, now);
        // A closing channel is also closed in the collector, and closed is passed on to Release
        // below.
        if (closed) _mtext.Close(ch.Id, ch.Def.Slot, ch.Def.Hz, ch.Def.LevelDb, ch.StartAbs, now);

        var updated = new HashSet<Pane>();
        var plan0 = _plan.FirstOrDefault(c => c.Slot == 1);
        // Words within TuneBigHz of any ignored frequency are discarded before any routing.
        var w1 = _mtext.Release(now, closed).Where(w => !_ignored.Any(i => Math.Abs(i - w.Hz) <= TuneBigHz)).ToList();
        // With no slot-1 channel in the plan, nothing goes to the main transcript and every word
        // is offered to the panes.
        var own1 = plan0 == null ? new List<MultiText.Word>()
                 : w1.Where(w => Math.Abs(w.Hz - plan0.Hz) <= TuneBigHz).ToList();
        if (own1.Count > 0) { _tr.ApplyWords(own1.Select(w => (w.Text, w.T0, w.T1, w.Conf, 0))); Render(); }

        // PaneFor returns null when no pane matches by frequency or slot, and those words are
        // skipped.
        foreach (var g in w1.Except(own1).GroupBy(w => PaneFor(w.Hz, w.Slot)))
        {
            var p = g.Key;
            if (p == null) continue;
            p.Tr.ApplyWords(g.Select(w => (w.Text, w.T0, w.T1, w.Conf, 0)));
            updated.Add(p);
        }

        // The reporting channel's own pane gets its speed and provisional text even when no words
        // were released this time.
        var dp = PaneFor(ch.Def.Hz, ch.Def.Slot);
        if (dp != null)
        {
            // The operator id comes from the last committed character, else the last provisional
            // one, else -1.
            int op = st.CommittedNewChars.Count > 0 ? st.CommittedNewChars[^1].Op
                   : st.ProvisionalChars.Count > 0 ? st.ProvisionalChars[^1].Op : -1;
            // Uses the speed measured for that operator; failing that, a single measured speed is
            // used if it is positive. Example: Wpm {3: 22} and op -1 gives 22.
            if (st.Wpm.TryGetValue(op, out double w) || (st.Wpm.Count == 1 && (w = st.Wpm.Values.First()) > 0))
                dp.Wpm = w;
            // A closed channel has its provisional tail cleared instead of left hanging.
            dp.Tr.SetProvisional(closed ? "" : st.Provisional.Trim(), closed ? null : st.ProvisionalChars);
            updated.Add(dp);
        }
        // The HashSet renders a pane once even when both the word path and the provisional path
        // touched it.
        foreach (var p in updated) { RenderPane(p); ShowPaneHead(p); }
    }

    void ClearPanes()
    {
        foreach (var p in _panes.Values)
        {
            // The new transcript shares the main transcript's vocabulary, session start and
            // TimeOffset, so pane times line up with the main one.
            p.Tr = new(LivePipe().Vocabulary, _sessionStartUtc) { TimeOffset = _tr.TimeOffset };
            p.Lines.Children.Clear(); p.Rendered = 0; ShowPaneHead(p);
        }
    }

    /// <summary>Pole stacji o częstotliwości w granicy <see cref="TuneBigHz"/>, a gdy takiego nie ma,
    /// pole o danym numerze.</summary>
    Pane PaneFor(double hz, int slot) =>
        _panes.Values.FirstOrDefault(p => Math.Abs(p.Hz - hz) <= TuneBigHz) ?? _panes.GetValueOrDefault(slot);

    /// <summary>Nowe pola, przejścia stacji, pauzy i nagłówki zgodnie z bieżącym <see cref="_plan"/>.</summary>
    void UpdatePanes(double now)
    {
        // Only plan slots 2 and up get panes, because slot 1 is shown in the main transcript.
        bool layoutDirty = false;
        foreach (var c in _plan.Where(c => c.Slot >= 2))
        {
            if (!_panes.TryGetValue(c.Slot, out var p))
            {
                p = NewPane(c); _panes[c.Slot] = p; layoutDirty = true;
            }
            else if (Math.Abs(p.Hz - c.Hz) > 60)
            {
                // The label is taken before Hz changes, so the note names the old station. A shift
                // of 60 Hz or less leaves p.Hz unchanged: 700→740 does nothing, while 700→780 adds
                // a note and moves the pane.
                p.Tr.AddNote($"— {StationLabel(p)} → {c.Hz:0} Hz —", now); // przejście gdzie indziej: nowa rozmowa
                p.Hz = c.Hz; RenderPane(p);
            }
            p.Manual = c.Manual;
            p.Kind = c.Kind;
            p.Paused = c.Paused;
            // ??= keeps the first pause time, so a channel that stays paused does not restart its
            // quiet counter.
            if (c.Paused) p.SilentSince ??= now;
            else p.SilentSince = null;
        }
        // Panes whose slot has dropped out of the plan stay on screen as paused.
        foreach (var p in _panes.Values.Where(p => _plan.All(c => c.Slot != p.Slot)))
        {
            // wypadł z planu: pole zostaje, ale jest wstrzymane
            p.Paused = true; p.SilentSince ??= now;
        }
        foreach (var p in _panes.Values) ShowPaneHead(p);
        // The layout is rebuilt only when a pane was added here.
        if (layoutDirty) BuildPaneLayout();
    }

    Pane NewPane(Channel c)
    {
        var p = new Pane
        {
            Slot = c.Slot, Hz = c.Hz, Manual = c.Manual, Kind = c.Kind,
            Tr = new(LivePipe().Vocabulary, _sessionStartUtc) { TimeOffset = _tr.TimeOffset },
            Lines = new StackPanel { Spacing = 4 }, Head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 },
        };
        // Lines is wrapped in a ScrollViewer so long transcripts scroll inside the pane.
        p.Sv = new ScrollViewer { Padding = new(12, 8), Content = p.Lines };
        var head = new Border
        {
            Padding = new(10, 5, 6, 3),
            BorderBrush = new SolidColorBrush(Color.Parse("#2A2E36")),
            BorderThickness = new(0, 0, 0, 1),
            Background = Brushes.Transparent,
            Cursor = new(StandardCursorType.SizeAll),
            Child = PaneHeadWithAi(p),
        };
        ToolTip.SetTip(head, T("paneDrag", "Przeciągnij nagłówek: na prawy brzeg — pole obok pola 1, na dół — pod spodem."));
        // The whole header border is the drag handle, which matches its SizeAll cursor.
        HookDrag(head, p);
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(p.Sv);
        // Root is the control the layout places and RemovePane detaches.
        p.Root = new Border
        {
            Classes = { "panel" },
            Background = new SolidColorBrush(Color.Parse("#161616")),
            Child = dock,
        };
        AppLog.Add("multi", $"pole {c.Slot} ({c.Hz:0} Hz)");
        return p;
    }

    void RemovePane(int slot)
    {
        // An unknown slot is a no-op, and Root is removed from whatever Panel currently holds it.
        if (!_panes.Remove(slot, out var p)) return;
        (p.Root.Parent as Panel)?.Children.Remove(p.Root);
    }

    /// <summary>Znak wywołania stacji z tekstu po ostatniej notce: najczęstszy znak stojący po "DE",
    /// a bez niego najczęstszy znak powtórzony co najmniej dwa razy. <c>null</c>, gdy go nie ma.</summary>
    static string MainCall(IEnumerable<TLine> lines)
    {
        // Only words after the last note line count; if the last line is a note, the list is empty
        // and the result is null.
        var words = lines.Reverse().TakeWhile(l => l.Note == null).Reverse().SelectMany(l => l.Words).ToList();
        // Skip(1) with index i makes words[i] the word before w, so only words directly after "DE"
        // are kept. Example: "CQ DE SP5ABC" yields SP5ABC.
        var call = words.Skip(1).Where((w, i) => words[i].Text == "DE" && IsSolidCall(w))
                        .GroupBy(w => w.Text).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        // The fallback needs at least two occurrences; on equal counts the first group in word
        // order wins, because OrderByDescending is stable.
        return call ?? words.Where(IsSolidCall).GroupBy(w => w.Text).Where(g => g.Count() >= 2)
                            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
    }

    static string StationLabel(Pane p) => MainCall(p.Tr.Lines) ?? $"{p.Hz:0} Hz";

    /// <summary>Opis kanału niepewnego lub zgrupowanego: najbliższy inny kanał planu i odstęp w Hz.</summary>
    string KindNote(int slot, double hz, ChannelKind kind, IEnumerable<(int slot, double hz)> all)
    {
        if (kind == ChannelKind.Normal) return "";
        // Nearest other channel with a positive Hz; with none, the default tuple has slot 0 and
        // the generic text is used.
        var nearest = all.Where(c => c.slot != slot && c.hz > 0).OrderBy(c => Math.Abs(c.hz - hz)).FirstOrDefault();
        if (nearest.slot == 0) return kind == ChannelKind.Together
            ? T("multiGroup", "grupa — za blisko sąsiada, jeden wspólny kanał") : T("multiUnsure", "niepewny — sąsiad 40–80 Hz obok");
        // Example: this channel at 700 Hz with slot 3 at 745 Hz gives "45".
        string d = $"{Math.Abs(nearest.hz - hz):0}";
        return kind == ChannelKind.Together
            ? Tn("multiGroup2", "za blisko — kanał # (# Hz) tylko # Hz obok, sieć ich nie rozdzieli", $"{nearest.slot}", $"{nearest.hz:0}", d)
            : Tn("multiUnsure2", "niepewny — kanał # (# Hz) tylko # Hz obok", $"{nearest.slot}", $"{nearest.hz:0}", d);
    }

    /// <summary>Stacja z pola staje się kanałem 1 (prawy klik w numer pola).</summary>
    void MakeMain(Pane p)
    {
        // Does nothing for the main pane itself or when channels cannot be edited.
        if (p.Slot == 1 || !CanEditChannels) return;
        AppLog.Add("multi", $"pole {p.Slot} ({p.Hz:0} Hz) na kanał 1 (prawy klik w numer)");
        OnChannelClicked(1, p.Hz);
    }

    /// <summary>Nagłówek pola: numer kanału (prawy klik czyni stację główną), znak lub częstotliwość,
    /// tempo, uwaga o ciszy albo sąsiedztwie i przycisk zamknięcia.</summary>
    void ShowPaneHead(Pane p)
    {
        // The header is rebuilt from scratch on every call, so old handlers leave with the old
        // controls.
        p.Head.Children.Clear();
        var circle = SlotCircle(p.Slot, p.Manual, 18);
        circle.Cursor = new(StandardCursorType.Hand);
        ToolTip.SetTip(circle, T("paneToMain2", "Prawy klik — ta stacja staje się główną (1)."));
        circle.PointerPressed += (_, e) =>
        {
            // Only a right press counts, and marking it handled keeps it from reaching the
            // draggable header.
            if (!e.GetCurrentPoint(circle).Properties.IsRightButtonPressed) return;
            e.Handled = true; MakeMain(p);
        };
        p.Head.Children.Add(circle);
        p.Head.Children.Add(new TextBlock { Text = StationLabel(p), FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center });
        // The frequency is added separately only when the label is a callsign, since otherwise the
        // label already shows Hz.
        if (MainCall(p.Tr.Lines) != null)
            p.Head.Children.Add(new TextBlock { Text = $"{p.Hz:0} Hz", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")), VerticalAlignment = VerticalAlignment.Center });
        // NaN means no speed has been measured yet, and the field stays blank.
        var wpm = new TextBlock { Text = double.IsNaN(p.Wpm) ? "" : $"{p.Wpm:0} WPM", FontSize = 11, MinWidth = 46, Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(wpm, T("wpmTip", "Tempo nadawania tej stacji w słowach na minutę (WPM), zmierzone z sygnału"));
        p.Head.Children.Add(wpm);
        // Quiet time takes precedence over the neighbour note and is elapsed engine time plus 8.
        // Example: SilentSince 100 and Now 112 gives "cisza 20 s".
        string note = p.SilentSince is { } s && _engine != null
            ? Tn("paneQuiet", "cisza # s", $"{_engine.Now - s + 8:0}")
            : KindNote(p.Slot, p.Hz, p.Kind, _plan.Select(c => (c.Slot, c.Hz)));
        if (note.Length > 0) p.Head.Children.Add(new TextBlock
        { Text = "· " + note, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")), VerticalAlignment = VerticalAlignment.Center });
        var close = new Button { Content = "×", Classes = { "chip" }, Padding = new(5, 0), MinWidth = 0, MinHeight = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(close, T("paneClose", "Zamknij pole i kanał (stacja pomijana do „Pełne auto”)"));
        // The slot is copied so the click closes by slot number and not through the captured pane.
        int slot = p.Slot;
        close.Click += (_, _) => ClosePane(slot);
        p.Head.Children.Add(close);
        ToolTip.SetTip(p.Head, $"{T("multiStrip", "Kanał")} {p.Slot} · " +
                               (p.Manual ? T("multiManual", "wskazany ręcznie") : T("multiAutoCh", "dobrany przez program")));
    }

    /// <summary>Nagłówek pola z przyciskiem Ai z prawej, który otwiera analizę rozmowy tego pola.
    /// Przycisk widoczny tylko przy włączonym <see cref="AppSettings.DeepAi"/>.</summary>
    Control PaneHeadWithAi(Pane p)
    {
        // Visibility is read from DeepAi once, when the button is created.
        var ai = new Button { Content = "Ai", Classes = { "chip" }, Padding = new(7, 0), MinWidth = 0, Height = 20, VerticalAlignment = VerticalAlignment.Center, IsVisible = App.Settings.DeepAi };
        ToolTip.SetTip(ai, T("aiPaneTip", "Analiza AI tej rozmowy: poprawa i „po ludzku”"));
        int slot = p.Slot;
        ai.Click += (_, _) =>
        {
            // The pane is looked up at click time, so a closed pane does nothing and the current
            // transcript is analysed.
            if (_panes.TryGetValue(slot, out var q))
                OpenAiFor(q.Tr.Lines, $"{StationLabel(q)} · {q.Hz:0} Hz", false);
        };
        _aiButtons.Add(ai);
        var d = new DockPanel();
        DockPanel.SetDock(ai, Dock.Right);
        d.Children.Add(ai);
        // Added last, the header fills the space the docked Ai button leaves.
        d.Children.Add(p.Head);
        return d;
    }
}
