namespace CwDecoder.Core;

/// <summary>The outcome of one retune attempt, so it can be said rather than guessed at.</summary>
public sealed record TuneResult(bool Ok, string Message, double FromHz = 0, double ToHz = 0);
