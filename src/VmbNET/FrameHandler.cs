/*
 * Wraps one native frame buffer of a stream and drives it through the VmbC calls: announcing it,
 * queuing it for capture, waiting for it and reading its chunk data. Every native call returns an
 * error code that goes through ThrowExceptionOnFailure with a message table for that operation, so
 * failures surface as exceptions. For callback-based capture, RegisterCallback has to run before
 * CaptureFrameQueue or RequeueFrame, because those pass FrameCallbackPtr to the native side. Chunk
 * access uses a temporary native callback that lives only for one ChunkDataAccess call.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using VmbNET.VmbCTypes;

namespace VmbNET;

internal partial class FrameHandler : IFrameHandler, IDisposable
{
    private readonly IVmbCAdapter _vmbCAdapter;
    private readonly IOpenCamera _openCamera;
    private readonly Stream _stream;
    /// <summary>
    /// Pointer to the native frame structure that every VmbC call in this class passes;
    /// FrameAnnounce gives its size as one VmbCTypes.Frame.
    /// </summary>
    private IntPtr _vmbCFramePtr;
    private Frame? _frame;

    private Action<Frame, IOpenCamera, IStream> _frameReceiveCallback;
    /// <summary>
    /// Keeps the callback delegate reachable while native code holds FrameCallbackPtr; without it
    /// the garbage collector could collect the delegate and leave the pointer dangling.
    /// </summary>
    private GCHandle _frameCallbackHandle;
    private Action<IFeatureContainer> _chunkAccessAction;

    /// <summary>
    /// IntPtr.Zero until RegisterCallback runs and again after UnregisterCallback; the queue calls
    /// pass whatever value it holds at that moment.
    /// </summary>
    private IntPtr FrameCallbackPtr { get; set; }

    private readonly bool _isDisposeDisabled;

    private readonly ILogger _logger;

    public void RegisterCallback(Action<Frame, IOpenCamera, IStream> frameReceiveCallback)
    {
        _frameReceiveCallback = frameReceiveCallback;
        VmbFrameCallback frameCallback = FrameCallback;
        FrameCallbackPtr = Marshal.GetFunctionPointerForDelegate(frameCallback);
        _frameCallbackHandle = GCHandle.Alloc(frameCallback);
    }

    public void UnregisterCallback()
    {
        // RegisterCallback must have run first, since freeing an unallocated GCHandle throws
        // InvalidOperationException.
        _frameCallbackHandle.Free();
        FrameCallbackPtr = IntPtr.Zero;
        _frameReceiveCallback = null;
    }

    /// <summary>
    /// The three native arguments are unused: the handler passes its own Frame, camera and stream
    /// to the stored action, which may be null, then calls ReleaseIfDisposed on that frame once the
    /// action returns.
    /// </summary>
    private void FrameCallback(IntPtr cameraHandle, IntPtr streamHandle, IntPtr vmbCFrame)
    {
        _frameReceiveCallback?.Invoke(Frame, _openCamera, _stream);
        Frame.ReleaseIfDisposed();
    }

    /// <summary>
    /// Runs during ChunkDataAccess and turns exceptions into return codes for the native caller: a
    /// VmbException&lt;FeatureError&gt; returns its own code and any other exception returns
    /// UserCallbackException. ChunkDataAccess then throws with the matching message from
    /// _chunkDataAccessExceptionParameters.
    /// </summary>
    private VmbErrorCode ChunkAccessCallback(IntPtr featureAccessHandle, IntPtr userContext)
    {
        try
        {
            _chunkAccessAction(new ChunkFeatureContainer(_vmbCAdapter, featureAccessHandle, _logger));
        }
        catch (VmbException<FeatureError> e)
        {
            return e.ErrorCode;
        }
        catch (Exception)
        {
            return VmbErrorCode.UserCallbackException;
        }

        return VmbErrorCode.Success;
    }

    private void ChunkDataAccess(IntPtr chunkAccessCallbackPtr)
    {
        ThrowExceptionOnFailure<FrameError>(_chunkDataAccessExceptionParameters, _logger)(VmbC.ChunkDataAccess(_vmbCFramePtr, chunkAccessCallbackPtr, IntPtr.Zero));
    }

    public void FrameAnnounce()
    {
        ThrowExceptionOnFailure<FrameError>(_frameAnnounceAllExceptionParameters, _logger)(VmbC.FrameAnnounce(_stream.Handle, _vmbCFramePtr, (uint)Marshal.SizeOf<VmbCTypes.Frame>()));
    }

    public void CaptureFrameQueue()
    {
        ThrowExceptionOnFailure<FrameError>(_captureFrameQueueExceptionParameters, _logger)(VmbC.CaptureFrameQueue(_stream.Handle, _vmbCFramePtr, FrameCallbackPtr));
    }

    public Frame CaptureFrameWait(uint timeout)
    {
        // Passes timeout to VmbC unchanged and returns Frame only on success; a Timeout code
        // throws VmbTimeoutException because this table has a Timeout entry.
        ThrowExceptionOnFailure<FrameError>(_captureFrameWaitExceptionParameters, _logger)(VmbC.CaptureFrameWait(_stream.Handle, _vmbCFramePtr, timeout));
        return Frame;
    }

    private readonly static Dictionary<VmbErrorCode, string> _chunkDataAccessExceptionParameters = new()
    {
        [VmbErrorCode.InvalidCall] = "Attempted to access chunk data while accessing chunk data.",
        [VmbErrorCode.ApiNotStarted] = "Attempted to access chunk data but VmbC was not started.",
        [VmbErrorCode.InUse] = "Attempted to access chunk data of a frame that cannot be accessed.",
        [VmbErrorCode.NotFound] = "Attempted to access chunk data but the frame was not announced.",
        [VmbErrorCode.DeviceNotOpen] = "Attempted to access chunk data but the device is not open.",
        [VmbErrorCode.NoChunkData] = "Attempted to access chunk data but there isn't any.",
        [VmbErrorCode.ParsingChunkData] = "Attempted to access chunk data but it cannot be parsed.",
        [VmbErrorCode.UserCallbackException] = "Attempted to access chunk data but the user callback threw an exception.",
        [VmbErrorCode.FeaturesUnavailable] = "Attempted to access chunk data but the feature description for the remote device is unavailable.",
        [VmbErrorCode.Custom] = "Attempted to access chunk data but the callback returned a user-defined error code.",
        [VmbErrorCode.Other] = "Attempted to access chunk data but received an error code.",
    };

    private readonly static Dictionary<VmbErrorCode, string> _frameAnnounceAllExceptionParameters = new()
    {
        [VmbErrorCode.InvalidCall] = "Attempted to announce a frame while accessing chunk data.",
        [VmbErrorCode.ApiNotStarted] = "Attempted to announce a frame but VmbC was not started.",
        [VmbErrorCode.BadHandle] = "Attempted to announce a frame of a module that cannot be accessed.",
        [VmbErrorCode.Busy] = "Attempted to announce a frame queue during acquisition, which the transport layer does not support.",
        [VmbErrorCode.Other] = "Attempted to announce a frame but received an error code.",
    };

    private readonly static Dictionary<VmbErrorCode, string> _captureFrameQueueExceptionParameters = new()
    {
        [VmbErrorCode.InvalidCall] = "Attempted to queue a frame while accessing chunk data.",
        [VmbErrorCode.ApiNotStarted] = "Attempted to queue a frame but VmbC was not started.",
        [VmbErrorCode.BadHandle] = "Attempted to queue a frame of a module that cannot be accessed.",
        [VmbErrorCode.Other] = "Attempted to queue a frame but received an error code.",
    };

    private readonly static Dictionary<VmbErrorCode, string> _captureFrameWaitExceptionParameters = new()
    {
        [VmbErrorCode.InvalidCall] = "Attempted to wait for a frame while accessing chunk data.",
        [VmbErrorCode.ApiNotStarted] = "Attempted to wait for a frame but VmbC was not started.",
        [VmbErrorCode.BadHandle] = "Attempted to wait for a frame of a module that cannot be accessed.",
        [VmbErrorCode.Timeout] = "Attempted to wait for a frame but a timeout occured.",
        [VmbErrorCode.Other] = "Attempted to wait for a frame but received an error code.",
    };

    /// <summary>
    /// The excluded array holds a single default VmbErrorCode value, so only that code passes
    /// through without an exception.
    /// </summary>
    private static Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnFailure<TSourceError>(Dictionary<VmbErrorCode, string> exceptionParameters, ILogger logger) where TSourceError : struct
        => ThrowExceptionOnFailure<TSourceError>(exceptionParameters, new VmbErrorCode[1], logger);

    /// <summary>
    /// Returns a checker so callers write ThrowExceptionOnFailure(...)(nativeCall). Each code that
    /// is not excluded throws. With _captureFrameQueueExceptionParameters, BadHandle has its own
    /// entry and throws VmbException&lt;FrameError&gt; with that message; Busy has none, so the
    /// Other message is used while the exception still carries Busy. Timeout yields
    /// VmbTimeoutException only if the table lists Timeout; otherwise it falls to Other. A table
    /// without Other gives VmbNETException.
    /// </summary>
    private static Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnFailure<TSourceError>(Dictionary<VmbErrorCode, string> exceptionParameters, VmbErrorCode[] excludedErrorCodes, ILogger logger) where TSourceError : struct
        => error =>
        {
            if (!excludedErrorCodes.Contains(error))
                if (exceptionParameters.TryGetValue(error, out string exceptionMessage))
                {
                    if (error == VmbErrorCode.Timeout)
                        throw new VmbTimeoutException(logger, exceptionMessage, error);
                    throw new VmbException<TSourceError>(logger, exceptionMessage, error);
                }
                else
                {
                    if (exceptionParameters.TryGetValue(VmbErrorCode.Other, out string exceptionMessageOther))
                        throw new VmbException<TSourceError>(logger, exceptionMessageOther, error);
                    throw new VmbNETException(logger, $"Failure in VmbNET caused by VmbC error: {error}");
                }
            return error;
        };

    /// <summary>
    /// Handed to the chunk action; its feature dictionary is built on the first Features read, from
    /// the handle the native callback supplied.
    /// </summary>
    private class ChunkFeatureContainer : IFeatureContainer
    {
        private readonly Lazy<DynamicFeatureDictionary> _features;

        public ChunkFeatureContainer(IVmbCAdapter vmbCAdapter, IntPtr featureAccessHandle, ILogger logger)
        {
            _features = new(() => new DynamicFeatureDictionary(new LazyFeatureDictionary(featureAccessHandle, vmbCAdapter, logger), logger));
        }

        public object Features => _features.Value;
    }

    /// <summary>
    /// Same native call and error table as CaptureFrameQueue: it puts the frame back in the
    /// stream's queue with the current callback pointer.
    /// </summary>
    private void RequeueFrame()
    {
        ThrowExceptionOnFailure<FrameError>(_captureFrameQueueExceptionParameters, _logger)(VmbC.CaptureFrameQueue(_stream.Handle, _vmbCFramePtr, FrameCallbackPtr));
    }

    /// <summary>
    /// The action is stored before the native call because ChunkAccessCallback reads it during that
    /// call. The GCHandle keeps the delegate alive while native code holds its pointer, and the
    /// finally block frees it and clears the action even when ChunkDataAccess throws, so no stale
    /// action stays stored.
    /// </summary>
    private void AccessChunkData(Action<IFeatureContainer> chunkAccessAction)
    {
        _chunkAccessAction = chunkAccessAction;
        VmbChunkAccessCallback vmbChunkAccessCallback = ChunkAccessCallback;
        IntPtr pvmbChunkAccessCallback = Marshal.GetFunctionPointerForDelegate(vmbChunkAccessCallback);
        GCHandle ChunkAccessCallbackHandle = GCHandle.Alloc(vmbChunkAccessCallback);
        try
        {
            ChunkDataAccess(pvmbChunkAccessCallback);
        }
        finally
        {
            ChunkAccessCallbackHandle.Free();
            _chunkAccessAction = null;
        }
    }
}
