/*
 * Keeps the set of handlers for one event and ties a native session to it. Adding the first
 * handler starts the session, and removing the last handler stops it. The session manager calls
 * InvokeEventHandlers to raise the event. Every add, remove and dispatch runs under the same lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace VmbNET;

internal class EventProxy<TEventArgs>
{
    /// <summary>
    /// The set mirrors the private event so duplicates and counts can be checked, because a
    /// delegate invocation list can hold the same handler twice.
    /// </summary>
    private readonly HashSet<EventHandler<TEventArgs>> _eventHandlers;
    private readonly IEventSessionManager<TEventArgs> _eventSessionManager;
    private readonly object _eventHandlersLock;
    private readonly ILogger? _logger;

    public EventProxy(IEventSessionManager<TEventArgs> eventSessionManager, ILogger? logger)
    {
        _eventHandlers = new();
        _eventSessionManager = eventSessionManager;
        _eventHandlersLock = new();
        _logger = logger;
    }

    private event EventHandler<TEventArgs>? Event;

    public void RemoveAllEventHandlers()
    {
        using var lockGuard = new LockGuard(_eventHandlersLock);
        // A fresh enumerator is taken on each pass because removal changes the set. Each removal
        // goes through the minus operator, so the last one also stops the session.
        while (_eventHandlers.Count > 0)
        {
            using var enumerator = _eventHandlers.GetEnumerator();
            if (enumerator.MoveNext())
            {
                _ = this - enumerator.Current;
            }
        }
    }

    public static EventProxy<TEventArgs> operator +(EventProxy<TEventArgs> eventProxy, EventHandler<TEventArgs> eventHandler)
    {
        using var lockGuard = new LockGuard(eventProxy._eventHandlersLock);
        // A handler that is already registered is rejected with VmbNETException rather than added
        // twice.
        if (eventProxy._eventHandlers.Add(eventHandler))
        {
            eventProxy.Event += eventHandler;
            // If starting the session fails, the handler is rolled back so the set is empty again
            // and the next add retries the start.
            if (eventProxy._eventHandlers.Count == 1)
            {
                try
                {
                    eventProxy._eventSessionManager.StartSession(eventProxy);
                }
                catch
                {
                    eventProxy.Event -= eventHandler;
                    eventProxy._eventHandlers.Remove(eventHandler);
                    throw;
                }
            }
        }
        else
        {
            throw new VmbNETException(eventProxy._logger, "Event handler already registered");
        }

        return eventProxy;
    }

    public static EventProxy<TEventArgs> operator -(EventProxy<TEventArgs> eventProxy, EventHandler<TEventArgs> eventHandler)
    {
        using var lockGuard = new LockGuard(eventProxy._eventHandlersLock);
        if (!eventProxy._eventHandlers.Contains(eventHandler))
        {
            throw new VmbNETException(eventProxy._logger, "Event handler to be removed was not registered");
        }

        // The session is stopped before the handler is dropped, so if StopSession throws, the
        // handler stays registered.
        if (eventProxy._eventHandlers.Count == 1)
        {
            eventProxy._eventSessionManager.StopSession();
        }

        eventProxy.Event -= eventHandler;
        eventProxy._eventHandlers.Remove(eventHandler);

        return eventProxy;
    }

    public void InvokeEventHandlers(object sender, TEventArgs eventArgs)
    {
        using var lockGuard = new LockGuard(_eventHandlersLock);
        // Handlers run while the lock is held, so adds and removes from other threads wait until
        // dispatch ends.
        Event?.Invoke(sender, eventArgs);
    }
}
