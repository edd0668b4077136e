namespace CwDecoder.Core.Settings;

/// <summary>Poziom sieci: Auto wybiera sam, Max = cwnet.onnx, Eko = cwnet_eko.onnx, Classic = dekoder klasyczny.</summary>
public enum ModelTier { Auto, Max, Eko, Classic }
