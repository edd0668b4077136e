/*
 * Draws the spectrum history as a colour image that scrolls down, newest row at the top, with the
 * frequency scale along the bottom and the markers of WaterfallMarks over it. Rows come from the
 * audio thread through PushRow, wait in a short queue and are painted into a ring bitmap on the UI
 * thread. Clicks and drags on the plot become tone, channel and filter-width events.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CwDecoder.Core.Dsp;

namespace CwDecoder.App.Controls;

/// <summary>What lies under the pointer on the waterfall: picks the tooltip and the cursor.</summary>
public enum WfSpot { None, Channel, Remove, Selection, SoftEdge, RadioEdge, Listen, Scale }

/// <summary>Wodospad: historia widma (najnowszy wiersz u góry) ze skalą na dole i znacznikami
/// stacji, kanałów i filtrów. W trybie wielu kanałów klik lewy = 1, prawy = 2, z Ctrl 3 i 4;
/// kółko kanału da się przeciągnąć, a po najechaniu usunąć „×”.</summary>
public sealed class WaterfallControl : Control
{
    const double ScaleH = 16, Pad = 6;          // scale strip at the bottom, side margins of the plot
    const double DotY = 11, DotR = 8;           // channel circles along the top
    const double CloseDx = 16, CloseR = 6;      // the × to the right of a hovered circle
    const double Grab = 4;                      // how close to a line counts as on it, in px
    const double BestLo = 250, BestHi = 1000;   // tones the network reads without loss (green under the scale)
    const int MaxPending = 50;                  // one second of rows waiting for the UI thread
    const int Cap = 2048;                       // rows kept, so the tallest plot can be redrawn

    static readonly uint[] Lut = MakeLut();
    static readonly IBrush ScaleBg = new SolidColorBrush(Color.FromRgb(22, 22, 22));
    static readonly IBrush BestBg = new SolidColorBrush(Color.FromArgb(70, 0x5A, 0xDC, 0x3C));
    static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A));
    static readonly IPen Tick = new Pen(new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x6A)));
    static readonly IBrush Outside = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
    static readonly IPen RadioPen = new Pen(new SolidColorBrush(Color.FromArgb(170, 200, 200, 200)), 1, new DashStyle([4, 3], 0));
    static readonly IPen EdgePen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), 1.5);
    static readonly IBrush Grip = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
    static readonly IPen SelPen = new Pen(Brushes.White, 1.5);
    static readonly IPen ListenPen = new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x1E)), 1.2, new DashStyle([3, 3], 0));
    static readonly IBrush Dark = new SolidColorBrush(Color.FromRgb(24, 24, 24));
    static readonly IBrush CloseBg = new SolidColorBrush(Color.FromRgb(0xC8, 0x32, 0x2A));
    static readonly IPen CloseX = new Pen(Brushes.White, 1.4);
    static readonly Typeface Face = new(FontFamily.Default);
    static readonly Typeface Bold = new(FontFamily.Default, weight: FontWeight.Bold);

    // Audio thread → UI thread.
    readonly object _lock = new();
    readonly List<float[]> _pending = new();
    bool _posted;
    long _dropped;
    volatile bool _enabled = true;

    // Row history (UI thread): ring of rows with the smoothed floor each was painted against.
    readonly float[][] _rows = new float[Cap][];
    readonly float[] _floors = new float[Cap];
    int _head = -1, _count;
    float _floor = float.NaN;

    // Ring bitmap: line _top holds the newest row, the lines after it ever older ones.
    WriteableBitmap? _bmp;
    int _top;
    double _bmpView, _bmpSpec;
    int[] _line = [];

    WaterfallMarks _marks = new(3000, 3000);

    // Pointer state.
    int _hover, _dragSlot, _dragClick;
    double _dragHz;
    bool _dragMoved, _softDrag;
    double _softW;
    Point _downAt;
    string? _tip;
    StandardCursorType? _cursor;

    /// <summary>Odcięty wodospad nie przyjmuje wierszy; czytane także z wątku audio.</summary>
    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; if (!value) Clear(); }
    }

    /// <summary>Wiersze porzucone, bo wątek UI nie nadążał ich narysować (od początku życia kontrolki).</summary>
    public long DroppedRows { get { lock (_lock) return _dropped; } }

    /// <summary>Prawa krawędź pola wykresu (bez marginesu).</summary>
    public double PlotRight => Bounds.Width - Pad;

    /// <summary>Klik wybiera kanały 1–4 zamiast jednej stacji.</summary>
    public bool MultiClicks { get; set; }

    /// <summary>Dymek dla miejsca pod wskaźnikiem: częstotliwość, znaczniki (z najechanym kanałem) i rodzaj miejsca.</summary>
    public Func<double, WaterfallMarks, WfSpot, string>? TipText { get; set; }

    /// <summary>Tryb pojedynczy: lewy klik na sygnale (Hz pod wskaźnikiem).</summary>
    public event Action<double>? ToneSelected;
    /// <summary>Tryb pojedynczy: prawy klik porzuca wybór.</summary>
    public event Action? SelectionCleared;
    /// <summary>Przeciąganie krawędzi filtra programu: nowa szerokość, done na puszczeniu.</summary>
    public event Action<double, bool>? SoftWidthDragged;
    /// <summary>Tryb wielu kanałów: klik kanału (1 lewy, 2 prawy, 3/4 z Ctrl) na częstotliwości.</summary>
    public event Action<int, double>? ChannelClicked;
    /// <summary>Klik „×” przy kółku kanału.</summary>
    public event Action<int>? ChannelRemove;
    /// <summary>Kółko kanału upuszczone na tle wodospadu.</summary>
    public event Action<int, double>? ChannelMoved;
    /// <summary>Kółko kanału a upuszczone na kółku kanału b.</summary>
    public event Action<int, int>? ChannelSwap;

    /// <summary>Pozioma pozycja częstotliwości w pikselach kontrolki.</summary>
    public double XOf(double hz) => Pad + hz / View * PlotW;

    public void SetMarks(WaterfallMarks m) { _marks = m; InvalidateVisual(); }

    /// <summary>One dB row from the spectrum, on any thread. Past MaxPending waiting rows the oldest
    /// one is dropped and counted.</summary>
    public void PushRow(float[] row)
    {
        if (!_enabled) return;
        lock (_lock)
        {
            _pending.Add(row);
            if (_pending.Count > MaxPending) { _pending.RemoveAt(0); _dropped++; }
            if (_posted) return;
            _posted = true;
        }
        Dispatcher.UIThread.Post(Drain, DispatcherPriority.Background);
    }

    /// <summary>Empties the history, the waiting rows and the image.</summary>
    public void Clear()
    {
        lock (_lock) _pending.Clear();
        Array.Clear(_rows);
        _head = -1; _count = 0; _floor = float.NaN;
        _bmp?.Dispose(); _bmp = null;
        InvalidateVisual();
    }

    double View => _marks.ViewHz > 0 ? _marks.ViewHz : 3000;
    double Spec => _marks.SpecHz > 0 ? _marks.SpecHz : 3000;
    double PlotW => Math.Max(1, Bounds.Width - 2 * Pad);
    double PlotH => Math.Max(0, Bounds.Height - ScaleH);
    double HzAt(double x) => Math.Clamp((x - Pad) / PlotW * View, 0, View);
    IReadOnlyList<WfChannel> Channels => _marks.Channels ?? [];
    WaterfallMarks Shown => _marks with { HoverSlot = _hover, DragSlot = _dragMoved ? _dragSlot : 0, DragHz = _dragMoved ? _dragHz : 0 };

    void Drain()
    {
        float[][] rows;
        lock (_lock) { rows = _pending.ToArray(); _pending.Clear(); _posted = false; }
        if (rows.Length == 0) return;
        foreach (var r in rows)
        {
            _head = (_head + 1) % Cap;
            _rows[_head] = r;
            _floor = float.IsNaN(_floor) ? Median(r) : _floor + 0.05f * (Median(r) - _floor);
            _floors[_head] = _floor;
            _count = Math.Min(_count + 1, Cap);
        }
        // A valid image takes just the new lines; otherwise Render rebuilds it from the history.
        if (_bmp is { } b && Fits(b))
        {
            using var fb = b.Lock();
            int h = b.PixelSize.Height;
            for (int k = Math.Max(0, rows.Length - h); k < rows.Length; k++)
            {
                int i = (_head - (rows.Length - 1 - k) + Cap) % Cap;
                _top = (_top - 1 + h) % h;
                Paint(fb, _top, i);
            }
        }
        InvalidateVisual();
    }

    static float Median(float[] r)
    {
        if (r.Length == 0) return 0;
        var s = (float[])r.Clone();
        Array.Sort(s);
        return s[s.Length / 2];
    }

    bool Fits(WriteableBitmap b) => b.PixelSize.Width == (int)Math.Round(PlotW)
        && b.PixelSize.Height == (int)Math.Round(PlotH) && _bmpView == View && _bmpSpec == Spec;

    /// <summary>Colours history row i into bitmap line y: each pixel column takes the loudest bin of
    /// its frequency span, from 3 dB under the row's floor (black) to 40 dB over it (white).</summary>
    void Paint(ILockedFramebuffer fb, int y, int i)
    {
        var r = _rows[i];
        int w = fb.Size.Width;
        if (_line.Length != w) _line = new int[w];
        double binHz = Spec / Math.Max(1, r.Length), hzPx = View / w;
        float lo = _floors[i] - 3, span = 43;
        for (int x = 0; x < w; x++)
        {
            int a = (int)(x * hzPx / binHz), b = Math.Max(a + 1, (int)Math.Ceiling((x + 1) * hzPx / binHz));
            float db = float.NegativeInfinity;
            for (int j = a; j < b && j < r.Length; j++) db = Math.Max(db, r[j]);
            double v = float.IsNegativeInfinity(db) ? 0 : Math.Clamp((db - lo) / span, 0, 1);
            _line[x] = (int)Lut[(int)(v * 255)];
        }
        Marshal.Copy(_line, 0, fb.Address + y * fb.RowBytes, w);
    }

    void Rebuild()
    {
        _bmp?.Dispose(); _bmp = null;
        int w = (int)Math.Round(PlotW), h = (int)Math.Round(PlotH);
        if (w < 1 || h < 1) return;
        _bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        _bmpView = View; _bmpSpec = Spec; _top = 0;
        using var fb = _bmp.Lock();
        var black = new int[w];
        Array.Fill(black, unchecked((int)Lut[0]));
        for (int y = 0; y < h; y++)
            if (y < _count) Paint(fb, y, (_head - y + Cap) % Cap);
            else Marshal.Copy(black, 0, fb.Address + y * fb.RowBytes, w);
    }

    /// <summary>Black → blue → cyan → yellow → red → white, as opaque BGRA.</summary>
    static uint[] MakeLut()
    {
        (double At, byte R, byte G, byte B)[] k =
        [
            (0, 0, 0, 0), (0.2, 0, 0, 110), (0.4, 0, 110, 220), (0.55, 0, 210, 200),
            (0.7, 240, 230, 0), (0.85, 255, 80, 0), (1, 255, 255, 255),
        ];
        var lut = new uint[256];
        for (int i = 0; i < 256; i++)
        {
            double v = i / 255.0;
            int s = 0;
            while (s < k.Length - 2 && v > k[s + 1].At) s++;
            double t = (v - k[s].At) / (k[s + 1].At - k[s].At);
            uint C(byte a, byte b) => (uint)Math.Round(a + (b - a) * t);
            lut[i] = 0xFF000000 | C(k[s].R, k[s + 1].R) << 16 | C(k[s].G, k[s + 1].G) << 8 | C(k[s].B, k[s + 1].B);
        }
        return lut;
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height, ph = PlotH;
        if (w <= 2 * Pad || h <= ScaleH) return;
        var m = Shown;
        var plot = new Rect(Pad, 0, PlotW, ph);
        ctx.FillRectangle(Brushes.Black, new Rect(0, 0, w, ph));
        if (_bmp is not { } b || !Fits(b)) Rebuild();
        if (_bmp is { } bmp)
        {
            // Lines _top..end are the newer part, drawn from the top; lines 0.._top follow them.
            int bw = bmp.PixelSize.Width, bh = bmp.PixelSize.Height, t = _top;
            ctx.DrawImage(bmp, new Rect(0, t, bw, bh - t), new Rect(plot.X, 0, plot.Width, bh - t));
            if (t > 0) ctx.DrawImage(bmp, new Rect(0, 0, bw, t), new Rect(plot.X, bh - t, plot.Width, t));
        }
        using (ctx.PushClip(new Rect(0, 0, w, ph)))
        {
            DrawRadio(ctx, m, ph);
            foreach (var c in Channels) DrawBand(ctx, c, ph);
            if (m.SoftOn && m.SoftWidthHz > 0)
                foreach (var hz in new[] { m.SoftHz - m.SoftWidthHz / 2, m.SoftHz + m.SoftWidthHz / 2 })
                {
                    double x = XOf(hz);
                    ctx.DrawLine(EdgePen, new Point(x, 0), new Point(x, ph));
                    ctx.FillRectangle(Grip, new Rect(x - 2, ph / 2 - 8, 4, 16), 2);
                }
            if (m.ListenHz > 0)
                ctx.DrawLine(ListenPen, new Point(XOf(m.ListenHz), 0), new Point(XOf(m.ListenHz), ph));
            if (m.SelHz > 0)
            {
                double x = XOf(m.SelHz);
                ctx.DrawLine(SelPen, new Point(x, 0), new Point(x, ph));
                DrawTriangle(ctx, x);
            }
            foreach (var c in Channels) DrawCircle(ctx, c, m);
        }
        DrawScale(ctx, w, h);
    }

    void DrawRadio(DrawingContext ctx, WaterfallMarks m, double ph)
    {
        if (m.RadioHi <= m.RadioLo) return;
        double a = XOf(m.RadioLo), b = XOf(m.RadioHi);
        // Outside the radio passband the image is dimmed.
        ctx.FillRectangle(Outside, new Rect(0, 0, Math.Max(0, a), ph));
        ctx.FillRectangle(Outside, new Rect(b, 0, Math.Max(0, Bounds.Width - b), ph));
        ctx.DrawLine(RadioPen, new Point(a, 0), new Point(a, ph));
        ctx.DrawLine(RadioPen, new Point(b, 0), new Point(b, ph));
        if (m.RadioLabel.Length > 0)
        {
            var ft = Text(m.RadioLabel, 10, Label, Face);
            ctx.DrawText(ft, new Point(a + 3, ph - ft.Height - 2));
        }
    }

    static Color SlotColor(int slot)
    {
        var (r, g, b) = ChannelColors.Rgb[(Math.Max(1, slot) - 1) % ChannelColors.Rgb.Length];
        return Color.FromRgb(r, g, b);
    }

    void DrawBand(DrawingContext ctx, WfChannel c, double ph)
    {
        var col = SlotColor(c.Slot);
        double x = XOf(c.Hz);
        if (c.HiHz > c.LoHz)
        {
            double a = XOf(c.LoHz), b = XOf(c.HiHz);
            ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(40, col.R, col.G, col.B)), new Rect(a, 0, b - a, ph));
            var edge = new Pen(new SolidColorBrush(Color.FromArgb(150, col.R, col.G, col.B)));
            ctx.DrawLine(edge, new Point(a, 0), new Point(a, ph));
            ctx.DrawLine(edge, new Point(b, 0), new Point(b, ph));
        }
        // A channel without a band is only the decoder's trace: a dotted line down the whole plot.
        // A band gets a short stub under its circle, leaving the signal in its middle uncovered.
        ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(200, col.R, col.G, col.B)), 1, new DashStyle([2, 4], 0)),
            new Point(x, DotY + DotR), new Point(x, c.HiHz > c.LoHz ? DotY + DotR + 12 : ph));
    }

    /// <summary>Filled circle: the channel is held by hand; hollow: the program picks it. A dashed rim marks a
    /// channel that sits close to a neighbour. While dragged, the circle follows the pointer and a faint one stays behind.</summary>
    void DrawCircle(DrawingContext ctx, WfChannel c, WaterfallMarks m)
    {
        bool dragged = m.DragSlot == c.Slot;
        if (dragged)
        {
            using (ctx.PushOpacity(0.35)) Circle(ctx, c, XOf(c.Hz));
            Circle(ctx, c, XOf(m.DragHz));
            return;
        }
        Circle(ctx, c, XOf(c.Hz));
        if (MultiClicks && m.HoverSlot == c.Slot)
        {
            var p = new Point(XOf(c.Hz) + CloseDx, DotY);
            ctx.DrawEllipse(CloseBg, null, p, CloseR, CloseR);
            double d = CloseR * 0.45;
            ctx.DrawLine(CloseX, p + new Point(-d, -d), p + new Point(d, d));
            ctx.DrawLine(CloseX, p + new Point(-d, d), p + new Point(d, -d));
        }
    }

    void Circle(DrawingContext ctx, WfChannel c, double x)
    {
        var col = SlotColor(c.Slot);
        var brush = new SolidColorBrush(col);
        var rim = new Pen(brush, 1.6, c.Kind == ChannelKind.Normal ? null : new DashStyle([2, 1.5], 0));
        ctx.DrawEllipse(c.Manual ? brush : Dark, rim, new Point(x, DotY), DotR, DotR);
        var ft = Text(c.Slot.ToString(CultureInfo.InvariantCulture), 10, c.Manual ? Dark : brush, Bold);
        ctx.DrawText(ft, new Point(x - ft.Width / 2, DotY - ft.Height / 2));
    }

    static void DrawTriangle(DrawingContext ctx, double x)
    {
        var g = new StreamGeometry();
        using (var s = g.Open())
        {
            s.BeginFigure(new Point(x - 5, 0), true);
            s.LineTo(new Point(x + 5, 0)); s.LineTo(new Point(x, 7));
            s.EndFigure(true);
        }
        ctx.DrawGeometry(Brushes.White, null, g);
    }

    /// <summary>Scale strip: green under the tones the network reads best, a tick every 100 Hz where
    /// they fit, labels at the first step of 100/250/500/1000 Hz that leaves 44 px between them.</summary>
    void DrawScale(DrawingContext ctx, double w, double h)
    {
        double y = h - ScaleH;
        ctx.FillRectangle(ScaleBg, new Rect(0, y, w, ScaleH));
        double a = XOf(Math.Min(BestLo, View)), b = XOf(Math.Min(BestHi, View));
        ctx.FillRectangle(BestBg, new Rect(a, y, b - a, ScaleH));
        double pxHz = PlotW / View;
        if (100 * pxHz >= 6)
            for (double hz = 0; hz <= View; hz += 100)
                ctx.DrawLine(Tick, new Point(XOf(hz), y), new Point(XOf(hz), y + 3));
        double step = new[] { 100.0, 250, 500, 1000 }.FirstOrDefault(s => s * pxHz >= 44, 1000);
        for (double hz = 0; hz <= View + 0.5; hz += step)
        {
            var ft = Text(hz.ToString("0", CultureInfo.InvariantCulture), 10, Label, Face);
            double x = Math.Clamp(XOf(hz) - ft.Width / 2, 0, w - ft.Width);
            ctx.DrawText(ft, new Point(x, y + (ScaleH - ft.Height) / 2 + 1));
        }
    }

    static FormattedText Text(string s, double size, IBrush brush, Typeface face) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush);

    // ===== pointer =====

    /// <summary>What the point is over, and the slot of the circle or band it belongs to.</summary>
    (WfSpot Spot, int Slot) Hit(Point p)
    {
        var m = _marks;
        if (p.Y >= PlotH) return (WfSpot.Scale, 0);
        if (MultiClicks && Channels.FirstOrDefault(c => c.Slot == _hover) is { } hc
            && Dist(p, new Point(XOf(hc.Hz) + CloseDx, DotY)) <= CloseR + 1)
            return (WfSpot.Remove, hc.Slot);
        if (CircleAt(p, 0) is { } cc) return (WfSpot.Channel, cc.Slot);
        bool Near(double hz) => Math.Abs(p.X - XOf(hz)) <= Grab;
        if (m.SoftOn && m.SoftWidthHz > 0 && (Near(m.SoftHz - m.SoftWidthHz / 2) || Near(m.SoftHz + m.SoftWidthHz / 2)))
            return (WfSpot.SoftEdge, 0);
        if (m.SelHz > 0 && Near(m.SelHz)) return (WfSpot.Selection, 0);
        if (m.ListenHz > 0 && Near(m.ListenHz)) return (WfSpot.Listen, 0);
        if (m.RadioHi > m.RadioLo && (Near(m.RadioLo) || Near(m.RadioHi))) return (WfSpot.RadioEdge, 0);
        double hz = HzAt(p.X);
        if (Channels.Any(c => (hz >= c.LoHz && hz <= c.HiHz) || Near(c.Hz))) return (WfSpot.Channel, 0);
        return (WfSpot.None, 0);
    }

    /// <summary>The channel whose circle is nearest the point, if it is within the circle; except one slot.</summary>
    WfChannel? CircleAt(Point p, int except) => Channels
        .Where(c => c.Slot != except && Dist(p, new Point(XOf(c.Hz), DotY)) <= DotR + 1)
        .OrderBy(c => Dist(p, new Point(XOf(c.Hz), DotY))).FirstOrDefault();

    static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Left = 1, right = 2; with Ctrl (⌘ on a Mac) 3 and 4.</summary>
    static int ClickSlot(bool right, KeyModifiers k) =>
        (right ? 2 : 1) + ((k & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 ? 2 : 0);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pp = e.GetCurrentPoint(this);
        bool left = pp.Properties.IsLeftButtonPressed, right = pp.Properties.IsRightButtonPressed;
        if (!left && !right) return;
        var p = pp.Position;
        var (spot, slot) = Hit(p);
        double hz = HzAt(p.X);
        e.Handled = true;
        if (left && spot == WfSpot.SoftEdge)
        {
            _softDrag = true; _softW = 0;
            e.Pointer.Capture(this);
            return;
        }
        if (!MultiClicks)
        {
            if (right) SelectionCleared?.Invoke();
            else ToneSelected?.Invoke(hz);
            return;
        }
        var ch = slot > 0 ? Channels.FirstOrDefault(c => c.Slot == slot) : null;
        if (left && spot == WfSpot.Remove && ch != null)
        {
            _hover = 0; InvalidateVisual();
            ChannelRemove?.Invoke(ch.Slot);
            return;
        }
        int click = ClickSlot(right, e.KeyModifiers);
        if (left && spot == WfSpot.Channel && ch != null)
        {
            // A circle is a click on its channel when released in place, and a drag otherwise.
            _dragSlot = ch.Slot; _dragClick = click; _dragHz = ch.Hz; _dragMoved = false; _downAt = p;
            e.Pointer.Capture(this);
            return;
        }
        ChannelClicked?.Invoke(click, ch?.Hz ?? hz);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        double hz = HzAt(p.X);
        if (_softDrag)
        {
            // The dragged edge sets half the width around the station; steps of 10 Hz, at least 2 × MinHalfHz.
            double w = Math.Clamp(Math.Round(2 * Math.Abs(hz - _marks.SoftHz) / 10) * 10, 2 * ChannelPlan.MinHalfHz, View);
            if (w != _softW) { _softW = w; SoftWidthDragged?.Invoke(w, false); }
            return;
        }
        if (_dragSlot > 0)
        {
            if (!_dragMoved && Dist(p, _downAt) > 4) { _dragMoved = true; SetCursor(StandardCursorType.SizeAll); }
            if (_dragMoved) { _dragHz = hz; InvalidateVisual(); }
            return;
        }
        var (spot, slot) = Hit(p);
        int hover = spot is WfSpot.Channel or WfSpot.Remove ? slot : 0;
        if (hover != _hover) { _hover = hover; InvalidateVisual(); }
        ShowCursor(spot, slot);
        string? tip = TipText?.Invoke(hz, Shown, spot);
        if (tip != _tip) { _tip = tip; ToolTip.SetTip(this, tip); }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        if (_softDrag)
        {
            e.Pointer.Capture(null);
            EndSoftDrag();
            return;
        }
        if (_dragSlot <= 0) return;
        int slot = _dragSlot, click = _dragClick;
        bool moved = _dragMoved;
        double from = Channels.FirstOrDefault(c => c.Slot == slot)?.Hz ?? _dragHz;
        _dragSlot = 0; _dragMoved = false;
        e.Pointer.Capture(null);
        SetCursor(StandardCursorType.Hand);
        InvalidateVisual();
        if (!moved) ChannelClicked?.Invoke(click, from);
        else if (CircleAt(p, slot) is { } other) ChannelSwap?.Invoke(slot, other.Slot);
        else ChannelMoved?.Invoke(slot, HzAt(p.X));
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A drag cut short drops the circle where it was; a width drag keeps the last width.
        if (_softDrag) EndSoftDrag();
        if (_dragSlot > 0) { _dragSlot = 0; _dragMoved = false; InvalidateVisual(); }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_dragSlot > 0 || _softDrag || _hover == 0) return;
        _hover = 0;
        InvalidateVisual();
    }

    void EndSoftDrag()
    {
        _softDrag = false;
        if (_softW > 0) SoftWidthDragged?.Invoke(_softW, true);
        _softW = 0;
    }

    void ShowCursor(WfSpot spot, int slot) => SetCursor(spot switch
    {
        WfSpot.SoftEdge => StandardCursorType.SizeWestEast,
        WfSpot.Remove => StandardCursorType.Hand,
        WfSpot.Channel when MultiClicks && slot > 0 => StandardCursorType.Hand,
        WfSpot.Scale or WfSpot.RadioEdge => StandardCursorType.Arrow,
        _ => StandardCursorType.Cross,
    });

    void SetCursor(StandardCursorType t)
    {
        if (t == _cursor) return;
        _cursor = t;
        Cursor = new Cursor(t);
    }
}
