namespace CwDecoder.Core;

public sealed partial class Stage2
{
}
