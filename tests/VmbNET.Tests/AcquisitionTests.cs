/*
 * Acquisition tests against cameras opened by id, whose pixels are checked against the values
 * StubPattern computes from position and frame id. They cover AcquireSingleImage and
 * AcquireMultipleImages, continuous acquisition through FrameReceived with requeue on dispose, and
 * manual PrepareCapture and WaitForFrame loops over each allocation mode and a caller's buffer
 * pool. They also cover timeouts, a second stream and chunk data. Each test starts and disposes
 * its own IVmbSystem. Tests that add FrameReceived handlers remove them before they end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace VmbNET.Tests;

public class AcquisitionTests
{
    /// <summary>
    /// The upper bound for every wait in these tests; a passing run finishes well before it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A 32x16 image keeps each Mono8 payload at 512 bytes.
    /// </summary>
    private static IOpenCamera OpenSmall(IVmbSystem system)
    {
        var cam = system.OpenCameraByID("DEV_MONO_1");
        cam.Features.Width = 32;
        cam.Features.Height = 16;
        return cam;
    }

    private static void AssertMono8(IFrame frame)
    {
        Assert.Equal(IFrame.FrameStatusValue.Completed, frame.FrameStatus);
        Assert.Equal(IFrame.PixelFormatValue.Mono8, frame.PixelFormat);
        var data = StubPattern.Data(frame, 1);
        // Rows are packed without padding, so pixel (x, y) is at y * Width + x; for example, (3,
        // 2) in a 32-wide frame is index 67. The offsets shift only the pattern coordinates, not
        // the index.
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
                Assert.Equal(StubPattern.Mono8(x + (int)frame.OffsetX, y + (int)frame.OffsetY, frame.Id), data[y * frame.Width + x]);
    }

    [Fact]
    public void SingleImageMatchesTheCameraSettingsAndOutlivesTheCapture()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");
        cam.Features.Width = 64;
        cam.Features.Height = 32;
        cam.Features.OffsetX = 8;
        cam.Features.OffsetY = 2;

        using var frame = cam.AcquireSingleImage(Timeout);
        Assert.Equal((64u, 32u, 8u, 2u), (frame.Width, frame.Height, frame.OffsetX, frame.OffsetY));
        Assert.Equal(IFrame.PayloadTypeValue.Image, frame.PayloadType);
        AssertMono8(frame);

        // The first frame is still held here, so the second acquisition runs while it is alive.
        cam.Features.Width = 128;
        using var second = cam.AcquireSingleImage(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame, Timeout);
        Assert.Equal(128u, second.Width);
        Assert.True(second.Id > frame.Id && second.Timestamp > frame.Timestamp);
        AssertMono8(second);
        // Checking the first frame again after a second capture shows that its image does not live
        // in a buffer the second capture reused or freed.
        AssertMono8(frame);
    }

    [Theory]
    [InlineData(ICapturingModule.AllocationModeValue.AnnounceFrame)]
    [InlineData(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame)]
    public void MultipleImagesAreDistinctFrames(ICapturingModule.AllocationModeValue allocationMode)
    {
        using var system = IVmbSystem.Startup();
        using var cam = OpenSmall(system);

        using var frames = cam.AcquireMultipleImages(3, allocationMode, Timeout);
        Assert.Equal(3, frames.Count);
        Assert.True(frames[0].Id < frames[1].Id && frames[1].Id < frames[2].Id);
        // Three different ImageData pointers show that no buffer was handed out twice.
        Assert.Equal(3, frames.Select(frame => frame.ImageData).Distinct().Count());
        foreach (var frame in frames)
            AssertMono8(frame);

        frames.ReleaseAllFramesAndClear();
        Assert.Empty(frames);

        // One image must work even though a capture with one buffer is refused at the end of
        // ManualCaptureWaitsForFrameAfterFrame, so the image count is not used as the buffer
        // count.
        using var belowTheMinimum = cam.AcquireMultipleImages(1, allocationMode, Timeout);
        AssertMono8(Assert.Single(belowTheMinimum));
    }

    [Fact]
    public void ContinuousAcquisitionRequeuesDisposedFrames()
    {
        using var system = IVmbSystem.Startup();
        using var cam = OpenSmall(system);
        var ids = new ConcurrentQueue<ulong>();
        EventHandler<FrameReceivedEventArgs> handler = (_, args) =>
        {
            ids.Enqueue(args.Frame.Id);
            // Disposing at once requeues the frame, so acquisition keeps going with the default
            // buffers.
            args.Frame.Dispose();
        };

        cam.FrameReceived += handler;
        var acquisition = cam.StartFrameAcquisition();
        Assert.True(SpinWait.SpinUntil(() => ids.Count >= 12, Timeout));
        acquisition.Stop();
        var count = ids.Count;
        Thread.Sleep(50);
        // Once Stop returns, no further frame may arrive.
        Assert.Equal(count, ids.Count);
        Assert.Equal(ids.OrderBy(id => id), ids);
        // Stop has already nulled the capture, so this Dispose returns early.
        acquisition.Dispose();

        var other = new ConcurrentQueue<ulong>();
        // Without this, the first handler would keep adding to ids, and the check further down
        // would fail.
        cam.RemoveAllFrameEventHandlers();
        cam.FrameReceived += (_, args) => { other.Enqueue(args.Frame.Id); args.Frame.Dispose(); };
        using (cam.StartFrameAcquisition(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame, 2))
        {
            Assert.True(SpinWait.SpinUntil(() => other.Count >= 4, Timeout));
        }
        Assert.Equal(count, ids.Count);
        cam.RemoveAllFrameEventHandlers();
    }

    /// <summary>
    /// With two buffers and one frame held back, every other frame must arrive in the remaining
    /// buffer until the held frame is disposed.
    /// </summary>
    [Fact]
    public void AFrameKeptByTheHandlerIsRequeuedWhenDisposed()
    {
        using var system = IVmbSystem.Startup();
        using var cam = OpenSmall(system);
        IFrame? kept = null;
        ulong keptId = 0;
        var buffers = new ConcurrentQueue<IntPtr>();
        cam.FrameReceived += (_, args) =>
        {
            buffers.Enqueue(args.Frame.Buffer);
            if (kept is null)
                (keptId, kept) = (args.Frame.Id, args.Frame);
            else
                args.Frame.Dispose();
        };

        using (cam.StartFrameAcquisition(ICapturingModule.AllocationModeValue.AnnounceFrame, 2))
        {
            // Six frames through one free buffer: the kept buffer appears only once, for the first
            // frame.
            Assert.True(SpinWait.SpinUntil(() => buffers.Count >= 6, Timeout));
            var keptBuffer = kept!.Buffer;
            Assert.Single(buffers, buffer => buffer == keptBuffer);
            // The kept frame is not refilled while it is held.
            Assert.Equal(keptId, kept.Id);

            kept.Dispose();
            // Disposing the kept frame requeues its buffer, so that buffer shows up again.
            Assert.True(SpinWait.SpinUntil(() => buffers.Count(buffer => buffer == keptBuffer) >= 2, Timeout));
        }
        cam.RemoveAllFrameEventHandlers();
    }

    [Fact]
    public void ManualCaptureWaitsForFrameAfterFrame()
    {
        using var system = IVmbSystem.Startup();
        using var cam = OpenSmall(system);
        var captures = new Func<IStreamCapture>[]
        {
            () => cam.PrepareCapture(),
            () => cam.PrepareCapture(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame, 3),
            () =>
            {
                // Three buffers of PayloadSize bytes, each aligned to 4096 bytes, as the next line
                // checks.
                var pool = new SingleUseFrameBufferPool(3, cam.PayloadSize, 4096, null);
                Assert.All(pool, buffer => Assert.Equal(0, buffer.Pointer % 4096));
                return cam.PrepareCapture(pool);
            },
        };

        foreach (var prepare in captures)
        {
            using var capture = prepare();
            // The capture is prepared before acquisition starts, and acquisition is stopped before
            // TearDown.
            cam.Features.AcquisitionStart();
            ulong previous = 0;
            for (int i = 0; i < 8; i++)
            {
                using var frame = capture.WaitForFrame(Timeout);
                Assert.True(frame.Id > previous);
                previous = frame.Id;
                AssertMono8(frame);
            }
            cam.Features.AcquisitionStop();
            capture.TearDown();
        }

        // One announced buffer is below the stream's minimum, so preparing the capture fails with
        // this message.
        Assert.Equal("Attempted to start capturing but the buffer count is insufficient (check StreamAnnounceBufferMinimum feature).",
            Assert.ThrowsAny<VmbNETException>(() => cam.PrepareCapture(ICapturingModule.AllocationModeValue.AllocAndAnnounceFrame, 1)).Message);
        cam.Close();
        // Forces any finalizer pending for objects left from these captures, such as the pool that
        // is never disposed, to run inside this test.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    [Fact]
    public void WaitingWithoutAcquisitionTimesOut()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_MONO_1");

        // With a zero timeout there is no time to wait for a frame, so the call must throw.
        Assert.Throws<VmbTimeoutException>(() => cam.AcquireMultipleImages(10, TimeSpan.Zero));
        using var capture = cam.PrepareCapture();
        // AcquisitionStart is never run here, so nothing fills the queue.
        Assert.Throws<VmbTimeoutException>(() => capture.WaitForFrame(TimeSpan.FromMilliseconds(100)));
    }

    [Fact]
    public void TheSecondStreamCapturesToo()
    {
        using var system = IVmbSystem.Startup();
        using var cam = system.OpenCameraByID("DEV_COLOR_2");
        cam.Features.Width = 16;
        cam.Features.Height = 8;

        Assert.Equal(2u, cam.StreamCount);
        // Index 1 is the second stream; cam.Stream is a different object.
        var stream = cam.OpenStream(1);
        Assert.NotSame(cam.Stream, stream);
        // 16 x 8 = 128 bytes, one byte per BayerRG8 pixel.
        Assert.Equal(16u * 8, stream.PayloadSize);
        Assert.Equal(1u, stream.StreamAlignment);
        using (var capture = stream.PrepareCapture())
        {
            cam.Features.AcquisitionStart();
            using var frame = capture.WaitForFrame(Timeout);
            cam.Features.AcquisitionStop();
            Assert.Equal(IFrame.PixelFormatValue.BayerRG8, frame.PixelFormat);
            // Pixel (3, 5) of a 16-wide frame is at index 5 * 16 + 3 = 83.
            Assert.Equal(StubPattern.BayerRG8(3, 5, frame.Id), StubPattern.Data(frame, 1)[5 * 16 + 3]);
        }
        stream.Close();
    }

    [Fact]
    public void ChunkDataDescribesItsFrame()
    {
        using var system = IVmbSystem.Startup();
        using var cam = OpenSmall(system);
        cam.Features.ChunkModeActive = true;

        using (var capture = cam.PrepareCapture())
        {
            cam.Features.AcquisitionStart();
            using var frame = capture.WaitForFrame(Timeout);
            long chunkFrameId = 0, chunkWidth = 0;
            // The callback copies the chunk values into locals, because the container is only
            // given to the callback.
            frame.AccessChunkData(container =>
            {
                chunkFrameId = (long)container.Features.ChunkFrameID;
                chunkWidth = (long)container.Features.ChunkWidth;
            });
            cam.Features.AcquisitionStop();
            Assert.True(frame.ContainsChunkData);
            Assert.Equal((long)frame.Id, chunkFrameId);
            // 32 is the width set by OpenSmall.
            Assert.Equal(32L, chunkWidth);
            // An exception thrown by the callback comes back wrapped as a VmbNETException with
            // this message.
            Assert.Equal("Attempted to access chunk data but the user callback threw an exception.",
                Assert.ThrowsAny<VmbNETException>(() => frame.AccessChunkData(_ => throw new InvalidOperationException())).Message);
        }

        cam.Features.ChunkModeActive = false;
        using (var capture = cam.PrepareCapture())
        {
            cam.Features.AcquisitionStart();
            using var frame = capture.WaitForFrame(Timeout);
            cam.Features.AcquisitionStop();
            Assert.False(frame.ContainsChunkData);
            // Without chunk mode the frame has no chunk data, so access must throw.
            Assert.ThrowsAny<VmbNETException>(() => frame.AccessChunkData(_ => { }));
        }
    }
}
