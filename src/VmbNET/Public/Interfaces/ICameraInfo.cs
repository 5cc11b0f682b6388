/*
 * Identifying data for a camera: its ids, names and serial, its supported access modes, and its
 * transport layer and interface.
 */
using System.Collections.Generic;

namespace VmbNET;

public interface ICameraInfo
{
    /// <summary>
    /// Each value is a single bit, but without [Flags] a combined value prints as a plain number.
    /// </summary>
    public enum AccessModeValue : byte
    {
        None = 0,
        Full = 1,
        Read = 2,
        Unknown = 4,
        Exclusive = 8,
    }

    public string Id { get; }
    public string IdExtended { get; }
    public string Name { get; }
    public string ModelName { get; }
    public string Serial { get; }
    public IList<AccessModeValue> AccessModes { get; }
    public ITransportLayer TransportLayer { get; }
    public IInterface Interface { get; }

}
