/*
 * Describes one entry of an enumeration feature. Its metadata is fixed at initialisation, and only
 * its availability is asked of the adapter, on each read.
 */
using Microsoft.Extensions.Logging;
using System;

namespace VmbNET;

internal class EnumEntry : IEnumEntry
{
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly ILogger? _logger;
    private readonly IntPtr _handle;
    private readonly string _featureName;

    public EnumEntry(IVmbCAdapter vmbCAdapter, IntPtr handle, string featureName, ILogger? logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _handle = handle;
        _featureName = featureName;
        _logger = logger;
    }

    public string Name { get; init; } = null!;

    public string DisplayName { get; init; } = null!;

    public string Tooltip { get; init; } = null!;

    public string Description { get; init; } = null!;

    public string SfncNamespace { get; init; } = null!;

    public IFeature.VisibilityValue Visibility { get; init; } = default;

    public long IntValue { get; init; } = default;

    public bool IsAvailable
    {
        // The query uses the owning handle and feature name together with this entry's Name, so
        // Name must be initialised for the result to refer to this entry.
        get => _vmbCAdapter.FeatureEnumIsAvailable(_handle, _featureName, Name);
    }
}
