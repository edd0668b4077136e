using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>Stan wydajności silnika.
/// LostSamplesPct: % utraconych próbek.
/// Reason: decyzja dekodera w jednym zdaniu zgodnym z Health.</summary>
public sealed record EngineStats(double DecodeS, double IntervalS,
    double LostSamplesPct, Health Health, string Reason);
