/*
 * Accepts key and PTT calls and does nothing, so keying runs without hardware.
 */
namespace CwDecoder.Core.Tx;

/// <summary>
/// Linie, które niczego nie przełączają — do pracy bez nadajnika i do testów.
/// </summary>
public sealed class NoKeyLines : IKeyLines
{
    public void Key(bool on) { }
    public void Ptt(bool on) { }
    public void Dispose() { }
}
