// TEMPORARY throwaway declarations - to be replaced
namespace CwDecoder.Core.Classic
{
    public static class ClassicDecoder
    {
        public static Dictionary<char, string> Morse = new();
        public static Dictionary<string, char> Inv = new();
        public sealed record W(string W3, double T0, double T1);
        public sealed record R(List<W> Words3);
        public static R Decode(float[] audio8k, double toneHz) => throw new NotImplementedException();
    }
}
