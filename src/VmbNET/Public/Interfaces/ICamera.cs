/*
 * A camera description that can be opened with the default access mode or a chosen one.
 */
namespace VmbNET;

public interface ICamera : ICameraInfo
{
    public IOpenCamera Open();
    public IOpenCamera Open(ICameraInfo.AccessModeValue accessMode);
}
