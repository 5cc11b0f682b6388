using System;

namespace VmbNET;

/// <summary>
/// A feature whose value or state changed; <see cref="Feature"/> is its dynamic face, castable to <see cref="IFeature"/>.
/// </summary>
public class FeatureChangedEventArgs : EventArgs
{
    internal FeatureChangedEventArgs(DynamicFeature feature)
    {
        Feature = feature;
    }

    /// <summary>
    /// Typed dynamic so that handlers can reach feature members by name without a cast.
    /// </summary>
    public dynamic Feature { get; }
}
