using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace VmbNET;

/// <summary>
/// An interface for vmbc and vmbc.net wrappers. Used to encapsulate vmbc function calls to enable easier testing or other wrappers for the library.
/// </summary>
internal abstract partial class IVmbCAdapter
{
    /// <summary>
    /// Start the Vimba X API.
    /// </summary>
    /// <param name="configPaths"> List of paths that will be searched for Transport Layers and <see cref="FeaturePersistSettings"/> files on startup. </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void Startup(IEnumerable<string> configPaths = null);

    /// <summary>
    /// Shut down the Vimba X API.<br></br>
    /// This will close all open modules and deallocate and revoke all frame buffers.
    /// </summary>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void Shutdown();

    /// <summary>
    /// Gets the available cameras as a list of <see cref="Camera"/>.
    /// </summary>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IEnumerable<Camera> CameraList();

    /// <summary>
    /// Gets the available interfaces as a list of <see cref="Interface"/>.
    /// </summary>
    public abstract IEnumerable<Interface> InterfaceList();

    /// <summary>
    /// Gets the available Transport Layers as a list of <see cref="TransportLayer"/>.
    /// </summary>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IEnumerable<TransportLayer> TransportLayerList();

    /// <summary>
    /// Creates a <see cref="IFeatureInvalidationSession"/> by registering the supplied feature invalidation callback.
    /// </summary>
    /// <typeparam name="TSourceError">Error type for error messages.</typeparam>
    /// <param name="handle">Handle for module to register to.</param>
    /// <param name="featureName">Name of feature that will broadcast callback with invalidation.</param>
    /// <param name="invalidationCallback">Function pointer for the invalidation function.</param>
    /// <exception cref="VmbException{T}"/>
    public abstract IFeatureInvalidationSession CreateFeatureInvalidationSession<TSourceError>(IntPtr handle, string featureName, Action invalidationCallback) where TSourceError : struct;

    /// <summary>
    /// Gets the value of the supplied enumerator feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <returns> Current value of <paramref name="name"/> as a string. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract string FeatureEnumGet(IntPtr handle, string name);

    /// <summary>
    /// Sets the value of the supplied enumerator feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to be set.</param>
    /// <param name="value">Value to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureEnumSet(IntPtr handle, string name, string value);

    /// <summary>
    /// Gets an entry for <paramref name="value"/> for feature <paramref name="name"/> or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get entry from.</param>
    /// <param name="value">Value of entry to get.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IEnumEntry FeatureEnumEntryGet(IntPtr handle, string name, string value);

    /// <summary>
    /// Checks if an entry for <paramref name="value"/> is available under feature <paramref name="name"/>.
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get entry from.</param>
    /// <param name="value">Value of entry to check.</param>
    /// <exception cref="VmbException{TSourceError}"/>
    /// <exception cref="VmbNETException"/>
    public abstract bool FeatureEnumIsAvailable(IntPtr handle, string name, string value);

    /// <summary>
    /// Get a list of available values for feature <paramref name="name"/>.
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get values from.</param>
    /// <exception cref="VmbException{TSourceError}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IReadOnlyList<string> FeatureEnumRangeQuery(IntPtr handle, string name);

    /// <summary>
    /// Sets the value of the supplied string feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to be set.</param>
    /// <param name="value">Value to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureStringSet(IntPtr handle, string name, string value);

    /// <summary>
    /// Gets the value of the supplied string feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract string FeatureStringGet(IntPtr handle, string name);

    /// <summary>
    /// Gets the maximum length of a string feature or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get maximum length from.</param>
    /// <returns> Maximum length of <paramref name="name"/>. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract uint FeatureStringMaxLengthQuery(IntPtr handle, string name);

    /// <summary>
    /// Gets the value of the supplied integer feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <returns> Current value of <paramref name="name"/> as a long. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract long FeatureIntGet(IntPtr handle, string name);

    /// <summary>
    /// Sets the value of the supplied integer feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of the feature to be set.</param>
    /// <param name="value">Value to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureIntSet(IntPtr handle, string name, long value);

    /// <summary>
    /// Gets the range of the supplied integer feature name of type <paramref name="featureRangeQueryType"/> from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get range from.</param>
    /// <param name="featureRangeQueryType">Range type to get, <see cref="FeatureRangeQueryType"/></param>
    /// <returns> Feature range as a long. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract long FeatureIntRangeQuery(IntPtr handle, string name, FeatureRangeQueryType featureRangeQueryType);

    /// <summary>
    /// Gets the increment of the supplied integer feature name from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to increment.</param>
    /// <returns> Feature increment as a long. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract long FeatureIntIncrementQuery(IntPtr handle, string name);

    /// <summary>
    /// Gets the valid values of the supplied integer feature name from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get valid values from.</param>
    /// <param name="hasValidValues"> Whether the feature exposes valid values. If it returns false the returned list is empty. </param>
    /// <returns> List containing the feature's valid values. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IReadOnlyList<long> FeatureIntValidValueSetQuery(IntPtr handle, string name, out bool hasValidValues);

