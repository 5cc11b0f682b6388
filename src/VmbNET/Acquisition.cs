namespace VmbNET;

/// <inheritdoc cref="IAcquisition"/>
internal class Acquisition : IAcquisition
{
    private readonly OpenCamera _openCamera;
    private IStreamCapture? _streamCapture;

    /// <summary>
    /// Prepares the capture on <paramref name="stream"/> and starts the acquisition of the camera.
    /// </summary>
    public Acquisition(OpenCamera openCamera, IStream stream, ICapturingModule.AllocationModeValue allocationMode, uint bufferCount)
    {
        _openCamera = openCamera;
        _streamCapture = stream.PrepareCapture(allocationMode, bufferCount);
        // If starting acquisition throws, the capture prepared just above is disposed before
        // rethrowing, so a failed constructor leaves no capture open.
        try
        {
            _openCamera.Features.AcquisitionStart();
        }
        catch
        {
            _streamCapture?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stops the acquisition of the camera and ends the capture.
    /// </summary>
    public void Stop()
    {
        // A second Stop or Dispose does nothing, because the first call clears _streamCapture
        // after stopping.
        if (_streamCapture is null)
        {
            return;
        }

        _openCamera.Features.AcquisitionStop();
        _streamCapture.Dispose();
        _streamCapture = null;
    }

    public void Dispose() => Stop();
}
