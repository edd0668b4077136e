/*
 * Draws the sample array last passed to SetKey across the full width of the control, over a fixed
 * grid, every time the control renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Key-line scope: keying amplitude trace for the CW monitor, drawn as one geometry
/// (glow stroke + trace stroke) over a dark grid.</summary>
public sealed class KeyStrip : Control
{
    /// <summary>
    /// Stores the caller's array reference rather than a copy and asks for a redraw, so the array
    /// is read again on each render.
    /// </summary>
    public void SetKey(float[] p) { _p = p; InvalidateVisual(); }

    public override void Render(DrawingContext ctx)
    {
        var r = Bounds;
        ctx.FillRectangle(Back, new Rect(0, 0, r.Width, r.Height));
        // Half-pixel offsets put the one-pixel grid lines on whole pixel rows and columns; the
        // second horizontal line marks the vertical middle.
        ctx.DrawLine(Grid, new Point(0, 0.5), new Point(r.Width, 0.5));
        ctx.DrawLine(Grid, new Point(0, Math.Round(r.Height / 2) + 0.5),
                     new Point(r.Width, Math.Round(r.Height / 2) + 0.5));
        for (double x = 40; x < r.Width; x += 40)
            ctx.DrawLine(Grid, new Point(x + 0.5, 0), new Point(x + 0.5, r.Height));
        if (_p.Length < 2) return;

        var geom = new StreamGeometry();
        using (var gc = geom.Open())
        {
            int n = _p.Length;
            // Example: 1000 samples over 400 px give step 2, so each vertex takes the larger of
            // two samples and sits at x*400/1000 px.
            int step = Math.Max(1, n / (int)Math.Max(1, r.Width));   // <=1pt/px — max-pool so short marks survive
            // A value of 0 maps to 3 px above the bottom and 1 maps to 3 px below the top; the
            // first vertex uses the raw first sample.
            gc.BeginFigure(new Point(0, r.Height - 3 - _p[0] * (r.Height - 6)), false);
            for (int x = step; x < n; x += step)
            {
                float hi = 0;
                for (int j = x - step; j < x; j++) hi = Math.Max(hi, _p[j]);
                gc.LineTo(new Point(x * r.Width / n, r.Height - 3 - hi * (r.Height - 6)), true);
            }
            gc.EndFigure(false);
        }
        // The wide translucent pen is drawn first so the thin trace lands on top of its halo.
        ctx.DrawGeometry(null, Glow, geom);
        ctx.DrawGeometry(null, Trace, geom);
    }

    float[] _p = Array.Empty<float>();
    static readonly IBrush Back = new SolidColorBrush(Avalonia.Media.Color.FromRgb(14, 17, 12));
    static readonly IPen Grid = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(40, 134, 194, 84)));
    static readonly IPen Glow = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(60, 134, 194, 84)), 4, lineJoin: PenLineJoin.Round);
    static readonly IPen Trace = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(150, 214, 96)), 1.4, lineJoin: PenLineJoin.Round);
}
