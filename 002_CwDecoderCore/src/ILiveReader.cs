namespace CwDecoder.Core;

/// <summary>Dekoder na żywo: dostaje próbki, co chwilę oddaje stan tekstu.</summary>
public interface ILiveReader
{
    /// <summary>Sekundy wejścia podane dotąd.</summary>
    double Now { get; }
    /// <summary>Do tej chwili tekst jest zatwierdzony.</summary>
    double CommittedT { get; }
    int SkippedQuiet { get; }
    double ToneOffsetHz { get; set; }
    (Prediction, double)? LastPrediction { get; }
    float[] LastKeyTail { get; }
    void Feed(ReadOnlySpan<float> x);
    LiveState Update(bool final = false, bool skipQuiet = false);
    LiveState Flush();
}
