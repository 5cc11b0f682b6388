using System;
using System.Collections.Generic;

namespace VmbNET;

/// <summary>
/// Hands the frames of a stream's frame handlers to a frame received callback while it lives.
/// </summary>
internal interface IFrameReceiveSession : IDisposable
{
    public void SetFrameHandlers(List<IFrameHandler> frameHandlers);
}
