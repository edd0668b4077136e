/*
 * Applies macro colours to buttons and lays macro buttons out in a grid that fills the width.
 * MacroPanel's measure pass picks the rows, columns, pitch and row height and keeps them in fields
 * that its arrange pass reads, so arrange depends on the measure before it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using CwDecoder.Core.Tx;

namespace CwDecoder.App.Controls;

public static class MacroLook
{
    public static Color ToColor(string hex)
    {
        var (r, g, b) = MacroColors.Rgb(hex);
        return Avalonia.Media.Color.FromRgb(r, g, b);
    }

    /// <summary>Sets the button's text colour for the macro colour and, once its template is applied,
    /// fills the PART_Gloss part with that colour.</summary>
    public static void Paint(Button b, string hex)
    {
        string n = MacroColors.Normalize(hex);
        // An empty colour or a disabled button leaves the button's look unchanged.
        if (n.Length == 0 || !b.IsEnabled) return;
        b.Foreground = new SolidColorBrush(ToColor(MacroColors.TextFor(n)));
        b.TemplateApplied += (_, e) => { if (e.NameScope.Find<Gloss>("PART_Gloss") is { } g) g.Fill = ToColor(n); };
    }
}

/// <summary>Macro button pad: the visible buttons fill a grid of up to MaxRows rows whose columns
/// share the available width, with the Menu control placed to the right of the grid.</summary>
public sealed class MacroPanel : Panel
{
    public Control? Menu { get; set; }
    int _maxRows = 2;
    int _rows = 2;
    int _cols = 6;
    public int MaxRows { get => _maxRows; set { _maxRows = Math.Clamp(value, 1, 4); InvalidateMeasure(); } }
    bool _compact;
    public bool Compact { get => _compact; set { _compact = value; InvalidateMeasure(); } }
    double _pitch, _rowH;
    public double MaxButton { get; set; } = 190;
    public double FGap { get; set; } = 4;
    public double MenuGap { get; set; } = 6;
    public double MenuWidth { get; set; } = 30;

    /// <summary>
    /// Grid members in Children order, excluding the Menu and hidden children.
    /// </summary>
    List<Control> Fs() => Children.Where(c => c != Menu && c.IsVisible).ToList();
    double MW => Menu is not null ? MenuWidth : 0;
    double MG => Menu is not null ? MenuGap : 0;
    public double MinRatio { get; set; } = 0.6;
    public double MinCompact { get; set; } = 70;

    protected override Size MeasureOverride(Size available)
    {
        var fs = Fs();
        int n = fs.Count;
        if (n == 0)
        {
            Menu?.Measure(new Size(MW, double.PositiveInfinity));
            return new Size(MW, Menu?.DesiredSize.Height ?? 0);
        }
        double natural = 0;
        foreach (var c in fs)
        {
            c.Measure(Size.Infinity);
            natural = Math.Max(natural, c.DesiredSize.Width);
        }
        // An unbounded width is treated as room for every button on one row at maximum size.
        double width = double.IsInfinity(available.Width)
            ? n * (MaxButton + FGap) + MG + MW
            : available.Width;
        // One gap is added back because every pitch includes a trailing gap that the last column
        // does not need.
        double gridWidth = width - MW - MG + FGap;
        double minPitch = (Compact ? MinCompact : Math.Min(MaxButton, MinRatio * natural)) + FGap;
        int rows = _maxRows;
        for (int r = 1; r < _maxRows; r++)
            if (gridWidth / ((n + r - 1) / r) >= minPitch + (r < _rows ? 8 : 0)) { rows = r; break; }
        _rows = rows;
        _cols = (n + rows - 1) / rows;
        _pitch = Math.Max(1, Math.Min(MaxButton + FGap, gridWidth / _cols));
        _rowH = 0;
        foreach (var c in fs)
        {
            c.Measure(new Size(Math.Max(1, Math.Floor(_pitch) - FGap), double.PositiveInfinity));
            _rowH = Math.Max(_rowH, c.DesiredSize.Height);
        }
        // Fewer rows may be filled than were chosen: 5 buttons over 4 rows give 2 columns and 3
        // filled rows.
        int rowsUsed = (n + _cols - 1) / _cols;
        double h = rowsUsed * _rowH + (rowsUsed - 1) * FGap;
        Menu?.Measure(new Size(MenuWidth, h));
        return new Size(Math.Floor(_cols * _pitch) - FGap + MG + MW, h);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var fs = Fs();
        for (int i = 0; i < fs.Count; i++)
        {
            int row = i / _cols, col = i % _cols;
            // Cell edges are floored from the fractional pitch, so they land on whole pixels and
            // cell widths differ by at most one pixel.
            double l = Math.Floor(col * _pitch), nx = Math.Floor((col + 1) * _pitch) - FGap;
            fs[i].Arrange(new Rect(l, row * (_rowH + FGap), Math.Max(1, nx - l), _rowH));
        }
        int rowsUsed = fs.Count == 0 ? 1 : (fs.Count + _cols - 1) / _cols;
        double h = rowsUsed * _rowH + (rowsUsed - 1) * FGap;   // the menu spans every row
        // The menu starts one MenuGap after the right edge of the last used column.
        double menuX = Math.Floor(Math.Min(fs.Count, _cols) * _pitch) - FGap + MenuGap;
        Menu?.Arrange(new Rect(menuX, 0, MenuWidth, Math.Max(h, Menu.DesiredSize.Height)));
        return finalSize;
    }
}
