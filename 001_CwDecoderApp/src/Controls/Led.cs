/*
 * Renders a round lamp in the colour of its Color property, with a lit or dimmed look chosen by
 * On, and redraws whenever either property changes. A lit lamp first gets a soft halo larger than
 * its body; every lamp then gets a shaded body and a highlight near its top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Round 3D indicator light: lit lamp with glow + specular, dark dimmed bezel when off.</summary>
public sealed class Led : Control
{
    public static readonly StyledProperty<Color> ColorProperty =
        AvaloniaProperty.Register<Led, Color>(nameof(Color), Avalonia.Media.Color.FromRgb(0x5A, 0xDC, 0x3C));
    public static readonly StyledProperty<bool> OnProperty =
        AvaloniaProperty.Register<Led, bool>(nameof(On), true);

    public Color Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public bool On { get => GetValue(OnProperty); set => SetValue(OnProperty, value); }

    public static readonly Color Green = Avalonia.Media.Color.FromRgb(0x5A, 0xDC, 0x3C);
    public static readonly Color Amber = Avalonia.Media.Color.FromRgb(0xFF, 0xAA, 0x1E);
    public static readonly Color Red   = Avalonia.Media.Color.FromRgb(0xF0, 0x3C, 0x32);
    public static readonly Color Gray  = Avalonia.Media.Color.FromRgb(0x82, 0x82, 0x82);
    public static readonly Color Blue  = Avalonia.Media.Color.FromRgb(0x3C, 0xA0, 0xFF);

    static Led() => AffectsRender<Led>(ColorProperty, OnProperty);

    /// <summary>
    /// Linear blend per channel, alpha included: t 0 returns a and t 1 returns b. Example: a
    /// channel of 90 blended 0.72 toward 20 gives 90 - 50.4, truncated to 39.
    /// </summary>
    static Color Mix(Color a, Color b, double t) =>
        Avalonia.Media.Color.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    public override void Render(DrawingContext ctx)
    {
        double size = Math.Min(Bounds.Width, Bounds.Height);
        // A control under 3 px in either dimension draws nothing.
        if (size < 3) return;
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double r = size / 2 - 0.5;
        // An off lamp keeps its hue but is pulled 72 percent toward near-black.
        Color hue = On ? Color : Mix(Color, Avalonia.Media.Color.FromRgb(20, 20, 20), 0.72);

        if (On)   // glow
        {
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(120, hue.R, hue.G, hue.B), 0.45));
            glow.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(0, hue.R, hue.G, hue.B), 1.0));
            // The halo radius is 1.6 times the body radius, so it reaches past the control's
            // bounds; it holds alpha 120 out to 45 percent of its radius, then fades to
            // transparent.
            ctx.DrawEllipse(glow, null, c, r * 1.6, r * 1.6);
        }
        var body = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.40, 0.35, RelativeUnit.Relative),
            Center = new RelativePoint(0.45, 0.40, RelativeUnit.Relative)
        };
        // Gradient centre sits up and left of middle: the centre is lightened toward white, the
        // mid ring is the plain hue, and the rim is darkened toward black.
        body.GradientStops.Add(new GradientStop(Mix(hue, Colors.White, On ? 0.55 : 0.25), 0.0));
        body.GradientStops.Add(new GradientStop(hue, 0.55));
        body.GradientStops.Add(new GradientStop(Mix(hue, Colors.Black, 0.55), 1.0));
        ctx.DrawEllipse(body, new Pen(new SolidColorBrush(Avalonia.Media.Color.FromArgb(200, 0, 0, 0)), 0.8), c, r, r);
        var spec = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        spec.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb((byte)(On ? 210 : 110), 255, 255, 255), 0));
        spec.GradientStops.Add(new GradientStop(Avalonia.Media.Color.FromArgb(0, 255, 255, 255), 1));
        // The highlight ellipse sits in the upper part of the body and fades from white to
        // transparent top to bottom, brighter when lit.
        ctx.DrawEllipse(spec, null, new Point(c.X, c.Y - r * 0.42), r * 0.62, r * 0.42);
    }
}
