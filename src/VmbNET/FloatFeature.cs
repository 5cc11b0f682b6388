/*
 * A floating-point feature whose value, limits and increment are read through the adapter on every
 * access. Representation and Unit are fixed at initialisation.
 */
using Microsoft.Extensions.Logging;

namespace VmbNET;

internal class FloatFeature : Feature, IFloatFeature
{
    /// <summary>
    /// Holds the increment from the most recent increment query.
    /// </summary>
    private double _increment;

    public FloatFeature(IVmbCAdapter vmbCAdapter, ILogger? logger)
        : base(vmbCAdapter, logger)
    {
        _increment = default;
    }

    public double Value
    {
        get => _vmbCAdapter.FeatureFloatGet(Handle, Name);
        set => _vmbCAdapter.FeatureFloatSet(Handle, Name, value);
    }

    public double Maximum
    {
        get => _vmbCAdapter.FeatureFloatRangeQuery(Handle, Name, IVmbCAdapter.FeatureRangeQueryType.Maximum);
    }

    public double Minimum
    {
        get => _vmbCAdapter.FeatureFloatRangeQuery(Handle, Name, IVmbCAdapter.FeatureRangeQueryType.Minimum);
    }

    public bool HasIncrement
    {
        get
        {
            // Reading HasIncrement also refreshes _increment as a side effect.
            _increment = _vmbCAdapter.FeatureFloatIncrementQuery(Handle, Name, out var hasIncrement);
            return hasIncrement;
        }
    }

    public double Increment
    {
        get
        {
            // Each Increment read re-queries through HasIncrement and returns the value from that
            // same query. It throws if the feature reports no increment.
            if (!HasIncrement)
            {
                throw new VmbNETException(_logger, "Attempted to get increment but feature has no increment");
            }

            return _increment;
        }
    }

    public string Representation { get; init; } = null!;

    public string Unit { get; init; } = null!;
}
