/*
 * Starts the desktop application and wires it to other running programs. DataDir is fixed when the
 * class is first initialised: the executable's folder if it is writable and the system is not
 * macOS, otherwise a per-user folder, which takes over a folder with an older name if one exists.
 * OnFrameworkInitializationCompleted then runs a fixed order: crash handlers, settings.ini,
 * logging, start-up data import, a check for an unfinished hardware measurement, the language, and
 * finally the main window. Messages from other processes arrive through Single and are posted to
 * the UI thread before they touch the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CwDecoder.Core;
using CwDecoder.Core.Samples;
using CwDecoder.Core.Settings;
using System.Text.RegularExpressions;

namespace CwDecoder.App;

public class App : Application {

	public static string BaseDir { get; } = AppContext.BaseDirectory;
	/// <summary>
	/// Computed once, so settings, logs and crash markers all share the same folder for the whole
	/// run.
	/// </summary>
	public static string DataDir { get; } = ResolveDataDir();
	/// <summary>
	/// Settings and Lang stay null until OnFrameworkInitializationCompleted assigns them, whatever
	/// the null! initialiser suggests.
	/// </summary>
	public static AppSettings Settings { get; private set; } = null!;
	public static CwDecoder.Core.Settings.Lang Lang { get; private set; } = null!;

	/// <summary>Język wymuszony argumentem --lang (/LANG). null gdy go nie podano.</summary>
	public static string? LangOverride { get; private set; }
	public static string? PendingHwCrash { get; set; }
	/// <summary>
	/// Single and DalvoBexConfigArg are read only during OnFrameworkInitializationCompleted, so
	/// they take effect only if assigned before it runs.
	/// </summary>
	public static SingleInstance? Single { get; set; }
	public static string? DalvoBexArg { get; set; }
	public static string? DalvoBexConfigArg { get; set; }
	/// <summary>
	/// Captured before the start-up import can save settings, so it shows whether the user's own
	/// file ever had LOG/Target1.
	/// </summary>
	public static bool LogTargetsNeverSaved { get; set; }

	private static string ResolveDataDir() {
		// Obok exeka, gdy da się tam zapisywać (poza macOS); inaczej katalog danych w profilu użytkownika.
		if (OperatingSystem.IsMacOS() || !Writable(BaseDir)) {
			string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			string baseData;
			// Example: on Linux with XDG_DATA_HOME unset and home /home/u, the result is
			// /home/u/.local/share/cwdecoder.
			if (OperatingSystem.IsMacOS()) {
				baseData = Path.Combine(home, "Library", "Application Support");
			} else if (OperatingSystem.IsWindows()) {
				baseData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			} else {
				string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
				baseData = xdg.Length > 0 ? xdg : Path.Combine(home, ".local", "share");
			}
			string dir = Path.Combine(baseData, OperatingSystem.IsLinux() ? "cwdecoder" : "CwDecoder");
			// katalog z poprzedniej nazwy programu przenosimy pod nową nazwę
			string oldDir = Path.Combine(baseData,
				OperatingSystem.IsMacOS() ? "Dekoder CW" : OperatingSystem.IsWindows() ? "DekoderCW" : "dekoder-cw");
			// The old folder is moved only when the new one does not exist, so existing data under
			// the new name is never replaced; if the move throws, the old folder is used as long
			// as it still exists.
			try { if (!Directory.Exists(dir) && Directory.Exists(oldDir)) Directory.Move(oldDir, dir); }
			catch { if (Directory.Exists(oldDir)) return oldDir; /* przenosiny nie wyszły, zostajemy przy starym */ }
			try { Directory.CreateDirectory(dir); } catch { }
			return dir;
		}
		return BaseDir;
	}

	/// <summary>
	/// Probes by really writing and deleting a file, named with the process id so two starting
	/// instances don't collide; any exception, including a failed delete, means not writable.
	/// </summary>
	private static bool Writable(string dir) {
		try {
			string f = Path.Combine(dir, $".zapis_{Environment.ProcessId}.tmp");
			File.WriteAllText(f, "");
			File.Delete(f);
			return true;
		} catch { return false; }
	}

	/// <summary>Czy w linii poleceń są tylko argumenty, które nie zmieniają zwykłego startu.</summary>
	public static bool PlainStart() {
		// Options that take a value also skip the next argument, and debug flags are ignored;
		// anything else makes the start non-plain. Example: "--lang de-DE --debug" gives true,
		// "x.txt" gives false; "--debug" is matched case-sensitively, "/DEBUG" is not.
		string[] args = Environment.GetCommandLineArgs();
		for (int i = 1; i < args.Length; i++) {
			string a = args[i];
			if (a.Equals("--dalvobex", StringComparison.OrdinalIgnoreCase)
				|| a.Equals("--dalvobex-config", StringComparison.OrdinalIgnoreCase)
				|| a.Equals("--lang", StringComparison.OrdinalIgnoreCase)
				|| a.Equals("/LANG", StringComparison.OrdinalIgnoreCase)) {
				i++;
			} else if (!a.Equals("/DEBUG", StringComparison.OrdinalIgnoreCase) && a != "--debug") {
				return false;
			}
		}
		return true;
	}

	public override void Initialize() {
		AvaloniaXamlLoader.Load(this);
	}

	public static void LogError(string where, Exception? ex) {
		AppLog.AddException(ex, where);
	}

	/// <summary>Tryb diagnostyczny: kółko myszy nad kontrolkami trafia do dziennika.</summary>
	public static void LogScrollEvents(params Control[] cs) {
		foreach (var c in cs)
			c.PointerWheelChanged += (_, e) => AppLog.Debug($"przewijanie {c.GetType().Name}: {e.Delta.Y:0.##}");
	}

	/// <summary>Tryb diagnostyczny: rozmiar i położenie przewijanego widoku z kontrolką, gdy się zmieniają.</summary>
	public static void LogScrollLook(Control c) {
		if (c.Parent is ScrollViewer sv)
			sv.ScrollChanged += (_, _) => AppLog.Debug($"widok {c.GetType().Name}: przesunięcie {sv.Offset.Y:0}, widać {sv.Viewport.Height:0} z {sv.Extent.Height:0}");
	}

	public override void OnFrameworkInitializationCompleted() {
		// Handlers are attached first so failures in the rest of start-up are logged; unobserved
		// task exceptions are only logged and marked observed, without a crash marker.
		AppDomain.CurrentDomain.UnhandledException += (_, e) => {
			LogError("program", e.ExceptionObject as Exception);
			CrashReport.WriteMarker(DataDir, AppInfo.Version, e.ExceptionObject as Exception);
		};
		TaskScheduler.UnobservedTaskException += (_, e) => {
			LogError("zadanie w tle", e.Exception);
			e.SetObserved();
		};
		Dispatcher.UIThread.UnhandledException += (_, e) => {
			LogError("okno", e.Exception);
			CrashReport.WriteMarker(DataDir, AppInfo.Version, e.Exception);
		};
		StartTrace.Mark("Avalonia gotowa");
		// Settings must load before the log, because Settings.DebugLog decides debug mode.
		Settings = AppSettings.Load(Path.Combine(DataDir, "settings.ini"));
		AppLog.Init(DataDir);
		AppLog.OrDebugMode(File.Exists(Path.Combine(BaseDir, "DEBUG.MODE")) || File.Exists(Path.Combine(DataDir, "DEBUG.MODE"))
			|| Settings.DebugLog
			|| Environment.GetCommandLineArgs().Any(a => a.Equals("/DEBUG", StringComparison.OrdinalIgnoreCase) || a == "--debug"));
		AppLog.SystemInfo($"PROGRAM START  CwDecoder {AppInfo.Version}  PID {Environment.ProcessId}  ({BaseDir})"
			+ (DataDir != BaseDir ? "  dane: " + DataDir : ""));
		AppLog.Debug("argumenty: " + string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));
		AppLog.DeleteOld(30);
		LogTargetsNeverSaved = !Settings.HasKey("LOG", "Target1");
		ApplyDalvoBexShare();
		// A non-null result makes this run block the graphics card in the settings and keeps the
		// value in PendingHwCrash.
		string? crashed = MeasureGuard.CheckCrashed(DataDir, AppInfo.Version, out string detail, "CwDecoder");
		if (crashed != null) {
			MeasureGuard.BlockGpu(Settings, AppInfo.Version, detail);
			PendingHwCrash = crashed;
			AppLog.Add("model", "pomiar sprzętu nie dokończył się przy poprzednim uruchomieniu — karta graficzna zablokowana, dalej tylko procesor (program sam spróbuje karty po zmianie sterownika, karty albo wersji programu; „Zmierz wydajność sprzętu” — od razu)");
		}
		string[] args = Environment.GetCommandLineArgs();
		// The first --lang or /LANG wins; if it is the last argument there is no value and the
		// override stays null. The override is not written to Settings.
		int langIdx = Array.FindIndex(args, a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase) || a.Equals("/LANG", StringComparison.OrdinalIgnoreCase));
		LangOverride = langIdx >= 0 && langIdx + 1 < args.Length ? args[langIdx + 1] : null;
		LoadLanguage(LangOverride ?? Settings.Language);
		AppLog.Add("język: " + Lang.Locale + (LangOverride != null ? " (z argumentu --lang)" : ""), true);
		RequestedThemeVariant = ThemeVariant.Dark;
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
			StartTrace.Mark("przed new MainWindow");
			var w = new MainWindow();
			StartTrace.Mark("po new MainWindow");
			desktop.MainWindow = w;
			// Both callbacks post to the UI thread because they change the window; a "dalvobex="
			// payload is handed on without its prefix.
			Single?.Listen(extra => Dispatcher.UIThread.Post(() => {
				if (extra is { } a && a.StartsWith("dalvobex="))
					w.ApplyDalvoBex(a.Substring("dalvobex=".Length));
				AppLog.Add("program", "druga kopia programu poprosiła o okno — przywołane");
				if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
				w.Show();
				w.Activate();
				// Toggling Topmost on and off brings the window to the front without leaving it
				// pinned above others.
				w.Topmost = true;
				w.Topmost = false;
			}), msg => Dispatcher.UIThread.Post(() => {
				// A message is tried as a spot first, then as a contest message; anything else is
				// logged, cut to 40 characters plus an ellipsis.
				if (SingleInstance.ParseSpot(msg) is { } spot) {
					w.ApplySpot(spot.Item1, spot.Item2);
					return;
				}
				if (ContestMsg.Parse(msg) is { } contest) {
					w.OnContestMsg(contest);
					return;
				}
				AppLog.Add("program", "nieznany komunikat od innego programu: „" + (msg.Length > 40 ? msg.Substring(0, 40) + "…" : msg) + "”");
			}));
			// The pipe is published only after both listeners are registered, and withdrawn on
			// exit.
			Single?.PublishPipe();
			if (Single != null) w.AskRalState();
			desktop.Exit += (_, _) => Single?.UnpublishPipe();
		}
		base.OnFrameworkInitializationCompleted();
	}

	private static void ApplyDalvoBexShare() {
		string? path = DalvoBexConfigArg;
		if (path is null) return;
		try {
			if (!File.Exists(path)) { AppLog.Add("DalvoBex", "plik danych startowych nie istnieje: " + path); return; }
			// Files over 64 KiB are skipped before reading.
			if (new FileInfo(path).Length > 65536) { AppLog.Add("DalvoBex", "plik danych startowych za duży — pominięty"); return; }
			var s = Settings;
			// Accepts only 2 to 19 ASCII letters or hyphens with a matching LANGUAGES ini file, so
			// "de-DE" can pass while "../x" is rejected.
			bool known(string l) {
				if (l.Length < 2 || l.Length >= 20) return false;
				foreach (char c in l) if (!char.IsAsciiLetter(c) && c != '-') return false;
				return File.Exists(Path.Combine(BaseDir, "LANGUAGES", l + ".ini"));
			}
			var imported = DalvoBexShare.Apply(s, File.ReadAllText(path), known, null);
			// Settings are saved only when something was taken over; any exception is logged and
			// start-up goes on.
			if (imported.Count > 0) Settings.Save();
			AppLog.Add("DalvoBex", imported.Count > 0 ? "dane startowe przejęte: " + string.Join(", ", imported)
				: "dane startowe: nic do przejęcia (własne ustawienia mają pierwszeństwo)");
		} catch (Exception e) { AppLog.Add("DalvoBex", "dane startowe pominięte: " + e.Message); }
	}

	public static void LoadLanguage(string locale) {
		// A blank locale, or one without an ini file, falls back to DefaultLocale.
		if (string.IsNullOrWhiteSpace(locale) || !File.Exists(Path.Combine(BaseDir, "LANGUAGES", locale + ".ini")))
			locale = DefaultLocale();
		Lang = CwDecoder.Core.Settings.Lang.Load(Path.Combine(BaseDir, "LANGUAGES"), locale);
		// brakujące tłumaczenia zbieramy tylko, gdy dane leżą obok programu
		Lang.CollectMissing = DataDir == BaseDir;
	}

	public static string DefaultLocale() {
		var have = CwDecoder.Core.Settings.Lang.Available(Path.Combine(BaseDir, "LANGUAGES"));
		var ui = System.Globalization.CultureInfo.CurrentUICulture;
		// Order: an exact match among installed files, fixed choices for Serbian and Chinese, then
		// the first installed locale with the same two-letter prefix, else "en-US". Example: UI
		// "de-AT" with only de-DE.ini installed gives "de-DE".
		if (have.FirstOrDefault(l => l.Equals(ui.Name, StringComparison.OrdinalIgnoreCase)) is { } exact) return exact;
		if (ui.TwoLetterISOLanguageName == "sr") return ui.Name.Contains("Latn") ? "sr-Latn-RS" : "sr-Cyrl-RS";
		// chiński tradycyjny dla Hant, Tajwanu i Hongkongu, poza tym uproszczony
		if (ui.TwoLetterISOLanguageName == "zh")
			return !ui.Name.Contains("Hant") && !ui.Name.EndsWith("TW") && !ui.Name.EndsWith("HK") ? "zh-CN" : "zh-TW";
		return have.FirstOrDefault(l => l.StartsWith(ui.TwoLetterISOLanguageName + "-", StringComparison.OrdinalIgnoreCase))
			?? "en-US";
	}

	/// <summary>Tłumaczy linijkę z liczbami: dopasowanie na szablonie z # w miejscu liczb.</summary>
	public static string Tc(string s) {
		// Polish locales return the text unchanged; null becomes "".
		if (string.IsNullOrEmpty(s) || Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)) return s ?? "";
		// Numbers are kept in order, and the key replaces each with #, drops "=" and turns
		// brackets into parentheses. Example: "offset=12.5 Hz [3]" gives key "offset# Hz (#)" and
		// numbers 12.5 and 3, which fill the template's # marks left to right.
		var nums = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
			Num.Matches(s), (System.Text.RegularExpressions.Match m) => m.Value));
		string key = Num.Replace(s, "#").Replace("=", "").Replace("[", "(").Replace("]", ")");
		// Keys over 120 characters skip the lookup, and so does a key with no template.
		if (key.Length > 120)
			return s;
		string tpl = Lang.Get("Core", key, "");
		if (tpl.Length == 0)
			return s;
		int k = 0;
		return System.Text.RegularExpressions.Regex.Replace(
			tpl,
			"#",
			_ => k < nums.Count ? nums[k++] : "#");
	}

	/// <summary>
	/// Matches an optional sign, digits, and an optional fraction after a dot or comma.
	/// </summary>
	private static readonly Regex Num = new Regex(@"[+-]?\d+(?:[.,]\d+)?");

}
