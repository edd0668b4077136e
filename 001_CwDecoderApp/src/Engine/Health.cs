namespace CwDecoder.App.Engine;

/// <summary>Czy dekoder nadąża: Ok, Busy (na granicy), Overloaded (gubi próbki).</summary>
public enum Health { Ok, Busy, Overloaded }
