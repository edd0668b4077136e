/*
 * Builds the main pane's header and arranges the extra panes around the main pane, bdMain. Panes
 * go either in a right-hand column or in a bottom row, with splitters between them. A slot-to-zone
 * map, _zone, and two size fractions, _rightFrac and _belowFrac, are shared state. LoadPaneLayout
 * fills them from App.Settings.MultiLayout. Header drags and splitter drags change them and call
 * SavePaneLayout, and a zone change also reruns BuildPaneLayout. InitDrop lets the waterfall and
 * the pane area accept an existing file and passes it to OpenFile with a mode chosen by the drop
 * target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CwDecoder.App.Controls;
using CwDecoder.Core.Dsp;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    // ── nagłówek pola 1 z tekstem ─────────────────────────────────

    /// <summary>Nagłówek okna głównego. W MultiOn: kółko pola 1, znak (albo Hz),
    /// Hz i uwaga o pozostałych polach. Bez pola 1: znak z transkrypcji
    /// i zaznaczona albo słuchana częstotliwość.</summary>
    private void ShowMainHead()
    {
        // With MultiOn off, main is always null and the solo branch runs; with it on, the header
        // follows the plan entry for slot 1 if there is one.
        var main = MultiOn ? _plan.FirstOrDefault(c => c.Slot == 1) : null;
        bdMainHead.IsVisible = true;                                   // zawsze, także gdy pola 1 nie ma
        if (main == null)
        {
            // zaznaczenie w transkrypcji ma pierwszeństwo przed słuchaną
            // częstotliwością, która liczy się tylko przez 20 s
            string? call = MainCall(_tr.Lines);
            // _selHz wins when non-null; otherwise _listenHz counts only if positive and set less
            // than 20 s ago per _listenAt, else no frequency is shown.
            double? hz = _selHz
                        ?? (_listenHz > 0 && DateTime.UtcNow - _listenAt < TimeSpan.FromSeconds(20) ? _listenHz : (double?)null);
            // The key records what was last drawn, so a repeat call with the same call and rounded
            // Hz returns without rebuilding; e.g. no call and 700.4 Hz gives "solo||700".
            string key = $"solo|{call}|{hz:0}";
            if (key == _mainHeadKey) return;
            _mainHeadKey = key;
            spMainHead.Children.Clear();
            if (call != null) spMainHead.Children.Add(new TextBlock { Text = call, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center });
            // The frequency is smaller and dimmer when a call is shown beside it.
            if (hz is double hhz) spMainHead.Children.Add(new TextBlock { Text = $"{hhz:0} Hz", FontSize = call != null ? 11 : 12,
                Foreground = new SolidColorBrush(Color.Parse(call != null ? "#8A8A8A" : "#B8B8B8")), VerticalAlignment = VerticalAlignment.Center });
            // With neither a call nor a frequency, a placeholder from T keeps the header from
            // being empty.
            if (call == null && hz == null)
                spMainHead.Children.Add(new TextBlock { Text = T("mainHeadNone", "Odczyt"), FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")), VerticalAlignment = VerticalAlignment.Center });
            return;
        }
        // Clearing the key makes the next solo call rebuild even if its key equals the last solo
        // one; this branch itself always rebuilds.
        _mainHeadKey = null; // pole1 zmienia się w czasie — bez cache
        spMainHead.Children.Clear();
        spMainHead.Children.Add(SlotCircle(1, main.Manual, 18));
        // A call from MainCall becomes the bold text with Hz added after it; without one, Hz alone
        // takes the bold position.
        string? who = MainCall(_tr.Lines);
        spMainHead.Children.Add(new TextBlock
        {
            Text = who ?? $"{main.Hz:0} Hz", FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (who != null) spMainHead.Children.Add(new TextBlock
        {
            Text = $"{main.Hz:0} Hz", FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // KindNote gets slot 1's Hz and kind plus every plan slot with its Hz; a non-empty result
        // is appended after a middle dot.
        string others = KindNote(1, main.Hz, main.Kind, _plan.Select(c => (c.Slot, c.Hz)));
        if (others.Length > 0) spMainHead.Children.Add(new TextBlock
        {
            Text = "· " + others, FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#8A8A8A")),
            VerticalAlignment = VerticalAlignment.Center,
        });
    }

    /// <summary>
    /// A size-by-size badge in the slot's channel colour, filled with dark text when manual and
    /// outlined with coloured text otherwise; radius of half the size makes a circle, e.g. 18 gives
    /// 9.
    /// </summary>
    private static Border SlotCircle(int slot, bool manual, double size)
    {
        var c = Color.Parse(ChannelColors.Hex(slot));
        return new Border
        {
            Width = size, Height = size, CornerRadius = new(size / 2),
            BorderBrush = new SolidColorBrush(c), BorderThickness = new Thickness(1.5),
            Background = manual ? new SolidColorBrush(c) : Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = slot.ToString(), FontWeight = FontWeight.Bold, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = manual ? new SolidColorBrush(Color.Parse("#0A0C14")) : new SolidColorBrush(c),
            },
        };
    }

    private void RenderPane(Pane p)
    {
        // Checked before syncing so the pane keeps following new lines only if it was already at
        // the bottom; scrolling up stops the auto-scroll.
        bool atEnd = AtEnd(p.Sv);
        // p.Rendered is passed by ref so SyncLines can update it; the lambda supplies horizontal
        // LineRow controls as new rows.
        SyncLines(p.Lines.Children, p.Tr, ref p.Rendered, _ => new LineRow { Orientation = Orientation.Horizontal });
        if (atEnd) p.Sv.ScrollToEnd();
    }

    /// <summary>Odczyt rozkładu: pary "pole+strefa" (pola 2–4, strefa R/B),
    /// potem udział prawego panelu i udział dolnego panelu.</summary>
    private void LoadPaneLayout()
    {
        // Expected form, e.g. "2R3B4R;0.35;0.25". Split always yields at least one element, so
        // parts[0] exists even for an empty setting.
        var parts = App.Settings.MultiLayout.Split(';');
        // Stepping by two while i + 1 < Length reads whole pairs only; a trailing odd character is
        // ignored.
        for (int i = 0; i + 1 < parts[0].Length; i += 2)
        {
            char slot = parts[0][i], zone = parts[0][i + 1];
            // Pairs outside slots 2–4 or zones B/R are skipped, leaving that slot's current entry
            // untouched.
            if (slot >= '2' && slot <= '4' && (zone == 'B' || zone == 'R'))
                _zone[slot - '0'] = zone;
        }
        // Missing or unparsable values keep the current fraction; parsed ones are clamped to
        // 0.15–0.8.
        if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var right))
            _rightFrac = Math.Clamp(right, 0.15, 0.8);
        if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var below))
            _belowFrac = Math.Clamp(below, 0.15, 0.8);
    }

    private void SavePaneLayout()
    {
        // Pairs in slot order, fractions with two decimals and invariant culture so LoadPaneLayout
        // reads them back; zones {2:R,3:B} with 0.3 and 0.25 give "2R3B;0.30;0.25".
        App.Settings.MultiLayout = string.Concat(_zone.OrderBy(z => z.Key).Select(z => $"{z.Key}{z.Value}"))
                                   + string.Create(CultureInfo.InvariantCulture, $";{_rightFrac:0.00};{_belowFrac:0.00}");
    }

    /// <summary>Rozkład okienek: pola w strefie 'R' pod sobą obok okna głównego,
    /// pola w strefie 'B' pod spodem; między nimi splittery, a ich
    /// położenie zapisuje się w ustawieniach.</summary>
    private void BuildPaneLayout()
    {
        // A pane with no _zone entry defaults to the right column; both lists are ordered by slot.
        var right = _panes.Keys.Where(k => _zone.GetValueOrDefault(k, 'R') == 'R').OrderBy(k => k)
                              .Select(k => _panes[k].Root).ToList();
        var below = _panes.Keys.Where(k => _zone.GetValueOrDefault(k, 'R') == 'B').OrderBy(k => k)
                              .Select(k => _panes[k].Root).ToList();
        // The TX line leaves the main pane whenever any other pane will be shown.
        PlaceTxLine(right.Count + below.Count > 0);
        // Every pane root and bdMain are detached first, because a control can have only one
        // parent and the old grids are discarded; ToList fixes the sequence before removal.
        foreach (var pane in _panes.Values.Select(p => p.Root).Append(bdMain).ToList())
        {
            (pane.Parent as Panel)?.Children.Remove(pane);
        }
        grPanes.Children.Clear();
        grPanes.RowDefinitions.Clear();
        grPanes.ColumnDefinitions.Clear();

        // Without right-hand panes, bdMain goes straight into row 0 of grPanes.
        Control top = bdMain;
        if (right.Count > 0)
        {
            var cols = new Grid();
            // Star weights use the fraction directly: 0.35 gives 0.65* : 6 px : 0.35*, so the
            // column gets 35% of the width beside the splitter.
            cols.ColumnDefinitions.Add(new(1 - _rightFrac, GridUnitType.Star));
            cols.ColumnDefinitions.Add(new(6, GridUnitType.Pixel));
            cols.ColumnDefinitions.Add(new(_rightFrac, GridUnitType.Star));
            Grid.SetColumn(bdMain, 0); cols.Children.Add(bdMain);
            var spl = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
            Grid.SetColumn(spl, 1);
            // After a drag the actual widths are turned back into a clamped fraction and saved;
            // the columns stay as the splitter left them.
            spl.DragCompleted += (_, _) =>
            {
                var a = cols.ColumnDefinitions[0].ActualWidth; var b = cols.ColumnDefinitions[2].ActualWidth;
                if (a + b > 0) { _rightFrac = Math.Clamp(b / (a + b), 0.15, 0.8); SavePaneLayout(); }
            };
            cols.Children.Add(spl);
            var stack = Stack(right); Grid.SetColumn(stack, 2); cols.Children.Add(stack);
            top = cols;
        }
        Grid.SetRow(top, 0);
        grPanes.Children.Add(top);
        // With no bottom panes, grPanes has no row definitions and top fills it.
        if (below.Count == 0) return;
        grPanes.RowDefinitions.Add(new(1 - _belowFrac, GridUnitType.Star));
        grPanes.RowDefinitions.Add(new(6, GridUnitType.Pixel));
        grPanes.RowDefinitions.Add(new(_belowFrac, GridUnitType.Star));
        var sp = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, Background = Brushes.Transparent };
        Grid.SetRow(sp, 1);
        sp.DragCompleted += (_, _) =>
        {
            var a = grPanes.RowDefinitions[0].ActualHeight; var b = grPanes.RowDefinitions[2].ActualHeight;
            if (a + b > 0) { _belowFrac = Math.Clamp(b / (a + b), 0.15, 0.8); SavePaneLayout(); }
        };
        grPanes.Children.Add(sp);
        var below2 = Stack(below); Grid.SetRow(below2, 2);
        grPanes.Children.Add(below2);
    }

    /// <summary>Linia TX w oknie głównym, gdy nie ma innych pól,
    /// albo w osobnym pasku bdTxHost, gdy są.</summary>
    private void PlaceTxLine(bool outside)
    {
        // The TX line moves only when bdMain's child is a DockPanel; otherwise it stays where it
        // is.
        if (bdMain.Child is not DockPanel dp) return;
        if (outside && bdTxLine.Parent == dp)
        {
            dp.Children.Remove(bdTxLine);
            bdTxHost.Child = bdTxLine;
        }
        else if (!outside && bdTxLine.Parent == bdTxHost)
        {
            bdTxHost.Child = null;
            // Reinserting at index 1, or 0 when empty, puts the line after the first docked child.
            dp.Children.Insert(Math.Min(1, dp.Children.Count), bdTxLine);
        }
        bdTxHost.IsVisible = bdTxHost.Child != null && bdTxLine.IsVisible;
        // The flag attaches the visibility handler once, although PlaceTxLine runs on every
        // rebuild.
        if (!_txHostHooked)
        {
            _txHostHooked = true;
            bdTxLine.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) bdTxHost.IsVisible = bdTxHost.Child != null && bdTxLine.IsVisible; };
        }
    }

    /// <summary>Grid z polami pod sobą i splitterami między nimi.</summary>
    private static Grid Stack(List<Border> panes)
    {
        var g = new Grid();
        // Rows alternate pane, 6 px splitter, pane, with equal 1* weights; three panes make five
        // rows with panes in 0, 2 and 4. These splitter positions are not saved.
        for (int i = 0; i < panes.Count; i++)
        {
            if (i > 0)
            {
                g.RowDefinitions.Add(new(6, GridUnitType.Pixel));
                var sp = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, Background = Brushes.Transparent };
                Grid.SetRow(sp, g.RowDefinitions.Count - 1);
                g.Children.Add(sp);
            }
            g.RowDefinitions.Add(new(1, GridUnitType.Star));
            Grid.SetRow(panes[i], g.RowDefinitions.Count - 1);
            g.Children.Add(panes[i]);
        }
        return g;
    }

    /// <summary>Przeciąganie okna myszą za nagłówek — na prawy panel albo
    /// pod spód. Podgląd = wskaźnik, efekt na Released.</summary>
    private void HookDrag(Control head, Pane p)
    {
        // These captured locals are per header, so each pane keeps its own drag state.
        char? target = null;
        bool down = false; Point start = new();
        head.PointerPressed += (_, e) =>
        {
            // Presses on a Button in the header are left to the button; includeSelf true also
            // covers the source being the button itself.
            if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) != null) return;   // klik w przycisk ≠ przeciąganie
            if (!e.GetCurrentPoint(head).Properties.IsLeftButtonPressed) return;
            down = true; target = default;
            start = e.GetPosition(pnPanes);
            // Capture keeps move and release events coming to head when the pointer leaves it.
            e.Pointer.Capture(head);
        };
        head.PointerMoved += (_, e) =>
        {
            if (!down) return;
            var q = e.GetPosition(pnPanes);
            // A move under 8 px in Manhattan distance counts as a click and leaves target
            // unchanged.
            if (Math.Abs(q.X - start.X) + Math.Abs(q.Y - start.Y) < 8) return;
            double w = pnPanes.Bounds.Width, h = pnPanes.Bounds.Height;
            // On a 1000×800 area: (700,300) is in the right 40% and above the bottom quarter, so
            // 'R'; (300,600) is below 55%, so 'B'; (300,200) gives null.
            target = q.X > w * 0.6 && q.Y < h * 0.75 ? 'R' : (q.Y > h * 0.55 ? 'B' : null);
            bdDockHint.IsVisible = target != null;
            // The hint starts where that zone's panes begin under the current fractions.
            bdDockHint.Margin = target == 'R' ? new Thickness(w * (1 - _rightFrac), 0, 0, 0)
                                              : new Thickness(0, h * (1 - _belowFrac), 0, 0);
        };
        head.PointerReleased += (_, e) =>
        {
            if (!down) return;
            down = false; e.Pointer.Capture(null);
            bdDockHint.IsVisible = false;
            // With no target or the same zone nothing happens; a real change is logged, saved and
            // the layout rebuilt.
            if (target is char t)
            {
                if (_zone.GetValueOrDefault(p.Slot, 'R') != t)
                {
                    _zone[p.Slot] = t;
                    CwDecoder.Core.Settings.AppLog.Add("multi", $"pole {p.Slot}: {(t == 'R' ? "obok pola 1" : "pod spodem")}");
                    SavePaneLayout();
                    BuildPaneLayout();
                }
            }
        };
    }

    private void InitDrop()
    {
        // DragOver offers Copy only when DroppedFile finds an existing local file, so any other
        // drag shows no drop.
        void Allow(Control c, FMode m)
        {
            DragDrop.SetAllowDrop(c, true);
            c.AddHandler(DragDrop.DragOverEvent, (object? _, DragEventArgs e) =>
            {
                e.DragEffects = DroppedFile(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
            c.AddHandler(DragDrop.DropEvent, async (object? _, DragEventArgs e) =>
            {
                // The file is checked again on drop, then its name and mode are logged before
                // OpenFile is awaited.
                var path = DroppedFile(e); if (path == null) return;
                CwDecoder.Core.Settings.AppLog.Add("plik", $"upuszczony: {System.IO.Path.GetFileName(path)} → {(m == FMode.Play ? "odtwórz" : "dekoduj")}");
                await OpenFile(path, m);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        }
        Allow(pnWf, FMode.Play);        // waterfall → odtwarzanie
        Allow(pnPanes, FMode.Fast);     // okna → szybkie dekodowanie całości
    }

    private static string? DroppedFile(DragEventArgs e)
    {
        // Only the first file of a multi-file drop counts; a non-local item or a path that no
        // longer exists gives null.
        var path = e.DataTransfer.TryGetFiles()?.FirstOrDefault()?.TryGetLocalPath();
        return path != null && System.IO.File.Exists(path) ? path : null;
    }
}
