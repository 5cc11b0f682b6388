/*
 * One interface as a persistable feature container: its id, name, owning transport layer and type,
 * plus the cameras found on it.
 */
using System.Collections.Generic;

namespace VmbNET;

public interface IInterface : IPersistableFeatureContainer
{
    public string Id { get; }
    public string Name { get; }
    public ITransportLayer TransportLayer { get; }
    public TransportLayerType Type { get; }
    public IReadOnlyList<ICamera> GetCameras();
}
