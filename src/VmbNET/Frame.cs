/*
 * Wraps a frame buffer and its metadata and decides when to run the dispose action that releases
 * it. PrepareForDispose counts a context and marks the frame live. Dispose uncounts a context, and
 * at zero it releases the frame only if it was accessed outside the event handler, then marks it
 * disposed. ReleaseIfDisposed releases a frame that is already disposed and otherwise flags it so
 * the final Dispose releases it. The finalizer releases a frame that is still live.
 */
using Microsoft.Extensions.Logging;
using System;

namespace VmbNET;

internal class Frame : IFrame
{
    private readonly Action _disposeAction;
    private readonly Action<Action<IFeatureContainer>> _chunkAccessAction;
    private int _contextCounter;
    private readonly object _locker = new();
    private bool _accessedOutsideEventHandler;
    /// <summary>
    /// This starts true, so a never-prepared frame is skipped by the finalizer but released by
    /// ReleaseIfDisposed.
    /// </summary>
    private bool _disposed = true;
    private readonly ILogger? _logger;

    public Frame(Action disposeAction, Action<Action<IFeatureContainer>> chunkAccessAction, ILogger? logger)
    {
        _disposeAction = disposeAction;
        _chunkAccessAction = chunkAccessAction;
        _logger = logger;
    }

    public IFrame PrepareForDispose(bool accessedOutsideEventHandler)
    {
        using var lockGuard = new LockGuard(_locker);
        _accessedOutsideEventHandler = accessedOutsideEventHandler;
        // For example, two prepares make the counter 2, the first Dispose takes it to 1 and does
        // nothing, and the second takes it to 0 and finishes disposal.
        _contextCounter++;
        _disposed = false;
        return this;
    }

    public ulong Id { get; set; } = default;

    public IntPtr Buffer { get; init; } = default;

    public uint BufferSize { get; init; } = default;

    public IntPtr ImageData { get; set; } = default;

    public IFrame.FrameStatusValue FrameStatus { get; set; } = default;

    public IFrame.PayloadTypeValue PayloadType { get; set; } = default;

    public IFrame.PixelFormatValue PixelFormat { get; set; } = default;

    public uint Width { get; set; } = default;

    public uint Height { get; set; } = default;

    public uint OffsetX { get; set; } = default;

    public uint OffsetY { get; set; } = default;

    public ulong Timestamp { get; set; } = default;

    public bool ContainsChunkData { get; set; } = default;

    public void AccessChunkData(Action<IFeatureContainer> chunkFeatureContainerAction)
    {
        _chunkAccessAction(chunkFeatureContainerAction);
    }

    public void Release()
    {
        using var lockGuard = new LockGuard(_locker);
        _disposeAction();
        // Resetting the counter means Dispose calls made after a release do not bring it to zero.
        _contextCounter = 0;
    }

    public void ReleaseIfDisposed()
    {
        using var lockGuard = new LockGuard(_locker);
        if (_disposed)
        {
            Release();
        }
        _accessedOutsideEventHandler = true;
    }

    public void Dispose()
    {
        using var lockGuard = new LockGuard(_locker);
        if (--_contextCounter == 0)
        {
            if (_accessedOutsideEventHandler)
            {
                Release();
            }

            _disposed = true;
            // The frame is marked disposed and finalization is suppressed only when the last
            // context ends.
            GC.SuppressFinalize(this);
        }
    }

    ~Frame()
    {
        // The finalizer takes no lock and acts only if Dispose never brought the counter to zero
        // after a prepare.
        if (!_disposed)
        {
            Release();
        }
    }
}
