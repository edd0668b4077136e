/*
 * A word-class trigram model with add-k smoothing, read from phrase_lm.json beside the network.
 * Words map to classes: a word the file lists keeps its own class, other call signs become
 * <CALL>, numbers <NUM>, and anything else <UNK>. The file holds class trigram counts keyed by
 * "c1 c2", their totals, unigram counts and k:
 *   {"tri": {"<s> <s>": {"CQ": 40}}, "ctx_tot": {"<s> <s>": 90}, "uni": {"CQ": 52, "<CALL>": 80}, "k": 0.5}
 */
using System.Text.Json;

namespace CwDecoder.Core;

/// <summary>Model kolejności słów (klas słów): premia za frazę typową dla QSO.</summary>
public sealed class PhraseLm
{
    private readonly Dictionary<string, Dictionary<string, double>> _tri;
    private readonly Dictionary<string, double> _ctxTot, _uni;
    private readonly double _k, _uniTot;
    private readonly int _classes;
    private readonly Vocab _vocab;

    private PhraseLm(Dictionary<string, Dictionary<string, double>> tri, Dictionary<string, double> ctxTot,
        Dictionary<string, double> uni, double k, Vocab vocab)
    {
        (_tri, _ctxTot, _uni, _k, _vocab) = (tri, ctxTot, uni, k, vocab);
        _uniTot = uni.Values.Sum();
        // The three fallback classes count even when the file never saw them.
        _classes = uni.Keys.Union(["<CALL>", "<NUM>", "<UNK>"]).Count();
    }

    public static PhraseLm Load(string path, Vocab vocab)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        Dictionary<string, double> Counts(JsonElement e) => e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble());
        var tri = root.GetProperty("tri").EnumerateObject().ToDictionary(p => p.Name, p => Counts(p.Value));
        return new PhraseLm(tri, Counts(root.GetProperty("ctx_tot")), Counts(root.GetProperty("uni")),
            root.GetProperty("k").GetDouble(), vocab);
    }

    /// <summary>Klasa słowa: samo słowo, gdy model je zna, inaczej &lt;CALL&gt;, &lt;NUM&gt; albo &lt;UNK&gt;.</summary>
    public string WordClass(string word)
        => _uni.ContainsKey(word) ? word
         : _vocab.IsCall(word) ? "<CALL>"
         : _vocab.IsNumeric(word) ? "<NUM>"
         : "<UNK>";

    /// <summary>log p(c3 | c1 c2).</summary>
    public double LogP(string c1, string c2, string c3)
    {
        var key = c1 + " " + c2;
        double cnt = _tri.TryGetValue(key, out var row) && row.TryGetValue(c3, out var n) ? n : 0.0;
        double tot = _ctxTot.GetValueOrDefault(key);
        return Math.Log((cnt + _k) / (tot + _k * _classes));
    }

    /// <summary>log p(c).</summary>
    public double LogP1(string c)
        => Math.Log((_uni.GetValueOrDefault(c) + _k) / (_uniTot + _k * _classes));
}
