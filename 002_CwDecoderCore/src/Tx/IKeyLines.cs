namespace CwDecoder.Core.Tx;

/// <summary>Dwie linie sterujące nadajnika: klucz i PTT.</summary>
public interface IKeyLines : IDisposable
{
    void Key(bool on);
    void Ptt(bool on);
}
