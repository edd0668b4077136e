namespace CwDecoder.Core.Samples;

/// <summary>Werdykt <see cref="AnalysisUploadRules.Check"/>.</summary>
public enum AnalysisGate { Ok, SdrOff, SdrTestersOnly, TooBig }
