namespace CwDecoder.Core.Samples;

/// <summary>Stan zbieracza z pola "state" odpowiedzi serwera.</summary>
public enum CollectorState { Open, Closed, Halted, Hidden, Busy, Blocked }
