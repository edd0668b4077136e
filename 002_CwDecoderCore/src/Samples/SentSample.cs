/*
 * Records one sample send, and a batch outcome as counts sent and waiting plus an error string.
 */
namespace CwDecoder.Core.Samples;

using System;

/// <summary>One accepted send, or a pending one written before the timestamp proved good.</summary>
public sealed record SentSample(string Id, DateTime SentUtc, long Bytes, double AudioS, int Corrections);

public sealed record SendResult(int Sent, int Waiting, string Error);
