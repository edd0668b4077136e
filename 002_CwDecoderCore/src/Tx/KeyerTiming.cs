/*
 * Holds the timing summary of one send, filled by LineKeyer when the send ends. It has a
 * positional-style constructor and a matching Deconstruct, so values can be passed and taken apart
 * in the same order. ToString renders the counters on one line without Worst. Equality is the
 * record's generated comparison, so Worst is compared by reference.
 */
namespace CwDecoder.Core.Tx;

/// <summary>
/// Jak wypadło czasowo ostatnie nadawanie <see cref="LineKeyer"/>: liczba przełączeń, spóźnienia,
/// czas ustawiania linii, odśmiecania w trakcie i najgorsze przełączenia.
///
/// Liczby to ms Stopwatcha: kiedy (od początku nadania) zaszło przełączenie, o ile spóźniło się względem
/// znacznika (<see cref="LateMs"/>) i ile trwało ustawienie linii (<see cref="LineMs"/>).
/// Przełączenia do 10 ms w obu miarach uchodzą za zwykłe.
/// </summary>
public sealed record KeyerTiming : IEquatable<KeyerTiming>
{
    /// <summary>
    /// Values are stored as given. LineKeyer passes delays already rounded to 0.1 ms.
    /// </summary>
    public KeyerTiming(int Switches, int LateOver10, double LateMax, int LineOver10, double LineMax,
        int Gc0, int Gc1, int Gc2, double GcPauseMs, IReadOnlyList<Event> Worst)
    { this.Switches = Switches; this.LateOver10 = LateOver10; this.LateMax = LateMax; this.LineOver10 = LineOver10;
      this.LineMax = LineMax; this.Gc0 = Gc0; this.Gc1 = Gc1; this.Gc2 = Gc2; this.GcPauseMs = GcPauseMs;
      this.Worst = Worst; }

    /// <summary>Liczba przełączeń klucza w nadaniu.</summary>
    public int Switches { get; init; }
    /// <summary>Ile przełączeń spóźniło się o więcej niż 10 ms.</summary>
    public int LateOver10 { get; init; }
    /// <summary>Największe spóźnienie, ms</summary>
    public double LateMax { get; init; }
    /// <summary>Ile przełączeń ustawiało linię dłużej niż 10 ms.</summary>
    public int LineOver10 { get; init; }
    /// <summary>Najdłuższe ustawianie linii, ms</summary>
    public double LineMax { get; init; }
    /// <summary>Liczba GC gen0 podczas nadawania</summary>
    public int Gc0 { get; init; }
    /// <summary>Liczba GC gen1 podczas nadawania</summary>
    public int Gc1 { get; init; }
    /// <summary>Liczba GC gen2 podczas nadawania</summary>
    public int Gc2 { get; init; }
    /// <summary>Suma pauz GC podczas nadawania, ms</summary>
    public double GcPauseMs { get; init; }
    /// <summary>Najgorsze przełączenia, po czasie</summary>
    public IReadOnlyList<Event> Worst { get; init; }

    /// <summary>
    /// The order matches the constructor, so `var (s, lateN, ...) = timing` lines up with what was
    /// passed in.
    /// </summary>
    public void Deconstruct(out int Switches, out int LateOver10, out double LateMax, out int LineOver10, out double LineMax,
        out int Gc0, out int Gc1, out int Gc2, out double GcPauseMs, out IReadOnlyList<Event> Worst)
    { Switches = this.Switches; LateOver10 = this.LateOver10; LateMax = this.LateMax; LineOver10 = this.LineOver10;
      LineMax = this.LineMax; Gc0 = this.Gc0; Gc1 = this.Gc1; Gc2 = this.Gc2; GcPauseMs = this.GcPauseMs;
      Worst = this.Worst; }

    /// <summary>
    /// The format "0" rounds to whole ms, so a LateMax of 12.6 prints as 13.
    /// </summary>
    public override string ToString()
        => $"przełączeń {Switches}; spóźnione > 10 ms: {LateOver10} (najwięcej {LateMax:0} ms); linia > 10 ms: {LineOver10} " +
           $"(najdłużej {LineMax:0} ms); GC w czasie nadania: {Gc0}/{Gc1}/{Gc2} (gen 0/1/2), pauzy razem {GcPauseMs:0} ms";

    /// <summary>
    /// Jedno przełączenie, które przekroczyło 10 ms spóźnienia albo ustawiania linii.
    /// </summary>
    public sealed record Event(double AtMs, bool On, double LateMs, double LineMs);
}
