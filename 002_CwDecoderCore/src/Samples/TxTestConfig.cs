using System.Text.Json;

namespace CwDecoder.Core.Samples;

/// <summary>Test nadajnika z planu zbierania: zgoda, limit i języki.
/// Brak pola txtest, brak allowed albo limit zero oznaczają wyłączenie.</summary>
public sealed record TxTestConfig(bool Allowed, int Limit, string Languages)
{
    /// <summary>Languages: "mix" albo domyślnie "en".</summary>
    public static TxTestConfig Parse(JsonElement root)
    {
        if (!root.TryGetProperty("txtest", out var t) || t.ValueKind != JsonValueKind.Object) return Off;
        bool Flag(string key) => t.TryGetProperty(key, out var f) && f.ValueKind == JsonValueKind.True;
        var allowed = Flag("allowed");
        var limit = t.TryGetProperty("limit", out var l) && l.TryGetInt32(out var lv)
            ? Math.Clamp(lv, 0, 50) : 0;
        var languages = t.TryGetProperty("languages", out var lang)
                        && lang.ValueKind == JsonValueKind.String
                        && lang.GetString() == "mix"
            ? "mix" : "en";
        if (!allowed || limit <= 0) return Off with { Languages = languages };
        return new TxTestConfig(true, limit, languages);
    }

    public static readonly TxTestConfig Off = new(false, 0, "en");
}
