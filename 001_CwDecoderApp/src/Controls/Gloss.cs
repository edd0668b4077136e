/*
 * Paints a glossy button face in the colour of Fill: a rounded body shaded from light at the top
 * to dark at the bottom with a shine over its upper half. Checked turns the shading over so the
 * face looks pressed in. With Led set, a small lamp at the left edge shows Checked: lit green or
 * dark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Lico przycisku (część szablonu PART_Gloss): połysk w kolorze Fill, wciśnięty wygląd
/// przy Checked i opcjonalna dioda po lewej.</summary>
public sealed class Gloss : Control
{
    public static readonly StyledProperty<bool> LedProperty =
        AvaloniaProperty.Register<Gloss, bool>(nameof(Led));
    public static readonly StyledProperty<bool> CheckedProperty =
        AvaloniaProperty.Register<Gloss, bool>(nameof(Checked));
    public static readonly StyledProperty<Color> FillProperty =
        AvaloniaProperty.Register<Gloss, Color>(nameof(Fill), Color.FromRgb(0x3A, 0x3E, 0x44));

    /// <summary>Dioda stanu przy lewej krawędzi.</summary>
    public bool Led { get => GetValue(LedProperty); set => SetValue(LedProperty, value); }
    /// <summary>Włączony: lico wciśnięte, dioda świeci.</summary>
    public bool Checked { get => GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
    public Color Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    const double Radius = 4;

    static Gloss() => AffectsRender<Gloss>(LedProperty, CheckedProperty, FillProperty);

    /// <summary>Per-channel blend of the colour toward b by t, alpha kept.</summary>
    static Color Mix(Color a, Color b, double t) => Color.FromArgb(a.A,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    static LinearGradientBrush Vertical(params (Color C, double At)[] stops)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        foreach (var (c, at) in stops) b.GradientStops.Add(new GradientStop(c, at));
        return b;
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 4 || h < 4) return;
        var f = Fill;
        bool on = Checked;
        var body = new RoundedRect(new Rect(0.5, 0.5, w - 1, h - 1), Radius);
        // Raised: light top, dark bottom. Pressed in: the other way round and darker overall.
        var face = on
            ? Vertical((Mix(f, Colors.Black, 0.35), 0), (Mix(f, Colors.Black, 0.1), 1))
            : Vertical((Mix(f, Colors.White, 0.22), 0), (f, 0.5), (Mix(f, Colors.Black, 0.22), 1));
        ctx.DrawRectangle(face, new Pen(new SolidColorBrush(Mix(f, Colors.Black, 0.6)), 1), body);
        // Shine over the upper half, faint when pressed in.
        var shine = Vertical((Color.FromArgb((byte)(on ? 30 : 80), 255, 255, 255), 0),
                             (Color.FromArgb((byte)(on ? 0 : 14), 255, 255, 255), 1));
        ctx.DrawRectangle(shine, null, new RoundedRect(new Rect(1.5, 1.5, w - 3, h / 2 - 1.5),
            new CornerRadius(Radius - 1, Radius - 1, 1, 1)));
        if (on)   // inner shadow along the top edge
            ctx.DrawRectangle(Vertical((Color.FromArgb(90, 0, 0, 0), 0), (Color.FromArgb(0, 0, 0, 0), 1)), null,
                new RoundedRect(new Rect(1, 1, w - 2, Math.Min(6, h / 3)), new CornerRadius(Radius - 1, Radius - 1, 0, 0)));
        if (Led) DrawLed(ctx, h, on);
    }

    /// <summary>Lamp centred vertically near the left edge: lit green with a halo, or dark green.</summary>
    static void DrawLed(DrawingContext ctx, double h, bool lit)
    {
        double r = Math.Clamp(h * 0.14, 2.5, 5);
        var c = new Point(7 + r, h / 2);
        var hue = lit ? Controls.Led.Green : Mix(Controls.Led.Green, Color.FromRgb(20, 20, 20), 0.75);
        if (lit)
        {
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(130, hue.R, hue.G, hue.B), 0.4));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, hue.R, hue.G, hue.B), 1));
            ctx.DrawEllipse(glow, null, c, r * 2.2, r * 2.2);
        }
        var body = new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(0.4, 0.35, RelativeUnit.Relative),
            Center = new RelativePoint(0.45, 0.4, RelativeUnit.Relative),
        };
        body.GradientStops.Add(new GradientStop(Mix(hue, Colors.White, lit ? 0.6 : 0.2), 0));
        body.GradientStops.Add(new GradientStop(hue, 0.6));
        body.GradientStops.Add(new GradientStop(Mix(hue, Colors.Black, 0.5), 1));
        ctx.DrawEllipse(body, new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 0.8), c, r, r);
    }
}
