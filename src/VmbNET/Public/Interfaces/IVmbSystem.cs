using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <summary>
/// Entry point of the API: start it with <see cref="Startup"/>, and dispose each started instance once.
/// </summary>
public abstract class IVmbSystem : IDisposable
{
    /// <summary>
    /// Logger used by VmbNET; set it before <see cref="Startup"/>.
    /// </summary>
    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Paths VmbC searches for transport layers; set them before <see cref="Startup"/>.
    /// </summary>
    public static IEnumerable<string>? ConfigurationPaths { get; set; }

    /// <summary>
    /// Starts VmbC if it is not started yet and returns the system instance; each call needs a <see cref="Dispose"/>.
    /// </summary>
    public static IVmbSystem Startup() => VmbSystem.Startup();

    /// <summary>
    /// Version of VmbC as "major.minor.patch".
    /// </summary>
    public static string VmbCVersion => VmbSystem.VmbCVersion;

    public abstract ITransportLayer GetTransportLayerByID(string id);
    public abstract IInterface GetInterfaceByID(string id);
    public abstract ICamera GetCameraByID(string id);
    public abstract IOpenCamera OpenCameraByID(string id);
    /// <summary>
    /// The list getters return read-only lists; modules cannot be added or removed through them.
    /// </summary>
    public abstract IReadOnlyList<ITransportLayer> GetTransportLayers();
    public abstract IReadOnlyList<IInterface> GetInterfaces();
    public abstract IReadOnlyList<ICamera> GetCameras();

    /// <summary>
    /// Each list event has a RemoveAll method that clears every handler of that event at once.
    /// </summary>
    public abstract event EventHandler<InterfaceListEventArgs> InterfaceListChanged;
    public abstract void RemoveAllInterfaceListEventHandlers();
    public abstract event EventHandler<CameraListEventArgs> CameraListChanged;
    public abstract void RemoveAllCameraListEventHandlers();

    /// <summary>
    /// Shuts VmbC down at once, whatever the number of started instances.
    /// </summary>
    public abstract void Shutdown();

    /// <summary>
    /// Call Dispose once per Startup; Shutdown ends VmbC for all instances at once.
    /// </summary>
    public abstract void Dispose();
}
