/*
 * Builds a scrollable help window of headed text sections and keeps a list of recently used
 * recordings. Every heading and paragraph in RadioGuideWindow comes from a language lookup, with a
 * built-in Polish default for each. RecentFiles stores its list as one delimited string in the
 * application settings. It parses that string on every read and rewrites and saves it on every
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;

namespace CwDecoder.App;

/// <summary>
/// How to set the radio so the decoder reads best: mode and filter, one station per
/// channel, several stations at once, AGC, levels, two receivers and keying. The wording
/// is in the Language section <c>RadioGuideWindow</c>; the Polish defaults are the fallback.
/// </summary>
public sealed class RadioGuideWindow : Window
{
    /// <summary>
    /// Used as the language section name for every lookup in this window.
    /// </summary>
    private const string Sect = "RadioGuideWindow";

    /// <summary>
    /// Each text takes a key plus its Polish fallback; the same key and default go to App.Lang.Get
    /// under this window's section.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    public RadioGuideWindow()
    {
        Title = T(Sect, "");
        WindowLook.Apply(this);
        // The default height suits the eight sections. Below MinHeight, or when the text wraps
        // more, the content scrolls through the ScrollViewer set at the end of the constructor.
        Width = 640; Height = 620; MinWidth = 460; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(22, 16, 22, 18) };
        stack.Children.Add(new TextBlock
        {
            Text = T("title", "Jak ustawić radio, żeby dekoder czytał najlepiej"), FontSize = 18,
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
        });

        // Each call adds a heading and a body paragraph in the order written, so the numbering
        // shown to the user follows call order, not key names.
        Section(stack, T("h1c", "1. Tryb CW i filtr"),
            T("t1c", "Słuchaj w trybie CW (nie SSB). Do jednej stacji ustaw filtr 250–500 Hz. Jeśli chcesz czytać kilka stacji naraz, filtr może być szerszy (do ok. 2,4 kHz), a stacje rozdzieli program (punkt 3). Ton CW w radiu ustaw na 500–700 Hz."));
        Section(stack, T("h2c", "2. Jedna stacja na kanał — najlepsze rozwiązanie"),
            T("t2c", "Sieć czyta w jednym kanale jedną stację. Gdy do jednego kanału wpadają dwie stacje o podobnej sile, tekst się miesza: w naszym pomiarze zostaje tylko 21–41% słów zamiast 99%, nawet przy 250 Hz odstępu. Dlatego każdą stację warto wydzielić wąskim filtrem w radiu. Ale mamy na to rozwiązanie w postaci odczytu wielokanałowego: z osobnym kanałem wynik poprawia się do 90–95% słów."));
        Section(stack, T("h3m", "3. Kilka stacji naraz"),
            T("t3m", "Program może czytać do 4 stacji jednocześnie (ile — zależy od komputera), każdą we własnym kanale i we własnym polu tekstu. Każda stacja, którą program czyta, ma na wodospadzie kółko z numerem, a każdy numer ma swoje pole tekstu.\n• Kliknij stację — to Twoja stacja (kółko 1, główne pole).\n• Prawy klik — rozmówca (kółko 2).\n• Z Ctrl (Mac: ⌘) — kolejne stacje (kółka 3 i 4).\n• Wolne kółka program obsadza sam. Kółko można przeciągnąć myszką; żeby usunąć — najedź na nie i kliknij ×.\nPrzykład z nagrania od N0ABC: obok mocnych zawodów N0DEF, o 5–8 dB słabiej, trwała rozmowa N0GHI z N0JKL. Bez osobnych kanałów widać było tylko zawody, z osobnym kanałem — całą rozmowę: „TNX FER FB QSO … ALL THE BEST FER U AND FAMILIE 73”."));
        Section(stack, T("h4a", "4. ARW (AGC)"),
            T("t3", "Szybkie ARW przy mocnej stacji ścisza szum przy każdym znaku — szum „pompuje” i zaburza rytm kropek i kresek. Ustaw ARW średnie albo wolne. Przy bardzo mocnych sygnałach lepiej włączyć tłumik albo zmniejszyć RF GAIN, niż przesterować odbiornik."));
        Section(stack, T("h5a", "5. Siła sygnału i poziom dźwięku"),
            T("t4", "Przedwzmacniacz tylko przy słabych sygnałach. Poziom wejścia karty dźwiękowej taki, żeby najgłośniejsza stacja nie dochodziła do maksimum (bez przesterowania) — dekoder sam radzi sobie z cichym sygnałem, z przesterowanym nie."));
        Section(stack, T("h6a", "6. Dwa odbiorniki"),
            T("t5", "Radia z dwoma odbiornikami (MAIN / SUB) dają zwykle dwa kanały dźwięku: lewy = MAIN, prawy = SUB. Wybierz kanał na górnym pasku (L / R) — wtedy dekoder czyta tylko jeden odbiornik."));
        Section(stack, T("h7", "7. Nadawanie tylko na Twoje kliknięcie"),
            T("t7", "Program nadaje tylko wtedy, gdy sam klikniesz makro albo „Nadaj” na pasku nadawania (domyślnie bez radia: sam ton w głośniku). Częstotliwość zmienia tylko wtedy, gdy klikniesz „Dostrój” (i włączysz to w ustawieniach)."));
        Section(stack, T("h8k", "8. Równe kropki i kreski przy nadawaniu"),
            T("t8k", "Wiele radiotelefonów ma jeden układ USB do sterowania (CAT) i do kluczowania (linie DTR/RTS portu COM). Gdy w czasie nadawania inny program pyta radio o częstotliwość albo SWR (log, OmniRig, WSJT-X), przełączenie klucza czeka na odpowiedź radia. W naszym pomiarze spóźniało się o 50–90 ms, a kropka przy 20 WPM trwa 60 ms: od 2 do prawie 10% kropek i kresek wychodziło zniekształconych, litera zmieniała się w inną.\n• Najlepiej: osobny klucz, który sam odmierza czas, np. WinKeyer albo DORRARO CwKeyer (keyer.example/dorraro-cwkeyer). Komputer wysyła mu tylko tekst.\n• Dobrze: osobny port COM tylko do kluczowania (np. przejściówka USB-COM), niezależny od CAT radia.\n• Klucz przez port radia: w czasie nadawania nic nie może pytać radia. DalvoBex robi przerwę sam (Ustawienia → Logbook → „DalvoBex”), inne programy i OmniRig zamknij.\n• Keyer radia przez Hamlib kluczuje równiej, ale nie idealnie: 0,7–2,4% kropek i kresek odbiega o ponad 25 ms."));

        // Marking the button both default and cancel makes Enter and Escape raise its Click, and
        // both close the window.
        var ok = new Button { Content = T("ok", "Zamknij"), IsDefault = true, IsCancel = true,
            MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        ok.Click += (_, _) => Close();
        stack.Children.Add(ok);

        Content = new ScrollViewer { Content = stack };
        // Runs after every lookup this constructor makes, so whatever those lookups changed in the
        // language data is handled in one call.
        App.Lang.SaveIfChanged();
    }

    /// <summary>
    /// Appends two wrapped TextBlocks to the panel: a semibold heading with a small top margin,
    /// then the slightly faded body text.
    /// </summary>
    private static void Section(StackPanel p, string head, string text)
    {
        p.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.9, LineHeight = 20 });
    }
}

/// <summary>Recordings opened as WAV or recorded this session, newest first.
/// Stored in Settings as "kind>path" entries separated by '|',
/// without a configuration file of its own.</summary>
public static class RecentFiles
{
    /// <summary>
    /// Add trims the stored list to this many entries, dropping the oldest.
    /// </summary>
    public const int Max = 10;

    /// <summary>
    /// Splits each '|'-separated entry only at its first '&gt;', so a path that contains '&gt;'
    /// stays whole. An entry is kept only when its kind is exactly one character and its path is
    /// not empty. For example, "W&gt;C:\a.wav|bad|R&gt;" yields just ('W', "C:\a.wav").
    /// </summary>
    public static List<(char Kind, string Path)> List() =>
        App.Settings.RecentFiles.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split('>', 2))
            .Where(p => p.Length == 2 && p[0].Length == 1 && p[1].Length > 0)
            .Select(p => (p[0][0], p[1]))
            .ToList();

    /// <summary>Remembers the file, the newest first without duplicates.</summary>
    public static void Add(char kind, string path)
    {
        try
        {
            // The path is made absolute before comparing, so the same file reached through two
            // different relative paths is stored once. An invalid path throws here, and the catch
            // then leaves the list untouched.
            path = Path.GetFullPath(path);
            // Any earlier entry for this path is removed whatever its kind or letter case, then
            // the new one goes first. With ten entries stored, adding a new path pushes the tenth
            // out.
            var l = List().Where(e => !e.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList();
            l.Insert(0, (kind, path));
            Save(l.Take(Max));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Saves an empty sequence, which leaves the setting as an empty string.
    /// </summary>
    public static void Clear() => Save([]);

    private static void Save(IEnumerable<(char Kind, string Path)> l)
    {
        // The in-memory setting is updated before the save is tried. If saving throws, the new
        // list still holds for this session.
        App.Settings.RecentFiles = string.Join('|', l.Select(e => $"{e.Kind}>{e.Path}"));
        try { App.Settings.Save(); } catch (Exception) { }
    }
}
