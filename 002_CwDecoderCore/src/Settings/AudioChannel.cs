namespace CwDecoder.Core.Settings;

/// <summary>Który kanał wejścia stereo słucha dekoder.</summary>
public enum AudioChannel { Auto, Left, Right, Mix }
