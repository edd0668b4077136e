/*
 * A sound source that reads a multichannel device and picks the decoded channel itself; the window
 * reaches its picker to change the channel and to show the left/right levels.
 */
using CwDecoder.Core;

namespace CwDecoder.App;

/// <summary>Źródło z wyborem kanału: jego ChannelPicker robi mono z ramek wielokanałowych.</summary>
public interface IChannelSource
{
    ChannelPicker Picker { get; }
}
