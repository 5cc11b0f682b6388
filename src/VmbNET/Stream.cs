using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using static VmbNET.IFeature;
using static VmbNET.IVmbCAdapter;

namespace VmbNET {

  /// <summary>
  /// Concrete implementation class for interface type "IStream".
  /// </summary>
  internal class Stream: IStream {

    /// <summary>
    /// Read by StreamAlignment; a missing or unreadable feature falls back to alignment 1.
    /// </summary>
    private static readonly string StreamBufferAlignmentFeatureName = "StreamBufferAlignment";

    /// <summary>
    /// Lazily initialized.
    /// </summary>
    private readonly System.Lazy<FrameReceivedEventSessionManager> _frameReceivedEventSessionManager;

    /// <summary>
    /// Lazily initialized.
    /// </summary>
    private readonly System.Lazy<EventProxy<FrameReceivedEventArgs>> _frameReceivedEventProxy;

    /// <summary>
    /// Internal reference to the open camera this instance belongs to.
    /// </summary>
    private readonly OpenCamera _openCamera;

    /// <summary>
    /// Internal reference camera capture instance once it gets used.
    /// </summary>
    private StreamCapture? _streamCapture;

    /// <summary>
    /// Internal lock for increment or decrement references to the
    ///   "StreamCapture _streamCapture" object. They may only be incremented
    ///   or decremented by the "StreamCapture" destructor, or when a
    ///   stream capture is re-prepared by calling the "PrepareCapture" method.
    /// </summary>
    public object StreamCaptureLock { get; } = new object();

    /// <summary>
    /// Reference to the underlying vmb C API object.
    /// </summary>
    private readonly IVmbCAdapter _vmbCAdapter;

    /// <summary>
    /// Lazily initialized. This is the cached property of "Features".
    /// </summary>
    private readonly System.Lazy<DynamicFeatureDictionary> _features;

    private bool _disposed;
    private readonly ILogger? _logger;

    /// <summary>
    /// Internal stream instance constructor.
    /// </summary>
    /// <param name="vmbCAdapter">
    /// Instance of interface "IVmbCAdapter".
    /// </param>
    /// <param name="openCamera">
    /// An instance of "OpenCamera" class.
    /// </param>
    /// <param name="logger">
    /// Optional logger instance to use, null is no logging.
    /// </param>
    public Stream(IVmbCAdapter vmbCAdapter, OpenCamera openCamera, ILogger? logger) {
      _vmbCAdapter = vmbCAdapter;
      _openCamera = openCamera;
      _logger = logger;
      // The lambda reads Handle when Features is first used, which is after the init accessor has
      // set it; reading it inside the constructor would see IntPtr.Zero.
      _features = new System.Lazy<DynamicFeatureDictionary>(() => new DynamicFeatureDictionary(new LazyFeatureDictionary(Handle, _vmbCAdapter, _logger), _logger));
      _frameReceivedEventSessionManager = new System.Lazy<FrameReceivedEventSessionManager>(() => new FrameReceivedEventSessionManager(this, _logger));
      // Creating the proxy also creates the session manager it wraps.
      _frameReceivedEventProxy = new System.Lazy<EventProxy<FrameReceivedEventArgs>>(() => new EventProxy<FrameReceivedEventArgs>(_frameReceivedEventSessionManager.Value, _logger));
    }

    /// <summary>
    /// Registers the event handler delegate with an API method when received a new frame.
    /// </summary>
    /// <remarks>
    /// To activate callbacks, please also set the "AcquisitionMode" feature
    ///   to "Continuous"; otherwise, no callback will ever be called.
    /// </remarks>
    /// <param name="handler">
    /// A delegate of type "EventHandler&lt;FrameReceivedEventArgs&gt;" that
    ///   references the callback function; or, use "null" to unregister a
    ///   current callback.
    /// </param>
    public event System.EventHandler<FrameReceivedEventArgs> FrameReceived {
      add {
        // Only the operator's effect on the proxy matters; the returned value is discarded.
        _ = _frameReceivedEventProxy.Value + value;
      }
      remove {
        _ = _frameReceivedEventProxy.Value - value;
      }
    }

    /// <summary>
    /// This stream's Vimba feature list as a dynamic dictionary of its
    ///   feature objects.
    /// </summary>
    public dynamic Features => _features.Value;

    /// <summary>
    /// Loads this stream's features from the specified file path.
    /// </summary>
    /// <param name="xmlFilePath">
    /// The file from which to load Vimba features.
    /// </param>
    /// <param name="featurePersistSettings">
    /// Specifies behaviors adopted when loading or storing camera features.
    /// </param>
    public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings) {
      _vmbCAdapter.SettingsLoad(Handle, xmlFilePath, featurePersistSettings);
    }

    /// <summary>
    /// Loads this stream's features from the specified file path using default
    ///   specifed behaviors of "FeaturePersistSettings" type.
    /// </summary>
    /// <param name="xmlFilePath">
    /// The file from which to load Vimba features.
    /// </param>
    public void LoadSettings(string xmlFilePath) {
      LoadSettings(xmlFilePath, new FeaturePersistSettings());
    }

