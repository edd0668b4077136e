// TEMPORARY throwaway declarations - to be replaced
namespace CwDecoder.Core
{
    public static class TimingLock
    {
        public sealed class Result { public bool Locked; public IReadOnlyList<Stage2.Word> Words = []; public double Wpm; public string Text = ""; public double Validity; }
        public static Result? Decode(double[] audio8k, double[] key, double[] freq, int threads = 1) => throw new NotImplementedException();
    }
}
namespace CwDecoder.Core.Kiwi
{
    public sealed class KiwiRanking
    {
        public static KiwiRanking Load(string path) => throw new NotImplementedException();
        public void Save() {}
        public void Learn(List<KiwiReceiver> fresh) {}
        public List<KiwiReceiver> Known(DateTime utc) => throw new NotImplementedException();
        public bool IsBad(KiwiReceiver r, DateTime utc) => false;
        public static string BandOf(double hz) => "";
        public double Score(KiwiReceiver r, string band, string dayPart) => 0;
    }
}
namespace CwDecoder.Core.Factory
{
    public static class FactoryDsp
    {
        public static (int Fs, long Frames) AudioHeader(string path) => throw new NotImplementedException();
        public static (double[] Audio, int Fs) ReadAudio(string path, long from = 0, long count = -1) => throw new NotImplementedException();
        public static (float[] X8, double Tone) CwFilter(double[] audio, int fs, double lo = 0, double hi = 0, double width = 0) => throw new NotImplementedException();
        public static float[] To8k(double[] audio, int fs) => throw new NotImplementedException();
        public static float[] ShiftDown(float[] x8, double shiftHz) => throw new NotImplementedException();
        public static float[] SosFilt(double[][] sos, double[] x) => throw new NotImplementedException();
        public static double GatedTone(ReadOnlySpan<float> x8, ReadOnlySpan<double> key) => throw new NotImplementedException();
        public static double[][] ButterBandpass(double lo, double hi, double fs, int order) => throw new NotImplementedException();
        public static double[] SosFiltFilt(double[][] sos, double[] x) => throw new NotImplementedException();
        public static (double TonePower, double NoisePower500, double ToneHz) TonePowers(float[] x8, double[] key, double[] freq) => throw new NotImplementedException();
        public static (double[][] env, double[] tonePower) Envelopes(double[] raw8, double lo, double hi) => throw new NotImplementedException();
        public static (int, int, double) BestAlignment(double[] key, double[][] env) => throw new NotImplementedException();
        public static double PercentileSorted(double[] sorted, int n, double q) => throw new NotImplementedException();
        public static double MedianInPlace(double[] a, int n) => throw new NotImplementedException();
    }
}
namespace CwDecoder.Core
{
    public sealed partial class Stage2
    {
        bool HasMoteDense(int n) => false;
        List<(double ll, string code, int adv, (int i, int j)[] path)> TmplStrings(int n) => new();
    }
}
