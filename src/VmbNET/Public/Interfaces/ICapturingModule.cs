/*
 * Anything that captures frames: it reports stream alignment and payload size, prepares a stream
 * capture from an allocation mode and buffer count, from defaults or from a buffer pool, and
 * raises FrameReceived.
 */
using System;

namespace VmbNET;

public interface ICapturingModule
{
    public enum AllocationModeValue
    {
        AnnounceFrame = 0,
        AllocAndAnnounceFrame = 1

    }

    public uint StreamAlignment { get; }
    public uint PayloadSize { get; }

    public IStreamCapture PrepareCapture(AllocationModeValue allocationMode, uint bufferCount);
    public IStreamCapture PrepareCapture();
    public IStreamCapture PrepareCapture(IFrameBufferPool frameBufferPool);

    public void RemoveAllFrameEventHandlers();
    public event EventHandler<FrameReceivedEventArgs> FrameReceived;

}
