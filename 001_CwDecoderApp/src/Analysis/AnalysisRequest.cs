namespace CwDecoder.App.Analysis;

/// <summary>Dokładność analizy: Fast = lżejsza sieć, Full = sieć główna.</summary>
public enum AnalysisAccuracy { Fast, Full }

/// <summary>Co analizować: plik, środek pasma (SDR), czas startu, zakres (Hz; 0–0 = całość) i dokładność.</summary>
public sealed record AnalysisRequest(string Path, double? CenterHz, DateTime? StartUtc, double LoHz, double HiHz,
    AnalysisAccuracy Accuracy, bool FullPower = false);
