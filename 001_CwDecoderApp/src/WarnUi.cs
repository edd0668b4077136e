using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CwDecoder.App;

/// <summary>Krótki komunikat w małym oknie z przyciskiem OK.</summary>
internal static class WarnUi
{
    public static void Info(Window owner, string text)
    {
        var w = new Window { Title = owner.Title, SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        WindowLook.Apply(w);
        var ok = new Button { Content = App.Lang.G("OK", "OK"), IsDefault = true, IsCancel = true, MinWidth = 80,
            Classes = { "green" }, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => w.Close();
        w.Content = new StackPanel { Margin = new Avalonia.Thickness(20, 16), Spacing = 14, MaxWidth = 420, Children =
        {
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            ok
        } };
        _ = w.ShowDialog(owner);
    }
}
