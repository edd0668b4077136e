/*
 * Shows a scrollable cheat sheet of a CW contact, one step at a time. The constructor stacks a
 * title, an intro, two headed groups of steps and a close button in one StackPanel, and puts that
 * panel inside a ScrollViewer. Head adds a group heading. Step pairs a literal CW line in a
 * monospace font with its localized explanation. All explanatory text goes through T, which reads
 * the "QsoGuideWindow" language section with Polish fallbacks, and the language data is saved once
 * at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CwDecoder.App;

/// <summary>
/// Ściągawka przebiegu łączności CW, krok po kroku.
/// </summary>
public sealed class QsoGuideWindow : Window
{
    // Czcionka o stałej szerokości znaku: skróty CW ustawione w kolumnie
    // czytają się jako gęsty tekst, a nie jako listę pojedynczych słów.
    static readonly FontFamily Mono = new(
        "Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");

    private const string Sect = "QsoGuideWindow";
    static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    public QsoGuideWindow()
    {
        // The title's key is the section name itself, with no default text.
        Title = T(Sect, "");
        WindowLook.Apply(this);
        // Below the content's height, the ScrollViewer lets the user scroll rather than clipping
        // the steps.
        Width = 680; Height = 640; MinWidth = 460; MinHeight = 360;
        // CenterOwner centers the window over the window that opens it.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var col = new StackPanel { Spacing = 10, Margin = new Thickness(22, 16, 22, 18) };

        col.Children.Add(new TextBlock
        {
            Text = T("title", "Jak wygląda łączność CW — krok po kroku"), FontSize = 18, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        col.Children.Add(new TextBlock
        {
            Text = T("intro", "Przykład (znaki i dane zmyślone): SP4THK woła, DL2ABC odpowiada. " +
                "Ważne rzeczy nadaje się dwa razy, bo w eterze coś może zaniknąć. " +
                "Skróty w tekście odczytu objaśnia dymek po najechaniu myszką (Ustawienia → Objaśniaj skróty)."),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.9
        });

        Head(col, T("h1", "Zwykła łączność"));
        // CW lines are literal strings and never pass through T, so only the explanations are
        // translated.
        Step(col, "CQ CQ CQ DE SP4THK SP4THK K",
            T("s1", "SP4THK woła ogólnie (CQ): każdy może odpowiedzieć. DE = „od”, K = „nadawaj”."));
        Step(col, "SP4THK DE DL2ABC DL2ABC K",
            T("s2", "DL2ABC odpowiada: „do SP4THK od DL2ABC”."));
        Step(col, "DL2ABC DE SP4THK GM DR OM TNX FER CALL UR RST 579 579 NAME TOM TOM QTH LOMZA LOMZA HW? DL2ABC DE SP4THK KN",
            T("s3", "Dzień dobry, drogi kolego, dzięki za odpowiedź. Twój raport 579 (czytelność 5, siła 7, ton 9). " +
                "Imię Tom, miejscowość Łomża (CW nie ma polskich liter). Jak mnie odbierasz? KN = nadawaj tylko ty."));
        Step(col, "SP4THK DE DL2ABC R GM TOM TNX FER RPRT UR RST 5NN 5NN NAME HANS HANS QTH BERLIN BERLIN HW? SP4THK DE DL2ABC KN",
            T("s4", "R = odebrałem. Dzień dobry, Tom, dzięki za raport. " +
                "Twój raport 599 (5NN — N to skrócona 9). Imię Hans, miejscowość Berlin."));
        Step(col, "DL2ABC DE SP4THK R FB HANS RIG HR IC705 ES ANT DIPOLE WX SUNNY TNX FER QSO 73 ES GL DL2ABC DE SP4THK KN",
            T("s5", "Świetnie, Hans. Moje radio IC-705 i antena dipol, pogoda słoneczna. " +
                "Dzięki za łączność, pozdrowienia (73) i powodzenia."));
        Step(col, "SP4THK DE DL2ABC R TNX TOM 73 ES CUAGN SP4THK DE DL2ABC SK",
            T("s6", "Dzięki, Tom, pozdrowienia i do usłyszenia. SK = koniec łączności."));
        Step(col, "E E",
            T("s7", "Dwie kropki na pożegnanie — „do widzenia” bez słów."));

        // The contest group uses the same Step layout; only the exchange is shorter.
        Head(col, T("h2", "Zawody (krótko)"));
        Step(col, "CQ TEST SP4THK", T("s8", "W zawodach liczy się szybkość: TEST = zawody, bez DE i K."));
        Step(col, "DL2ABC", T("s9", "Odpowiada się samym znakiem, raz."));
        Step(col, "DL2ABC 5NN 15",
            T("s10", "Raport (zawsze 599 = 5NN) i numer — kolejny numer łączności albo strefa, zależnie od regulaminu zawodów."));
        Step(col, "TU 5NN 7",
            T("s11", "TU = dziękuję. Raport i numer drugiej stacji. Numery też bywają skracane: N = 9, T = 0 (np. 1T = 10)."));
        Step(col, "TU SP4THK", T("s12", "„Zapisane, następny” — i znak, żeby słuchający wiedzieli, kto woła."));

        // Setting both IsDefault and IsCancel means Enter and Escape each press this button, and
        // it closes the window.
        var ok = new Button { Content = T("ok", "Zamknij"), IsDefault = true, IsCancel = true,
            MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        ok.Click += (_, _) => Close();
        col.Children.Add(ok);

        // The whole column scrolls together, including the close button at its end.
        Content = new ScrollViewer { Content = col };
        // Runs after every T lookup in the constructor, so whatever state those lookups leave in
        // App.Lang is saved in a single call.
        App.Lang.SaveIfChanged();
    }

    /// <summary>Nagłówek grupy („Zwykła łączność", „Zawody”).</summary>
    static void Head(StackPanel p, string text) =>
        p.Children.Add(new TextBlock
        {
            Text = text, FontWeight = FontWeight.SemiBold, FontSize = 15,
            Margin = new Thickness(0, 8, 0, 0)
        });

    /// <summary>Jeden krok: to, co nadaje stacja, i jej tłumaczenie.</summary>
    static void Step(StackPanel p, string cw, string what)
    {
        // A spacing of 3 keeps a CW line close to its explanation, compared with the spacing of 10
        // between steps in the outer column.
        var block = new StackPanel { Spacing = 3 };
        block.Children.Add(new TextBlock
        {
            Text = cw, FontFamily = Mono, FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        });
        // The 14-unit left indent and the lower opacity set the explanation apart beneath its CW
        // line.
        block.Children.Add(new TextBlock
        {
            Text = what, TextWrapping = TextWrapping.Wrap, Opacity = 0.85,
            Margin = new Thickness(14, 0, 0, 0)
        });
        // Each step is added as one child, so the outer spacing separates steps and never splits a
        // CW line from its translation.
        p.Children.Add(block);
    }
}