    /// <summary>
    /// Gets the value of the supplied floating point feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <returns> Current value of <paramref name="name"/> as a double. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract double FeatureFloatGet(IntPtr handle, string name);

    /// <summary>
    /// Sets the value of the supplied floating point feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to be set.</param>
    /// <param name="value">Value to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureFloatSet(IntPtr handle, string name, double value);

    /// <summary>
    /// Gets the range of the supplied floating point feature name of type <paramref name="featureRangeQueryType"/> from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get range from.</param>
    /// <param name="featureRangeQueryType">Range type to get, <see cref="FeatureRangeQueryType"/></param>
    /// <returns> Feature range as a double. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract double FeatureFloatRangeQuery(IntPtr handle, string name, FeatureRangeQueryType featureRangeQueryType);

    /// <summary>
    /// Gets the increment of the supplied floating point feature name from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to increment.</param>
    /// <param name="hasIncrement"> Whether the feature exposes an increment. If it returns false the returned double is 0. </param>
    /// <returns> Feature increment as a double. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract double FeatureFloatIncrementQuery(IntPtr handle, string name, out bool hasIncrement);

    /// <summary>
    /// Gets the value of the supplied boolean feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <returns> Current value of <paramref name="name"/> as a bool. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract bool FeatureBoolGet(IntPtr handle, string name);

    /// <summary>
    /// Sets the value of the supplied boolean feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to be set.</param>
    /// <param name="value">Value to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureBoolSet(IntPtr handle, string name, bool value);

    /// <summary>
    /// Sets the value of the supplied raw feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to be set.</param>
    /// <param name="values">Bytes to set <paramref name="name"/> to.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureRawSet(IntPtr handle, string name, IList<byte> values);

    /// <summary>
    /// Gets the value of the supplied raw feature name or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get value from.</param>
    /// <param name="maximumSize"> Maximum number of bytes to copy. </param>
    /// <returns> Current value of <paramref name="name"/> as a list of bytes. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract List<byte> FeatureRawGet(IntPtr handle, string name, uint maximumSize);

    /// <summary>
    /// Gets the length of the supplied raw feature name from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get length from.</param>
    /// <returns> Feature length. </returns>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract uint FeatureRawLengthQuery(IntPtr handle, string name);

    /// <summary>
    /// Gets available features from handle <paramref name="handle"/>  or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <exception cref="VmbException{TSourceError}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IReadOnlyList<DynamicFeature> FeatureList(IntPtr handle);

    /// <summary>
    /// Gets a <see cref="DynamicFeature"/>  or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of feature to get.</param>
    /// <exception cref="VmbException{TSourceError}"/>
    /// <exception cref="VmbNETException"/>
    public abstract DynamicFeature FeatureInfoQuery(IntPtr handle, string name);

    /// <summary>
    /// Gets extended access information of the feature from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature list.</param>
    /// <param name="name">Name of feature to check access for.</param>
    /// <param name="featureAccessQueryType"> <see cref="FeatureAccessQueryType"/> </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract bool FeatureAccessQuery(IntPtr handle, string name, FeatureAccessQueryType featureAccessQueryType);

    /// <summary>
    /// Gets selected <see cref="DynamicFeature"/> or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature list.</param>
    /// <param name="name">Name of selected feature.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IReadOnlyList<DynamicFeature> FeatureListSelected(IntPtr handle, string name);

    /// <summary>
    /// Executes the specified command feature from the specified module, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of command to execute.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FeatureCommandRun(IntPtr handle, string name);

    /// <summary>
    ///  Check whether one specified command feature from the specified module is done, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle">Handle for module containing the feature.</param>
    /// <param name="name">Name of command feature to check.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract bool FeatureCommandIsDone(IntPtr handle, string name);

    /// <summary>
    /// Opens a stream and associates it with its parent camera.
    /// </summary>
    /// <param name="handle"> Handle to a camera. </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    /// <returns> Stream module object. </returns>
    public abstract Stream StreamOpen(IntPtr handle, OpenCamera openCamera);

    /// <summary>
    /// Gets minimum required buffer size to acquire an image.
    /// </summary>
    /// <param name="streamHandle"> Handle to a stream.  </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    /// <returns> Amount of bytes required by the frame buffer. </returns>
    public abstract uint PayloadSizeGet(IntPtr streamHandle);

    /// <summary>
    /// Creates a <see cref="FrameHandler"/> object and connects it to the module handle <paramref name="handle"/> and with the frame <see cref="IntPtr"/> object <paramref name="buffer"/> and buffer size <paramref name=" bufferSize "/>.
    /// </summary>
    /// <param name="vmbCAdapter"> VmbCAdapter </param>
    /// <param name="openCamera"> Camera this frame will be associated with. </param>
    /// <param name="stream"> Stream this frame will be associated with. </param>
    /// <param name="buffer"> Pointer to the buffer where the frame object will be copied to. </param>
    /// <param name="reuseFrameData">Wether the frame should copy the frame data or keep it's initial buffer pointer.</param>
    /// <returns> <see cref="FrameHandler"/> </returns>
    public abstract IFrameHandler CreateFrameHandler(IVmbCAdapter vmbCAdapter, IOpenCamera openCamera, Stream stream, IntPtr buffer, uint bufferSize, bool reuseFrameData, ILogger logger);

