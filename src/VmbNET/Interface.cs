/*
 * Describes one interface module: its properties hold identifying data and the handle, feature and
 * settings calls go to the adapter with that handle, and GetCameras filters the refreshed camera
 * cache down to cameras whose Interface is this object. UpdateFrom copies fresh data into an
 * existing instance in place.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VmbNET;

/// <inheritdoc cref="IInterface"/>
internal class Interface : IInterface
{
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly IModuleCacheProvider<ICamera> _cameraCacheProvider;

    private readonly Lazy<DynamicFeatureDictionary> _features;

    private readonly ILogger _logger;

    public Interface(IVmbCAdapter vmbCAdapter, IModuleCacheProvider<ICamera> cameraCacheProvider, ILogger logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _cameraCacheProvider = cameraCacheProvider;
        _logger = logger;
        // Lazy, so Handle is read when Features is first accessed, not at construction; after that
        // first access, a new Handle set by UpdateFrom does not reach the dictionary already
        // built.
        _features = new(() => new DynamicFeatureDictionary(new LazyFeatureDictionary(Handle, _vmbCAdapter, _logger), _logger));
    }

    /// <inheritdoc/>
    public string Id { get; set; }

    /// <inheritdoc/>
    public string Name { get; set; }

    /// <inheritdoc/>
    public ITransportLayer TransportLayer { get; set; }

    /// <inheritdoc/>
    public TransportLayerType Type { get; set; }

    /// <inheritdoc/>
    public IntPtr Handle { get; set; }

    /// <inheritdoc/>
    public IReadOnlyList<ICamera> GetCameras()
        => _cameraCacheProvider.GetAllModulesFromUpdatedCache()
                               .Where(camera => camera.Interface == this)
                               .ToList();

    /// <inheritdoc/>
    public object Features => _features.Value;

    /// <inheritdoc/>
    public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings)
        => _vmbCAdapter.SettingsLoad(Handle, xmlFilePath, featurePersistSettings);

    /// <inheritdoc/>
    public void LoadSettings(string xmlFilePath) => LoadSettings(xmlFilePath, new FeaturePersistSettings());

    /// <inheritdoc/>
    public void SaveSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings)
        => _vmbCAdapter.SettingsSave(Handle, xmlFilePath, featurePersistSettings);

    /// <inheritdoc/>
    public void SaveSettings(string xmlFilePath) => SaveSettings(xmlFilePath, new FeaturePersistSettings());

    /// <inheritdoc/>
    public void UpdateFrom(Interface iface)
    {
        // Copies values into this instance instead of replacing it; GetCameras compares each
        // camera's Interface against this object, so keeping the same instance lets that
        // comparison keep matching.
        Id = iface.Id;
        Name = iface.Name;
        TransportLayer = iface.TransportLayer;
        Type = iface.Type;
        Handle = iface.Handle;
    }
}
