/*
 * A feature container whose settings can be loaded from or saved to an XML file, with or without
 * FeaturePersistSettings.
 */
namespace VmbNET;

public interface IPersistableFeatureContainer : IFeatureContainer
{
    public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings);
    public void LoadSettings(string xmlFilePath);

    public void SaveSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings);
    public void SaveSettings(string xmlFilePath);
}
