/*
 * Exposes the features of one handle as a read-only dictionary that fetches each feature from the
 * adapter only when it is first asked for by name. Lookups by key (ContainsKey, the indexer,
 * TryGetValue) query one feature's info under the lock and cache it. Count, Keys, Values and
 * enumeration instead force a one-time load of the full feature list, which adds only the names
 * not yet cached. After that full load the lock object is set to null, so later LockGuard uses
 * take no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace VmbNET
{   
    internal class LazyFeatureDictionary: IReadOnlyDictionary<string, DynamicFeature>
    {
        /// <summary>
        /// Cache of the features fetched so far, keyed by the name the adapter returns rather than
        /// by the requested key.
        /// </summary>
        private readonly IDictionary<string, DynamicFeature> _featureDictionary;
        private readonly nint _handle;
        private readonly IVmbCAdapter _vmbCAdapter;
        /// <summary>
        /// Lock shared by every path that fills the cache; it becomes null once all features are
        /// loaded, which turns each later LockGuard into a no-op.
        /// </summary>
        private object? _locker = new();
        private readonly Lazy<object?> _addAllRemainingFeaturesInvoker;
        private readonly ILogger? _logger;

        public LazyFeatureDictionary(nint handle, IVmbCAdapter vmbCAdapter, ILogger? logger)
        {
            _featureDictionary = new Dictionary<string, DynamicFeature>();
            _handle = handle;
            _vmbCAdapter = vmbCAdapter;
            // Passing true makes the Lazy thread-safe, so the full list is fetched at most once
            // even when several callers need it at the same moment.
            _addAllRemainingFeaturesInvoker = new Lazy<object?>(AddAllRemainingFeatures, true);
            _logger = logger;
        }

        private void AddFeature(string name)
        {
            // Callers hold the lock; if the query throws, the exception propagates and the cache
            // is left unchanged.
            var feature = _vmbCAdapter.FeatureInfoQuery(_handle, name);
            _featureDictionary.Add(feature.Name, feature);
        }

        public bool ContainsKey(string key)
        {
            using (new LockGuard(_locker))
            {
                if (!_featureDictionary.ContainsKey(key))
                {
                    try
                    {
                        AddFeature(key);
                    }
                    catch (VmbException<FeatureError>)
                    {
                        // Only a feature error counts as an absent name; any other exception
                        // reaches the caller.
                        return false;
                    }
                }
                return true;
            }
        }

        public DynamicFeature this[string key] {
            get
            {
                using (new LockGuard(_locker))
                {
                    if (_featureDictionary.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                    // Unlike TryGetValue, an unknown key is not caught here, so the adapter's
                    // exception reaches the caller.
                    AddFeature(key);
                    return _featureDictionary[key];
                }
            }
        }

        public bool TryGetValue(string key, out DynamicFeature value)
        {
            using (new LockGuard(_locker))
            {
                if (_featureDictionary.TryGetValue(key, out var feature))
                {
                    value = feature;
                    return true;
                }
                {
                    try
                    {
                        AddFeature(key);
                    } 
                    catch (VmbException<FeatureError>)
                    {
                        value = null;
                        return false;
                    }
                    value = _featureDictionary[key];
                    return true;
                }
            }
        }

        private object? AddAllRemainingFeatures()
        {
            using (new LockGuard(_locker))
            {
                // ToList materialises the filtered list before anything is added, so the
                // dictionary is not modified while the Where is still reading it.
                _vmbCAdapter.FeatureList(_handle).Where(feature => !_featureDictionary.ContainsKey(feature.Name))
                    .ToList()
                    .ForEach(feature => _featureDictionary.Add(feature.Name, feature));
                _locker = null; //all features are loaded, no further locking is needed.
                return null;
            }
        }   
        
        public int Count
        {
            get
            {
                // Reading Value runs the full load only on first access; later reads return the
                // stored null at once.
                var _ = _addAllRemainingFeaturesInvoker.Value;
                return _featureDictionary.Count;
            }
        }

        public IEnumerator<KeyValuePair<string, DynamicFeature>> GetEnumerator()
        {
            var _ = _addAllRemainingFeaturesInvoker.Value;
            return _featureDictionary.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerable<string> Keys
        {
            get
            {
                var _ = _addAllRemainingFeaturesInvoker.Value;
                return _featureDictionary.Keys;
            }
        }

        public IEnumerable<DynamicFeature> Values
        {
            get
            {
                var _ = _addAllRemainingFeaturesInvoker.Value;
                return _featureDictionary.Values;
            }
        }
    }
}
