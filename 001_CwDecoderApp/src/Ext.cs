/*
 * Small extension helpers the windows share: reading command-line options, configuring an object
 * inline, and placing a control in a grid column.
 */
using Avalonia.Controls;

namespace CwDecoder.App;

internal static class Ext
{
    /// <summary>Wartość opcji <paramref name="name"/> z wiersza poleceń: następny argument, "" gdy opcja
    /// stoi bez wartości, null gdy jej nie ma.</summary>
    public static string? V(this string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        if (i < 0) return null;
        return i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : "";
    }

    /// <summary>Oznacza uruchomienie jako sterowane z wiersza poleceń (pierwszy argument staje się pusty,
    /// więc <c>V("")</c> to potem widzi).</summary>
    public static void C(this string[] args)
    {
        if (args.Length > 0) args[0] = "";
    }

    /// <summary>Wykonuje <paramref name="a"/> na obiekcie i zwraca go (do inicjalizatorów).</summary>
    public static T Also<T>(this T x, Action<T> a)
    {
        a(x);
        return x;
    }

    /// <summary>Ustawia kolumnę siatki i zwraca kontrolkę.</summary>
    public static T At<T>(this T c, int column) where T : Control
    {
        Grid.SetColumn(c, column);
        return c;
    }
}
