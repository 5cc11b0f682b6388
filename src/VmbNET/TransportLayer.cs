/*
 * Represents one transport layer module. Its descriptive properties are set by the code that
 * builds it and can be refreshed from another instance. Interfaces and cameras are found by
 * filtering shared module caches for entries whose TransportLayer is this object. Features are
 * built on first access, and settings load and save are forwarded to the adapter with this layer's
 * Handle.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VmbNET
{

    internal class TransportLayer : ITransportLayer
    {
        private readonly IVmbCAdapter _vmbCAdapter;
        private readonly IModuleCacheProvider<ICamera> _cameraCacheProvider;
        private readonly IModuleCacheProvider<IInterface> _interfaceCacheProvider;
        private readonly Lazy<DynamicFeatureDictionary> _features;
        private readonly ILogger? _logger;

        public TransportLayer(IVmbCAdapter vmbCAdapter, IModuleCacheProvider<ICamera> cameraCacheProvider, IModuleCacheProvider<IInterface> interfaceCacheProvider, ILogger logger)
        {
            _vmbCAdapter = vmbCAdapter;
            _cameraCacheProvider = cameraCacheProvider;
            _interfaceCacheProvider = interfaceCacheProvider;
            _logger = logger;
            // Lazy defers reading Handle until Features is first accessed. Handle is init-only and
            // is assigned after the constructor has run, so reading it in the constructor would
            // get the default value.
            _features = new Lazy<DynamicFeatureDictionary>(() => new DynamicFeatureDictionary(new LazyFeatureDictionary(Handle, _vmbCAdapter, _logger), _logger));
        }

        public IntPtr Handle { get; init; }

        public string Id { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string ModelName { get; set; } = null!;

        public string Vendor { get; set; } = null!;

        public string Version { get; set; } = null!;

        public string Path { get; set; } = null!;

        public TransportLayerType Type { get; set; }

        /// <summary>
        /// Each call refreshes the cache and returns a new list. The == comparison on interface
        /// types compares references, so only modules linked to this exact instance are returned.
        /// </summary>
        public IReadOnlyList<IInterface> GetInterfaces() => _interfaceCacheProvider.GetAllModulesFromUpdatedCache().Where(iface => iface.TransportLayer == this).ToList();

        public IReadOnlyList<ICamera> GetCameras() => _cameraCacheProvider.GetAllModulesFromUpdatedCache().Where(camera => camera.TransportLayer == this).ToList();

        /// <summary>
        /// The first access builds the feature dictionary, and every later access returns that same
        /// instance.
        /// </summary>
        public object Features => _features.Value;

        public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings)
        {
            _vmbCAdapter.SettingsLoad(Handle, xmlFilePath, featurePersistSettings);
        }

        public void LoadSettings(string xmlFilePath)
        {
            // Uses a default-constructed FeaturePersistSettings.
            LoadSettings(xmlFilePath, new FeaturePersistSettings());
        }

        public void SaveSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings)
        {
            _vmbCAdapter.SettingsSave(Handle, xmlFilePath, featurePersistSettings);
        }

        public void SaveSettings(string xmlFilePath)
        {
            SaveSettings(xmlFilePath, new FeaturePersistSettings());
        }

        /// <summary>
        /// Copies the six string properties. Handle is init-only and cannot be copied, and Type is
        /// not copied either.
        /// </summary>
        public void UpdateFrom(TransportLayer transportLayer)
        {
            Id = transportLayer.Id;
            Name = transportLayer.Name;
            ModelName = transportLayer.ModelName;
            Vendor = transportLayer.Vendor;
            Version = transportLayer.Version;
            Path = transportLayer.Path;
        }
    }
}
