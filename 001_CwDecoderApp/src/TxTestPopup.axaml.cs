namespace CwDecoder.App;

/// <summary>Wybór punktu test-TX: pasmo, częstotliwość w kHz i wariant długi.</summary>
public sealed record TxTestChoice(CwDecoder.Core.Tx.SydanixBand Band, double FreqKhz, bool Long);
