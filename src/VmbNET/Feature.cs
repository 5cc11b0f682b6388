/*
 * Base class for camera features. It holds metadata set at initialisation, answers access checks
 * through the adapter on each call, and lazily creates two helpers. One helper is a dynamic map of
 * the selected features, and the other is the proxy behind the Changed event.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace VmbNET;

internal class Feature : IFeature
{
    private readonly Lazy<EventProxy<FeatureChangedEventArgs>> _changedEventProxy;
    private readonly Lazy<DynamicFeatureDictionary> _selectedFeatures;
    protected readonly IVmbCAdapter _vmbCAdapter;
    protected readonly ILogger? _logger;

    /// <summary>
    /// Handle and Name are read inside the lazy factories when they first run, not here, so both
    /// must be initialised before the first use of these helpers.
    /// </summary>
    public Feature(IVmbCAdapter vmbCAdapter, ILogger? logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _logger = logger;
        // Lazy with true creates each helper at most once even under concurrent first access.
        // Selected features are keyed by Name, and a duplicate name throws.
        _selectedFeatures = new(() => new DynamicFeatureDictionary(
            _vmbCAdapter.FeatureListSelected(Handle, Name)
            .ToDictionary(dynamicFeature => dynamicFeature.Name), _logger), true);
        _changedEventProxy = new(() => new(new FeatureChangedEventSessionManager(_vmbCAdapter, Handle, Name, _logger), _logger), true);
    }

    public string Name { get; init; } = null!;

    public string DisplayName { get; init; } = null!;

    public string Tooltip { get; init; } = null!;

    public string Description { get; init; } = null!;

    public string Category { get; init; } = null!;

    public string SfncNamespace { get; init; } = null!;

    public IFeature.TypeValue Type { get; init; } = default;

    public IFeature.AccessValues AccessFlags { get; init; } = default;

    public IFeature.VisibilityValue Visibility { get; init; } = default;

    public dynamic? SelectedFeatures
    {
        get => _selectedFeatures.Value;
    }

    public bool IsStreamable { get; init; } = default;

    /// <summary>
    /// Readability and writeability are not cached and can change between calls.
    /// </summary>
    public bool IsReadable()
    {
        return _vmbCAdapter.FeatureAccessQuery(Handle, Name, IVmbCAdapter.FeatureAccessQueryType.IsReadable);
    }

    public bool IsWriteable()
    {
        return _vmbCAdapter.FeatureAccessQuery(Handle, Name, IVmbCAdapter.FeatureAccessQueryType.IsWriteable);
    }

    public uint PollingTime { get; init; } = default;

    public EventProxy<FeatureChangedEventArgs> ChangedEventProxy
    {
        get => _changedEventProxy.Value;
    }

    public event EventHandler<FeatureChangedEventArgs> Changed
    {
        // Handlers go through the proxy operators: the first handler starts the invalidation
        // session, and a duplicate add or an unknown remove throws VmbNETException.
        add => _ = _changedEventProxy.Value + value;
        remove => _ = _changedEventProxy.Value - value;
    }

    public void RemoveAllChangedEventHandlers()
    {
        _changedEventProxy.Value.RemoveAllEventHandlers();
    }

    public IntPtr Handle { get; init; } = default;
}
