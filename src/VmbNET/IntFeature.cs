/*
 * Wraps an integer feature by forwarding each read and write to the adapter with the inherited
 * Handle and Name, so every property read queries the module anew.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace VmbNET;

/// <inheritdoc cref="IIntFeature"/>
internal class IntFeature : Feature, IIntFeature
{
    /// <summary>
    /// Filled only as a side effect of reading HasValidValues.
    /// </summary>
    private IReadOnlyList<long> _validValues;

    #region Constructor

    public IntFeature(IVmbCAdapter vmbCAdapter, ILogger logger)
        : base(vmbCAdapter, logger) { }

    #endregion

    /// <inheritdoc/>
    public long Value
    {
        get => _vmbCAdapter.FeatureIntGet(Handle, Name);
        set => _vmbCAdapter.FeatureIntSet(Handle, Name, value);
    }

    /// <inheritdoc/>
    public long Maximum => _vmbCAdapter.FeatureIntRangeQuery(Handle, Name, IVmbCAdapter.FeatureRangeQueryType.Maximum);

    /// <inheritdoc/>
    public long Minimum => _vmbCAdapter.FeatureIntRangeQuery(Handle, Name, IVmbCAdapter.FeatureRangeQueryType.Minimum);

    /// <inheritdoc/>
    public long Increment => _vmbCAdapter.FeatureIntIncrementQuery(Handle, Name);

    /// <inheritdoc/>
    public bool HasValidValues
    {
        get
        {
            // Each read replaces the cached list, so ValidValues always returns the list from its
            // own query.
            _validValues = _vmbCAdapter.FeatureIntValidValueSetQuery(Handle, Name, out bool hasValidValues);
            return hasValidValues;
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<long> ValidValues
    {
        get
        {
            // Reading HasValidValues here refreshes _validValues, so the throw and the returned
            // list come from the same adapter call.
            if (!HasValidValues)
                throw new VmbNETException(_logger, "Attempted to get increment but feature has no increment");
            return _validValues;
        }
    }

    /// <inheritdoc/>
    public string Representation { get; init; }

    /// <inheritdoc/>
    public string Unit { get; init; }
}
