/*
 * Holds one upload item's id, with the bytes sent so far and the total.
 */
namespace CwDecoder.Core.Samples;

public readonly record struct SendProgress(string Id, long Sent, long Total);
