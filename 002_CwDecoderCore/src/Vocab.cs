/*
 * Loads a JSON word list with call sign and number patterns, and answers whether a decoded word
 * should be left alone. Load reads the file once. Every property except english must be present,
 * or GetProperty throws. The two patterns are compiled in the constructor and reused by IsCall,
 * IsNumeric and Protected.
 */
namespace CwDecoder.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed class Vocab
{
    public HashSet<string> Words { get; }
    public HashSet<string> Melodies { get; }
    public string[] TemplateWords { get; }
    public HashSet<string> English { get; }
    /// <summary>
    /// Both patterns are built once from the strings in the file and match culture-invariantly.
    /// </summary>
    private readonly Regex _call, _numeric;

    private Vocab(HashSet<string> words, HashSet<string> melodies, string[] templates,
        HashSet<string> english, string call, string numeric)
    {
        Words = words;
        Melodies = melodies;
        TemplateWords = templates;
        English = english;
        _call = new Regex(call, RegexOptions.CultureInvariant);
        _numeric = new Regex(numeric, RegexOptions.CultureInvariant);
    }

    public static Vocab Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        HashSet<string> Set(string name) => root.GetProperty(name).EnumerateArray()
            .Select(e => e.GetString()!).ToHashSet();
        var words = Set("vocab");
        var melodies = Set("melodies");
        var t = root.GetProperty("template_words");
        var templates = t.EnumerateArray().Select(e => e.GetString()!).ToArray();
        // english is optional; without it the set is empty and Protected checks only the other
        // sources.
        var english = root.TryGetProperty("english", out t) ? Set("english") : new HashSet<string>();
        t = root.GetProperty("call_regex");
        var call = t.GetString()!;
        t = root.GetProperty("numeric_regex");
        var numeric = t.GetString()!;
        return new Vocab(words, melodies, templates, english, call, numeric);
    }

    /// <summary>
    /// IsMatch succeeds on a match anywhere in the word unless the pattern itself is anchored.
    /// </summary>
    public bool IsCall(string w) => _call.IsMatch(w);
    public bool IsNumeric(string w) => _numeric.IsMatch(w);

    /// <summary>Wyraz sam w sobie poprawny: słownik ogólny lub angielski, znak
    /// specjalny (/?=+.,-), znak wywoławczy albo liczba.
    /// Nie rusza się go słownikiem.</summary>
    public bool Protected(string w) => Words.Contains(w) || English.Contains(w)
        || w.IndexOfAny("/?=+.,-".ToCharArray()) >= 0 || _call.IsMatch(w) || _numeric.IsMatch(w);
}
