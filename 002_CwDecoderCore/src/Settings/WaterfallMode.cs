namespace CwDecoder.Core.Settings;

/// <summary>Wodospad: Auto = tylko na komputerze z więcej niż dwoma procesorami.</summary>
public enum WaterfallMode { Auto, Always, Never }
