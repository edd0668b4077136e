/*
 * What is known about a saved session besides its text: the program and model, where the audio
 * came from, when the session started, the radio's frequency and mode, the audio file saved with
 * it and where that file starts in session time, the consent to use the recordings and the
 * operator's own call.
 */
namespace CwDecoder.App.Engine;

/// <summary>Opis zapisanej sesji.</summary>
/// <param name="App">Program i wersja.</param>
/// <param name="Model">Krótka nazwa modelu; pusta, gdy nie był wczytany.</param>
/// <param name="Source">Źródło dźwięku: nazwa wejścia lub pliku albo "radio" / "plik".</param>
/// <param name="StartUtc">Początek sesji, od którego liczą się czasy słów.</param>
/// <param name="FreqHz">Częstotliwość radia; null bez radia.</param>
/// <param name="Mode">Emisja w radiu; null bez radia.</param>
/// <param name="Audio">Nazwa pliku dźwięku zapisanego obok; null bez dźwięku.</param>
/// <param name="AudioOffsetS">Czas sesji (s) pierwszej próbki pliku dźwięku.</param>
/// <param name="Consent">Zgoda na użycie nagrań do nauki sieci.</param>
/// <param name="MyCall">Własny znak operatora; pusty, gdy nieznany.</param>
public sealed record SessionMeta(string App, string Model, string Source, DateTime StartUtc, double? FreqHz, string? Mode,
    string? Audio, double AudioOffsetS, bool Consent, string MyCall);