    /// <summary>
    /// Stores this stream's features to the specified file path.
    /// </summary>
    /// <param name="xmlFilePath">
    /// The file from which to load Vimba features.
    /// </param>
    /// <param name="featurePersistSettings">
    /// Specifies behaviors adopted when storing or loading camera features.
    /// </param>
    public void SaveSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings) {
      _vmbCAdapter.SettingsSave(Handle, xmlFilePath, featurePersistSettings);
    }

    /// <summary>
    /// Stores this stream's features to the specified file path using default
    ///   specifed behaviors of "FeaturePersistSettings" type.
    /// </summary>
    /// <param name="xmlFilePath">
    /// The file from which to load Vimba features.
    /// </param>
    public void SaveSettings(string xmlFilePath) {
      SaveSettings(xmlFilePath, new FeaturePersistSettings());
    }

    /// <summary>
    /// The number of references to an instance of "StreamCapture _streamCapture"
    ///   held by each preparation context created by preferably calling
    ///   "PrepareCapture" as often as needed but capture instance released
    ///   before one completes; otherwise, one or more memory leak(s) are
    ///   likely to occur.
    /// </summary>
    public int StreamCaptureContextCounter {
      get;
      set;
    } = default;

    /// <summary>
    /// Sets the reference to the "StreamCapture" instance to null such that the
    ///   associated objects gets destructed or garbage collected.
    /// </summary>
    public void RemoveStreamCapture() {
      _streamCapture = null;
    }

    /// <summary>
    /// Removes all of the stream's frame event handlers.
    /// </summary>
    public void RemoveAllFrameEventHandlers() {
      _frameReceivedEventProxy.Value.RemoveAllEventHandlers();
    }

    /// <summary>
    /// Requeues all of the stream capture instance's frames to allow data
    ///   to be sent into those queued frames' buffers.
    /// </summary>
    public void RequeueFrames() {
      _streamCapture?.RequeueFrames();
    }

    /// <summary>
    /// Sets the frame handlers.
    /// </summary>
    /// <param name="frameHandlers">
    /// The list of frame handlers or null to no longer use any frame handlers.
    /// </param>
    public void SetFrameHandlers(List<IFrameHandler> frameHandlers) {
      _frameReceivedEventSessionManager.Value.SetFrameHandlers(frameHandlers);
    }

    /// <summary>
    /// Gets the frame handlers.
    /// </summary>
    /// <returns>
    /// The frame handlers or null if no frame handlers have ever been set.
    /// </returns>
    public List<IFrameHandler>? GetFrameHandlers() {
      // Null until a capture has been prepared, or after RemoveStreamCapture.
      return _streamCapture?.FrameHandlers;
    }

    /// <summary>
    /// Prepares a <see cref="IStreamCapture"/> instance for image capture.
    /// </summary>
    /// <remarks>
    /// If one wishes to use the return instance of this method, then please
    ///   wrap it in a try/using block such that disposable internal instances
    ///   get disposed after leaving the block.
    /// </remarks>
    /// <returns>
    /// A frame buffer instance to use in capturing image data.
    /// </returns>
    public IStreamCapture? PrepareCapture(ICapturingModule.AllocationModeValue allocationMode, uint bufferCount) {
      // An unhandled allocation mode returns null without touching the context counter.
      switch(allocationMode) {
        case ICapturingModule.AllocationModeValue.AnnounceFrame:
          // PayloadSize and StreamAlignment both query the API here, so they can throw before any
          // capture context is counted.
          return InternalPrepareCapture(new SingleUseFrameBufferPool(bufferCount, PayloadSize, StreamAlignment, _logger), true);
        case ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame:
          return InternalPrepareCapture(bufferCount, true);
        default:
          return null;
      }
    }

    /// <summary>
    /// Please see the other overload.
    /// </summary>
    public IStreamCapture? PrepareCapture() {
      // Defaults to five host-allocated frame buffers.
      return PrepareCapture(ICapturingModule.AllocationModeValue.AnnounceFrame, 5);
    }

    /// <summary>
    /// Please see the other overload.
    /// </summary>
    /// <param name="frameBufferPool">
    /// The frame buffer instance to use in capturing image data.
    /// </param>
    public IStreamCapture? PrepareCapture(IFrameBufferPool frameBufferPool) {
      return InternalPrepareCapture(frameBufferPool, true);
    }

    /// <inheritdoc cref="PrepareCapture(ICapturingModule.AllocationModeValue, uint)"/>
    /// <summary>
    /// Additional details can be found in each respective parameter's
    ///   documentation.
    /// </summary>
    public IStreamCapture InternalPrepareCapture(uint bufferCount, bool reuseFrameData) {
      using(new LockGuard(StreamCaptureLock)) {
        // Only the first context creates the StreamCapture; later calls reuse it and ignore their
        // own buffer count. For example, three calls give a counter of 3, one StreamCapture, and
        // the second and third counts unused.
        if(StreamCaptureContextCounter++ == 0) {
          _streamCapture = new StreamCapture(_vmbCAdapter, _openCamera, this, bufferCount, PayloadSize, reuseFrameData, _logger);
          _logger?.LogInformation($"Prepared capture. Stream handle: {Handle}, camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
        }
        // If a frame session is already running, requeueing lets the new context receive frames.
        // This check also creates the session manager if it doesn't exist yet.
        if(_frameReceivedEventSessionManager.Value.IsSessionStarted()) {
          _streamCapture.RequeueFrames();
        }
        _logger?.LogDebug($"Returning StreamCapture instance. Context count: {StreamCaptureContextCounter}, camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
        return _streamCapture;
      }
    }

    /// <inheritdoc cref="PrepareCapture(IFrameBufferPool)"/>
    public IStreamCapture InternalPrepareCapture(IFrameBufferPool frameBufferPool, bool reuseFrameData) {
      using(new LockGuard(StreamCaptureLock)) {
        // As in the other overload, a pool passed after the first context is not used by the
        // shared StreamCapture.
        if(StreamCaptureContextCounter++ == 0) {
          _streamCapture = new StreamCapture(_vmbCAdapter, _openCamera, this, frameBufferPool, reuseFrameData, _logger);
          _logger?.LogInformation($"Prepared capture. Stream handle: {Handle}, camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
        }
        if(_frameReceivedEventSessionManager.Value.IsSessionStarted()) {
          _streamCapture.RequeueFrames();
        }
        _logger?.LogDebug($"Returning StreamCapture instance. Context count: {StreamCaptureContextCounter}, camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
        return _streamCapture;
      }
    }

    /// <summary>
    /// Closes this stream capture instance and requests to close its owning
    ///   camera.
    /// </summary>
    public void Close() {
      // The lock map must still hold this handle; the finalizer also calls Close, so it relies on
      // the same entry.
      using(new LockGuard(_openCamera.OpenStreamLockMap[Handle])) {
        RemoveAllFrameEventHandlers();
        // Forcing the count to zero closes the stream for every holder, not just the caller.
        _openCamera.OpenStreamContextCounterMap[Handle] = 0;
        _openCamera.RemoveOpenStream(Handle);
        // Set so the finalizer doesn't close the stream a second time.
        _disposed = true;
        _logger?.LogDebug($"Stream closed. Stream handle: {Handle} camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
      }
    }

    /// <summary>
    /// Decrements the stream's context count and closes the Stream once it reaches zero.
    /// </summary>
    public void Dispose() {
      using(new LockGuard(_openCamera.OpenStreamLockMap[Handle])) {
        _logger?.LogDebug($"Disposing Stream instance. Context count: {_openCamera.OpenStreamContextCounterMap[Handle]}, handle: {Handle}, camera ID: {_openCamera.IdExtended ?? _openCamera.Id}");
        // Pre-decrement means only the call that brings the count from 1 to 0 closes. For example,
        // with 2 holders the first Dispose leaves 1 and the second closes.
        if(--_openCamera.OpenStreamContextCounterMap[Handle] == 0) {
          Close();
          // Finalization is suppressed only once closed, so a stream still held by other contexts
          // keeps its finalizer.
          System.GC.SuppressFinalize(this);
        }
      }
    }

    /// <summary>
    /// Destructor/finalizer of the Stream class that will close the Stream.
    /// </summary>
    ~Stream() {
      if(!_disposed) {
        Close();
      }
    }

    /// <summary>
    /// The handle of the underlying Vmb C API object.
    /// </summary>
    public System.IntPtr Handle { get; init; }

    /// <summary>
    /// The stream capture instance's alignment for each frame.
    /// </summary>
    /// <remarks>
    /// If the "StreamBufferAlignment" feature is not-found, not available,
    ///   not implemented, or is not readable, then the default value is 1.
    /// </remarks>
    /// <exception cref="VmbException{VmbNET.IVmbCAdapter.FeatureError}">
    /// Thrown if an error that input camera ID to the VimbaC API function was
    ///   NULL. Or reading the "StreamBufferAlignment" feature gets an error.
    /// </exception>
    public uint StreamAlignment {
      get {
        try {
          // Non-readable returns 1 without reading. The cast keeps only the low 32 bits of the
          // integer value.
          if(_vmbCAdapter.FeatureAccessQuery(Handle, StreamBufferAlignmentFeatureName, FeatureAccessQueryType.IsReadable)) {
            return (uint)_vmbCAdapter.FeatureIntGet(Handle, StreamBufferAlignmentFeatureName);
          }
        } catch(VmbException<IVmbCAdapter.FeatureError> exception) when (exception.ErrorCode == VmbErrorCode.NotFound
                                                               || exception.ErrorCode == VmbErrorCode.NotAvailable
                                                               || exception.ErrorCode == VmbErrorCode.NotImplemented) {
        }
        // Reached when the feature is not readable, or is not found, not available or not
        // implemented; any other feature error propagates.
        return 1;
      }
    }

    /// <summary>
    /// The stream capture instance's payload size.
    /// </summary>
    /// <remarks>
    /// Throws if an API error occurs.
    /// </remarks>
    public uint PayloadSize => _vmbCAdapter.PayloadSizeGet(Handle);
  }
}
