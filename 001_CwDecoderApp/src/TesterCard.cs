/*
 * Builds the tester thank-you card for the About window and fills it later. Wanted checks the
 * settings and whether a QRZ client exists. Build creates the controls hidden, or with a loading
 * note, and returns the card at once. It then fills the card from a demo record, or starts Load,
 * which looks up the call, fetches the photo and flag through Photo and posts Fill to the UI
 * thread. Photo keeps downloaded images in a file cache under the data directory and decodes them
 * to a given width.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using System.IO;

namespace CwDecoder.App;

/// <summary>Wizytówka QRZ testera w oknie „O programie”: zdjęcie profilu,
/// znak z flagą, imię, miejscowość i lokator. Pokazywana tylko, gdy
/// użytkownik pomaga w testach, ma ustawiony znak i dostępny jest klient QRZ.</summary>
internal static class TesterCard
{
    private const string Sect = "AboutWindow";

    /// <summary>
    /// Localized text from the AboutWindow section, with the given default as fallback.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    public static bool Wanted(out string call)
    {
        AppSettings s = App.Settings;
        // The call is trimmed and upper-cased before the length check, so " ab1cd " becomes
        // "AB1CD".
        call = s.MyCall.Trim().ToUpperInvariant();

        return s.HelpTester && call.Length >= 3 && MainWindow.SharedQrz != null;
    }

    public static Control Build(string call, QrzRecord? demo = null)
    {
        // The photo, flag and grid chip start hidden and only appear once Fill has data for them.
        Border photo = new() { Width = 150, Height = 100,
            CornerRadius = new CornerRadius(6), ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#22FFFFFF")), IsVisible = false,
            VerticalAlignment = VerticalAlignment.Top };
        TextBlock callTb = new() { Text = call, FontSize = 26, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#7FE3C8")) };
        Image flag = new() { Height = 22, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        StackPanel callRow = new() { Orientation = Orientation.Horizontal, Children = { callTb, flag } };
        TextBlock name = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        TextBlock place = new() { FontSize = 12, Opacity = 0.85, TextWrapping = TextWrapping.Wrap };
        TextBlock grid = new() { FontSize = 12 };
        Border gridChip = new() { BorderBrush = new SolidColorBrush(Color.Parse("#3C8A74")),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 2), HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        TextBlock note = new() { FontSize = 12, Opacity = 0.6, Text = T("testerCardLoading", "Pobieram dane z QRZ…") };
        StackPanel stack = new() { Spacing = 2, Children = { callRow, name, place, gridChip, note } };
        DockPanel inner = new() { Children = { photo, stack } };
        // Docking the photo left leaves the rest of the row to the text stack.
        DockPanel.SetDock(photo, Dock.Left);
        photo.Margin = new Thickness(0, 0, 12, 0);

        Border card = new()
        {
            Background = new SolidColorBrush(Color.Parse("#101A18")),
            BorderBrush = new SolidColorBrush(Color.Parse("#3C8A74")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            MinHeight = 150,
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = T("testerCardHead", "Podziękowania dla testera"),
                        FontWeight = FontWeight.SemiBold, FontSize = 13, Opacity = 0.8 },
                    inner,
                },
            },
        };

        // tryb pokazowy: dane podane z góry, zdjęcie opcjonalnie z pliku
        // (--about-tester-img), flaga pobierana w tle
        if (demo != null)
        {
            // The demo image path is the argument after --about-tester-img, and it is read only
            // when it is present and the file exists.
            string[] ca = Environment.GetCommandLineArgs();
            int ci = Array.IndexOf(ca, "--about-tester-img");
            Bitmap? demoImg = null;
            if (ci >= 0 && ci + 1 < ca.Length && File.Exists(ca[ci + 1]))
            {
                using FileStream dfs = File.OpenRead(ca[ci + 1]);
                // The image is decoded to 300 px wide, the same as Photo's default width.
                demoImg = Bitmap.DecodeToWidth(dfs, 300, BitmapInterpolationMode.HighQuality);
            }
            Fill(demo, demoImg);
            // Only a two-letter ISO code builds a flag URL. The flag is fetched off the UI thread
            // and the card is filled again with it; a failure leaves the flag hidden.
            if (demo.Iso.Length == 2)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        Bitmap? fl = await Photo("flag_" + demo.Iso,
                            App.Settings.QrzFlagsUrl + demo.Iso + ".png", 64);
                        // Fill changes controls, so it must run on the UI thread.
                        Dispatcher.UIThread.Post(() => Fill(demo, demoImg, fl));
                    }
                    catch { }
                });
            }
            return card;
        }

        // Load is not awaited: the card is returned showing the loading note and is filled when
        // the lookups finish.
        _ = Load();
        return card;

        // This local function captures the card's controls and may run more than once; a null
        // record shows only the thank-you note.
        void Fill(QrzRecord? r, Bitmap? img, Bitmap? fl = null)
        {
            if (fl != null)
            {
                flag.Source = fl;
                flag.IsVisible = true;
            }
            note.IsVisible = r == null;
            if (r == null)
            {
                note.Text = T("testerCardNone", "Dziękujemy za testy!");
                return;
            }
            name.Text = r.FullName;
            name.IsVisible = name.Text.Length > 0;
            // A blank QTH or country is dropped, so "Town" with an empty country gives just
            // "Town".
            place.Text = string.Join(", ", new[] { r.Qth, r.Country }.Where(x => x.Trim().Length > 0));
            place.IsVisible = place.Text.Length > 0;
            grid.Text = r.Grid;
            gridChip.IsVisible = r.Grid.Length > 0;
            if (img != null)
            {
                photo.Child = new Image { Source = img, Stretch = Stretch.UniformToFill };
                photo.IsVisible = true;
            }
        }

        async Task Load()
        {
            QrzRecord? r = null;
            Bitmap? img = null;
            Bitmap? fl = null;
            // Photo and flag failures are caught separately, so one missing image does not lose
            // the record; after an outer failure, Fill is still posted with whatever was gathered.
            try
            {
                QrzClient? q = MainWindow.SharedQrz;

                if (q != null)
                {
                    r = await q.LookupAsync(call, true);
                }

                if (r != null && r.Image is { Length: > 0 })
                {
                    try
                    {
                        // The call itself is the cache name for the profile photo.
                        img = await Photo(call, r.Image);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Add("o programie", "zdjęcie QRZ: " + ex.Message);
                    }
                }

                if (r != null && r.Iso is { Length: 2 })
                {
                    try
                    {
                        fl = await Photo("flag_" + r.Iso, App.Settings.QrzFlagsUrl + r.Iso + ".png", 64);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                AppLog.Add("o programie", "wizytówka testera: " + ex.Message);
            }

            // This is posted on every path, so the loading note is always replaced.
            Dispatcher.UIThread.Post(() => Fill(r, img, fl));
        }
    }

    /// <summary>
    /// Cached images older than this are downloaded again.
    /// </summary>
    private static readonly TimeSpan ImgAge = TimeSpan.FromDays(30);

    /// <summary>Obrazek z pamięci podręcznej w katalogu "DATA\qrz_img"
    /// (odświeżany po 30 dniach); brakujący pobierany przez HTTP(S)
    /// i dekodowany do zadanej szerokości.</summary>
    private static async Task<Bitmap?> Photo(string call, string url, int width = 300)
    {
        string dir = Path.Combine(App.DataDir, "DATA", "qrz_img");
        // Characters other than letters and digits become underscores, so "AB1/P" is cached as
        // AB1_P.img and the name holds no path separators.
        FileInfo f = new(Path.Combine(dir, new string(call.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".img"));

        if (!f.Exists || DateTime.UtcNow - f.LastWriteTimeUtc > ImgAge)
        {
            // Only an absolute http or https URL is fetched; anything else returns null without
            // touching the cache.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme is not ("https" or "http"))
            {
                return null;
            }

            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "cw-decoder");
            byte[] data = await http.GetByteArrayAsync(u);

            // A response under 100 bytes or over 8,000,000 bytes is not stored and gives null, and
            // an older cached file is left as it is.
            if (data.Length < 100 || data.Length > 8_000_000)
            {
                return null;
            }

            // The directory is created only when a download is about to be stored.
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(f.FullName, data);
        }

        await using FileStream fs = File.OpenRead(f.FullName);

        // Fresh and cached images are both decoded from the cached file.
        return Bitmap.DecodeToWidth(fs, width, BitmapInterpolationMode.HighQuality);
    }
}
