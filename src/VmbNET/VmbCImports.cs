/*
 * Binds the functions of the native VmbC library. Each method names its C export in EntryPoint, so
 * the C# name may differ, as FeatureList binds VmbFeaturesList. Apart from Shutdown, each returns
 * a VmbErrorCode, where Success is 0. Every sizeof parameter takes the unmanaged size of the
 * struct passed, as from Marshal.SizeOf. The class is unsafe because some queries write through
 * raw pointers to the caller's locals.
 */
using System;
using System.Runtime.InteropServices;

namespace VmbNET;

/// <summary>
/// P/Invoke declarations of the VmbC C API.
/// </summary>
internal static unsafe class VmbC
{
    /// <summary>
    /// The runtime probes platform names for this base name, such as VmbC.dll on Windows or
    /// libVmbC.so on Linux, so every import depends on it.
    /// </summary>
    private const string Library = "VmbC";

    [DllImport(Library, EntryPoint = "VmbVersionQuery")]
    public static extern VmbErrorCode VersionQuery(ref VmbCTypes.VersionInfo versionInfo, uint sizeofVersionInfo);

    /// <summary>
    /// pathConfiguration may be null; with no CharSet set, string parameters here and below marshal
    /// as ANSI, which is UTF-8 on non-Windows platforms.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbStartup")]
    public static extern VmbErrorCode Startup(string? pathConfiguration);

    /// <summary>
    /// Returns void, so there is no result to check.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbShutdown")]
    public static extern void Shutdown();

    /// <summary>
    /// The array is nullable, so a caller can pass null with listLength 0 and read only numFound,
    /// then call again with an array of that length; [In, Out] copies the filled structs back.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbCamerasList")]
    public static extern VmbErrorCode CamerasList([In, Out] VmbCTypes.CameraInfo[]? cameraInfo, uint listLength, ref uint numFound, uint sizeofCameraInfo);

    [DllImport(Library, EntryPoint = "VmbInterfacesList")]
    public static extern VmbErrorCode InterfacesList([In, Out] VmbCTypes.InterfaceInfo[]? interfaceInfo, uint listLength, ref uint numFound, uint sizeofInterfaceInfo);

    [DllImport(Library, EntryPoint = "VmbTransportLayersList")]
    public static extern VmbErrorCode TransportLayersList([In, Out] VmbCTypes.TransportLayerInfo[]? transportLayerInfo, uint listLength, ref uint numFound, uint sizeofTransportLayerInfo);

    [DllImport(Library, EntryPoint = "VmbCameraInfoQuery")]
    public static extern VmbErrorCode CameraInfoQuery(string idString, ref VmbCTypes.CameraInfo info, uint sizeofCameraInfo);

    /// <summary>
    /// Takes an opened camera's handle, where CameraInfoQuery takes an ID string.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbCameraInfoQueryByHandle")]
    public static extern VmbErrorCode CameraInfoQueryByHandle(IntPtr cameraHandle, ref VmbCTypes.CameraInfo info, uint sizeofCameraInfo);

    /// <summary>
    /// The handle comes back through cameraHandle and is meaningful only when Success is returned.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbCameraOpen")]
    public static extern VmbErrorCode CameraOpen(string idString, ICameraInfo.AccessModeValue accessMode, ref IntPtr cameraHandle);

    [DllImport(Library, EntryPoint = "VmbCameraClose")]
    public static extern VmbErrorCode CameraClose(IntPtr cameraHandle);

    /// <summary>
    /// Binds the plural VmbFeaturesList and follows the same counting pattern as CamerasList.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeaturesList")]
    public static extern VmbErrorCode FeatureList(IntPtr handle, [In, Out] VmbCTypes.FeatureInfo[]? featureInfoList, uint listLength, ref uint numFound, uint sizeofFeatureInfo);

    [DllImport(Library, EntryPoint = "VmbFeatureInfoQuery")]
    public static extern VmbErrorCode FeatureInfoQuery(IntPtr handle, string name, ref VmbCTypes.FeatureInfo featureInfo, uint sizeofFeatureInfo);

    [DllImport(Library, EntryPoint = "VmbFeatureListSelected")]
    public static extern VmbErrorCode FeatureListSelected(IntPtr handle, string name, [In, Out] VmbCTypes.FeatureInfo[]? featureInfoList, uint listLength, ref uint numFound, uint sizeofFeatureInfo);

    /// <summary>
    /// The pointers write one-byte managed bools directly. Plain bool parameters elsewhere carry
    /// MarshalAs(UnmanagedType.I1) because a plain bool parameter marshals as a four-byte Win32
    /// BOOL.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureAccessQuery")]
    public static extern VmbErrorCode FeatureAccessQuery(IntPtr handle, string name, bool* isReadable, bool* isWriteable);

