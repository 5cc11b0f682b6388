/*
 * Holds a camera's listed details and shares one open session among all of its opens. Open takes
 * the lock and opens the camera through the adapter only when no open is outstanding, building the
 * OpenCamera from the handle that comes back. It then counts the open. UpdateFrom refreshes the
 * details from another Camera, and RemoveOpenCamera clears the shared session.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace VmbNET;

/// <inheritdoc cref="ICamera"/>
internal class Camera : ICamera
{
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly ILogger? _logger;
    private OpenCamera? _openCamera;

    public Camera(IVmbCAdapter vmbCAdapter, ILogger? logger)
    {
        _vmbCAdapter = vmbCAdapter;
        _logger = logger;
    }

    public string Id { get; set; } = null!;

    public string IdExtended { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string ModelName { get; set; } = null!;

    public string Serial { get; set; } = null!;

    public IList<ICameraInfo.AccessModeValue> AccessModes { get; set; } = null!;

    public IInterface Interface { get; set; } = null!;

    /// <summary>
    /// Gives null when Interface is unset, despite the null-forgiving operator.
    /// </summary>
    public ITransportLayer TransportLayer => Interface?.TransportLayer!;

    /// <summary>
    /// Guards the opening and closing of this camera.
    /// </summary>
    public object OpenCameraLock { get; } = new();

    /// <summary>
    /// Number of opens of this camera not yet disposed; they share one <see cref="OpenCamera"/>.
    /// </summary>
    public int OpenCameraContextCounter { get; set; }

    /// <inheritdoc/>
    public IOpenCamera Open() => Open(ICameraInfo.AccessModeValue.Full);

    /// <inheritdoc/>
    public IOpenCamera Open(ICameraInfo.AccessModeValue accessMode)
    {
        using (new LockGuard(OpenCameraLock))
        {
            // Only the first open chooses the access mode: a later Open with another mode returns
            // the session opened with the first one.
            if (OpenCameraContextCounter == 0)
            {
                // IdExtended falls back to Id when it is unset.
                _openCamera = _vmbCAdapter.CameraInfoQueryByHandle(_vmbCAdapter.CameraOpen(IdExtended ?? Id, accessMode), this);
                _logger?.LogInformation($"Opened camera. Camera ID: {IdExtended ?? Id}, access mode: {accessMode}");
            }
            OpenCameraContextCounter++;
            return _openCamera!;
        }
    }

    /// <summary>
    /// Drops the <see cref="OpenCamera"/> once it is closed.
    /// </summary>
    public void RemoveOpenCamera() => _openCamera = null;

    public void UpdateFrom(Camera camera)
    {
        Id = camera.Id;
        IdExtended = camera.IdExtended;
        Name = camera.Name;
        ModelName = camera.ModelName;
        Serial = camera.Serial;
        // The list reference is shared, not copied.
        AccessModes = camera.AccessModes;
        Interface = camera.Interface;
    }
}
