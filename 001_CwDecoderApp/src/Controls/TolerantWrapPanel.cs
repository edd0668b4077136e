/*
 * Lays out children like a normal WrapPanel, but with a little extra arrange width.
 */
using Avalonia;
using Avalonia.Controls;

namespace CwDecoder.App.Controls;

/// <summary>WrapPanel whose arrange width is over-granted by <see cref="Slack"/> pixels, so a child
/// whose desired size rounds fractionally above the host's final width fits instead of clipping.</summary>
public class TolerantWrapPanel : WrapPanel
{
    public const double Slack = 2;
    protected override Size ArrangeOverride(Size finalSize)
    {
        base.ArrangeOverride(new Size(finalSize.Width + Slack, finalSize.Height));
        // Returns the original size, so the parent never sees the slack.
        return finalSize;
    }
}
