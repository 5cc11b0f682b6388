/*
 * Internal frame-delivery contract: a callback that receives each Frame with its camera and
 * stream, frame announcing and queuing, and a wait that takes a uint timeout.
 */
using System;
using VmbNET.Internal;

namespace VmbNET
{
    internal interface IFrameHandler : IDisposable
    {
        public void RegisterCallback(Action<Frame, IOpenCamera, IStream> frameReceiveCallback);
        public void UnregisterCallback();

        public void FrameAnnounce();
        public void CaptureFrameQueue();
        public Frame CaptureFrameWait(uint timeout);
    }
}
