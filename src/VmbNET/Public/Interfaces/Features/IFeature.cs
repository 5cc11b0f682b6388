/*
 * Common contract for every feature: descriptive texts, category and namespace, kind, access
 * flags, visibility level, streamability, polling time, and a Changed event whose handlers can all
 * be removed at once.
 */
using System;
using VmbNET.Internal;

namespace VmbNET;

public interface IFeature
{
    /// <summary>
    /// These are flags, so Read | Write gives 3; the value 4 has no name here.
    /// </summary>
    [Flags]
    public enum AccessValues : uint
    {
        None = 0,
        Read = 1,
        Write = 2,
        Volatile = 8,
        ModifyWrite = 16
    }

    public enum TypeValue : uint
    {
        Unknown = 0,
        Int = 1,
        Float = 2,
        Enum = 3,
        String = 4,
        Bool = 5,
        Command = 6,
        Raw = 7,
        None = 8
    }

    /// <summary>
    /// Levels rise from Beginner at 1 to Guru at 3, with Invisible at 4 above them.
    /// </summary>
    public enum VisibilityValue : uint
    {
        Unknown = 0,
        Beginner = 1,
        Expert = 2,
        Guru = 3,
        Invisible = 4
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string Tooltip { get; }
    public string Description { get; }
    public string Category { get; }
    public string SfncNamespace { get; }
    public TypeValue Type { get; }
    public AccessValues AccessFlags { get; }
    public VisibilityValue Visibility { get; }
    public object? SelectedFeatures { get; }
    public bool IsStreamable { get; }
    public bool IsReadable();
    public bool IsWriteable();
    public uint PollingTime { get; }

    public void RemoveAllChangedEventHandlers();
    public event EventHandler<FeatureChangedEventArgs> Changed;

}
