using System;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <summary>
/// Exception thrown by VmbNET; its message is logged to the given logger.
/// </summary>
public class VmbNETException : Exception
{
    public VmbNETException(ILogger? logger, string message) : base(message)
    {
        logger?.LogError(message);
    }
}

/// <summary>
/// Exception thrown when a VmbC or VmbImageTransform function returned an error code.
/// </summary>
/// <typeparam name="TSourceError">The kind of function that failed.</typeparam>
public class VmbException<TSourceError> : VmbNETException where TSourceError : struct
{
    public VmbException(ILogger? logger, string message, VmbErrorCode errorCode) : base(logger, message)
    {
        ErrorCode = errorCode;
    }

    public VmbErrorCode ErrorCode { get; }
}

/// <summary>
/// Exception thrown when an operation did not complete within its timeout.
/// </summary>
public class VmbTimeoutException : VmbNETException
{
    public VmbTimeoutException(ILogger? logger, string message, VmbErrorCode errorCode) : base(logger, message)
    {
        ErrorCode = errorCode;
    }

    public VmbErrorCode ErrorCode { get; }
}
