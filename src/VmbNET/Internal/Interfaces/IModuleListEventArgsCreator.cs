
/*
 * Builds the event-args value that reports one module's list change of a given type.
 */
namespace VmbNET.Internal;

internal interface IModuleListEventArgsCreator<in TModule, out TModuleListEventArgs>
{
    public TModuleListEventArgs Create(TModule module, ListChangedEventType listChangedEventType);
}
