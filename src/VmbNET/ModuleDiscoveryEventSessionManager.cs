/*
 * Turns device-side discovery events into list-changed notifications for one kind of module.
 * StartSession enables the chosen event on the handle, then registers a callback on the discovery
 * feature. The callback reads the module ID and the event kind, looks the module up through the
 * cache provider and forwards the result to the proxy's handlers. StopSession switches the event
 * off and disposes the callback session that StartSession stored in the shared field.
 */
using System;
using Microsoft.Extensions.Logging;

namespace VmbNET;

internal class ModuleDiscoveryEventSessionManager<TModule, TModuleListEventArgs>: IEventSessionManager<TModuleListEventArgs> where TModule: class where TModuleListEventArgs: class
{
    private readonly nint _handle;
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly string _eventSelectorValue;
    private readonly string _discoveryEventFeatureName;
    private readonly string _moduleIdFeatureName;
    private readonly string _moduleEventFeatureName;
    private readonly IModuleCacheProvider<TModule> _moduleCacheProvider;
    private IVmbCAdapter.IFeatureInvalidationSession? _featureInvalidationSession;
    private readonly IModuleListEventArgsCreator<TModule, TModuleListEventArgs> _moduleListEventArgsCreator;
    private readonly ILogger? _logger;

    public ModuleDiscoveryEventSessionManager(nint handle, IVmbCAdapter vmbCAdapter, string eventSelectorValue, string discoveryEventFeatureName, string moduleIdFeatureName, string moduleEventFeatureName, IModuleCacheProvider<TModule> moduleCacheProvider, IModuleListEventArgsCreator<TModule, TModuleListEventArgs> moduleListEventArgsCreator, ILogger? logger)
    {
        _handle = handle;
        _vmbCAdapter = vmbCAdapter;
        _eventSelectorValue = eventSelectorValue;
        _discoveryEventFeatureName = discoveryEventFeatureName;
        _moduleIdFeatureName = moduleIdFeatureName;
        _moduleEventFeatureName = moduleEventFeatureName;
        _moduleCacheProvider = moduleCacheProvider;
        _moduleListEventArgsCreator = moduleListEventArgsCreator;
        _logger = logger;
    }

    public void StartSession(EventProxy<TModuleListEventArgs> eventProxy)
    {
        SetEventNotificationState("On");

        // The callback runs each time the discovery feature is invalidated; every failure path
        // still invokes the handlers, with event type Unknown.
        _featureInvalidationSession = _vmbCAdapter.CreateFeatureInvalidationSession<SystemError>(_handle, _discoveryEventFeatureName, () =>
        {
            try
            {
                var moduleId = _vmbCAdapter.FeatureStringGet(_handle, _moduleIdFeatureName);
                var module = _moduleCacheProvider.GetModuleFromMaybeUpdatedCache(moduleId);
                try
                {
                    var moduleEventString = _vmbCAdapter.FeatureEnumGet(_handle, _moduleEventFeatureName);
                    // Device values are renamed to the enum's names before parsing: "Available"
                    // becomes "Detected" and "Unavailable" becomes "Missing"; any other string is
                    // parsed as it stands and falls back to Unknown if parsing fails.
                    var eventTypeName = moduleEventString == "Unavailable" ? "Missing" : moduleEventString == "Available" ? "Detected" : moduleEventString; 
                    if (!Enum.TryParse(eventTypeName, out ListChangedEventType eventType))
                    {
                        _logger?.LogError("Unrecognized event " + moduleEventString + " associated with " + _discoveryEventFeatureName);
                        eventType = ListChangedEventType.Unknown;
                    }

                    eventProxy.InvokeEventHandlers(this, _moduleListEventArgsCreator.Create(module, eventType));
                }
                catch (VmbException<FeatureError> e)
                {
                    // A failed event read still reports the module that was found, paired with an
                    // Unknown event type.
                    _logger?.LogError(
                        $"Attempted to get event associated with {_discoveryEventFeatureName} and module ID {moduleId} but received error {e.ErrorCode}");
                    eventProxy.InvokeEventHandlers(this, _moduleListEventArgsCreator.Create(module, ListChangedEventType.Unknown));
                }
            }
            catch (VmbException<FeatureError> e)
            {
                // Without a module ID no module can be looked up, so the handlers receive a null
                // module.
                _logger?.LogError("Attempted to get module ID associated with " + _discoveryEventFeatureName + " but received error " + e.ErrorCode);
                eventProxy.InvokeEventHandlers(this, _moduleListEventArgsCreator.Create(null, ListChangedEventType.Unknown));
            }
        });
        _logger?.LogDebug("Session started");
    }

    public void StopSession()
    {
        try
        {
            // The finally releases the callback session even when switching the event off throws.
            SetEventNotificationState("Off");
        }
        finally
        {
            _featureInvalidationSession?.Dispose();
            _featureInvalidationSession = null;
        }
        _logger?.LogDebug("Session stopped");
    }

    private void SetEventNotificationState(string state)
    {
        try
        {
            // The selector is set first because EventNotification acts on whichever event is
            // currently selected.
            _vmbCAdapter.FeatureEnumSet(_handle, "EventSelector", _eventSelectorValue);
        }
        catch (VmbException<FeatureError> e)
        {
            // Feature errors are rethrown as system errors that keep the adapter's error code.
            throw new VmbException<SystemError>(_logger, "Attempted to select event " + _eventSelectorValue + " but received an error.", e.ErrorCode);
        }

        try
        {
            _vmbCAdapter.FeatureEnumSet(_handle, "EventNotification", state);
        }
        catch (VmbException<FeatureError> e)
        {
            throw new VmbException<SystemError>(_logger, "Attempted to switch event " + _eventSelectorValue + " " + state + " but received an error.", e.ErrorCode);
        }
    }
}
