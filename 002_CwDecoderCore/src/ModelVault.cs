namespace CwDecoder.Core;

/// <summary>Skąd sieć bierze bajty modelu: plik .onnx wczytany raz, żeby kolejne sesje nie czytały go od nowa.</summary>
public static class ModelVault
{
    /// <summary>Bajty modelu albo null, gdy pliku nie da się wczytać (wtedy ONNX Runtime otwiera ścieżkę sam).</summary>
    public static byte[]? Open(string onnxPath)
    {
        try { return File.ReadAllBytes(onnxPath); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
