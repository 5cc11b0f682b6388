
/*
 * Starts an event session bound to a proxy for TEventArgs events, and stops it.
 */
namespace VmbNET.Internal;

internal interface IEventSessionManager<TEventArgs>
{
    void StartSession(EventProxy<TEventArgs> eventProxy);
    void StopSession();
}
