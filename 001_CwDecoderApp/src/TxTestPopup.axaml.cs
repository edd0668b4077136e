namespace CwDecoder.App;

/// <summary>Wybór punktu test-TX: pasmo, częstotliwość w kHz i wariant długi.</summary>
/// <param name="IsSlot">punkt wyznaczony z góry (slot), a nie przyciskiem „krótki/długi” w oknie testu</param>
/// <param name="Filler">dla slotu: rodzaj tekstu pierwszego losowania (true = długi)</param>
public sealed record TxTestChoice(CwDecoder.Core.Tx.SydanixBand Band, double FreqKhz, bool Long,
    bool IsSlot = false, bool Filler = false);
