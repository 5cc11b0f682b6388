/*
 * An enumeration feature whose current value, current entry and entry list are all read live
 * through the adapter on every access.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace VmbNET;

internal class EnumFeature : Feature, IEnumFeature
{
    public EnumFeature(IVmbCAdapter vmbCAdapter, ILogger? logger)
        : base(vmbCAdapter, logger)
    {
    }

    public IEnumEntry EnumEntry
    {
        // The current value is read first, so this costs two adapter calls.
        get => _vmbCAdapter.FeatureEnumEntryGet(Handle, Name, Value);
    }

    public string Value
    {
        get => _vmbCAdapter.FeatureEnumGet(Handle, Name);
        set => _vmbCAdapter.FeatureEnumSet(Handle, Name, value);
    }

    public IReadOnlyDictionary<string, IEnumEntry> EnumEntriesByName
    {
        // Each read makes one range query plus one call per entry name. A duplicate entry name
        // would make ToDictionary throw.
        get => _vmbCAdapter.FeatureEnumRangeQuery(Handle, Name).Select(enumEntryName =>
            new KeyValuePair<string, IEnumEntry>(enumEntryName, _vmbCAdapter.FeatureEnumEntryGet(Handle, Name, enumEntryName)))
        .ToDictionary(e => e.Key, e => e.Value);
    }
}
