/*
 * Exposes a container's features as one dynamic object, so member access on it binds at run time.
 */
namespace VmbNET;

public interface IFeatureContainer
{
    public dynamic Features { get; }

}
