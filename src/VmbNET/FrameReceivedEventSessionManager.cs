/*
 * Starts and stops one FrameReceiveSession whose callback forwards each received frame, camera and
 * stream to the event proxy's handlers as FrameReceivedEventArgs; a non-null session means
 * started.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace VmbNET;

internal class FrameReceivedEventSessionManager : IEventSessionManager<FrameReceivedEventArgs>
{
    private readonly Stream _stream;
    private FrameReceiveSession _frameReceiveSession;
    private readonly ILogger _logger;

    public FrameReceivedEventSessionManager(Stream stream, ILogger logger)
    {
        _stream = stream;
        _logger = logger;
    }

    public void StartSession(EventProxy<FrameReceivedEventArgs> eventProxy)
    {
        _frameReceiveSession = new(_stream,
                                   (frame, openCamera, stream) => eventProxy.InvokeEventHandlers(this, new FrameReceivedEventArgs(frame) { OpenCamera = openCamera, Stream = stream }),
                                   _logger);
        _logger?.LogDebug("Session started");
    }

    public void StopSession()
    {
        // StartSession must have run first; with no session this Dispose call throws
        // NullReferenceException.
        _frameReceiveSession.Dispose();
        _frameReceiveSession = null;
        _logger?.LogDebug("Session stopped");
    }

    public void SetFrameHandlers(List<IFrameHandler> frameHandlers)
    {
        // Without a started session the handlers are dropped; a later StartSession reads its
        // handlers from the stream instead.
        _frameReceiveSession?.SetFrameHandlers(frameHandlers);
    }

    public bool IsSessionStarted()
    {
        return _frameReceiveSession != null;
    }
}
