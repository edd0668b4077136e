// TEMPORARY throwaway declarations - to be replaced
namespace CwDecoder.Core.Samples { public sealed class SampleQueue { } public static class SampleTags { public sealed record Result(IReadOnlyList<string> Tags, string Detail); } }
namespace CwDecoder.Core.Publishing { public static class Publisher { } }
