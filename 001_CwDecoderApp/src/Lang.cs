/*
 * Translates a window's view as the main window translates its own: the window's class name is
 * its section in the language file, its title is read under "title", and the named controls go
 * through the main window's pass (MainWindow.ApplyLanguage).
 */
using Avalonia.Controls;

namespace CwDecoder.App;

/// <summary>Tłumaczenie widoku okna (XAML); teksty z App.Lang.</summary>
internal static class Lang
{
    public static void Apply(Window w)
    {
        string sect = w.GetType().Name;
        if (!string.IsNullOrEmpty(w.Title)) w.Title = App.Lang.Get(sect, "title", w.Title);
        MainWindow.ApplyLanguage(w, sect);
    }
}
