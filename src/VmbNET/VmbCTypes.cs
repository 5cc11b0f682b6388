/*
 * Managed mirrors of VmbC's C structs and callback signatures. Each struct has sequential layout,
 * so Marshal copies it to and from native memory field by field; field order and field widths must
 * therefore match the C declarations exactly. Enum-typed fields reuse the public VmbNET enums, so
 * the underlying type of each enum sets the width of its field. Pointer fields are kept as raw
 * IntPtr, and reading what they point to is left to the callers. The delegates are declared Cdecl
 * so that VmbC can call back into managed code through them.
 */
using System;
using System.Runtime.InteropServices;

namespace VmbNET.VmbCTypes;

/// <summary>
/// Three uint fields; IVmbSystem.VmbCVersion presents them as "major.minor.patch".
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VersionInfo
{
    public uint major;
    public uint minor;
    public uint patch;
}

[StructLayout(LayoutKind.Sequential)]
internal struct TransportLayerInfo
{
    public IntPtr id;
    public IntPtr name;
    public IntPtr modelName;
    public IntPtr vendor;
    public IntPtr version;
    public IntPtr path;
    public IntPtr handle;
    public TransportLayerType type;
}

[StructLayout(LayoutKind.Sequential)]
internal struct InterfaceInfo
{
    public IntPtr id;
    public TransportLayerType type;
    public IntPtr handle;
    public IntPtr transportLayerHandle;
    public IntPtr name;
}

[StructLayout(LayoutKind.Sequential)]
internal struct CameraInfo
{
    public IntPtr id;
    public IntPtr idExtended;
    public IntPtr name;
    public IntPtr modelName;
    public IntPtr serial;
    public IntPtr transportLayerHandle;
    public IntPtr interfaceHandle;
    public IntPtr localDeviceHandle;
    public IntPtr streamHandles;
    public uint streamCount;
    // VmbAccessMode_t is 32 bits wide; its flags fit in the low byte
    public ICameraInfo.AccessModeValue permittedAccess;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FeatureInfo
{
    public IntPtr name;
    public IntPtr category;
    public IntPtr displayName;
    public IntPtr tooltip;
    public IntPtr description;
    public IntPtr sfncNamespace;
    public IntPtr unit;
    public IntPtr representation;
    public IFeature.TypeValue featureDataType;
    public IFeature.AccessValues featureFlags;
    public uint pollingTime;
    public IFeature.VisibilityValue visibility;
    /// <summary>
    /// Marshalled as a single byte; without this, a bool field in a marshalled struct defaults to
    /// the four-byte Win32 BOOL and every later offset would shift.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool isStreamable;
    [MarshalAs(UnmanagedType.I1)]
    public bool hasSelectedFeatures;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FeatureEnumEntry
{
    public IntPtr name;
    public IntPtr displayName;
    public IntPtr tooltip;
    public IntPtr description;
    public long intValue;
    public IntPtr sfncNamespace;
    public IFeature.VisibilityValue visibility;
}

/// <summary>
/// Carries the values of the public FeaturePersistSettings class; each field takes the uint width
/// of the enum it reuses.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FeaturePersistSettings
{
    /// <summary>
    /// The fully qualified name is needed because this struct has the same name as the public
    /// class.
    /// </summary>
    public VmbNET.FeaturePersistSettings.PersistTypeValue persistType;
    public VmbNET.FeaturePersistSettings.ModulesValues modulePersistFlags;
    public uint maxIterations;
    public VmbNET.FeaturePersistSettings.LogLevelValue loggingLevel;
}

/// <summary>
/// FrameHandler writes this struct to native memory with buffer, bufferSize and context set, then
/// reads it back after VmbC has filled the rest.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Frame
{
    public IntPtr buffer;
    /// <summary>
    /// FrameHandler copies exactly this many bytes from buffer when it hands out a copied frame.
    /// </summary>
    public uint bufferSize;
    /// <summary>
    /// Stored inline as four pointers, not as a pointer to an array; FrameHandler sets it to a
    /// four-element array before calling StructureToPtr.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public IntPtr[] context;
    public IFrame.FrameStatusValue receiveStatus;
    /// <summary>
    /// FrameHandler compares this with the Id of its last copy and copies again only when the two
    /// differ.
    /// </summary>
    public ulong frameID;
    public ulong timestamp;
    /// <summary>
    /// Points into buffer; FrameHandler keeps the same offset in its copy, so buffer 0x1000 and
    /// imageData 0x1040 give the copy's image data at copy + 0x40.
    /// </summary>
    public IntPtr imageData;
    public IFrame.AvailableInfoValues receiveFlags;
    public IFrame.PixelFormatValue pixelFormat;
    public uint width;
    public uint height;
    public uint offsetX;
    public uint offsetY;
    public IFrame.PayloadTypeValue payloadType;
    /// <summary>
    /// One byte, for the same reason as the flags in FeatureInfo.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool chunkDataPresent;
}

/// <summary>
/// Callback VmbC calls when a feature was invalidated.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void VmbInvalidationCallback(IntPtr handle, IntPtr name, IntPtr context);

/// <summary>
/// Callback VmbC calls when a queued frame was filled.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void VmbFrameCallback(IntPtr cameraHandle, IntPtr streamHandle, IntPtr frame);

/// <summary>
/// Callback VmbC calls with a feature access handle to the chunk data of a frame.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate VmbErrorCode VmbChunkAccessCallback(IntPtr featureAccessHandle, IntPtr userContext);
