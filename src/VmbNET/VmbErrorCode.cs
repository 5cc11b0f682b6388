namespace VmbNET;

/// <summary>
/// Error codes returned by the VmbC and VmbImageTransform functions, valued as in the VmbC C API.
/// </summary>
public enum VmbErrorCode : int
{
    Success = 0,
    InternalFault = -1,
    ApiNotStarted = -2,
    NotFound = -3,
    BadHandle = -4,
    DeviceNotOpen = -5,
    InvalidAccess = -6,
    BadParameter = -7,
    MoreData = -9,
    WrongType = -10,
    InvalidValue = -11,
    Timeout = -12,
    Other = -13,
    InvalidCall = -15,
    NoTL = -16,
    NotImplemented = -17,
    IO = -20,
    ValidValueSetNotPresent = -21,
    Busy = -24,
    ParsingChunkData = -26,
    InUse = -27,
    Xml = -29,
    NotAvailable = -30,
    Already = -33,
    NoChunkData = -34,
    UserCallbackException = -35,
    FeaturesUnavailable = -36,
    TLNotFound = -37,
    InsufficientBufferCount = -41,
    Custom = 1,
}
