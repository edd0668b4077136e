/*
 * Shows the radio frequency in Hz as seven-segment LCD digits in groups of MHz, kHz and Hz, with
 * the unlit segments faintly visible. When Tunable, the mouse wheel over a digit or a click on it
 * asks for the frequency one step of that digit up or down through TuneRequested; the display
 * itself changes only when Frequency is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Wyświetlacz częstotliwości radia w stylu LCD. Strojenie (gdy Tunable): kółko myszy nad
/// cyfrą albo klik — górna połowa cyfry w górę, dolna w dół, prawy klik w dół.</summary>
public sealed class FrequencyDisplay : Control
{
    public static readonly StyledProperty<long> FrequencyProperty =
        AvaloniaProperty.Register<FrequencyDisplay, long>(nameof(Frequency), -1);
    public static readonly StyledProperty<bool> ActiveProperty =
        AvaloniaProperty.Register<FrequencyDisplay, bool>(nameof(Active));
    public static readonly StyledProperty<bool> TunableProperty =
        AvaloniaProperty.Register<FrequencyDisplay, bool>(nameof(Tunable));

    /// <summary>Częstotliwość w Hz; ujemna — brak odczytu (same kreski).</summary>
    public long Frequency { get => GetValue(FrequencyProperty); set => SetValue(FrequencyProperty, value); }
    /// <summary>Radio połączone: cyfry świecą pełnym kolorem, inaczej przygaszone.</summary>
    public bool Active { get => GetValue(ActiveProperty); set => SetValue(ActiveProperty, value); }
    public bool Tunable { get => GetValue(TunableProperty); set => SetValue(TunableProperty, value); }

    /// <summary>Żądana nowa częstotliwość w Hz (o jeden krok wskazanej cyfry).</summary>
    public event Action<long>? TuneRequested;

    static readonly IBrush Glass = new SolidColorBrush(Color.FromRgb(12, 22, 14));
    static readonly IPen Rim = new Pen(new SolidColorBrush(Color.FromRgb(40, 56, 42)));
    static readonly Color On = Color.FromRgb(0xA6, 0xE8, 0x6E);
    static readonly Color Dim = Color.FromRgb(0x6A, 0x7A, 0x66);
    static readonly IBrush Ghost = new SolidColorBrush(Color.FromArgb(22, 0xA6, 0xE8, 0x6E));
    static readonly IBrush Hover = new SolidColorBrush(Color.FromArgb(50, 0xA6, 0xE8, 0x6E));

    // Segments a–g lit for each digit, bit 0 = a (top), then b, c, d, e, f clockwise, bit 6 = g (middle).
    static readonly byte[] Digits = [0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F];
    const byte Dash = 0x40;

    int _hover = -1;

    static FrequencyDisplay()
    {
        AffectsRender<FrequencyDisplay>(FrequencyProperty, ActiveProperty, TunableProperty);
        AffectsMeasure<FrequencyDisplay>(FrequencyProperty);
    }

    /// <summary>Eight digits (up to 99.999.999 Hz), nine from 100 MHz up.</summary>
    int Cells => Frequency >= 100_000_000 ? 9 : 8;

    // Layout from the height: digit cell, gap after each digit, dot between groups, padding.
    static double CellW(double h) => h * 0.42;
    static double DotW(double h) => h * 0.22;
    static double PadX(double h) => h * 0.25;
    double Width0(double h) => 2 * PadX(h) + Cells * CellW(h) + 2 * DotW(h);

    protected override Size MeasureOverride(Size available)
    {
        double h = double.IsInfinity(available.Height) ? 26 : available.Height;
        return new Size(Width0(h), h);
    }

    /// <summary>Left edge of digit cell i (0 = the highest place), centred in the bounds.</summary>
    double CellX(int i, double h)
    {
        int n = Cells;
        double x0 = (Bounds.Width - Width0(h)) / 2 + PadX(h);
        // Dots sit after the MHz digits and after the kHz digits: before the last six and last three cells.
        return x0 + i * CellW(h) + (i >= n - 6 ? DotW(h) : 0) + (i >= n - 3 ? DotW(h) : 0);
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 4 || h < 8) return;
        ctx.DrawRectangle(Glass, Rim, new RoundedRect(new Rect(0.5, 0.5, w - 1, h - 1), 3));
        long f = Frequency;
        int n = Cells;
        var lit = new SolidColorBrush(Active ? On : Dim);
        double digH = h * 0.64, top = (h - digH) / 2;
        string s = f >= 0 ? f.ToString().PadLeft(n) : "";
        for (int i = 0; i < n; i++)
        {
            double x = CellX(i, h);
            if (Tunable && i == _hover && f > 0)
                ctx.FillRectangle(Hover, new Rect(x, top - h * 0.08, CellW(h), digH + h * 0.16), 2);
            // Leading places of a known frequency stay dark; an unknown one shows dashes.
            byte on = f < 0 ? Dash : s[s.Length - n + i] is var c && c != ' ' ? Digits[c - '0'] : (byte)0;
            for (int seg = 0; seg < 7; seg++)
                ctx.DrawGeometry((on >> seg & 1) != 0 ? lit : Ghost, null, Segment(seg, x + CellW(h) * 0.14, top, CellW(h) * 0.72, digH));
        }
        if (f < 0) return;
        // Group dots at the foot of the digits, lit once the group before them shows a digit.
        for (int k = 0; k < 2; k++)
        {
            int before = n - 6 + 3 * k;
            double x = CellX(before, h) - DotW(h) / 2, d = h * 0.07;
            bool shown = s[s.Length - n + before - 1] != ' ';
            ctx.FillRectangle(shown ? lit : Ghost, new Rect(x - d / 2, top + digH - d, d, d));
        }
    }

    /// <summary>One segment as a hexagon with pointed ends, leaning a little to the right like an LCD.</summary>
    static StreamGeometry Segment(int seg, double x, double y, double w, double h)
    {
        // Centre lines run in a box inset by half the thickness t, so the outer segments stay inside w × h.
        double t = w * 0.2, a = t / 2, gap = t * 0.15, bw = w - t, bh = h - t, mid = bh / 2;
        (double X1, double Y1, double X2, double Y2) l = seg switch
        {
            0 => (0, 0, bw, 0),
            1 => (bw, 0, bw, mid),
            2 => (bw, mid, bw, bh),
            3 => (0, bh, bw, bh),
            4 => (0, mid, 0, bh),
            5 => (0, 0, 0, mid),
            _ => (0, mid, bw, mid),
        };
        Point P(double px, double py) => new(x + a + px + (bh - py) * 0.08, y + a + py);
        var g = new StreamGeometry();
        using var c = g.Open();
        if (l.Y1 == l.Y2)
        {
            double x1 = l.X1 + a + gap, x2 = l.X2 - a - gap, yy = l.Y1;
            c.BeginFigure(P(x1 - a, yy), true);
            c.LineTo(P(x1, yy - a)); c.LineTo(P(x2, yy - a)); c.LineTo(P(x2 + a, yy));
            c.LineTo(P(x2, yy + a)); c.LineTo(P(x1, yy + a));
        }
        else
        {
            double y1 = l.Y1 + a + gap, y2 = l.Y2 - a - gap, xx = l.X1;
            c.BeginFigure(P(xx, y1 - a), true);
            c.LineTo(P(xx + a, y1)); c.LineTo(P(xx + a, y2)); c.LineTo(P(xx, y2 + a));
            c.LineTo(P(xx - a, y2)); c.LineTo(P(xx - a, y1));
        }
        c.EndFigure(true);
        return g;
    }

    /// <summary>The digit cell under x, or -1.</summary>
    int CellAt(double x)
    {
        double h = Bounds.Height;
        for (int i = 0; i < Cells; i++)
            if (x >= CellX(i, h) && x < CellX(i, h) + CellW(h)) return i;
        return -1;
    }

    bool CanTune => Tunable && Active && Frequency > 0;

    /// <summary>Asks for the frequency moved by steps of the place of digit i; a result at or below
    /// zero is not asked for.</summary>
    void Step(int i, int steps)
    {
        if (i < 0 || steps == 0 || !CanTune) return;
        long place = 1;
        for (int k = i; k < Cells - 1; k++) place *= 10;
        long to = Frequency + steps * place;
        if (to > 0) TuneRequested?.Invoke(to);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        int i = CanTune ? CellAt(e.GetPosition(this).X) : -1;
        if (i == _hover) return;
        _hover = i;
        Cursor = i >= 0 ? new Cursor(StandardCursorType.Hand) : null;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover >= 0) { _hover = -1; InvalidateVisual(); }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!CanTune) return;
        Step(CellAt(e.GetPosition(this).X), Math.Sign(e.Delta.Y));
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!CanTune) return;
        var p = e.GetCurrentPoint(this);
        bool up = p.Properties.IsLeftButtonPressed && p.Position.Y < Bounds.Height / 2;
        if (!p.Properties.IsLeftButtonPressed && !p.Properties.IsRightButtonPressed) return;
        Step(CellAt(p.Position.X), up ? 1 : -1);
        e.Handled = true;
    }
}
