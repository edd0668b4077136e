using CwDecoder.Core;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow
{
}
