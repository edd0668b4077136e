/*
 * Saves each secondary window's position, size and screen name into one settings string when it
 * closes, and restores them when it opens again. Load parses the string into a dictionary and
 * Store writes it back. Attach hooks the window's Opened event to apply the saved place, and its
 * Closing event to record the current one. When the saved title strip would fall off every screen,
 * the window moves to its saved screen if that screen still exists.
 */
using Avalonia;
using Avalonia.Controls;

namespace CwDecoder.App;

/// <summary>Pamięta pozycję i rozmiar okien — ostatnie używane miejscem startu przy następnym otwarciu.
/// Klucz = typ okna + Name tam gdzie ustawione (np. "LogWindow.log").
/// App.Settings.WinPlaces: klucz=X,Y,W,H,Ekran;…</summary>
internal static class WindowPlace
{
    /// <summary>
    /// This is true when any command-line argument ends with "shot" (--screenshot, --analyze-shot…),
    /// ignoring case. It is checked again on every access.
    /// </summary>
    private static bool ShotRun => Environment.GetCommandLineArgs().Any(a => a.EndsWith("shot", StringComparison.OrdinalIgnoreCase));
    /// <summary>Czy choć 120 px szerokiego pasa TYTUŁU okna leży na jakimś ekranie — ratunek przed
    /// „okno poza ekranem" (zmiana monitora/skoku DPI).</summary>
    public static bool TitleVisible(Avalonia.Controls.Screens? screens, PixelRect win)
    {
        if (screens is null) return true;                       // startup, jeszcze nie wystawiony: nie ruszaj
        // The title strip is taken as the top 40 px of the frame, and its width is never below 1.
        var title = new PixelRect(win.X, win.Y, Math.Max(1, win.Width), 40);
        // For example, a 300 px window needs 120 px of its strip on one working area, while an 80
        // px window needs all 80.
        int need = Math.Min(120, Math.Max(1, win.Width));       // okienka węższe niż 120 px: wystarczy ich pełna szerokość
        foreach (var s in screens.All)
            if (s.WorkingArea.Intersect(title).Width >= need) return true;
        return false;
    }
    public static string ScreenName(Window w)               // nazwa ekranu, na którym okno siedzi
    { try { return w.Screens.ScreenFromWindow(w)?.DisplayName ?? ""; } catch { return ""; } }
    /// <summary>Gdzie ratować zagubione okno: 50 px od lewego górnego rogu obszaru roboczego
    /// zapamiętanego ekranu; gdy takiego ekranu już nie ma — null.</summary>
    public static PixelPoint? Rescue(Screens? screens, string savedScreen)
    {
        // A null result leaves the window wherever it was already placed.
        if (screens is null || savedScreen.Length == 0) return null;
        var scr = screens.All.FirstOrDefault(x => x.DisplayName == savedScreen);
        return scr is null ? null : new PixelPoint(scr.WorkingArea.X + 50, scr.WorkingArea.Y + 50);
    }
    /// <summary>
    /// Windows of the same type that have no Name share one entry.
    /// </summary>
    private static string Key(Window w) => w.GetType().Name + (string.IsNullOrEmpty(w.Name) ? "" : "." + w.Name);
    private sealed record Place(int X, int Y, int W, int H, string Screen);  // Screen = DisplayName ekranu w chwili zapisu
    private static Dictionary<string, Place> Load()
    {
        var d = new Dictionary<string, Place>();
        foreach (var e in App.Settings.WinPlaces.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = e.Split('=', 2);
            // The limit of 5 keeps any commas in the screen name inside the fifth field.
            var f = kv.Length == 2 ? kv[1].Split(',', 5) : null;
            if (f is { Length: >= 4 })
            {
                // A field that fails to parse becomes int.MinValue, and the whole entry is then
                // dropped. A later entry with the same key overwrites an earlier one.
                var n = f.Take(4).Select(x => int.TryParse(x, out var v) ? v : int.MinValue).ToArray();
                if (!n.Any(v => v == int.MinValue)) d[kv[0]] = new Place(n[0], n[1], n[2], n[3], f.Length > 4 ? f[4] : "");
            }
        }
        return d;
    }
    /// <summary>
    /// The screen name has ';' and '=' removed, so it cannot break the record and key separators.
    /// </summary>
    private static void Store(Dictionary<string, Place> d)
        => App.Settings.WinPlaces = string.Join(";", d.Select(p => $"{p.Key}={p.Value.X},{p.Value.Y},{p.Value.W},{p.Value.H},{p.Value.Screen.Replace(";", "").Replace("=", "")}"));

    public static void Attach(Window w)
    {
        // Okno główne i przebieg robienia zrzutów ekranu pomijane.
        if (w is MainWindow || ShotRun) return;
        w.Opened += (_, _) => {
            if (!Load().TryGetValue(Key(w), out var r)) return;
            // The scale turns DIP size into pixels. For example, 400×300 at 1.5 becomes 600×450.
            double scale = w.Screens.ScreenFromWindow(w)?.Scaling ?? 1;
            // A saved size below 200×120 is ignored, and the window keeps its own size.
            if (w.CanResize && r.W >= 200 && r.H >= 120) { w.Width = r.W; w.Height = r.H; }   // tylko resizable
            // A NaN Height, meaning an auto-sized window, falls back to the actual bounds height.
            var frame = new PixelRect(new PixelPoint(r.X, r.Y), PixelSize.FromSize(new Size(w.Width, double.IsNaN(w.Height) ? w.Bounds.Height : w.Height), scale));
            if (TitleVisible(w.Screens, frame))
                w.Position = frame.Position;
            else if (Rescue(w.Screens, r.Screen) is { } spot) w.Position = spot;   // okno gdzieś poza ekranami.
        };
        // Zapisuj tylko w stanie normalnym (nie maksymalizowane, nie minimalizowane)
        w.Closing += (_, _) => {
            // Closing while maximized or minimized keeps the previously saved entry.
            if (w.WindowState != WindowState.Normal) return;
            // The settings are reloaded so that entries written by other windows are kept.
            var d = Load();
            d[Key(w)] = new Place(w.Position.X, w.Position.Y, (int)Math.Round(w.Width), (int)Math.Round(double.IsNaN(w.Height) ? w.Bounds.Height : w.Height), ScreenName(w));
            Store(d);
            // Save errors are swallowed, so the window still closes.
            try { App.Settings.Save(); } catch { }
        };
    }
}
