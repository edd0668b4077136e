// TEMPORARY throwaway declarations - to be replaced
namespace CwDecoder.Core.Publishing { public static class Publisher { } }
