/*
 * Wraps an opened camera handle: camera details come from the underlying Camera, while memory
 * access, settings files and the lazily built feature dictionary go through the adapter using
 * Handle. Streams are tracked per handle with a lock and an open-count, and only index 0, the
 * default stream, is opened at construction. The capture, acquisition and event members all work
 * on that default stream. Dispose lowers a counter kept on the Camera under the Camera's lock and
 * calls Close only when it reaches zero; Close shuts the default stream and the handle and
 * detaches this instance from the Camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace VmbNET;

internal class OpenCamera : IOpenCamera
{
    /// <summary>
    /// Built on first access to Features and thread-safe (the true argument). The factory lambda
    /// reads Handle only when it runs, so it sees the value set by the object initializer after the
    /// constructor.
    /// </summary>
    private readonly Lazy<DynamicFeatureDictionary> _features;
    private readonly Camera _camera;
    private readonly IVmbCAdapter _vmbCAdapter;
    /// <summary>
    /// Stream instances currently open, keyed by stream handle; a Stream removes its own entry
    /// through RemoveOpenStream.
    /// </summary>
    private readonly Dictionary<nint, Stream> _openStreamMap;
    /// <summary>
    /// Set by Close, so that neither Dispose nor the finalizer closes the camera a second time.
    /// </summary>
    private bool _disposed;
    private ILogger? _logger;

    public OpenCamera(
        Camera camera,
        IVmbCAdapter vmbCAdapter,
        List<nint> streamHandles,
        ILogger? logger)
    {
        _camera = camera;
        _vmbCAdapter = vmbCAdapter;
        _logger = logger;
        _features = new Lazy<DynamicFeatureDictionary>(() => new DynamicFeatureDictionary(
            new LazyFeatureDictionary(Handle, _vmbCAdapter, _logger), _logger), true);
        _openStreamMap = new Dictionary<nint, Stream>();
        StreamHandles = streamHandles;

        // Create the default stream
        if (StreamHandles.Count > 0)
        {
            // The lock and counter maps are only created when the device has streams; with zero
            // streams they stay unset and InternalOpenStream throws before reading them.
            OpenStreamLockMap = StreamHandles
                .Select(streamHandle => new KeyValuePair<nint, object>(streamHandle, new object()))
                .ToDictionary(e => e.Key, e => e.Value);
            OpenStreamContextCounterMap = StreamHandles
                .Select(streamHandle => new KeyValuePair<nint, int>(streamHandle, 0))
                .ToDictionary(e => e.Key, e => e.Value);
            nint streamHandle = StreamHandles[0];
            // The default stream starts with a count of 1 and is built directly with its handle,
            // not through the adapter's StreamOpen.
            OpenStreamContextCounterMap[streamHandle]++;
            _openStreamMap[streamHandle] = new Stream(_vmbCAdapter, this, _logger) { Handle = streamHandle };
        }
    }

    ~OpenCamera()
    {
        // Runs only if neither Close nor a final Dispose has marked the instance disposed.
        if (!_disposed) Close();
    }

    #region ICameraInfo implementation

    public string Id => _camera.Id;
    public string? IdExtended => _camera.IdExtended;

    public string? Name => _camera.Name;
    public string? ModelName => _camera.ModelName;
    public string Serial => _camera.Serial;

    public IList<ICameraInfo.AccessModeValue> AccessModes => _camera.AccessModes;

    public ITransportLayer TransportLayer => _camera.TransportLayer;

    public IInterface Interface => _camera.Interface;

    #endregion

    #region IMemoryReadWriteContainer implementation

    public List<byte> ReadMemory(ulong address, uint byteCount) =>
        _vmbCAdapter.MemoryRead(Handle, address, byteCount);

    public uint WriteMemory(ulong address, IReadOnlyList<byte> bytes) =>
        _vmbCAdapter.MemoryWrite(Handle, address, bytes);

    #endregion

    #region IFeatureContainer implementation

    public dynamic Features => _features.Value;

    #endregion

    #region IPersistableFeatureContainer implementation

    public void LoadSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings) =>
        _vmbCAdapter.SettingsLoad(Handle, xmlFilePath, featurePersistSettings);

    public void LoadSettings(string xmlFilePath) => LoadSettings(xmlFilePath, new FeaturePersistSettings());

    public void SaveSettings(string xmlFilePath, FeaturePersistSettings featurePersistSettings) =>
        _vmbCAdapter.SettingsSave(Handle, xmlFilePath, featurePersistSettings);

    public void SaveSettings(string xmlFilePath) => SaveSettings(xmlFilePath, new FeaturePersistSettings());

    #endregion

    /// <summary>
    /// Camera handle passed to every adapter call; set through the object initializer.
    /// </summary>
    public nint Handle { get; init; }

    /// <summary>
    /// I/O streams of this camera. The index of the list corresponds to the index of the streams on the target system.
    /// </summary>
    public IReadOnlyList<nint> StreamHandles { get; init; }

    /// <summary>
    /// Feature set that controls buffer handling and access to camera registers in register space.
    /// </summary>
    public ILocalDevice LocalDevice { get; init; }

    public uint StreamCount => (uint)StreamHandles.Count;

    /// <summary>
    /// Opens an I/O stream of this camera. Possibly not in exclusive access mode.
    /// </summary>
    public IStream OpenStream(uint index) => InternalOpenStream(index);

    /// <summary>
    /// Every call raises the handle's counter, including those made by the default-stream members
    /// below. The adapter opens the stream only on the 0 to 1 step: a first call for index 1 moves
    /// 0 to 1, calls StreamOpen and caches the result; a second call moves 1 to 2 and returns the
    /// cached instance.
    /// </summary>
    private Stream InternalOpenStream(uint index)
    {
        if (StreamHandles.Count == 0)
            throw new VmbNETException(_logger, "The device has no streams.");

        // Only the empty case is checked; an index at or past StreamCount fails at the list
        // indexer.
        nint streamHandle = StreamHandles[(int)index];

        // Per-handle lock, so two threads opening the same stream cannot both see the count reach
        // 1 and both call StreamOpen.
        using (new LockGuard(OpenStreamLockMap[streamHandle]))
        {
            OpenStreamContextCounterMap[streamHandle]++;
            if (OpenStreamContextCounterMap[streamHandle] == 1)
            {
                _openStreamMap.Add(streamHandle, _vmbCAdapter.StreamOpen(streamHandle, this));
                _logger?.LogInformation(
                    $"Opened stream. Index: {index}, handle: {streamHandle}, camera ID: {IdExtended ?? Id}");
            }

            _logger?.LogDebug(
                $"Returning stream instance. Index: {index}, handle: {streamHandle}, context count: {OpenStreamContextCounterMap[streamHandle]}, camera ID: {IdExtended ?? Id}");

            return _openStreamMap[streamHandle];
        }
    }

    /// <summary>
    /// Default stream of this camera.
    /// </summary>
    public IStream Stream => OpenStream(0);

    /// <summary>
    /// One lock object per stream handle, created in the constructor.
    /// </summary>
    public Dictionary<nint, object> OpenStreamLockMap { get; init; }
    /// <summary>
    /// Open-count per stream handle; zero means the adapter has not opened that stream through this
    /// instance.
    /// </summary>
    public Dictionary<nint, int> OpenStreamContextCounterMap { get; set; }

    /// <summary>
    /// Stream alignment of the default stream.
    /// </summary>
    public uint StreamAlignment => OpenStream(0).StreamAlignment;

    /// <summary>
    /// Payload size of the default stream. This is NOT the buffer size. To get the buffer size add the
    /// stream alignment value to the payload size.
    /// </summary>
    public uint PayloadSize => OpenStream(0).PayloadSize;

    /// <inheritdoc />
    public IStreamCapture PrepareCapture(ICapturingModule.AllocationModeValue allocationMode, uint bufferCount) =>
        OpenStream(0).PrepareCapture(allocationMode, bufferCount);

    /// <inheritdoc />
    public IStreamCapture PrepareCapture() =>
        PrepareCapture(ICapturingModule.AllocationModeValue.AnnounceFrame, 5);

    /// <inheritdoc />
    public IStreamCapture PrepareCapture(IFrameBufferPool frameBufferPool) =>
        OpenStream(0).PrepareCapture(frameBufferPool);

    public void RemoveAllFrameEventHandlers() => OpenStream(0).RemoveAllFrameEventHandlers();

    /// <inheritdoc />
    public event EventHandler<FrameReceivedEventArgs> FrameReceived
    {
        add => OpenStream(0).FrameReceived += value;
        remove => OpenStream(0).FrameReceived -= value;
    }

    /// <summary>
    /// Method which will be called by <see cref="Stream"/> to remove itself from the internal open
    /// stream dictionary once it is about to close.
    /// </summary>
    /// <param name="streamHandle">The handle of the stream to be removed.</param>
    public void RemoveOpenStream(nint streamHandle) => _openStreamMap.Remove(streamHandle);

    /// <inheritdoc />
    public IFrame AcquireSingleImage(
        ICapturingModule.AllocationModeValue allocationMode, TimeSpan timeout)
    {
        _logger?.LogDebug(
            $"Acquiring single image. Allocation mode {allocationMode}, camera ID: {IdExtended ?? Id}");

        // The buffer count is the largest of 1, 1 and the stream's StreamAnnounceBufferMinimum, so
        // a minimum of 3 gives 3 buffers.
        const uint acquisitionBufferCountMinimum = 1;
        uint acquisitionBufferCountMaximum = 1;
        try
        {
            // The dynamic feature value is read as long and then cast to uint.
            acquisitionBufferCountMaximum = Math.Max(
                (uint)Math.Max(
                    (long)OpenStream(0).Features.StreamAnnounceBufferMinimum,
                    acquisitionBufferCountMaximum),
                acquisitionBufferCountMinimum);
        }
        catch (Exception ex)
        {
            // If the feature cannot be read, the count stays at 1.
            _logger?.LogDebug(
                $"Caught exception \"{ex.Message}\" while getting feature StreamAnnounceBufferMinimum, using {acquisitionBufferCountMaximum} buffers");
        }

        // AnnounceFrame uses a single-use pool sized from PayloadSize and StreamAlignment;
        // AllocAndAnnounceFrame leaves allocation to the stream; any other value gives no capture,
        // so the wait below is skipped and null is returned.
        IStreamCapture? streamCapture = allocationMode switch
        {
            ICapturingModule.AllocationModeValue.AnnounceFrame =>
                InternalOpenStream(0).InternalPrepareCapture(
                    new SingleUseFrameBufferPool(
                        acquisitionBufferCountMaximum,
                        PayloadSize,
                        StreamAlignment,
                        _logger),
                    false),
            ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame =>
                InternalOpenStream(0).InternalPrepareCapture(acquisitionBufferCountMaximum, false),
            _ =>
                null
        };

        // Acquisition is stopped in an inner finally and the capture disposed in the outer one, so
        // buffers are released only after acquisition has stopped, even when the wait throws.
        try
        {
            Features.AcquisitionStart();
            try
            {
                return streamCapture?.WaitForFrame(timeout);
            }
            finally
            {
                Features.AcquisitionStop();
            }
        }
        finally
        {
            streamCapture?.Dispose();
        }
    }

    /// <inheritdoc />
    public IFrameList AcquireMultipleImages(
        uint frameCount, ICapturingModule.AllocationModeValue allocationMode, TimeSpan timeout)
    {
        _logger?.LogDebug(
            $"Acquiring multiple images. Frame count: ({frameCount}), allocation mode {allocationMode}, camera ID: {IdExtended ?? Id}");

        // The buffer count is at least frameCount and at least StreamAnnounceBufferMinimum:
        // frameCount 2 with a minimum of 4 gives 4 buffers, with a minimum of 1 gives 2.
        uint acquisitionBufferCount = frameCount;
        try
        {
            acquisitionBufferCount = Math.Max(
                (uint)Math.Max(
                    (long)OpenStream(0).Features.StreamAnnounceBufferMinimum,
                    acquisitionBufferCount),
                frameCount);
        }
        catch (Exception ex)
        {
            // When the feature read fails, one buffer per requested frame is used.
            _logger?.LogDebug(
                $"Caught exception \"{ex.Message}\" while getting feature StreamAnnounceBufferMinimum, using {acquisitionBufferCount} buffers");
        }

        IStreamCapture? streamCapture = allocationMode switch
        {
            ICapturingModule.AllocationModeValue.AnnounceFrame =>
                InternalOpenStream(0).InternalPrepareCapture(
                    new SingleUseFrameBufferPool(
                        acquisitionBufferCount,
                        PayloadSize,
                        StreamAlignment,
                        _logger),
                    false),
            ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame =>
                InternalOpenStream(0).InternalPrepareCapture(acquisitionBufferCount, false),
            _ =>
                null
        };

        try
        {
            Features.AcquisitionStart();
            var frames = new List<IFrame>();
            try
            {
                // Frames are awaited one after another, each with the full timeout; with no
                // capture the list is filled with nulls.
                for (uint i = 0; i < frameCount; i++)
                    frames.Add(streamCapture?.WaitForFrame(timeout));
            }
            finally
            {
                Features.AcquisitionStop();
            }
            // Built only after acquisition has stopped; an exception from a wait skips it and
            // nothing is returned.
            return new FrameList(frames);
        }
        finally
        {
            streamCapture?.Dispose();
        }
    }

    /// <summary>
    /// Captures a single image using the default <see cref="ICapturingModule.AllocationModeValue"/> value.
    /// </summary>
    /// <exception cref="VmbNETException"></exception>
    public IFrame AcquireSingleImage(TimeSpan timeout) =>
        AcquireSingleImage(ICapturingModule.AllocationModeValue.AnnounceFrame, timeout);

    /// <summary>
    /// Captures multiple images using the specified frame count and the default
    /// <see cref="ICapturingModule.AllocationModeValue"/> value.
    /// </summary>
    /// <exception cref="VmbNETException"></exception>
    public IFrameList AcquireMultipleImages(uint frameCount, TimeSpan timeout) =>
        AcquireMultipleImages(frameCount, ICapturingModule.AllocationModeValue.AnnounceFrame, timeout);

    /// <inheritdoc />
    public IAcquisition StartFrameAcquisition(
        ICapturingModule.AllocationModeValue allocationMode, uint bufferCount) =>
        new Acquisition(this, OpenStream(0), allocationMode, bufferCount);

    /// <summary>
    /// Starts a frame acquisition using the default <see cref="ICapturingModule.AllocationModeValue"/> and
    /// number of frame buffers.
    /// </summary>
    public IAcquisition StartFrameAcquisition() =>
        StartFrameAcquisition(ICapturingModule.AllocationModeValue.AnnounceFrame, 5);

    #region IDisposable implementation

    /// <summary>
    /// Closes the camera and disposes unmanaged resources of this instance. This method should be used only if
    /// one does not have full control over the life cycle of the <see cref="OpenCamera"/> instance.
    /// </summary>
    public void Close()
    {
        // Runs whatever the shared counter is, under the same Camera lock that Dispose takes.
        using (new LockGuard(_camera.OpenCameraLock))
        {
            if (StreamCount > 0)
            {
                // Handlers are removed before the default stream is disposed, so none are left
                // attached to it.
                RemoveAllFrameEventHandlers();
                OpenStream(0).Dispose();
            }
            _vmbCAdapter.CameraClose(Handle);
            // Reset to zero so that Dispose calls from other holders of this instance do not close
            // it again.
            _camera.OpenCameraContextCounter = 0;
            _camera.RemoveOpenCamera();
            _disposed = true;

            _logger?.LogDebug("Camera closed. Camera ID: " + (IdExtended ?? Id));
        }
    }

    public void Dispose()
    {
        using (new LockGuard(_camera.OpenCameraLock))
        {
            // The logged count is the value before this call lowers it.
            _logger?.LogDebug(
                $"Disposing OpenCamera instance with context count: {_camera.OpenCameraContextCounter}, camera ID: {IdExtended ?? Id}");

            // Only the holder that brings the counter to zero closes the camera: with a count of
            // 2, the first Dispose leaves 1 and the second reaches 0 and closes. Once disposed, no
            // decrement happens.
            if (!_disposed && --_camera.OpenCameraContextCounter == 0)
            {
                Close();
                // Suppressed only on this path; after a direct Close the finalizer still runs but
                // finds the instance disposed.
                GC.SuppressFinalize(this);
            }
        }
    }

    #endregion
}