    [DllImport(Library, EntryPoint = "VmbFeatureIntGet")]
    public static extern VmbErrorCode FeatureIntGet(IntPtr handle, string name, ref long value);

    [DllImport(Library, EntryPoint = "VmbFeatureIntSet")]
    public static extern VmbErrorCode FeatureIntSet(IntPtr handle, string name, long value);

    /// <summary>
    /// min and max are written through pointers, so a caller passes the addresses of two long
    /// locals, as &amp;min and &amp;max.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureIntRangeQuery")]
    public static extern VmbErrorCode FeatureIntRangeQuery(IntPtr handle, string name, long* min, long* max);

    [DllImport(Library, EntryPoint = "VmbFeatureIntIncrementQuery")]
    public static extern VmbErrorCode FeatureIntIncrementQuery(IntPtr handle, string name, ref long value);

    /// <summary>
    /// long[] is blittable, so it is pinned for the call and written entries show without [Out];
    /// buffer is nullable for a call that reads only setSize.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureIntValidValueSetQuery")]
    public static extern VmbErrorCode FeatureIntValidValueSetQuery(IntPtr handle, string name, long[]? buffer, uint bufferSize, ref uint setSize);

    [DllImport(Library, EntryPoint = "VmbFeatureFloatGet")]
    public static extern VmbErrorCode FeatureFloatGet(IntPtr handle, string name, ref double value);

    [DllImport(Library, EntryPoint = "VmbFeatureFloatSet")]
    public static extern VmbErrorCode FeatureFloatSet(IntPtr handle, string name, double value);

    [DllImport(Library, EntryPoint = "VmbFeatureFloatRangeQuery")]
    public static extern VmbErrorCode FeatureFloatRangeQuery(IntPtr handle, string name, double* min, double* max);

    [DllImport(Library, EntryPoint = "VmbFeatureFloatIncrementQuery")]
    public static extern VmbErrorCode FeatureFloatIncrementQuery(IntPtr handle, string name, [MarshalAs(UnmanagedType.I1)] ref bool hasIncrement, ref double value);

    /// <summary>
    /// value receives a pointer to a native string, which the caller converts, for example with
    /// Marshal.PtrToStringAnsi.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureEnumGet")]
    public static extern VmbErrorCode FeatureEnumGet(IntPtr handle, string name, ref IntPtr value);

    [DllImport(Library, EntryPoint = "VmbFeatureEnumSet")]
    public static extern VmbErrorCode FeatureEnumSet(IntPtr handle, string name, string value);

    [DllImport(Library, EntryPoint = "VmbFeatureEnumRangeQuery")]
    public static extern VmbErrorCode FeatureEnumRangeQuery(IntPtr handle, string name, IntPtr[]? nameArray, uint arrayLength, ref uint numFound);

    [DllImport(Library, EntryPoint = "VmbFeatureEnumIsAvailable")]
    public static extern VmbErrorCode FeatureEnumIsAvailable(IntPtr handle, string name, string value, [MarshalAs(UnmanagedType.I1)] ref bool isAvailable);

    [DllImport(Library, EntryPoint = "VmbFeatureEnumEntryGet")]
    public static extern VmbErrorCode FeatureEnumEntryGet(IntPtr handle, string featureName, string entryName, ref VmbCTypes.FeatureEnumEntry featureEnumEntry, uint sizeofFeatureEnumEntry);

    /// <summary>
    /// buffer is caller-allocated unmanaged memory of bufferSize bytes, which
    /// FeatureStringMaxLengthQuery can size.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureStringGet")]
    public static extern VmbErrorCode FeatureStringGet(IntPtr handle, string name, IntPtr buffer, uint bufferSize, ref uint sizeFilled);

    [DllImport(Library, EntryPoint = "VmbFeatureStringSet")]
    public static extern VmbErrorCode FeatureStringSet(IntPtr handle, string name, string value);

    /// <summary>
    /// The export is spelled Maxlength, and EntryPoint must match it exactly, case included.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureStringMaxlengthQuery")]
    public static extern VmbErrorCode FeatureStringMaxLengthQuery(IntPtr handle, string name, ref uint maxLength);

    [DllImport(Library, EntryPoint = "VmbFeatureBoolGet")]
    public static extern VmbErrorCode FeatureBoolGet(IntPtr handle, string name, [MarshalAs(UnmanagedType.I1)] ref bool value);

    [DllImport(Library, EntryPoint = "VmbFeatureBoolSet")]
    public static extern VmbErrorCode FeatureBoolSet(IntPtr handle, string name, [MarshalAs(UnmanagedType.I1)] bool value);

