using System;

namespace VmbNET;

/// <summary>
/// A frame received during a frame acquisition; dispose the frame to hand it back to the capture queue.
/// </summary>
public class FrameReceivedEventArgs : EventArgs
{
    internal FrameReceivedEventArgs(Frame frame)
    {
        Frame = frame.PrepareForDispose(false);
    }

    public IFrame Frame { get; }

    /// <summary>
    /// Set through init by whoever raises the event; null! only silences the nullable warning until
    /// then.
    /// </summary>
    public IOpenCamera OpenCamera { get; init; } = null!;

    public IStream Stream { get; init; } = null!;
}
