/*
 * Connects one frame callback to a stream's frame handlers for the life of the session: the
 * constructor registers it on each handler and then requeues the stream's frames, and Dispose
 * unregisters it again.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace VmbNET;

internal class FrameReceiveSession : IFrameReceiveSession
{
    private readonly Stream _stream;
    private List<IFrameHandler> _frameHandlers;
    private readonly Action<Frame, IOpenCamera, IStream> _frameReceiveCallback;
    private readonly ILogger _logger;

    public FrameReceiveSession(Stream stream, Action<Frame, IOpenCamera, IStream> frameReceiveCallback, ILogger logger)
    {
        _stream = stream;
        _logger = logger;
        _frameReceiveCallback = frameReceiveCallback;
        // The type pattern also rejects null, which leaves _frameHandlers null; Dispose checks for
        // that case.
        if (stream.GetFrameHandlers() is List<IFrameHandler> frameHandlers)
            SetFrameHandlers(frameHandlers);
        _stream.RequeueFrames();
    }

    public void SetFrameHandlers(List<IFrameHandler> frameHandlers)
    {
        _frameHandlers = frameHandlers;
        // Each handler gets the same callback, so frames from any of them reach one action.
        _frameHandlers.ForEach(frameHandler => frameHandler.RegisterCallback(_frameReceiveCallback));
        _logger?.LogDebug($"Frame handlers set. Stream handle: {_stream.Handle}");
    }

    public void Dispose()
    {
        _logger?.LogDebug($"Disposing frame receive session. Stream handle: {_stream.Handle}");
        if (_frameHandlers is not null)
            _frameHandlers.ForEach(frameHandler => frameHandler.UnregisterCallback());
    }
}
