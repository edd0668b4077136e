/*
 * Builds a word dictionary from text files, keeping one set per language plus a union of all of
 * them. Load turns each file name into a language key and reads trimmed, uppercased words from the
 * file. It passes the sets to the constructor, which copies each set and adds its words to All.
 * Contains checks the union, while SameLanguageWords asks whether any single set holds all three
 * words.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CwDecoder.Core.Scan;

/// <summary>Combined ham dictionary loaded from <c>WORDS/</c>. Per-language
/// sets, because concatenating words without a space only counts when all
/// parts are from one language.
/// </summary>
public sealed class WordList
{
    /// <summary>
    /// Lazy defers reading the folder until Default is first used, and later uses get the same
    /// instance.
    /// </summary>
    private static readonly System.Lazy<WordList> _default = new(() => Load(
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "WORDS")));

    public static WordList Default => _default.Value;

    /// <summary>
    /// Ordinal comparison is case-sensitive, and Load stores words uppercased, so lookups must pass
    /// uppercase text.
    /// </summary>
    public HashSet<string> All { get; } = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Load fills this from the same dictionary whose values become the language sets, so Names[i]
    /// names Language(i).
    /// </summary>
    public IReadOnlyList<string> Names { get; init; } = System.Array.Empty<string>();
    public int Count => All.Count;

    private readonly List<HashSet<string>> _langs = new();

    /// <summary>Words of language <paramref name="i"/> (for <see cref="SameLanguageWords"/>).</summary>
    public System.Collections.Generic.IReadOnlySet<string> Language(int i) => _langs[i];

    public int Languages => _langs.Count;

    public WordList(IEnumerable<IEnumerable<string>> languages)
    {
        foreach (var lang in languages)
        {
            // Duplicates within a language collapse here, and a word found in several languages
            // sits in each of those sets but only once in All.
            var set = new HashSet<string>(lang, System.StringComparer.Ordinal);
            _langs.Add(set);
            All.UnionWith(set);
        }
    }

    public bool Contains(string w) => All.Contains(w);

    /// <summary>True when a single language's dictionary holds
    /// <paramref name="joined"/>, <paramref name="a"/> and
    /// <paramref name="b"/> alike.</summary>
    public bool SameLanguageWords(string a, string b, string joined) =>
        _langs.Any(s => s.Contains(joined) && s.Contains(a) && s.Contains(b));

    /// <summary>Load <c>DIR/*.txt</c> as languages: <c>XX.txt</c> is language
    /// XX, and <c>tech_XX.txt</c> merges into the same set as <c>XX.txt</c>.
    /// <c>LICENSE.txt</c> is not a dictionary.</summary>
    public static WordList Load(string dir)
    {
        // Keys ignore case, so DE.txt and tech_de.txt fill one set, named after whichever file was
        // read first.
        var langs = new Dictionary<string, HashSet<string>>(
            System.StringComparer.OrdinalIgnoreCase);
        // IO and access errors end the scan silently and keep the sets filled so far, and a
        // missing folder yields an empty list.
        try
        {
            if (System.IO.Directory.Exists(dir))
                foreach (var file in System.IO.Directory.GetFiles(dir, "*.txt"))
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(file);
                    if (name.Equals("LICENSE", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (name.StartsWith("tech_", System.StringComparison.OrdinalIgnoreCase))
                        name = name[5..];

                    if (!langs.TryGetValue(name, out var set))
                        langs[name] = set = new HashSet<string>(System.StringComparer.Ordinal);

                    foreach (var line in System.IO.File.ReadLines(file))
                    {
                        var w = line.Trim();
                        // Blank lines and single characters are skipped.
                        if (w.Length >= 2)
                            set.Add(w.ToUpperInvariant());
                    }
                }
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }

        return new WordList(langs.Values) { Names = System.Linq.Enumerable.ToList(langs.Keys) };
    }
}
