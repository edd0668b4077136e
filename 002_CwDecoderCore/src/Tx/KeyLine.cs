namespace CwDecoder.Core.Tx;

/// <summary>Linia portu szeregowego, która kluczuje albo włącza PTT.</summary>
public enum KeyLine { None, Dtr, Rts }
