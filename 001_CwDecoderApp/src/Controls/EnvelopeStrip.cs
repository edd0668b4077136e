/*
 * Draws a signal envelope as one vertical bar per pixel column, with columns already played shown
 * lighter and a red marker at the current position. Pointer presses and drags turn into a Seek
 * event that carries a fraction from 0 to 1 of the width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace CwDecoder.App.Controls;

/// <summary>Panorama sygnału w jednym pasie: każdy piksel pokazuje maksimum
/// obwiedni ze swojego zakresu próbek jako słupek wokół środka. Część już
/// odtworzona jest jaśniejsza, pozycję znaczy czerwona kreska z trójkątem.
/// Klik i przeciągnięcie przenoszą posuw.</summary>
public sealed class EnvelopeStrip : Control
{
	static readonly IBrush Bg = new SolidColorBrush(Color.FromRgb(13, 15, 22));
	static readonly IBrush Done = new SolidColorBrush(Color.FromRgb(90, 160, 220));
	static readonly IBrush Ahead = new SolidColorBrush(Color.FromRgb(52, 70, 92));
	static readonly IBrush Mark = new SolidColorBrush(Color.FromRgb(226, 75, 74));
	static readonly IBrush Ghost = new SolidColorBrush(Color.FromArgb(160, 250, 199, 117));

	float[] _env = [];
	/// <summary>
	/// Both values are fractions of the width, and -1 means there is no position or no drag in
	/// progress.
	/// </summary>
	double _pos = -1, _drag = -1;

	public event Action<double>? Seek;
	public bool Interactive { get; set; }
	public Func<double, string?>? TipText { get; set; }

	/// <summary>
	/// A new envelope clears the position until Position is set again.
	/// </summary>
	public void SetEnvelope(float[] env) { _env = env; _pos = -1; InvalidateVisual(); }
	public double Position
	{
		get => _pos;
		// Changes smaller than 0.0001 are ignored, so they trigger no redraw.
		set { if (Math.Abs(value - _pos) > 0.0001) { _pos = value; InvalidateVisual(); } }
	}

	public override void Render(DrawingContext dc)
	{
		double w = Bounds.Width, h = Bounds.Height;
		dc.FillRectangle(Bg, new Rect(0, 0, w, h));
		if (_env.Length == 0 || w <= 0) return;
		int n = (int)Math.Max(1, w);
		double mid = h / 2 + 2;
		for (int i = 0; i < n; i++)
		{
			// Column i takes the samples from i·L/n up to (i+1)·L/n, always at least one. Example:
			// 1000 samples over 400 px give column 0 samples 0 and 1; with fewer samples than
			// pixels, neighbouring columns reuse the same sample.
			int a = i * _env.Length / n, b = Math.Max(a + 1, (i + 1) * _env.Length / n);
			float e = 0;
			for (int j = a; j < b && j < _env.Length; j++) e = Math.Max(e, _env[j]);
			// Bars extend at least 0.5 px to each side of mid, so silent stretches still show a
			// thin line.
			double len = Math.Max(0.5, e * (h / 2 - 4));
			dc.FillRectangle(_pos >= 0 && i <= _pos * w ? Done : Ahead, new Rect(i, mid - len, 1, 2 * len));
		}
		if (_drag >= 0) dc.FillRectangle(Ghost, new Rect(_drag * w - 0.5, 0, 1.5, h));
		if (_pos >= 0)
		{
			double x = _pos * w;
			dc.FillRectangle(Mark, new Rect(x - 1, 0, 2, h));
			var tri = new StreamGeometry();
			using (var g = tri.Open())
			{
				g.BeginFigure(new Point(x - 6, 0), true);
				g.LineTo(new Point(x + 6, 0)); g.LineTo(new Point(x, 8));
				g.EndFigure(true);
			}
			dc.DrawGeometry(Mark, null, tri);
		}
	}

	double Frac(PointerEventArgs e) => Bounds.Width <= 0 ? 0
		: Math.Clamp(e.GetPosition(this).X / Bounds.Width, 0, 1);

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		if (!Interactive || _env.Length == 0) return;
		_drag = Frac(e); e.Pointer.Capture(this); InvalidateVisual();
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (_env.Length == 0) return;
		var f = Frac(e);
		// The tooltip updates on every move, even when the strip is not interactive; only a drag
		// in progress moves the ghost line.
		ToolTip.SetTip(this, TipText?.Invoke(f));
		if (_drag >= 0) { _drag = f; InvalidateVisual(); }
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (_drag < 0) return;
		double f = Frac(e);
		_drag = -1; e.Pointer.Capture(null);
		InvalidateVisual();
		// Seek fires only on release, with the final pointer fraction clamped to the range 0 to 1.
		Seek?.Invoke(f);
	}
}
