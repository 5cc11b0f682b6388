/*
 * Starts and stops the native invalidation session behind a feature's Changed event. On each
 * invalidation it re-reads the feature info and raises the event through the proxy with this
 * manager as sender.
 */
using System;
using Microsoft.Extensions.Logging;

namespace VmbNET;

internal class FeatureChangedEventSessionManager : IEventSessionManager<FeatureChangedEventArgs>
{
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly IntPtr _handle;
    private readonly string _name;
    private IVmbCAdapter.IFeatureInvalidationSession? _featureInvalidationSession;
    private readonly ILogger? _logger;

    public FeatureChangedEventSessionManager(IVmbCAdapter vmbCAdapter, IntPtr handle, string name, ILogger? logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _handle = handle;
        _name = name;
        _logger = logger;
    }

    public void StartSession(EventProxy<FeatureChangedEventArgs> eventProxy)
    {
        // A read error inside the callback is logged and not thrown, so a failed query skips that
        // notification instead of propagating into the native callback.
        _featureInvalidationSession = _vmbCAdapter.CreateFeatureInvalidationSession<FeatureError>(_handle, _name, () =>
        {
            try
            {
                var featureInfo = _vmbCAdapter.FeatureInfoQuery(_handle, _name);
                eventProxy.InvokeEventHandlers(this, new(featureInfo));
            }
            catch (VmbException<FeatureError> ex)
            {
                _logger?.LogError($"Attempted to get changed feature {_name} but received error {ex.ErrorCode}");
            }
        });
        _logger?.LogDebug("Session started");
    }

    public void StopSession()
    {
        // This assumes StartSession ran first. Clearing the field afterwards means a second stop
        // without a start throws NullReferenceException.
        _featureInvalidationSession!.Dispose();
        _featureInvalidationSession = null;
        _logger?.LogDebug("Session stopped");
    }
}
