/*
 * Holds a guessed value paired with a confidence number.
 */
namespace CwDecoder.Core;

public sealed record QsoGuess(string Value, double Conf);
