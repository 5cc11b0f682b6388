using System;

namespace VmbNET;

/// <summary>
/// A camera that was detected, went missing or changed its reachability.
/// </summary>
public class CameraListEventArgs : EventArgs
{
    /// <summary>
    /// Camera and event type are fixed at construction; the args are immutable.
    /// </summary>
    public CameraListEventArgs(ICamera camera, ListChangedEventType eventType)
    {
        Camera = camera;
        EventType = eventType;
    }

    public ICamera Camera { get; }

    public ListChangedEventType EventType { get; }
}
