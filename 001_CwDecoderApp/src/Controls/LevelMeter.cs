/*
 * Draws Value, read as a 0 to 1 fraction, as a row of equal segments with 2 px gaps, lit from the
 * left with the rest drawn dim.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Segmented LED level meter: green → amber → red, with unlit dim segments.</summary>
public sealed class LevelMeter : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<LevelMeter, double>(nameof(Value), 0);
    public static readonly StyledProperty<int> SegmentsProperty =
        AvaloniaProperty.Register<LevelMeter, int>(nameof(Segments), 12);

    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int Segments { get => GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }

    static readonly Color G = Avalonia.Media.Color.FromRgb(110, 210, 70);
    static readonly Color A = Avalonia.Media.Color.FromRgb(255, 176, 40);
    static readonly Color R = Avalonia.Media.Color.FromRgb(240, 64, 52);

    static LevelMeter() => AffectsRender<LevelMeter>(ValueProperty, SegmentsProperty);

    public override void Render(DrawingContext ctx)
    {
        // At least two segments are drawn even if Segments is smaller.
        int n = Math.Max(2, Segments);
        double gap = 2, segW = (Bounds.Width - gap * (n - 1)) / n, h = Bounds.Height;
        if (segW < 1 || h < 2) return;
        // NaN reads as empty, and values outside 0 to 1 are clamped.
        double v = Math.Clamp(double.IsNaN(Value) ? 0 : Value, 0, 1);
        for (int i = 0; i < n; i++)
        {
            double fill = (i + 1.0) / n;
            // Colour follows each segment's right edge: with 12 segments, 7 are green, 3 amber and
            // 2 red.
            var col = fill <= 0.60 ? G : fill <= 0.85 ? A : R;
            // A segment lights once Value reaches its midpoint, so 0.5 over 12 segments lights 6.
            bool lit = (i + 0.5) / n <= v;
            var rect = new RoundedRect(new Rect(i * (segW + gap), 0, segW, h), 1.5);
            if (lit)
                ctx.DrawRectangle(new SolidColorBrush(col), null, rect,
                    new BoxShadows(new BoxShadow { Blur = 4, Color = Avalonia.Media.Color.FromArgb(120, col.R, col.G, col.B) }));
            else
                ctx.DrawRectangle(new SolidColorBrush(Avalonia.Media.Color.FromRgb((byte)(col.R / 6 + 18), (byte)(col.G / 6 + 18), (byte)(col.B / 6 + 18))), null, rect);
        }
    }
}
