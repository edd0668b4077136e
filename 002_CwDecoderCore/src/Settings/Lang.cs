using System.Globalization;

namespace CwDecoder.Core.Settings;

/// <summary>
/// Tłumaczenia z pliku <c>&lt;język&gt;.ini</c>: sekcje per okno oraz wspólna sekcja <c>GLOBAL</c>.
/// </summary>
/// <remarks>
/// Przykład:
/// <code>[QSO-Window]
/// Confirm?=Potwierdzić?</code>
/// Gdy klucza brak, wraca wartość domyślna; przy <see cref="CollectMissing"/>
/// brakujące klucze są dopisywane do pliku.
/// </remarks>
public sealed class Lang
{
    public string Locale { get; }
    public string Folder { get; }
    /// <summary>True: brakujące klucze doklejane do pliku.</summary>
    public bool CollectMissing { get; set; }

    private readonly IniFile _ini;
    private bool _dirty;

    private Lang(string folder, string locale, IniFile ini)
    {
        Folder = folder;
        Locale = locale;
        _ini = ini;
    }

    public static Lang Load(string folder, string locale)
    {
        string path = System.IO.Path.Combine(folder, locale + ".ini");
        return new Lang(folder, locale, IniFile.Open(path));
    }

    /// <summary>Języki z plików <c>*.ini</c>, nazwa = locale (np. pl.ini → "pl").</summary>
    public static string[] Available(string folder)
    {
        if (!Directory.Exists(folder))
            return Array.Empty<string>();
        return Directory.GetFiles(folder, "*.ini")
            .Select(f => System.IO.Path.GetFileNameWithoutExtension(f)!)
            .OrderBy(x => x)
            .ToArray();
    }

    /// <summary>Usuwa spacje, ukośniki i zakończenia linii.</summary>
    private static string Key(string key) => key
        .Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("/", "").Trim();

    private static string Unescape(string v) => v.Replace("\\n", "\n").Replace("\\t", "\t");

    /// <summary>
    /// Tłumaczenie klucza. Brak klucza = wraca domyślny i - gdy
    /// <see cref="CollectMissing"/> - trafia do pliku z wartością domyślną na miejscu,
    /// żeby tłumacz miał co zmienić.
    /// </summary>
    public string Get(string section, string key, string def)
    {
        string k = Key(key);
        if (_ini.Has(section, k))
            return Unescape(_ini.Read(section, k));
        if (CollectMissing && def.Length > 0)
        {
            _ini.Write(section, k, def.Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t"));
            _dirty = true;
        }
        return def;
    }

    /// <summary>Skrót do sekcji <c>GLOBAL</c>.</summary>
    public string G(string key, string def) => Get(Global, key, def);

    public string Format(string section, string key, string def, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(section, key, def), args);

    /// <summary>Sekcja wspólnych tłumaczeń.</summary>
    public const string Global = "GLOBAL";

    public void SaveIfChanged()
    {
        if (!_dirty)
            return;
        try
        {
            _ini.Save();
            _dirty = false;
        }
        catch (IOException)
        {
            // katalog tylko do odczytu: brakujące tłumaczenia po prostu nie doklejają się do pliku
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
