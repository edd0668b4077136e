/*
 * Holds the processing settings stored in a JSON file and reads them into an immutable record.
 * Load deserializes through the record's constructor using snake_case field names, so absent
 * optional fields keep the defaults declared on the parameters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CwDecoder.Core;

/// <summary>
/// Metadane checkpointu: parametry potoku z <c>*.json</c> obok
/// <c>*.onnx</c>. <see cref="Heads"/> niesie zbiór głów modelu;
/// opcjonalny <see cref="CtcAlphabet"/> to alfabet głowy <c>char</c>.
/// </summary>
public sealed record ModelMeta(
    int Fs,
    int Frame,
    int LookaheadFrames,
    int ReceptiveFieldFrames,
    int PcenLen,
    string[] Heads,
    float FreqMid,
    float FreqScale,
    float SnrScale,
    string SourceCheckpoint,
    // Alfabet głowy znakowej CTC (klasa = indeks + 1, klasa 0 = blank);
    // bez niego głowa nie istnieje.
    string? CtcAlphabet = null,
    int CtcPool = 4,
    int CtcRfFrames = 0,
    // Parametry dekodera CTC.
    double CtcBlankPen = 2.0,
    double CtcLmW = 0.30,
    int CtcBeam = 12,
    double RhythmBackoffS = 0.0)
{
    /// <summary>
    /// Wczytuje metadane checkpointu (nazwy pól w snake_case).
    /// <paramref name="jsonPath"/> musi istnieć — wartości domyślne nie
    /// zastępują brakującego pliku.
    /// </summary>
    public static ModelMeta Load(string jsonPath)
    {
        // The snake-case lower policy maps, for example, CtcBeam to "ctc_beam" and LookaheadFrames
        // to "lookahead_frames".
        var opts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
        var json = File.ReadAllText(jsonPath);
        // A file whose content is the JSON null literal deserializes to null, which is turned into
        // an InvalidDataException naming the path.
        return JsonSerializer.Deserialize<ModelMeta>(json, opts)
            ?? throw new InvalidDataException($"brak metadanych: {jsonPath}");
    }
}
