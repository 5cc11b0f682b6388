/*
 * A transport layer as a persistable feature container: its id, names, vendor, version, path and
 * type, and lists of its interfaces and cameras.
 */
namespace VmbNET
{
    public interface ITransportLayer : IPersistableFeatureContainer
    {
        public string Id { get; }
        public string Name { get; }
        public string ModelName { get; }
        public string Vendor { get; }
        public string Version { get; }
        public string Path { get; }
        public TransportLayerType Type { get; }

        public System.Collections.Generic.IReadOnlyList<IInterface> GetInterfaces();
        public System.Collections.Generic.IReadOnlyList<ICamera> GetCameras();
    }
}
