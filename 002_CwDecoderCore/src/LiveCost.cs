/*
 * Holds a model tier, a GPU flag, a thread count and an update time in milliseconds.
 */
namespace CwDecoder.Core;
public sealed record LiveCost(Settings.ModelTier Tier, bool Gpu, int Threads, double UpdateMs);