    /// <summary>
    /// Revokes all frames of a stream.
    /// </summary>
    /// <param name="streamHandle"> Handle to a stream.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void FrameRevokeAll(IntPtr streamHandle);

    /// <summary>
    /// Flush the capture queue by revoking all pending frames.
    /// </summary>
    /// <param name="streamHandle"> Handle to a stream.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void CaptureQueueFlush(IntPtr streamHandle);

    /// <summary>
    /// Prepare the API for incoming frames.
    /// </summary>
    /// <param name="streamHandle"> Handle to a stream.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void CaptureStart(IntPtr streamHandle);

    /// <summary>
    /// Stop the API from being able to receive frames.
    /// </summary>
    /// <param name="streamHandle"> Handle to a stream. </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void CaptureEnd(IntPtr streamHandle);

    /// <summary>
    /// Gets <see cref="Camera"/> for the supplied id or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="id"> Id of camera that camera info should be gotten from. </param>
    /// <returns> <see cref="Camera"/> </returns>
    public abstract Camera CameraInfoQuery(string id);

    /// <summary>
    /// Gets an open camera object associated with the supplied camera object.
    /// </summary>
    /// <param name="handle"> Handle to a camera.</param>
    /// <param name="camera"> Camera to associate the open camera object with.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract OpenCamera CameraInfoQueryByHandle(IntPtr handle, Camera camera);

    /// <summary>
    /// Gets a handle to the camera associated with the supplied id.
    /// </summary>
    /// <param name="id"> Id of camera to gain handle of.</param>
    /// <param name="accessMode"> Camera access mode, <see cref="ICameraInfo.AccessModeValue"/>. </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract IntPtr CameraOpen(string id, ICameraInfo.AccessModeValue accessMode);

    /// <summary>
    /// Closes the specified camera.
    /// </summary>
    /// <param name="handle"> Handle of camera to close.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void CameraClose(IntPtr handle);

    /// <summary>
    /// Reads <paramref name="byteCount"/> byte(s) of memory.
    /// </summary>
    /// <param name="handle"> Handle to camera for reading. </param>
    /// <param name="address"> Address to read from. </param>
    /// <param name="byteCount"> Number of bytes to read. </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract List<byte> MemoryRead(IntPtr handle, ulong address, uint byteCount);

    /// <summary>
    /// Writes <paramref name="bytes"/>.Count byte(s) to memory.
    /// </summary>
    /// <param name="handle"> Handle to camera for writing.</param>
    /// <param name="address"> Address to write to.</param>
    /// <param name="bytes"> Bytes to write.</param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract uint MemoryWrite(IntPtr handle, ulong address, IReadOnlyList<byte> bytes);

    /// <summary>
    /// Load persistable features from <paramref name="xmlFilePath"/> to <paramref name="handle"/>, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle"> Handle to camera to apply settings to.</param>
    /// <param name="xmlFilePath"> Path to load settings from.</param>
    /// <param name="featurePersistSettings"> <see cref="FeaturePersistSettings"/> </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void SettingsLoad(IntPtr handle, string xmlFilePath, FeaturePersistSettings featurePersistSettings);

    /// <summary>
    /// Persist features from <paramref name="handle"/> in xml format to <paramref name="xmlFilePath"/>, or throws a <see cref="VmbException{T}"/> if not possible.<br></br>
    /// </summary>
    /// <param name="handle"> Handle to camera to save settings from.&gt;</param>
    /// <param name="xmlFilePath"> Path to save settings to. </param>
    /// <param name="featurePersistSettings"> <see cref="FeaturePersistSettings"/> </param>
    /// <exception cref="VmbException{T}"/>
    /// <exception cref="VmbNETException"/>
    public abstract void SettingsSave(IntPtr handle, string xmlFilePath, FeaturePersistSettings featurePersistSettings);

    /// <summary>
    /// Selects which access flag FeatureAccessQuery reports for a feature.
    /// </summary>
    public enum FeatureAccessQueryType : byte
    {
        /// <summary>
        /// Asks whether the feature's value can currently be read.
        /// </summary>
        IsReadable,
        /// <summary>
        /// Asks whether the feature's value can currently be written.
        /// </summary>
        IsWriteable,
    }

    /// <summary>
    /// Selects which bound FeatureIntRangeQuery and FeatureFloatRangeQuery return. Each call
    /// returns one bound, so reading a full range takes two calls.
    /// </summary>
    public enum FeatureRangeQueryType : byte
    {
        /// <summary>
        /// Requests the lower bound of the feature's range.
        /// </summary>
        Minimum,
        /// <summary>
        /// Requests the upper bound of the feature's range.
        /// </summary>
        Maximum,
    }
}
