/*
 * Kinds of change reported for a module list, stored as the byte values 0 to 4.
 */
namespace VmbNET;

public enum ListChangedEventType : byte
{
    Missing = 0,
    Detected = 1,
    Reachable = 2,
    Unreachable = 3,
    Unknown = 4
}
