using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

// ReSharper disable BuiltInTypeReferenceStyle

namespace VmbNET
{
    /// <summary>
    /// This class implements the entry point of the API, main functionality are system functions
    /// like version query and features to enumerate cameras, change system settings ...
    /// <para/>
    /// Singleton implementation, this instance will exist once even if you create this for multiple times.
    /// This means instance will live as long as any of created instance, creating a new instance won't create new instance.
    /// </summary>
    internal class VmbSystem : IVmbSystem,
        IModuleCacheProvider<ICamera>,
        IModuleCacheProvider<IInterface>,
        IInterfaceByHandleProvider
    {
        /// <summary>
        /// Fixed handle passed to the discovery session managers to address system-level features.
        /// It is derived from pointer width so it fits any IntPtr: with 8-byte pointers it is 1
        /// &lt;&lt; 60 | 1, with 4-byte pointers 1 &lt;&lt; 28 | 1.
        /// </summary>
        private static readonly IntPtr _systemHandle =
            (nint) 1 << (Marshal.SizeOf<IntPtr>() * 8 - 4) | 1;

        /// <summary>
        /// Shared singleton. _contextCounter counts Startup calls not yet matched by Dispose; both
        /// are guarded by _systemLock.
        /// </summary>
        private static VmbSystem _instance;
        private static readonly object _systemLock = new object();
        private static int _contextCounter;
        private static IVmbCAdapter _vmbCAdapter;
        /// <summary>
        /// Guards the camera and interface caches. Transport layer and interface caches are static
        /// and handed to the adapter, so they outlive a single VmbSystem instance.
        /// </summary>
        private static readonly object _moduleCacheLock = new object();

        /// <summary>
        /// Evaluated on first read only. The constructor assigns a new Lazy so a restarted system
        /// queries the version again.
        /// </summary>
        private static Lazy<string> _vmbCVersion = new Lazy<string>(() => VmbCAdapter.VersionQuery);
        private bool _disposed;
        private readonly Dictionary<string, Camera> _cameraCache = new Dictionary<string, Camera>();
        private static readonly Dictionary<IntPtr, TransportLayer> _transportLayerCache = new Dictionary<IntPtr, TransportLayer>();
        private static readonly Dictionary<IntPtr, Interface> _interfaceCache = new Dictionary<IntPtr, Interface>();

        /// <summary>
        /// Gets the Vmb C-API adapter instance.
        /// </summary>
        /// <value>
        /// The <see cref="VmbNET.IVmbCAdapter"/> object.
        /// </value>
        public static IVmbCAdapter VmbCAdapterImpl => _vmbCAdapter;

        private readonly Lazy<EventProxy<InterfaceListEventArgs>> _interfaceListChangedEventProxy;

        private readonly Lazy<EventProxy<CameraListEventArgs>> _cameraListChangedEventProxy;

        private VmbSystem()
        {
            // Create the VmbC adapter if it doesn't exist yet
            _vmbCAdapter ??= new VmbCAdapter(cameraCacheProvider: this, interfaceCacheProvider: this, interfaceByHandleProvider: this, transportLayerCache : _transportLayerCache, IVmbSystem.Logger);

            // Start VmbC.
            try
            {
                _vmbCAdapter.Startup(IVmbSystem.ConfigurationPaths);
            }
            catch
            {
                // Not started: drop the adapter made for this instance and keep the finalizer from shutting down
                _vmbCAdapter = null;
                // The constructor throws, so Startup never increments the counter and the next
                // Startup retries construction.
                GC.SuppressFinalize(this);
                throw;
            }

            // However, at this point we haven't updated the transport layer cache so it won't contain the actual info of the layers

            // Create TL map with current transport layers
            var currentTransportLayerMap = _vmbCAdapter.TransportLayerList().ToDictionary(transportLayer => transportLayer.Handle);
            // Keep the old transport layers that are still present so we don't have to create new instances for equal transport layers
            var transportLayerChangeList = _transportLayerCache.Where(transportLayerCachePair => currentTransportLayerMap.ContainsKey(transportLayerCachePair.Key))
                .Select(delegate (KeyValuePair<IntPtr, TransportLayer> transportLayerCachePair)
                {
                    transportLayerCachePair.Value.UpdateFrom(currentTransportLayerMap[transportLayerCachePair.Key]);
                    return transportLayerCachePair;
                })
                // Insert the new transport layers that weren't present before
                .Concat(currentTransportLayerMap.Where(currentTransportLayerMapPair => !_transportLayerCache.ContainsKey(currentTransportLayerMapPair.Key))).ToList();

            // Safe only because ToList above has already evaluated the lazy query. Clearing before
            // that would empty the source the query still reads.
            _transportLayerCache.Clear();
            transportLayerChangeList.ForEach(transportLayerCachePair => _transportLayerCache.Add(key: transportLayerCachePair.Key, value: transportLayerCachePair.Value));

            // Create initial camera list
            RefreshCameras();

            // Create event proxies
            _interfaceListChangedEventProxy = new Lazy<EventProxy<InterfaceListEventArgs>>(() => new EventProxy<InterfaceListEventArgs>(new ModuleDiscoveryEventSessionManager<IInterface,InterfaceListEventArgs>(_systemHandle, _vmbCAdapter, "InterfaceDiscovery",
                "EventInterfaceDiscovery", "EventInterfaceDiscoveryInterfaceID", "EventInterfaceDiscoveryType",
                moduleCacheProvider: this, new InterfaceListEventArgsCreator(), IVmbSystem.Logger),IVmbSystem.Logger));

            _cameraListChangedEventProxy = new Lazy<EventProxy<CameraListEventArgs>>(() => new EventProxy<CameraListEventArgs>(new ModuleDiscoveryEventSessionManager<ICamera, CameraListEventArgs>(_systemHandle, _vmbCAdapter, "CameraDiscovery",
                "EventCameraDiscovery", "EventCameraDiscoveryCameraID", "EventCameraDiscoveryType",
                moduleCacheProvider: this, new CameraListEventArgsCreator(), IVmbSystem.Logger),IVmbSystem.Logger));

            // Create lazy VmbC version
            _vmbCVersion = new Lazy<string>(() => VmbCAdapter.VersionQuery);

            IVmbSystem.Logger?.LogInformation($"Started up VmbC and VmbNET (assembly version: {typeof(VmbSystem).Assembly.GetName().Version}) with {_transportLayerCache.Count} transport layers");
        }

        /// <summary>
        /// Starts the VmbSystem instance and returns it.
        /// 
        /// The system instance will only be started if this is the first call or Dispose has been called the same amount
        /// of times as StartUp was called until now.
        /// 
        /// Therefore for each call of this method <see cref="VmbSystem.Dispose"/> needs to be called to end its use.
        /// 
        /// If StartUp was called multiple times any call of <see cref="VmbSystem.Shutdown"/> or
        /// <see cref="VmbSystem.Dispose"/> will cause the specified behavior to also apply to all other references to this instance.
        /// </summary>
        public static IVmbSystem Startup()
        {
            // Only the first call after the counter reaches zero constructs an instance. Later
            // calls share it until Dispose has been called as many times.
            using (new LockGuard(_systemLock))
            {
                if (_contextCounter == 0)
                {
                    _instance = new VmbSystem();
                }
                _contextCounter++;

                IVmbSystem.Logger?.LogDebug($"Returning VmbSystem instance. Context count: {_contextCounter}");

                return _instance;
            }
        }
        
        /// <summary>
        /// Gets current VmbC version.
        /// </summary>
        public static string VmbCVersion => _vmbCVersion.Value;



        /// <summary>
        /// This method will look up the transport layer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the requested transport layer </param>
        /// <returns> The found transport layer</returns>
        /// <exception cref="VmbNETException">Thrown when no transport layer with the given ID was found</exception>
        public override ITransportLayer GetTransportLayerByID(string id)
        {
            // Transport layers are not refreshed here. The cache holds the state captured by the
            // constructor.
            var transportLayer = _transportLayerCache.Values.ToList().Find(transportLayer => transportLayer.Id == id);
            if (transportLayer == null)
            {
                throw new VmbNETException(IVmbSystem.Logger, $"No transport layer with ID: {id} was found.");
            }
            return transportLayer;
        }



        /// <summary>
        /// This method will look up the interface with the given ID.
        /// </summary>
        /// <param name="id">The ID of the requested interface</param>
        /// <returns>The found interface</returns>
        /// <exception cref="VmbNETException">Thrown when no interface with the given ID was found</exception>
        public override IInterface GetInterfaceByID(string id)
        {
            // The refresh and search happen under one lock so the result matches the list just
            // read. The cache is keyed by handle, so lookup by ID is a linear search.
            using (new LockGuard(_moduleCacheLock))
            {
                RefreshInterfaces();

                var iface = _interfaceCache.Values.ToList().Find(iface => iface.Id == id);

                if (iface == null)
                {
                    throw new VmbNETException(IVmbSystem.Logger, $"No interface with ID: {id} was found.");
                }

                return iface;
            }
        }



        /// <summary>
        /// This method will look up the camera with the given ID
        /// </summary>
        /// <param name="id">The ID of the requested camera</param>
        /// <returns>The found camera.</returns>
        /// <exception cref="VmbNETException">Thrown when no camera with the given ID was found</exception>
        public override ICamera GetCameraByID(string id)
        {
            using (new LockGuard(_moduleCacheLock))
            {
                // The cache is keyed by IdExtended. A plain Id is matched by scanning values, and
                // a final miss asks VmbC directly.
                RefreshCameras();

                if (!_cameraCache.TryGetValue(id, out var camera))
                {
                    var cameraSnapshot = _cameraCache.Values.ToList();
                    camera = cameraSnapshot.Find(testCamera => testCamera.Id == id);
                    if (camera == null)
                    {
                        var resultCamera = _vmbCAdapter.CameraInfoQuery(id);
                        // If VmbC resolves the ID to a camera already cached under its IdExtended,
                        // the cached object is returned, keeping one instance per camera.
                        if (!_cameraCache.TryGetValue(resultCamera.IdExtended, out camera))
                        {
                            _cameraCache[resultCamera.IdExtended] = resultCamera;
                            camera = resultCamera;
                        }
                    }
                }

                return camera;
            }
        }

        /// <summary>
        /// This method will look up the camera with the given ID and attempt to open it.
        /// </summary>
        /// <param name="id">The ID of the requested camera</param>
        /// <returns>The opened camera</returns>
        /// <exception cref="VmbNETException">Thrown if the camera isn't found or couldn't be opened.</exception>
        public override IOpenCamera OpenCameraByID(string id)
        {
            // A null camera and a null Open result end in the same exception.
            var cameraOpen = GetCameraByID(id)?.Open();
            if (cameraOpen == null)
            {
                throw new VmbNETException(IVmbSystem.Logger, $"No camera with ID: {id} could be opened.");
            }
            return cameraOpen;
        }



        /// <summary>
        /// Gets a list of available transport layers.
        /// </summary>
        /// <returns>
        /// A snapshot containing all available transport layers.
        /// </returns>
        public override IReadOnlyList<ITransportLayer> GetTransportLayers()
        {
            // Returns a copy, so later cache changes don't show up in the returned list.
            return _transportLayerCache.Values.ToList().Cast<ITransportLayer>().ToList();
        }


        /// <summary>
        /// Gets a list of available interfaces.
        /// </summary>
        /// <returns>
        /// A snapshot containing all available interfaces.
        /// </returns>
        public override IReadOnlyList<IInterface> GetInterfaces()
        {
            using (new LockGuard(_moduleCacheLock))
            {
                RefreshInterfaces();
                return _interfaceCache.Values.ToList();
            }
        }



        /// <summary>
        /// Gets a list of cameras present during last camera list update.
        /// </summary>
        /// <returns>A snapshot containing all last known cameras.</returns>
        public override IReadOnlyList<ICamera> GetCameras()
        {
            using (new LockGuard(_moduleCacheLock))
            {
                RefreshCameras();
                return _cameraCache.Values.ToList();
            }
        }
        
        /// <summary>
        /// This method will refresh the internal interface cache.
        /// This will update all transport layers, interfaces and cameras found after the call
        /// is done and the update has fully propagated.<para/>
        /// </summary>
        private void RefreshInterfaces()
        {
            // Create interface map with current interfaces
            var currentInterfaceMap = _vmbCAdapter.InterfaceList().ToDictionary(iface => iface.Handle);
            // Keep the old interfaces that are still present so we don't have to create new instances for equal interfaces
            var interfaceChangeList = _interfaceCache.Where(interfaceCachePair => currentInterfaceMap.ContainsKey(interfaceCachePair.Key))
                .Select(delegate (KeyValuePair<IntPtr, Interface> interfaceCachePair)
                {
                    interfaceCachePair.Value.UpdateFrom(currentInterfaceMap[interfaceCachePair.Key]);
                    return interfaceCachePair;
                })
                // Insert the new interfaces that weren't present before
                .Concat(currentInterfaceMap.Where(currentInterfaceMapPair => !_interfaceCache.ContainsKey(currentInterfaceMapPair.Key))).ToList();

            _interfaceCache.Clear();
            // Existing instances are kept only for handles still reported. Removed ones stay alive
            // wherever callers still reference them.
            interfaceChangeList.ForEach(interfaceCachePair => _interfaceCache.Add(key: interfaceCachePair.Key, value: interfaceCachePair.Value));

            IVmbSystem.Logger?.LogDebug($"Refreshed interface list. Interface count: {_interfaceCache.Count}");
        }

        /// <summary>
        /// This method will refresh the internal camera cache.
        /// This will update all cameras and interfaces found after the call
        /// is done and the update has fully propagated.<para/>
        /// </summary>
        private void RefreshCameras()
        {
            // Interfaces are refreshed first so an interface handle reported with a new camera is
            // already cached, which GetInterface requires.
            RefreshInterfaces();

            // Create camera map with current cameras
            var currentCameraMap = _vmbCAdapter.CameraList().ToDictionary(camera => camera.IdExtended);
            // Keep the old cameras that are still present so we don't have to create new instances for equal cameras
            var cameraChangeList = _cameraCache.Where(cameraCachePair => currentCameraMap.ContainsKey(cameraCachePair.Key))
                .Select(delegate (KeyValuePair<string, Camera> cameraCachePair)
                {
                    cameraCachePair.Value.UpdateFrom(currentCameraMap[cameraCachePair.Key]);
                    return cameraCachePair;
                })
                // Insert the new cameras that weren't present before
                .Concat(currentCameraMap.Where(currentCameraMapPair => !_cameraCache.ContainsKey(currentCameraMapPair.Key))).ToList();

            // Clear is safe only after ToList has materialized the merge.
            _cameraCache.Clear();
            cameraChangeList.ForEach(cameraCachePair => _cameraCache.Add(key: cameraCachePair.Key, value: cameraCachePair.Value));
            
            IVmbSystem.Logger?.LogDebug($"Refreshed camera list. Camera count: {_cameraCache.Count}");
        }

        /// <summary>
        /// Event that occurs when the state of the interface list changed.
        /// </summary>
        /// <remarks>
        /// If no event handler is registered, this event is disabled.
        /// </remarks>
        public override event EventHandler<InterfaceListEventArgs> InterfaceListChanged
        {
            // Reading Value creates the proxy on first subscription. The operator result is
            // discarded; only its effect on the proxy matters.
            add => _ = _interfaceListChangedEventProxy.Value + value;
            remove => _ = _interfaceListChangedEventProxy.Value - value;
        }

        /// <summary>
        /// Removes all event handlers of the <see cref="VmbSystem.InterfaceListChanged"/> event.
        /// </summary>
        public override void RemoveAllInterfaceListEventHandlers()
        {
            _interfaceListChangedEventProxy.Value.RemoveAllEventHandlers();
        }
        
        /// <summary>
        /// Event handlers of this event are notified when the camera list changed.
        /// </summary>
        /// <remarks>
        /// If no event handler is registered, this event is disabled.
        /// </remarks>
        public override event EventHandler<CameraListEventArgs> CameraListChanged
        {
            add => _ = _cameraListChangedEventProxy.Value + value;
            remove => _ = _cameraListChangedEventProxy.Value - value;
        }

        /// <summary>
        /// Removes all event handlers of the <see cref="VmbSystem.CameraListChanged"/> event.
        /// </summary>
        public override void RemoveAllCameraListEventHandlers()
        {
            _cameraListChangedEventProxy.Value.RemoveAllEventHandlers();
        }

        private class CameraListEventArgsCreator : IModuleListEventArgsCreator<ICamera, CameraListEventArgs>
        {
            public CameraListEventArgs Create(ICamera camera, ListChangedEventType listChangedEventType) =>
                new CameraListEventArgs(camera, listChangedEventType);
        }

        private class InterfaceListEventArgsCreator: IModuleListEventArgsCreator<IInterface, InterfaceListEventArgs>
        {
            public InterfaceListEventArgs Create(IInterface iface, ListChangedEventType listChangedEventType) => 
                new InterfaceListEventArgs(iface, listChangedEventType);
        }

        /// <summary>
        /// Used while handling discovery events, when the cache may lag behind VmbC. It matches
        /// either ID form and always queries VmbC for fresh info.
        /// </summary>
        ICamera IModuleCacheProvider<ICamera>.GetModuleFromMaybeUpdatedCache(string cameraId)
        {
            using (new LockGuard(_moduleCacheLock))
            {
                var cameraSnapshot = _cameraCache.Where(keyValuePair => keyValuePair.Value.IdExtended == cameraId || keyValuePair.Value.Id == cameraId).Select(keyValuePair => keyValuePair.Value);
                var cachedCameraCandidate = cameraSnapshot.FirstOrDefault();
                Camera foundCameraCandidate;
                try
                {
                    foundCameraCandidate = _vmbCAdapter.CameraInfoQuery(cameraId);
                    // If the found interface withing the camera info is null, the camera
                    // was found non-registered to any interface, this shouldn't be possible.
                    if (foundCameraCandidate.Interface == default)
                    {
                        // A camera with no interface usually means its interface is not cached
                        // yet. The query is retried once after refreshing.
                        RefreshInterfaces();
                        foundCameraCandidate = _vmbCAdapter.CameraInfoQuery(cameraId);
                    }
                }
                catch (VmbException<CameraError>)
                {
                    // Only CameraError falls back to the cached camera. Other exceptions propagate
                    // even when a cached camera exists.
                    if (cachedCameraCandidate != null)
                    {
                        IVmbSystem.Logger?.LogDebug($"Camera not found in VmbC but found in VmbNET cache. Camera ID: {cameraId}");
                        return cachedCameraCandidate;
                    }

                    IVmbSystem.Logger?.LogDebug($"Camera not found in VmbC and not found in VmbNET cache. Camera ID: {cameraId}");
                    // Passthrough error
                    throw;
                }

                // If the camera is not cached and still has no interface, neither branch runs and
                // the method returns null.
                if (cachedCameraCandidate == null && foundCameraCandidate.Interface != default)
                {
                    IVmbSystem.Logger?.LogDebug($"Camera found in VmbC but not found in VmbNET cache. Camera ID: {cameraId}");
                    // Camera found in VmbC but not in camera cache, possible race condition, we add it for caching.
                    // VmbC shouldn't return a camera with a null interface
                    cachedCameraCandidate = foundCameraCandidate;
                    _cameraCache.Add(cachedCameraCandidate.IdExtended, cachedCameraCandidate);
                }
                else if (cachedCameraCandidate != null)
                {
                    var oldInterface = cachedCameraCandidate.Interface;
                    cachedCameraCandidate.UpdateFrom(foundCameraCandidate);
                    // Keep the previous interface when the fresh info carries none.
                    cachedCameraCandidate.Interface ??= oldInterface;
                    IVmbSystem.Logger?.LogDebug($"Camera found in VmbC and found in VmbNET cache. Camera ID: {cameraId} ");
                }
                return cachedCameraCandidate;
            }
        }

        IReadOnlyList<ICamera> IModuleCacheProvider<ICamera>.GetAllModulesFromUpdatedCache() => GetCameras();

        IInterface IModuleCacheProvider<IInterface>.GetModuleFromMaybeUpdatedCache(string interfaceId)
        {
            using (new LockGuard(_moduleCacheLock))
            {
                // Refreshes only on a cache miss and returns null if the interface is still
                // unknown.
                var interfaceCandidate = _interfaceCache.Where(keyValuePair => keyValuePair.Value.Id == interfaceId)
                    .Select(keyValuePair => keyValuePair.Value).FirstOrDefault();
                if (interfaceCandidate == null)
                {
                    RefreshInterfaces();

                    interfaceCandidate = _interfaceCache.Where(keyValuePair => keyValuePair.Value.Id == interfaceId)
                        .Select(keyValuePair => keyValuePair.Value).FirstOrDefault();

                    IVmbSystem.Logger?.LogDebug($"Interface {(interfaceCandidate == null ? "not found" : "found")} in VmbC and not found in VmbNET cache. Interface ID: {interfaceId}");
                }
                return interfaceCandidate;
            }
        }

        IReadOnlyList<IInterface> IModuleCacheProvider<IInterface>.GetAllModulesFromUpdatedCache() => GetInterfaces();

        /// <summary>
        /// Gets the interface based on handle. This will throw an exception if the interface
        /// doesn't exist in the cache.
        /// </summary>
        /// <param name="handle">The VmbC handle.</param>
        /// <returns>The cached interface with the given handle.</returns>
        /// <exception cref="VmbNETException">Thrown when no interface with the given handle is cached.</exception>
        public IInterface GetInterface(IntPtr handle)
        {
            // Does not refresh, so handles reported after the last refresh throw.
            using (new LockGuard(_moduleCacheLock))
            {
                if (_interfaceCache.TryGetValue(handle, out var interfaceFound))
                {
                    return interfaceFound;
                }
                throw new VmbNETException(IVmbSystem.Logger, "Interface not found in cache.");
            }
        }
        
        /// <summary>
        ///  This method shuts down the VmbSystem instance, does a forced clean up of all resources and invalidates all features and modules of the API.
        /// 
        /// Note that this method is part of another setup in the background because the singleton instance. Therefore please refrain from using it and use
        /// Dispose instead to avoid undesired behaviors.
        /// 
        /// Shutdown will also be called by finalizer if not done explicitly.
        /// </summary>
        public override void Shutdown()
        {
            using (new LockGuard(_systemLock))
            {
                // Handlers are removed while the adapter is still alive, since the discovery
                // session managers were built on it.
                RemoveAllCameraListEventHandlers();
                RemoveAllInterfaceListEventHandlers();
                _vmbCAdapter.Shutdown();
                _vmbCAdapter = null;
                // With the counter at zero, the next Startup builds a new instance. _instance is
                // left set and is replaced then.
                _contextCounter = 0;
                _transportLayerCache.Clear();
                _interfaceCache.Clear();
                _cameraCache.Clear();
                // Makes later Dispose calls no-ops and keeps the finalizer from shutting down a
                // second time.
                _disposed = true;
                IVmbSystem.Logger?.LogInformation($"VmbC is shut down");
            }
        }

        /// <summary>
        /// Decrease VmbSystem singleton instance use counter by one, once it 
        /// reaches zero it calls shutdown and assets VmbSystem
        /// will be initialized again next time.
        /// </summary>
        public override void Dispose()
        {
            using (new LockGuard(_systemLock))
            {
                IVmbSystem.Logger?.LogDebug($"Disposing VmbSystem instance. Context count: {_contextCounter}");
                // The counter is not decremented after Shutdown. For example, two Startups give a
                // count of 2; the first Dispose leaves 1, and the second reaches 0 and shuts down.
                if (!_disposed && --_contextCounter == 0)
                {
                    Shutdown();
                    _instance = null;
                    GC.SuppressFinalize(this);
                }
            }
        }

        ~VmbSystem()
        {
            // Reached only if neither Shutdown nor the final Dispose ran. It takes _systemLock
            // like any other Shutdown call.
            if (!_disposed)
            {
                Shutdown();
            }
        }
    }
}
