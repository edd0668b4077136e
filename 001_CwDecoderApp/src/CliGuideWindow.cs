/*
 * Builds a scrollable window that explains how to run the program from a terminal. The constructor
 * stacks its parts top to bottom in one panel: an intro, this program's path from Exe, headed
 * example commands, a note shown only on Windows, and the full option text from Headless.HelpText.
 * Copy and close buttons come last. Every visible label goes through T, which passes its Polish
 * default text along with the key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia.Input.Platform;

namespace CwDecoder.App;

/// <summary>Okno „Uruchamianie z terminala” – ten sam program można uruchamiać bez
/// graficznego interfejsu. Zawiera przykłady oraz pełny opis opcji wiersza poleceń
/// (taki, jaki wypisuje --help).</summary>
public sealed class CliGuideWindow : Window
{
    private const string Sect = "CliGuideWindow";
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    /// <summary>Ścieżka, którą warto wpisać podczas testu – bezwzględna, gdy da się ją
    /// ustalić (wtedy polecenie wkleja się niezależnie od bieżącego katalogu).</summary>
    internal static string Exe()
    {
        // When the absolute path can't be found, the bare name from Short is used instead. A path
        // containing a space is wrapped in double quotes so it pastes into a shell as a single
        // argument, for example C:\Program Files\CwDecoder.exe.
        var abs = MainWindow.OwnExe();
        return abs is null ? Short : (abs.Contains(' ') ? "\"" + abs + "\"" : abs);
    }

    /// <summary>
    /// This relative name depends on the current directory: plain on Windows, and prefixed with ./
    /// elsewhere so the shell runs it from the working folder.
    /// </summary>
    private static string Short => OperatingSystem.IsWindows() ? "CwDecoder.exe" : "./CwDecoder";

    public CliGuideWindow()
    {
        Title = T(Sect, "Uruchamianie z terminala");
        WindowLook.Apply(this);
        Width = 760; Height = 700;
        MinWidth = 520; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(22, 16, 22, 18) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T("intro",
                "Ten sam program działa też bez okna: w terminalu, przez ssh, na Raspberry Pi albo w skrypcie. Nasłuch z radia idzie na ekran i do plików z tekstem, a nagrania zamienia na tekst i na kandydatów łączności w ADIF. Okno programu może przy tym działać normalnie.")
        });

        panel.Children.Add(new TextBlock { Text = T("where", "Program na tym komputerze:"), Opacity = 0.8 });
        // The negative top margin offsets the panel spacing of 10, so the path sits close under
        // its label.
        panel.Children.Add(new SelectableTextBlock { Text = Exe(), FontFamily = Mono, Margin = new Thickness(14, -6, 0, 0), TextWrapping = TextWrapping.Wrap });

        Head(panel, T("hEx", "Przykłady"));
        // The examples use the short name, not Exe(), so they stay readable; the full path is
        // already shown above.
        string prog = Short;
        Example(panel, prog + " --list-devices",
            T("e1", "Lista wejść dźwięku (karty dźwiękowe, radia przez USB)."));
        Example(panel, prog + " --live --device 2 --out cw_text --split 2 --stop-after 10",
            T("e2", "Nasłuch z wejścia nr 2 z listy, tekst do folderu cw_text, nowy plik co 2 minuty, koniec po 10 minutach."));
        Example(panel, prog + " --file recording.wav --adif log.adi --freq 7025",
            T("e3", "Nagranie na tekst oraz kandydaci łączności do pliku ADIF (sprawdź je przed importem do logu)."));
        Example(panel, prog + " --live --net eko",
            T("e4", "Na wolnym komputerze (np. Raspberry Pi) lżejsza sieć Eko."));

        if (OperatingSystem.IsWindows())
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85,
                FontSize = 12,
                Text = T("winNote",
                    "Windows: wiersz poleceń nie czeka na koniec programu z oknem, więc wygodniej uruchamiać go przez „start /wait” albo z przekierowaniem do pliku (> out.txt). Ctrl+C kończy nasłuch i zapisuje dokończony tekst.")
            });

        Head(panel, T("hAll", "Wszystkie opcje (po angielsku, tak jak wypisuje je --help)"));
        // The same string is both displayed and copied, so the clipboard matches what the user
        // sees.
        string help = Headless.HelpText();
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.Parse("#14FFFFFF")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = new SelectableTextBlock { Text = help, FontFamily = Mono, FontSize = 12 },
        });

        var copy = new Button { Content = T("copy", "Kopiuj opis opcji"), MinWidth = 100 };
        copy.Click += async (_, _) =>
        {
            // Clipboard can be null; in that case the click does nothing.
            if (Clipboard is { } cb) await cb.SetTextAsync(help);
        };
        // With both IsDefault and IsCancel set, Enter and Escape both close the window.
        var ok = new Button { Content = T("ok", "Zamknij"), IsDefault = true, IsCancel = true, MinWidth = 100 };
        ok.Click += (_, _) => Close();
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { copy, ok },
        });

        // Disabling horizontal scrolling limits children to the viewport width, so text blocks
        // with TextWrapping.Wrap wrap there.
        Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = panel };
        // This runs after all of the constructor's T lookups have been made.
        App.Lang.SaveIfChanged();
    }

    /// <summary>
    /// The fallback list lets each platform pick the first monospace font it has.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");

    /// <summary>
    /// The top margin of 8 adds to the panel spacing to set each heading apart from the block
    /// before it.
    /// </summary>
    private static void Head(StackPanel p, string text)
        => p.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, FontSize = 15, Margin = new Thickness(0, 8, 0, 0) });

    private static void Example(StackPanel p, string cmd, string what)
    {
        // Each example is a selectable command line with its description indented 14 below it.
        p.Children.Add(new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new SelectableTextBlock { Text = cmd, FontFamily = Mono, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = what, TextWrapping = TextWrapping.Wrap, Opacity = 0.85, Margin = new Thickness(14, 0, 0, 0) },
            },
        });
    }
}
