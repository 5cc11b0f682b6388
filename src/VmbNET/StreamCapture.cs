/*
 * Runs frame acquisition on a stream by creating one frame handler per buffer and then building a
 * chain of nested disposable stages: announce frames, start capture, queue frames. Each stage is
 * built by the stage before it and torn down in reverse order. WaitForFrame queues the frames on
 * its first call and then waits on the handlers in round-robin order. Several instances can share
 * one stream: Dispose decrements the stream's context counter under the stream's lock, and only
 * the call that brings the counter to zero runs the teardown. The finalizers run the same teardown
 * if Dispose never did.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VmbNET
{

    internal class StreamCapture : IStreamCapture
    {
        private readonly Stream _stream;
        private readonly IFrameBufferPool? _frameBufferPool;
        /// <summary>
        /// Number of handlers, used as the modulus that wraps _frameIndex.
        /// </summary>
        private readonly uint _bufferCount;
        /// <summary>
        /// Index of the handler whose frame WaitForFrame returns next; it cycles from 0 to
        /// _bufferCount - 1.
        /// </summary>
        private uint _frameIndex;
        /// <summary>
        /// Root of the preparer chain; TearDown disposes it and sets it to null.
        /// </summary>
        private CapturingFromAnnounceFramesPreparer? _capturingFromAnnounceFramesPreparer;
        /// <summary>
        /// Serializes WaitForFrame so that two callers never wait on the same handler index or
        /// advance the index at the same time.
        /// </summary>
        private readonly object _waitForFrameLocker = new();
        private readonly List<IFrameHandler> _frameHandlers;
        /// <summary>
        /// Frames are queued lazily: this stays false until RequeueFrames succeeds.
        /// </summary>
        private bool _areFramesQueued;
        /// <summary>
        /// Set by TearDown so that later Dispose calls and the finalizer do not tear down again.
        /// </summary>
        private bool _disposed;
        private readonly ILogger? _logger;

        /// <summary>
        /// Takes one handler per pool entry, each built on that entry's pointer and size, so
        /// _bufferCount equals the pool count. This instance disposes the pool in TearDown.
        /// </summary>
        public StreamCapture(IVmbCAdapter vmbCAdapter, OpenCamera openCamera, Stream stream, IFrameBufferPool frameBufferPool, bool reuseFrameData, ILogger logger)
        {
            _stream = stream;
            _logger = logger;
            _frameBufferPool = frameBufferPool;
            _bufferCount = (uint)frameBufferPool.Count;
            _frameIndex = 0;
            _frameHandlers = new List<IFrameHandler>();
            frameBufferPool.ToList().ForEach(bufferInfo => _frameHandlers.Add(vmbCAdapter.CreateFrameHandler(vmbCAdapter, openCamera, _stream, bufferInfo.Pointer, bufferInfo.Size, reuseFrameData, _logger)));
            // The preparer chain keeps this same list instance, so announcing, queueing and
            // clearing all act on the handlers created here.
            _stream.SetFrameHandlers(_frameHandlers);

            try
            {
                // Announcing the frames and starting capture both happen inside this constructor.
                // If either throws, Dispose cleans up through the stream's counter, and the
                // exception is then rethrown.
                _capturingFromAnnounceFramesPreparer = new CapturingFromAnnounceFramesPreparer(vmbCAdapter, _frameHandlers, _stream.Handle, _logger);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates bufferCount handlers, each given IntPtr.Zero as its pointer and bufferSize as
        /// its size. For example, bufferCount 3 gives handlers 0, 1 and 2. No pool is involved, so
        /// _frameBufferPool stays null and TearDown skips it.
        /// </summary>
        public StreamCapture(IVmbCAdapter vmbCAdapter, OpenCamera openCamera, Stream stream, uint bufferCount, uint bufferSize, bool reuseFrameData, ILogger logger)
        {
            _stream = stream;
            _logger = logger;
            _bufferCount = bufferCount;
            _frameIndex = 0;
            _frameHandlers = new List<IFrameHandler>();
            _frameHandlers.AddRange(Enumerable.Range(0, (int)bufferCount).Select(_ =>
            {
                return vmbCAdapter.CreateFrameHandler(vmbCAdapter, openCamera, _stream, IntPtr.Zero, bufferSize, reuseFrameData, _logger);
            }));

            _logger?.LogDebug($"Frame handlers created. Stream handle: {_stream.Handle}");

            _stream.SetFrameHandlers(_frameHandlers);

            try
            {
                _capturingFromAnnounceFramesPreparer = new CapturingFromAnnounceFramesPreparer(vmbCAdapter, _frameHandlers, _stream.Handle, _logger);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public List<IFrameHandler> FrameHandlers => _frameHandlers;

        /// <summary>
        /// Builds a new queue stage, which queues every handler again. The flag is set only if
        /// queueing did not throw.
        /// </summary>
        public void RequeueFrames()
        {
            _capturingFromAnnounceFramesPreparer!.RequeueFrames();
            _areFramesQueued = true;
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for the next captured frame and returns it.
        /// </summary>
        /// <param name="timeout">Maximum time to wait for the frame.</param>
        /// <returns>Frame instance.</returns>
        public IFrame WaitForFrame(TimeSpan timeout)
        {
            // The lock is held for the whole wait, so a second caller blocks until the first
            // caller's frame arrives or times out.
            using var locker = new LockGuard(_waitForFrameLocker);
            if (!_areFramesQueued)
            {
                RequeueFrames();
            }

            // The timeout is rounded to whole milliseconds with Math.Round's default banker's
            // rounding: 1.6 ms becomes 2, and 2.5 ms becomes 2.
            var frame = _frameHandlers[(int)_frameIndex].CaptureFrameWait((uint)Math.Round(timeout.TotalMilliseconds));

            _logger?.LogDebug($"Returning frame. Frame index: {_frameIndex}");

            // With _bufferCount 3, successive calls read handlers 0, 1, 2, 0 and so on.
            _frameIndex = (_frameIndex + 1) % _bufferCount;

            return frame.PrepareForDispose(true);
        }

        /// <summary>
        /// Unwinds in this order: flush the queue, end capture, revoke the frames, dispose the
        /// handlers, dispose the pool, reset the counter and detach from the stream. Handlers are
        /// disposed only after the adapter has revoked their frames.
        /// </summary>
        public void TearDown()
        {
            // Dispose calls this method while it already holds the same lock.
            using (new LockGuard(_stream.StreamCaptureLock))
            {
                _capturingFromAnnounceFramesPreparer?.Dispose();
                _capturingFromAnnounceFramesPreparer = null;

                _frameHandlers.ForEach(frameHandler => frameHandler.Dispose());
                _frameHandlers.Clear();

                _logger?.LogDebug($"Frame handlers disposed. Stream handle: {_stream.Handle}");

                _frameBufferPool?.Dispose();
                // Reset explicitly because the finalizer path reaches this point without
                // decrementing the counter.
                _stream.StreamCaptureContextCounter = 0;
                _stream.RemoveStreamCapture();
                _disposed = true;

                _logger?.LogDebug($"Stream capture torn down. Stream: {_stream.Handle}");
            }
        }

        /// <summary>
        /// Stops capture on the stream.
        /// </summary>
        public void Dispose()
        {
            using (new LockGuard(_stream.StreamCaptureLock))
            {
                _logger?.LogDebug($"Disposing StreamCapture instance. Context count: {_stream.StreamCaptureContextCounter}, stream handle: {_stream.Handle}");

                // Pre-decrement: with the counter at 2, the first Dispose takes it to 1 and
                // nothing is torn down, and the next call takes it to 0 and tears down. Once
                // _disposed is set, the counter is no longer touched.
                if (!_disposed && --_stream.StreamCaptureContextCounter == 0)
                {
                    TearDown();
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Runs TearDown directly, with no counter check.
        /// </summary>
        ~StreamCapture()
        {
            if (!_disposed)
            {
                TearDown();
            }
        }

        /// <summary>
        /// Outermost stage: it announces every frame on construction, owns the stage that starts
        /// capture, and revokes all frames when torn down.
        /// </summary>
        private class CapturingFromAnnounceFramesPreparer : IDisposable
        {
            private readonly IVmbCAdapter _vmbCAdapter;
            private readonly List<IFrameHandler> _frameHandlers;
            private readonly IntPtr _streamHandle;
            private CapturingPreparer? _capturingPreparer;
            private bool _disposed;
            private readonly ILogger? _logger;

            public CapturingFromAnnounceFramesPreparer(IVmbCAdapter vmbCAdapter, List<IFrameHandler> frameHandlers, IntPtr streamHandle, ILogger logger)
            {
                _vmbCAdapter = vmbCAdapter;
                _frameHandlers = frameHandlers;
                _streamHandle = streamHandle;
                _logger = logger;

                _frameHandlers.ForEach(frameHandler => frameHandler.FrameAnnounce());

                _logger?.LogDebug($"Frames announced. Stream handle: {_streamHandle}");

                try
                {
                    _capturingPreparer = new CapturingPreparer(_vmbCAdapter, _frameHandlers, _streamHandle, _logger);
                }
                catch
                {
                    // If starting capture fails, the frames already announced are revoked before
                    // the exception propagates.
                    Dispose();
                    throw;
                }
            }

            public void RequeueFrames()
            {
                // The null-forgiving operator relies on the constructor having created the capture
                // stage.
                _capturingPreparer!.RequeueFrames();
            }

            private void TearDown()
            {
                // Capture is ended, and the queue flushed, before the frames are revoked.
                _capturingPreparer?.Dispose();
                _capturingPreparer = null;

                _vmbCAdapter.FrameRevokeAll(_streamHandle);

                _logger?.LogDebug($"Frames revoked. Stream handle: {_streamHandle}");

                _disposed = true;
            }

            public void Dispose()
            {
                TearDown();
                GC.SuppressFinalize(this);
            }

            ~CapturingFromAnnounceFramesPreparer()
            {
                if (!_disposed)
                {
                    TearDown();
                }
            }

            /// <summary>
            /// Middle stage: it starts capture in its constructor, ends capture on teardown, and
            /// holds the current queue stage.
            /// </summary>
            private class CapturingPreparer : IDisposable
            {
                private readonly IVmbCAdapter _vmbCAdapter;
                private readonly List<IFrameHandler> _frameHandlers;
                private readonly IntPtr _streamHandle;
                private CapturingFromQueueFramesPreparer? _capturingFromQueueFramesPreparer;
                private bool _disposed;
                private readonly ILogger? _logger;

                public CapturingPreparer(IVmbCAdapter vmbCAdapter, List<IFrameHandler> frameHandlers, IntPtr streamHandle, ILogger logger)
                {
                    _vmbCAdapter = vmbCAdapter;
                    _frameHandlers = frameHandlers;
                    _streamHandle = streamHandle;
                    _logger = logger;
                    try
                    {
                        _vmbCAdapter.CaptureStart(_streamHandle);
                    }
                    catch
                    {
                        // If CaptureStart throws, the finalizer is suppressed, so CaptureEnd is
                        // never called for a capture that did not start.
                        GC.SuppressFinalize(this);
                        throw;
                    }

                    _logger?.LogDebug($"Capturing started. Stream handle: {_streamHandle}");
                }

                public void RequeueFrames()
                {
                    // The previous queue stage is dropped without calling its Dispose, so no flush
                    // happens here.
                    _capturingFromQueueFramesPreparer = null;
                    try
                    {
                        _capturingFromQueueFramesPreparer = new CapturingFromQueueFramesPreparer(_vmbCAdapter, _frameHandlers, _streamHandle, _logger);
                    }
                    catch
                    {
                        // If queueing fails, this stage ends capture and flushes nothing further
                        // before the exception propagates.
                        Dispose();
                        throw;
                    }
                }

                private void TearDown()
                {
                    // Capture is ended before the queue is flushed.
                    _vmbCAdapter.CaptureEnd(_streamHandle);

                    _logger?.LogDebug($"Capturing ended. Stream handle: {_streamHandle}");

                    _capturingFromQueueFramesPreparer?.Dispose();
                    _capturingFromQueueFramesPreparer = null;
                    _disposed = true;
                }

                public void Dispose()
                {
                    TearDown();
                    GC.SuppressFinalize(this);
                }

                ~CapturingPreparer()
                {
                    if (!_disposed)
                    {
                        TearDown();
                    }
                }

                /// <summary>
                /// Innermost stage: it queues every handler in its constructor and flushes the
                /// stream's queue on teardown.
                /// </summary>
                private class CapturingFromQueueFramesPreparer : IDisposable
                {
                    private readonly IVmbCAdapter _vmbCAdapter;
                    private readonly IntPtr _streamHandle;
                    private bool _disposed;
                    private readonly ILogger? _logger;

                    public CapturingFromQueueFramesPreparer(IVmbCAdapter vmbCAdapter, List<IFrameHandler> frameHandlers, IntPtr streamHandle, ILogger logger)
                    {
                        _vmbCAdapter = vmbCAdapter;
                        _streamHandle = streamHandle;
                        _logger = logger;
                        frameHandlers.ForEach(frameHandler => frameHandler.CaptureFrameQueue());

                        _logger?.LogDebug($"Frames queued. Stream handle: {_streamHandle}");
                    }

                    private void TearDown()
                    {
                        _vmbCAdapter.CaptureQueueFlush(_streamHandle);
                        _disposed = true;

                        _logger?.LogDebug($"Frame queue flushed. Stream handle: {_streamHandle}");
                    }

                    public void Dispose()
                    {
                        TearDown();
                        GC.SuppressFinalize(this);
                    }

                    ~CapturingFromQueueFramesPreparer()
                    {
                        if (!_disposed)
                        {
                            TearDown();
                        }
                    }
                }
            }
        }
    }
}
