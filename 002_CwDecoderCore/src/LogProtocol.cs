namespace CwDecoder.Core;

/// <summary>Jak cel logowania dostaje QSO: datagramy WSJT-X, goły rekord ADIF albo DalvoBex (datagramy WSJT-X).</summary>
public enum LogProtocol { Wsjtx, Adif, DalvoBex }
