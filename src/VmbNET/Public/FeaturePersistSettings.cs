namespace VmbNET;

/// <summary>
/// Parameters that control how features are saved to and loaded from a settings file.
/// </summary>
public class FeaturePersistSettings
{
    /// <summary>
    /// Exactly one value is chosen here; unlike ModulesValues, these values are not combined as
    /// flags.
    /// </summary>
    public enum PersistTypeValue : uint
    {
        All = 0,
        Streamable = 1,
        NoLUT = 2
    }

    /// <summary>
    /// Combine modules with |: for example, Interface | Streams gives 0x12. All sets all eight low
    /// bits.
    /// </summary>
    [System.Flags]
    public enum ModulesValues : uint
    {
        None = 0x00,
        TransportLayer = 0x01,
        Interface = 0x02,
        RemoteDevice = 0x04,
        LocalDevice = 0x08,
        Streams = 0x10,
        All = 0xff
    }

    /// <summary>
    /// Error, Debug, Warn and Trace each take their own bit, from 1 up to 8.
    /// </summary>
    public enum LogLevelValue : uint
    {
        None = 0,
        Error = 1,
        Debug = 2,
        Warn = 4,
        Trace = 8
    }

    /// <summary>
    /// Which features are persisted.
    /// </summary>
    public PersistTypeValue Type { get; set; } = PersistTypeValue.NoLUT;

    /// <summary>
    /// Which modules besides the one whose settings are saved or loaded take part.
    /// </summary>
    public ModulesValues Modules { get; set; } = ModulesValues.None;

    /// <summary>
    /// Maximum number of passes over the settings when loading, for features that depend on each other.
    /// </summary>
    public uint MaximumIterations { get; set; } = 5;

    /// <summary>
    /// Level of the messages VmbC logs while saving or loading.
    /// </summary>
    public LogLevelValue LogLevel { get; set; } = LogLevelValue.None;
}
