/*
 * Kinds of transport layer as uint codes: Unknown is 0, then GEV is 1 up through Mixed at 11.
 */
namespace VmbNET;

public enum TransportLayerType : uint
{
    Unknown = 0,
    GEV,
    CL,
    IIDC,
    UVC,
    CXP,
    CLHS,
    U3V,
    Ethernet,
    PCI,
    Custom,
    Mixed
}
