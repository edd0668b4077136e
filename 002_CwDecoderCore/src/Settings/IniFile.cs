using System.Globalization;
using System.Text;

namespace CwDecoder.Core.Settings;

/// <summary>
/// Plik INI: sekcje <c>[Nazwa]</c>, pary <c>Klucz=Wartość</c>,
/// komentarze od <c>;</c> lub <c>#</c>. Odczyt jako UTF-8 (BOM i CRLF nie przeszkadzają).
/// </summary>
/// <remarks>
/// Klucze i sekcje są case-insensitive.
/// Zapis odtwarza wszystkie sekcje i klucze; komentarze nie są zachowywane.
/// </remarks>
public sealed class IniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _data =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public string? Path { get; private set; }

    /// <summary>Otwiera plik; brak pliku = pusta konfiguracja (Save go utworzy).</summary>
    public static IniFile Open(string path)
    {
        var ini = new IniFile { Path = path };
        if (File.Exists(path))
            ini.Load(File.ReadAllLines(path, Encoding.UTF8));
        return ini;
    }

    /// <summary>Wczytuje zawartość (przydatne do testów bez pliku).</summary>
    public void Load(IEnumerable<string> lines)
    {
        lock (_sync)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Trim('[', ']');
                    _data.TryAdd(section, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    continue;
                }
                if (section.Length == 0)
                    continue;
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                _data[section][line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
    }

    public string Read(string section, string key, string def = "")
    {
        lock (_sync)
        {
            return _data.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var v) ? v : def;
        }
    }

    public bool Has(string section, string key)
    {
        lock (_sync)
        {
            return _data.TryGetValue(section, out var sec) && sec.ContainsKey(key);
        }
    }

    public bool HasSection(string section)
    {
        lock (_sync)
        {
            return _data.ContainsKey(section);
        }
    }

    public void Write(string section, string key, object? value)
    {
        string s = value switch
        {
            null => "",
            bool b => b ? "1" : "0",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        lock (_sync)
        {
            if (!_data.TryGetValue(section, out var sec))
                _data[section] = sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sec[key] = s;
        }
    }

    /// <summary>Usuwa klucz (pusta sekcja znika); <c>false</c> gdy go nie było.</summary>
    public bool Remove(string section, string key)
    {
        lock (_sync)
        {
            if (!_data.TryGetValue(section, out var sec) || !sec.Remove(key))
                return false;
            if (sec.Count == 0)
                _data.Remove(section);
            return true;
        }
    }

    /// <summary>Bool: "1"/"true"/"tak"/"yes", "0"/"false"/"nie"/"no".</summary>
    public bool ReadBool(string section, string key, bool def)
    {
        string v = Read(section, key).Trim().ToLowerInvariant();
        return v switch
        {
            "1" or "true" or "tak" or "yes" => true,
            "0" or "false" or "nie" or "no" => false,
            _ => def,
        };
    }

    public int ReadInt(string section, string key, int def)
    {
        return int.TryParse(Read(section, key), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v) ? v : def;
    }

    public double ReadDouble(string section, string key, double def)
    {
        return double.TryParse(Read(section, key).Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        lock (_sync)
        {
            foreach ((string section, var keys) in _data)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach ((string k, string v) in keys)
                    sb.Append(k).Append('=').Append(v).Append('\n');
                sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Zapisuje plik. Domyślnie UTF-8 bez BOM i z LF - rozsądne dla nowej aplikacji.
    /// </summary>
    public void Save(string? path = null)
    {
        path ??= Path ?? throw new InvalidOperationException("brak ścieżki pliku ini");
        Path = path;
        string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // Zapis przez plik tymczasowy - pół-zapisany ini nie może skasować obu wersji:
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, ToString(), new UTF8Encoding(false));
        if (File.Exists(path))
        {
            try
            {
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
            }
            catch
            {
                // Replace bywa odmówione - kopiujemy, a gdy to padnie,
                // .tmp zostaje obok i wyjątek idzie dalej.
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
            }
        }
        else
        {
            File.Move(tmp, path);
        }
    }
}
