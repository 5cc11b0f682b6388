/*
 * Reads and writes a boolean feature through the adapter on every access, by the feature's handle
 * and name, caching nothing.
 */
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <inheritdoc cref="IBoolFeature"/>
internal class BoolFeature : Feature, IBoolFeature
{
    public BoolFeature(IVmbCAdapter vmbCAdapter, ILogger logger)
        : base(vmbCAdapter, logger) { }

    /// <inheritdoc/>
    public bool Value
    {
        get => _vmbCAdapter.FeatureBoolGet(Handle, Name);
        set => _vmbCAdapter.FeatureBoolSet(Handle, Name, value);
    }
}
