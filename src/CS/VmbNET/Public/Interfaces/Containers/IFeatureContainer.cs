namespace VmbNET;

public interface IFeatureContainer
{
    public object Features { get; }

}
