/*
 * One entry of an enumeration feature: its names, help texts, namespace, visibility, integer value
 * and current availability.
 */
namespace VmbNET
{
    public interface IEnumEntry
    {
        public string Name { get; }
        public string DisplayName { get; }
        public string Tooltip { get; }
        public string Description { get; }
        public string SfncNamespace { get; }
        public IFeature.VisibilityValue Visibility { get; }
        public long IntValue { get; }
        public bool IsAvailable { get; }
    }
}
