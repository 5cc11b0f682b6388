/*
 * Wraps one local device handle, giving dynamic access to its features and loading or saving its
 * settings as an XML file through the adapter.
 */
using System;
using Microsoft.Extensions.Logging;

namespace VmbNET
{
    internal class LocalDevice: ILocalDevice
    {
        private readonly IVmbCAdapter _vmbCAdapter;
        private readonly Lazy<DynamicFeatureDictionary> _features;
        private readonly ILogger? _logger;

        public LocalDevice(IVmbCAdapter vmbCAdapter, ILogger? logger)
        {
            _vmbCAdapter = vmbCAdapter;
            // The lambda runs on the first Features access, so it reads Handle (set by init after
            // construction) and _logger (assigned on the next line) at that later time.
            _features = new Lazy<DynamicFeatureDictionary>(() => new DynamicFeatureDictionary(new LazyFeatureDictionary(Handle, _vmbCAdapter, _logger), _logger));
            _logger = logger;
        }

        public dynamic Features => _features.Value;

        public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings)
        {
            _vmbCAdapter.SettingsLoad(Handle, xmlFilePath, featurePersistSettings);
        }

        public void LoadSettings(string xmlFilePath)
        {
            // Both overloads that take only a path pass a default FeaturePersistSettings.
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

        public nint Handle { get; init; }
    }
}
