using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;

namespace VmbNET;

internal partial class FrameHandler
{
    private bool _disposed;

    /// <param name="buffer">The pool's buffer to announce, or zero for VmbC to allocate one.</param>
    /// <param name="reuseFrameData">
    /// True: the handed out frame is this handler's own, and disposing it requeues it.
    /// False: each handed out frame carries a copy of the image that outlives the capture, and disposing it frees the copy.
    /// </param>
    public FrameHandler(IVmbCAdapter vmbCAdapter, IOpenCamera openCamera, Stream stream, IntPtr buffer, uint bufferSize, bool reuseFrameData, ILogger logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _openCamera = openCamera;
        _stream = stream;
        _isDisposeDisabled = !reuseFrameData;
        _logger = logger;
        _vmbCFramePtr = Marshal.AllocHGlobal(Marshal.SizeOf<VmbCTypes.Frame>());
        Marshal.StructureToPtr(new VmbCTypes.Frame { buffer = buffer, bufferSize = bufferSize, context = new IntPtr[4] }, _vmbCFramePtr, false);
    }

    /// <summary>
    /// The frame as VmbC last filled it. Reading it twice for the same filling gives the same object.
    /// </summary>
    public Frame Frame
    {
        get
        {
            var vmbCFrame = Marshal.PtrToStructure<VmbCTypes.Frame>(_vmbCFramePtr);
            if (!_isDisposeDisabled)
            {
                _frame ??= new Frame(() => { if (!_disposed) RequeueFrame(); }, AccessChunkData, _logger)
                {
                    Buffer = vmbCFrame.buffer,
                    BufferSize = vmbCFrame.bufferSize,
                };
                return Fill(_frame, vmbCFrame, vmbCFrame.imageData);
            }

            if (_frame is null || _frame.Id != vmbCFrame.frameID)
            {
                var copy = Marshal.AllocHGlobal((int)vmbCFrame.bufferSize);
                unsafe
                {
                    System.Buffer.MemoryCopy((void*)vmbCFrame.buffer, (void*)copy, vmbCFrame.bufferSize, vmbCFrame.bufferSize);
                }
                _frame = Fill(new Frame(() => { Marshal.FreeHGlobal(copy); copy = IntPtr.Zero; }, AccessChunkData, _logger)
                {
                    Buffer = copy,
                    BufferSize = vmbCFrame.bufferSize,
                }, vmbCFrame, copy + (nint)(vmbCFrame.imageData - vmbCFrame.buffer));
            }
            return _frame;
        }
    }

    private static Frame Fill(Frame frame, VmbCTypes.Frame vmbCFrame, IntPtr imageData)
    {
        frame.Id = vmbCFrame.frameID;
        frame.ImageData = imageData;
        frame.FrameStatus = vmbCFrame.receiveStatus;
        frame.PayloadType = vmbCFrame.payloadType;
        frame.PixelFormat = vmbCFrame.pixelFormat;
        frame.Width = vmbCFrame.width;
        frame.Height = vmbCFrame.height;
        frame.OffsetX = vmbCFrame.offsetX;
        frame.OffsetY = vmbCFrame.offsetY;
        frame.Timestamp = vmbCFrame.timestamp;
        frame.ContainsChunkData = vmbCFrame.chunkDataPresent;
        return frame;
    }

    /// <summary>
    /// Frees the VmbC frame; call it after the frames were revoked. A frame disposed later is not requeued.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Marshal.FreeHGlobal(_vmbCFramePtr);
        _vmbCFramePtr = IntPtr.Zero;
    }
}
