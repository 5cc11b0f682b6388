using System;

namespace VmbNET;

/// <summary>
/// An interface that was detected, went missing or changed its reachability.
/// </summary>
public class InterfaceListEventArgs : EventArgs
{
    /// <summary>
    /// The parameter is named iface because interface is a C# keyword.
    /// </summary>
    public InterfaceListEventArgs(IInterface iface, ListChangedEventType eventType)
    {
        Interface = iface;
        EventType = eventType;
    }

    public IInterface Interface { get; }

    public ListChangedEventType EventType { get; }
}