    [DllImport(Library, EntryPoint = "VmbFeatureCommandRun")]
    public static extern VmbErrorCode FeatureCommandRun(IntPtr handle, string name);

    [DllImport(Library, EntryPoint = "VmbFeatureCommandIsDone")]
    public static extern VmbErrorCode FeatureCommandIsDone(IntPtr handle, string name, [MarshalAs(UnmanagedType.I1)] ref bool isDone);

    /// <summary>
    /// buffer is pinned as a blittable array, so native writes show without [Out];
    /// FeatureRawLengthQuery gives the length to allocate.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureRawGet")]
    public static extern VmbErrorCode FeatureRawGet(IntPtr handle, string name, byte[] buffer, uint bufferSize, ref uint sizeFilled);

    [DllImport(Library, EntryPoint = "VmbFeatureRawSet")]
    public static extern VmbErrorCode FeatureRawSet(IntPtr handle, string name, byte[] buffer, uint bufferSize);

    [DllImport(Library, EntryPoint = "VmbFeatureRawLengthQuery")]
    public static extern VmbErrorCode FeatureRawLengthQuery(IntPtr handle, string name, ref uint length);

    /// <summary>
    /// callback is a native function pointer; if it comes from
    /// Marshal.GetFunctionPointerForDelegate, the delegate must stay referenced until
    /// FeatureInvalidationUnregister runs with the same pointer, or the collector may free it while
    /// VmbC still calls it.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFeatureInvalidationRegister")]
    public static extern VmbErrorCode FeatureInvalidationRegister(IntPtr handle, string name, IntPtr callback, IntPtr userContext);

    [DllImport(Library, EntryPoint = "VmbFeatureInvalidationUnregister")]
    public static extern VmbErrorCode FeatureInvalidationUnregister(IntPtr handle, string name, IntPtr callback);

    [DllImport(Library, EntryPoint = "VmbPayloadSizeGet")]
    public static extern VmbErrorCode PayloadSizeGet(IntPtr handle, ref uint payloadSize);

    /// <summary>
    /// frame is the address of an unmanaged VmbCTypes.Frame, as FrameHandler allocates with
    /// AllocHGlobal; VmbC fills that struct after this call returns, so the memory must stay
    /// allocated until FrameRevokeAll.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFrameAnnounce")]
    public static extern VmbErrorCode FrameAnnounce(IntPtr handle, IntPtr frame, uint sizeofFrame);

    /// <summary>
    /// FrameHandler.Dispose frees its frame memory and expects this revoke to have run first.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbFrameRevokeAll")]
    public static extern VmbErrorCode FrameRevokeAll(IntPtr handle);

    [DllImport(Library, EntryPoint = "VmbCaptureStart")]
    public static extern VmbErrorCode CaptureStart(IntPtr handle);

    [DllImport(Library, EntryPoint = "VmbCaptureEnd")]
    public static extern VmbErrorCode CaptureEnd(IntPtr handle);

    [DllImport(Library, EntryPoint = "VmbCaptureFrameQueue")]
    public static extern VmbErrorCode CaptureFrameQueue(IntPtr handle, IntPtr frame, IntPtr callback);

    [DllImport(Library, EntryPoint = "VmbCaptureFrameWait")]
    public static extern VmbErrorCode CaptureFrameWait(IntPtr handle, IntPtr frame, uint timeout);

    [DllImport(Library, EntryPoint = "VmbCaptureQueueFlush")]
    public static extern VmbErrorCode CaptureQueueFlush(IntPtr handle);

    [DllImport(Library, EntryPoint = "VmbChunkDataAccess")]
    public static extern VmbErrorCode ChunkDataAccess(IntPtr frame, IntPtr chunkAccessCallback, IntPtr userContext);

    /// <summary>
    /// dataBuffer is pinned as a blittable array, and the same holds for MemoryWrite.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbMemoryRead")]
    public static extern VmbErrorCode MemoryRead(IntPtr handle, ulong address, uint bufferSize, byte[] dataBuffer, ref uint sizeComplete);

    [DllImport(Library, EntryPoint = "VmbMemoryWrite")]
    public static extern VmbErrorCode MemoryWrite(IntPtr handle, ulong address, uint bufferSize, byte[] dataBuffer, ref uint sizeComplete);

    [DllImport(Library, EntryPoint = "VmbSettingsSave")]
    public static extern VmbErrorCode SettingsSave(IntPtr handle, string filePath, IntPtr settings, uint sizeofSettings);

    /// <summary>
    /// settings points to unmanaged memory of sizeofSettings bytes, as in SettingsSave.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbSettingsLoad")]
    public static extern VmbErrorCode SettingsLoad(IntPtr handle, string filePath, IntPtr settings, uint sizeofSettings);
}
