/*
 * Draws detected conversations as boxes, with time running down and frequency running across an
 * axis built by joining one segment per group of conversations. BuildSegments gives each segment
 * an offset into a combined axis whose length is _total. XOf turns a segment and frequency into
 * pixels using that offset, the pan offset _off, the zoom factor and a fixed Gap per earlier
 * segment. Drawing, hit testing, tooltips and EnsureVisible all use RectOf, so they match the
 * drawn boxes. The pointer handlers change _zoom and _off and then call Clamp before redrawing;
 * nothing is drawn until SetData has been called.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CwDecoder.Core.Scan;

namespace CwDecoder.App.Analysis;

/// <summary>
/// Map view for a log's conversations: time on the vertical axis, frequency
/// along the horizontal one.
///
/// For an IQ recording the frequency axis is drawn in one segment per band,
/// each as wide as the span of its activity (at least the band's CW segment),
/// with a blank gap between segments. The wheel zooms around the pointer,
/// dragging pans, a double click resets the zoom, and a click on a segment's
/// ruler zooms to that segment.
/// </summary>
public sealed class ConversationMap : Control
{
    /// <summary>
    /// Left is the pixel width of the time-label column; Gap is both the blank width between
    /// segments and the height of the clickable ruler strip at the top.
    /// </summary>
    const double Left = 54, Top = 22, Bottom = 6, Gap = 18, MinSegPx = 90;

    static readonly System.Globalization.CultureInfo Num = System.Globalization.CultureInfo.CurrentCulture;
    static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#1B1D1F")), Grid = new SolidColorBrush(Color.Parse("#2E3236")),
        Label = new SolidColorBrush(Color.Parse("#8A9096")), BandLabel = new SolidColorBrush(Color.Parse("#A8E07E"));
    static readonly Color Conv = Color.Parse("#4FB06A");
    static readonly IPen SelPen = new Pen(Brushes.White, 2), ConvPen = new Pen(new SolidColorBrush(Color.Parse("#2F7A45")), 0.6);

    IqInfo? _info;
    IReadOnlyList<Conversation> _conv = System.Array.Empty<Conversation>();
    /// <summary>
    /// -1 means nothing is selected; otherwise it is an index into _conv.
    /// </summary>
    int _sel = -1;

    // One span per group of conversations: its name, low and high Hz, and its
    // offset and width along the drawn axis.
    List<(string Name, double Lo, double Hi, double Off, double Width)> _segs = new();
    double _total = 1;              // sum of the segment widths, Hz
    /// <summary>
    /// _off is measured along the combined segment axis, not in real frequency.
    /// </summary>
    double _zoom = 1, _off;          // zoom factor / leftmost Hz shown
    /// <summary>
    /// _drag holds the press point and _dragOff the _off at that moment; _dragged is set once the
    /// pointer moves more than 3 px, so the release is not treated as a click.
    /// </summary>
    Point? _drag;
    double _dragOff;
    bool _dragged;

    public event Action<int>? Picked;

    public ConversationMap()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public void SetData(IqInfo info, IReadOnlyList<Conversation> conv)
    {
        // Selection and zoom are reset because old indices and offsets do not fit the new list.
        _info = info; _conv = conv; _sel = -1;
        _zoom = 1; _off = 0;
        BuildSegments();
        InvalidateVisual();
    }

    /// <summary>
    /// Unlike a click, this does not raise Picked; it pans only when zoomed in.
    /// </summary>
    public void Select(int i) { _sel = i; EnsureVisible(i); InvalidateVisual(); }

    void BuildSegments()
    {
        _segs.Clear();
        if (_info is null || _conv.Count == 0) { _total = 1; return; }

        // One segment per band for an IQ recording, a single one otherwise.
        var groups = _conv.GroupBy(c => _info.IsIq ? c.Band : "").OrderBy(g => g.Min(c => c.Hz)).ToList();
        double x = 0;
        foreach (var g in groups)
        {
            double lo = g.Min(c => c.Hz), hi = g.Max(c => c.Hz);
            // An IQ band with activity from 7,010,000 to 7,020,000 Hz and no CW segment becomes
            // 7,008,500 to 7,021,500, which is 13,000 Hz wide and above the 6000 floor. A lone
            // non-IQ tone at 700 Hz becomes 640 to 760, which is only 120 wide, so it is widened
            // around 700 to 550 to 850.
            double margin = _info.IsIq ? 1500 : 60, floor0 = _info.IsIq ? 6000 : 300;
            if (_info.IsIq && g.Key != "")
            {
                // A band with a known CW segment spans at least that segment.
                var seg = CwDecoder.Core.Scan.BandScan.CwSegments.FirstOrDefault(s => s.Name == g.Key);
                // A null Name means FirstOrDefault found no segment for this band.
                if (seg.Name is not null) { lo = Math.Min(lo, seg.Lo * 1000); hi = Math.Max(hi, seg.Hi * 1000); }
            }
            lo -= margin; hi += margin;
            if (hi - lo < floor0) { double mid = (lo + hi) / 2; lo = mid - floor0 / 2; hi = mid + floor0 / 2; }
            double width = hi - lo;
            _segs.Add((g.Key, lo, hi, x, width));
            x += width;
        }
        _total = x;
    }

    /// <summary>
    /// Gives pixels per axis Hz at zoom 1. For example, a width of 1000, three segments and _total
    /// 30000 give (1000-54-8-36)/30000, about 0.03. Max(1, …) keeps the value positive when the
    /// control is very narrow.
    /// </summary>
    double Scale => Math.Max(1, Bounds.Width - Left - 8 - Gap * Math.Max(0, _segs.Count - 1)) / _total;

    /// <summary>
    /// The Gap term is added per segment index and does not scale with zoom.
    /// </summary>
    double XOf(int seg, double hz) => Left + seg * Gap + (_segs[seg].Off + hz - _segs[seg].Lo - _off) * _zoom * Scale;
    /// <summary>
    /// Maps 0 to Seconds onto Top to Height-Bottom; an unknown or zero duration puts everything at
    /// Top.
    /// </summary>
    double YOf(double t) => Top + (Bounds.Height - Top - Bottom) * (_info == null || _info.Seconds <= 0 ? 0 : t / _info.Seconds);
    /// <summary>
    /// Returns -1 when no segment matches; the margins added in BuildSegments keep every
    /// conversation inside its own group's range.
    /// </summary>
    int SegOf(Conversation c) => _segs.FindIndex(s => (_info!.IsIq ? c.Band : "") == s.Name && c.Hz >= s.Lo && c.Hz <= s.Hi);

    Rect RectOf(int i)
    {
        var c = _conv[i];
        int s = SegOf(c);
        // The zero-width default rectangle is skipped by the drawing and labelling passes.
        if (s < 0) return default;
        double x = XOf(s, c.Hz);
        double widthHz = _info!.IsIq ? 120 : 30;    // nominal signal width, Hz
        // Boxes stay between 8 and 24 px wide whatever the zoom, and at least 4 px tall so short
        // conversations stay visible.
        double w = Math.Clamp(widthHz * _zoom * Scale, 8, 24);
        double y0 = YOf(c.T0), y1 = Math.Max(y0 + 4, YOf(c.T1));
        return new Rect(x - w / 2, y0, w, y1 - y0);
    }

    public override void Render(DrawingContext dc)
    {
        var b = Bounds;
        dc.FillRectangle(Bg, new Rect(0, 0, b.Width, b.Height));
        if (_info == null || _segs.Count == 0) return;

        var tf = new Typeface(FontFamily.Default);

        // Time ruler (vertical, as on the spectrogram) and grid.
        for (int i = 0; i <= 4; i++)
        {
            double t = _info.Seconds * i / 4, y = YOf(t);
            dc.DrawLine(new Pen(Grid, 0.5), new Point(Left, y), new Point(b.Width, y));
            string s = CwDecoder.Core.Scan.ScanReport.Time(_info, t);
            // There are five lines, at quarters of the duration. Labels are cut to five characters
            // for recordings of 600 s or more, and kept between y 20 and 16 px above the bottom.
            Text(dc, _info.Seconds < 600 ? s : s[..5], 2, Math.Min(Math.Max(y - 7, 20), b.Height - 16), Label, 11, tf);
        }

        // The clip keeps zoomed content out of the time-label column.
        using (dc.PushClip(new Rect(Left, 0, b.Width - Left, b.Height)))
        {
            for (int i = 0; i < _segs.Count; i++)
            {
                var (name, lo, hi, _, _) = _segs[i];
                double x0 = XOf(i, lo), x1 = XOf(i, hi);
                if (x1 < Left || x0 > b.Width) continue;

                // Frequency ruler.
                double step = NiceStep((hi - lo) / Math.Max(1, (x1 - x0) / 70.0));
                for (double f = Math.Ceiling(lo / step) * step; f <= hi; f += step)
                {
                    double x = XOf(i, f);
                    dc.DrawLine(new Pen(Grid, 0.5), new Point(x, Gap), new Point(x, b.Height - Bottom));
                    // IQ labels are shown in kHz, with one decimal when the step is below 1 kHz.
                    string s = _info.IsIq ? (f / 1000).ToString(step >= 1000 ? "F0" : "F1", Num) : f.ToString("F0", Num);
                    Text(dc, s, x + 2, 6, Label, 11, tf);
                }
                if (name != "") Text(dc, name, Math.Max(x0, Left) + 2, 2, BandLabel, 11, tf);
                if (i > 0)  // a break between two parted ranges is drawn, not stated
                    dc.FillRectangle(Bg, new Rect(x0 - Gap + 2, 0, Gap - 4, b.Height));
            }

            // The conversations themselves.
            double maxDb = Math.Max(10, _conv.Max(c => c.LevelDb));
            var boxes = new Rect[_conv.Count];
            for (int i = 0; i < _conv.Count; i++)
            {
                // The boxes are kept for the label pass below.
                var r = boxes[i] = RectOf(i);
                if (r.Width <= 0 || r.Right < Left || r.X > b.Width) continue;
                // Opacity runs from 0.35 to 0.95, based on level relative to the loudest, which is
                // floored at 10 dB. For example, 20 dB against a maximum of 40 gives 0.65.
                double a = 0.35 + 0.6 * Math.Clamp(_conv[i].LevelDb / maxDb, 0, 1);
                dc.DrawRectangle(new SolidColorBrush(Conv, a), i == _sel ? SelPen : ConvPen, r, 2, 2);
            }

            // Callsigns, laid out busiest-first so a crowded band reads in
            // decreasing order of activity rather than arbitrarily; a label that
            // would run into one already placed, or off the line, is dropped — the
            // selected one is placed first so it is always the one readable.
            var placed = new List<Rect>();
            foreach (int i in Enumerable.Range(0, _conv.Count).OrderByDescending(i => i == _sel).ThenByDescending(i => _conv[i].LevelDb))
            {
                var r = boxes[i];
                if (r.Width <= 0 || r.Right < Left || r.X > b.Width || _conv[i].Calls.Count == 0) continue;
                var text = _conv[i].Calls[0];
                var ft = new FormattedText(text, Num, FlowDirection.LeftToRight, tf, 11, i == _sel ? Brushes.White : Label);
                // Each label sits right of its box, aligned to the box's top, and is raised if it
                // would fall below the bottom margin.
                var lr = new Rect(r.Right + 2, Math.Min(r.Y, b.Height - Bottom - ft.Height), ft.Width, ft.Height);
                if (lr.Right > b.Width || placed.Any(u => u.Intersects(lr))) continue;
                // A label is also dropped if it covers any other conversation's box.
                if (Enumerable.Range(0, boxes.Length).Where(i2 => i2 != i).Any(j => boxes[j].Width > 0 && boxes[j].Intersects(lr))) continue;
                placed.Add(lr); dc.DrawText(ft, lr.TopLeft);
            }
        }
    }

    static void Text(DrawingContext dc, string s, double x, double y, IBrush br, double size, Typeface tf) =>
        dc.DrawText(new FormattedText(s, Num, FlowDirection.LeftToRight, tf, size, br), new Point(x, y));

    static double NiceStep(double raw)
    {
        // Takes the power of ten at or below raw, then the smallest of 1, 2, 5 or 10 times it that
        // reaches raw; for example, 2600 becomes 5000. The 1e-9 floor avoids taking the log of
        // zero.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 1e-9))));
        foreach (double m in new[] { 1.0, 2, 5, 10 })
            if (m * pow >= raw) return m * pow;
        return 10 * pow;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        double x = e.GetPosition(this).X;
        double anchor = LogAt(x);                    // keep it under the pointer
        // Each notch multiplies or divides the zoom by 1.4, within 1 to 400. _off is then solved
        // so the axis position under the pointer stays there.
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? 1.4 : 1 / 1.4), 1, 400);
        _off = anchor - (x - Left) / (_zoom * Scale);
        Clamp(); InvalidateVisual();
        e.Handled = true;
    }

    double LogAt(double x) => _off + (x - Left) / (_zoom * Scale);   // leftmost shown Hz at _off

    void Clamp()
    {
        // Limits _off so the view never runs past the end of the axis, and snaps back to 0 at zoom
        // 1.
        double span = (Bounds.Width - Left) / (_zoom * Scale);
        _off = Math.Clamp(_off, 0, Math.Max(0, _total - span));
        if (_zoom <= 1.0001) _off = 0;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        // A double click resets the zoom without starting a drag.
        if (e.ClickCount == 2) { _zoom = 1; _off = 0; InvalidateVisual(); return; }
        _drag = p; _dragOff = _off; _dragged = false;
        // Capturing the pointer keeps move and release events coming when it leaves the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        // Panning works only when zoomed in; dragging right lowers _off.
        if (_drag is Point d0 && _zoom > 1)
        {
            if (Math.Abs(p.X - d0.X) > 3) _dragged = true;
            _off = _dragOff - (p.X - d0.X) / (_zoom * Scale);
            Clamp(); InvalidateVisual();
        }

        // A tooltip where the pointer rests.
        int i = Hit(p);
        // The tooltip is updated on every move and cleared away from boxes.
        ToolTip.SetTip(this, i >= 0 ? Tip(_conv[i]) : null);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        e.Pointer.Capture(null);
        _drag = null;
        if (_dragged) return;

        // Clicking a band's range zooms to it; clicking a conversation picks it.
        if (p.Y < Gap)
        {
            for (int i = 0; i < _segs.Count; i++)
                if (p.X >= XOf(i, _segs[i].Lo) && p.X <= XOf(i, _segs[i].Hi)) { ZoomTo(i); return; }
            return;
        }
        int k = Hit(p);
        if (k >= 0) { _sel = k; InvalidateVisual(); Picked?.Invoke(k); }
    }

    void ZoomTo(int seg)
    {
        var s = _segs[seg];
        // Makes the segment fill the axis; for example, _total 30000 and a width of 10000 give
        // zoom 3 with _off at the segment's start.
        _zoom = Math.Clamp(_total / s.Width, 1, 400);
        _off = s.Off;
        Clamp(); InvalidateVisual();
    }

    void EnsureVisible(int i)
    {
        // At zoom 1 everything already fits, so there is nothing to pan.
        if (i < 0 || i >= _conv.Count || _zoom <= 1) return;
        var r = RectOf(i);
        if (r.X >= Left && r.Right <= Bounds.Width) return;
        int s = SegOf(_conv[i]);
        if (s < 0) return;
        // Centres the conversation's frequency in the visible width.
        _off = _segs[s].Off + _conv[i].Hz - _segs[s].Lo - (Bounds.Width - Left) / 2 / (_zoom * Scale);
        Clamp();
    }

    int Hit(Point p)
    {
        // Boxes are grown by 3 px. Among those containing the point, the one whose centre is
        // horizontally closest wins; the initial distance matters only once a match exists.
        int best = -1; double bestDist = 6;
        for (int i = 0; i < _conv.Count; i++)
        {
            var r = RectOf(i).Inflate(3);
            if (!r.Contains(p)) continue;
            double d = Math.Abs(p.X - r.Center.X);
            if (best < 0 || d < bestDist) { best = i; bestDist = d; }
        }
        return best;
    }

    /// <summary>
    /// Shows kHz with two decimals for IQ and Hz otherwise, then the time range, with the callsigns
    /// on a second line.
    /// </summary>
    string Tip(Conversation c) => (_info!.IsIq ? (c.Hz / 1000).ToString("F2", Num) + " kHz"
                                              : c.Hz.ToString("F0", Num) + " Hz")
        + $"  {CwDecoder.Core.Scan.ScanReport.Time(_info!, c.T0)}–{CwDecoder.Core.Scan.ScanReport.Time(_info!, c.T1)}"
        + (c.Calls.Count > 0 ? "\n" + string.Join(" / ", c.Calls) : "");

    /// <summary>
    /// The control takes all available width at a fixed height of 170.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(availableSize.Width, 170);
}
