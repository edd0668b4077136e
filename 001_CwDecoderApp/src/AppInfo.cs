/*
 * Reads the program version from the assembly and formats it: the technical form keeps any
 * pre-release tag after a hyphen, while Display and Short rewrite it for people.
 */
using System.Linq;
using System.Reflection;

namespace CwDecoder.App;

/// <summary>Wersja programu i jej czytelne postaci.</summary>
public static class AppInfo {
	public static string Version { get; } = GetVersion();
	/// <summary>
	/// Any hyphen counts as a pre-release tag.
	/// </summary>
	public static bool IsPreview => Version.Contains('-');

	/// <summary>Wersja po ludzku: "1.0.37 Beta.5" (techniczną "1.0.37-beta.5" zostawiamy w plikach i żądaniach).</summary>
	public static string Display => Pretty(Version);
	/// <summary>Wersja skrócona dla miejsc ciasnych: "1.0.37 Beta" zamiast "1.0.37 Beta.5".</summary>
	public static string Short { get {
		// Example: "1.0.37-beta.5" gives "1.0.37 Beta", and "1.2.0" gives "1.2" because a zero
		// third part is dropped.
		var (core, tag) = Split(Version);
		var parts = core.Split('.');
		string ver = parts.Length >= 2 ? parts[0] + "." + parts[1] + (parts.Length > 2 && parts[2] != "0" ? "." + parts[2] : "") : core;
		return tag.Length == 0 ? ver : ver + " " + Label(tag.Split('.')[0]);
	} }

	/// <summary>
	/// Build metadata after "+" is removed; without the attribute the assembly version is cut to
	/// three parts, else "?".
	/// </summary>
	private static string GetVersion() =>
		typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
		?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?";

	public static string Pretty(string v) {
		var (core, tag) = Split(v);
		if (tag.Length == 0) return core;
		var t = tag.Split('.');
		// Example: "1.0.37-rc.2" gives "1.0.37 RC 2", since the parts after the label are joined
		// after a space.
		return core + " " + Label(t[0]) + (t.Length > 1 ? " " + string.Join(".", t[1..]) : "");
	}

	private static (string, string) Split(string v) {
		int i = v.IndexOf('-');
		return i < 0 ? (v, "") : (v.Substring(0, i), v.Substring(i + 1));
	}

	/// <summary>
	/// Unknown tags are kept as written.
	/// </summary>
	private static string Label(string tag) => tag.ToLowerInvariant() switch {
		"beta" => "Beta", "alpha" => "Alpha", "rc" => "RC", _ => tag
	};
}
