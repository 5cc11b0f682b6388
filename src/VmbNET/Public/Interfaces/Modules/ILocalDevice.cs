namespace VmbNET;

/// <summary>
/// The local device module of an open camera: features for buffer handling on the host.
/// </summary>
public interface ILocalDevice : IPersistableFeatureContainer
{
}
