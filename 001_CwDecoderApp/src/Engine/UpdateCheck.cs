/*
 * Fetches the newest published version once per process and shows the result in a help-window row.
 * The row holds a status text and a button that opens the release page, and the button becomes
 * visible only when the fetched version is above AppInfo.Version.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

namespace CwDecoder.App.Engine;

/// <summary>Sprawdzenie najnowszej wersji, tylko informacja: żadnego
/// pobierania paczki, przycisk otwiera stronę z wydaniem.</summary>
public static class UpdateCheck
{
	public static string VersionUrl => App.Settings.UpdUrl;
	/// <summary>
	/// Locales starting with "pl" get the Polish page, and all others get the English one.
	/// </summary>
	public static string PageUrl => App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)
		? "https://downloads.example/cw-dekoder/" : "https://downloads.example/en/cw-decoder/";

	private static Task<string?>? _task;

	/// <summary>Jedno sprawdzenie na proces; po nieudanym następne pytanie
	/// sprawdza ponownie.</summary>
	public static Task<string?> LatestAsync()
	{
		// The first caller starts Fetch, and later callers share the same task. When a caller
		// finds that task completed with null, it still returns the failed task but clears the
		// cache, so the following call fetches again.
		var t = _task ??= Fetch();
		if (t.IsCompleted && t.Result is null) _task = null;
		return t;
	}

	private static async Task<string?> Fetch()
	{
		try
		{
			// The request is cancelled after 8 seconds, which surfaces as TaskCanceledException
			// and ends in the catch below.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
			using JsonDocument doc = JsonDocument.Parse(await HelpSender.Http.GetStringAsync(VersionUrl, cts.Token));
			string? v = doc.RootElement.TryGetProperty("version", out JsonElement e) ? e.GetString() : null;
			AppLog.Add("aktualizacja", "na stronie: " + (v ?? "?") + ", ta: " + AppInfo.Version);
			// A missing or blank "version" counts as a failure (null); otherwise the value is
			// trimmed.
			return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
		{
			AppLog.Add("aktualizacja", "nie udało się sprawdzić: " + ex.Message);
			return null;  // cichy brak sieci: okno działa, w wierszu stoi komunikat
		}
	}

	/// <summary>Jednowierszowy blok do okna Pomoc: napis ze stanem sprawdzenia
	/// i przycisk do strony, widoczny przy nowszej wersji.</summary>
	public static Control Row(TopLevel owner)
	{
		var text = new TextBlock { FontSize = 12, Opacity = 0.8,
			VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
			Text = App.Lang.G("updChecking", "Sprawdzam aktualizację…") };
		var getBtn = new Button { Content = App.Lang.G("updGet", "Pobierz"), Classes = { "green" },
			IsVisible = false, Padding = new Avalonia.Thickness(10, 2) };
		getBtn.Click += async (_, __) => { if (owner.Launcher is { } l) await l.LaunchUriAsync(new Uri(PageUrl)); };
		ToolTip.SetTip(getBtn, PageUrl);
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { text, getBtn } };
		// Check is started without being awaited, so the row is returned at once showing the
		// "checking" text and is updated when the answer arrives.
		Check();
		return row;

		async Task Check()
		{
			string? latest = await LatestAsync();
			if (latest is null) { text.Text = App.Lang.G("updFail", "Nie udało się sprawdzić aktualizacji."); return; }
			if (Versions.Compare(latest, AppInfo.Version) > 0)
			{
				text.Text = string.Format(System.Globalization.CultureInfo.CurrentUICulture,
					App.Lang.G("updNew", "Jest nowa wersja: {0}"), latest);
				text.Opacity = 1; text.FontWeight = FontWeight.SemiBold; text.Foreground = new SolidColorBrush(Color.Parse("#A8E07E"));
				getBtn.IsVisible = true;
			}
			else text.Text = App.Lang.G("updOk", "Masz najnowszą wersję.");
		}
	}
}
