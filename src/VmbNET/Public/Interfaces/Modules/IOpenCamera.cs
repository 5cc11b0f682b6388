/*
 * An opened camera: its info and persistable features, frame capture through ICapturingModule, raw
 * memory reads and writes at 64-bit addresses, and access to its streams. It also has helpers that
 * grab one frame or several frames, or start an acquisition handle, each with a default or an
 * explicit allocation mode. Close and Dispose end its use.
 */
using System;
using System.Collections.Generic;

namespace VmbNET;

public interface IOpenCamera : ICameraInfo, IPersistableFeatureContainer, ICapturingModule, IDisposable
{
    public ILocalDevice LocalDevice { get; }
    public List<byte> ReadMemory(ulong address, uint byteCount);
    public uint WriteMemory(ulong address, IReadOnlyList<byte> bytes);

    public uint StreamCount { get; }
    public IStream OpenStream(uint index);
    public IStream Stream { get; }

    public IFrame AcquireSingleImage(ICapturingModule.AllocationModeValue allocationMode, TimeSpan timeout);
    public IFrame AcquireSingleImage(TimeSpan timeout);
    public IFrameList AcquireMultipleImages(uint frameCount, ICapturingModule.AllocationModeValue allocationMode, TimeSpan timeout);
    public IFrameList AcquireMultipleImages(uint frameCount, TimeSpan timeout);
    public IAcquisition StartFrameAcquisition(ICapturingModule.AllocationModeValue allocationMode, uint bufferCount);
    public IAcquisition StartFrameAcquisition();

    public void Close();
}
