/*
 * Reads and writes a feature's raw bytes, and its byte-length limit, through the adapter using the
 * inherited handle and name.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <summary>
/// Represents a raw feature.
/// </summary>
internal class RawFeature(IVmbCAdapter vmbCAdapter, ILogger? logger) : Feature(vmbCAdapter, logger), IRawFeature
{
    /// <inheritdoc />
    public List<byte> Value
    {
        // Each read first queries the length limit and passes it as the size bound.
        get => _vmbCAdapter.FeatureRawGet(Handle, Name, MaximumSize);
        set => _vmbCAdapter.FeatureRawSet(Handle, Name, value);
    }

    /// <inheritdoc />
    public uint MaximumSize => _vmbCAdapter.FeatureRawLengthQuery(Handle, Name);
}
