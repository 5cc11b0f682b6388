/*
 * Checks that IFrameConverter turns acquired camera frames into other pixel formats, and that it
 * can apply Bayer demosaicing, colour-correction matrices, gamma and deinterlacing. Acquire opens
 * a camera, sets its pixel format and size, and returns one frame. Each test then compares the
 * converter's bytes with values computed from StubPattern at the same pixel coordinates and frame
 * Id. The last test asks which conversions are supported without acquiring anything.
 */
using System;
using System.Linq;
using Xunit;

namespace VmbNET.Tests;

public class ConversionTests
{
    /// <summary>
    /// Shared by every single-image acquisition in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Sets the pixel format, then the width and height, and takes one image. The camera handle is
    /// disposed when this method returns, but the frame it returns is still used, so the caller
    /// owns the frame and must dispose it.
    /// </summary>
    private static IFrame Acquire(IVmbSystem system, string cameraId, string pixelFormat, int width, int height)
    {
        using var cam = system.OpenCameraByID(cameraId);
        cam.Features.PixelFormat = pixelFormat;
        cam.Features.Width = width;
        cam.Features.Height = height;
        return cam.AcquireSingleImage(Timeout);
    }

    [Fact]
    public void MonoFramesConvertToBgr8OfAnySize()
    {
        using var system = IVmbSystem.Startup();
        using var converter = IFrameConverter.Create(IFrame.PixelFormatValue.BGR8, 2);

        // The same converter is reused for two frame sizes. This shows that its output follows
        // each frame's size rather than a size fixed when it was created.
        foreach (var (width, height) in new[] { (32, 16), (64, 48) })
        {
            using var frame = Acquire(system, "DEV_MONO_1", "Mono8", width, height);
            var converted = converter.Convert(frame);
            Assert.Equal(IFrame.PixelFormatValue.BGR8, converted.PixelFormat);
            // Conversion must keep the frame's size and Id, because the expected pattern values
            // below are looked up by that Id.
            Assert.Equal((frame.Width, frame.Height, frame.Id), (converted.Width, converted.Height, converted.Id));
            var data = StubPattern.Data(converted, 3);
            // Pixel i lies at x = i % width and y = i / width. For example, with width 32, i = 35
            // is (3, 1). All three BGR bytes of that pixel must equal the Mono8 source value.
            Assert.All(Enumerable.Range(0, width * height), i =>
                Assert.True(data.Skip(i * 3).Take(3).All(value => value == StubPattern.Mono8(i % width, i / width, frame.Id))));
        }
    }

    [Fact]
    public void BayerFramesAreDebayeredByTheModeIntoAPoolsBuffers()
    {
        using var system = IVmbSystem.Startup();
        using var frame = Acquire(system, "DEV_COLOR_2", "BayerRG8", 16, 8);
        // The pool holds two buffers of 16 * 8 * 3 = 384 bytes, which is exactly one 16x8 RGB8
        // image.
        var pool = new SingleUseFrameBufferPool(2, 16 * 8 * 3, 1, null);
        using var converter = IFrameConverter.Create("RGB8", pool).SetDebayerMode(IFrameConverter.DebayerModeValue.Mode2x2);

        var converted = converter.Convert(frame);
        Assert.Equal(IFrame.PixelFormatValue.RGB8, converted.PixelFormat);
        // The converted image must live in one of the pool's buffers, so the pool is what supplies
        // the output memory.
        Assert.Contains(converted.ImageData, pool.Select(buffer => buffer.Pointer));
        var cells = StubPattern.Data(converted, 3);
        // SetDebayerMode returns the converter, so the same converter is switched to Mode3x3 and
        // converts the same frame again for comparison.
        var interpolated = StubPattern.Data(converter.SetDebayerMode(IFrameConverter.DebayerModeValue.Mode3x3).Convert(frame), 3);
        // Gives the RGGB colour of a sensor site: 0 = red at even x and even y, 2 = blue at odd x
        // and odd y, 1 = green everywhere else.
        static int Colour(int x, int y) => (x % 2, y % 2) switch { (0, 0) => 0, (1, 1) => 2, _ => 1 };
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++)
            {
                // Clearing bit 0 finds the 2x2 cell that a pixel belongs to. For example, (5, 3)
                // gives x0 = 4 and y0 = 2. Red then comes from (4, 2), green is the truncated
                // average of (5, 2) and (4, 3), and blue comes from (5, 3).
                int x0 = x & ~1, y0 = y & ~1;
                var expected = new[]
                {
                    StubPattern.Rgb8(x0, y0, frame.Id).R,
                    (byte)((StubPattern.Rgb8(x0 + 1, y0, frame.Id).G + StubPattern.Rgb8(x0, y0 + 1, frame.Id).G) / 2),
                    StubPattern.Rgb8(x0 + 1, y0 + 1, frame.Id).B,
                };
                Assert.Equal(expected, cells.Skip((y * 16 + x) * 3).Take(3));

                // Collects the 3x3 window around the pixel, including the pixel itself, and clips
                // it at the image edges. At corner (0, 0) only (0, 0), (1, 0), (0, 1) and (1, 1)
                // remain.
                var neighbours = (from dy in new[] { -1, 0, 1 } from dx in new[] { -1, 0, 1 }
                                  let nx = x + dx let ny = y + dy
                                  where nx >= 0 && ny >= 0 && nx < 16 && ny < 8
                                  select (Colour: Colour(nx, ny), Value: (int)StubPattern.BayerRG8(nx, ny, frame.Id))).ToList();
                // A pixel's own colour is taken unchanged. Each other colour is the average of the
                // window sites of that colour, rounded by adding half the count before dividing.
                // At (0, 0), green is (g10 + g01 + 1) / 2 and blue is b11 alone.
                var bilinear = Enumerable.Range(0, 3).Select(colour => colour == Colour(x, y) ? StubPattern.BayerRG8(x, y, frame.Id)
                    : (byte)((neighbours.Where(n => n.Colour == colour).Sum(n => n.Value) + neighbours.Count(n => n.Colour == colour) / 2)
                        / neighbours.Count(n => n.Colour == colour)));
                Assert.Equal(bilinear, interpolated.Skip((y * 16 + x) * 3).Take(3));
            }
    }

    [Fact]
    public void TheSameFormatWithoutTransformGivesTheFramesData()
    {
        using var system = IVmbSystem.Startup();
        using var frame = Acquire(system, "DEV_MONO_1", "Mono8", 32, 16);
        using var converter = IFrameConverter.Create(IFrame.PixelFormatValue.Mono8, 1);

        // When the target format matches the source and no correction is set, the output bytes
        // must equal the input bytes.
        Assert.Equal(StubPattern.Data(frame, 1), StubPattern.Data(converter.Convert(frame), 1));
    }

    [Fact]
    public void GammaAndColorCorrectionChangeTheOutput()
    {
        using var system = IVmbSystem.Startup();
        using var frame = Acquire(system, "DEV_COLOR_2", "RGB8", 16, 8);
        var source = StubPattern.Data(frame, 3);
        using var converter = IFrameConverter.Create(IFrame.PixelFormatValue.RGB8, 1);

        // This matrix maps output red to input blue and output blue to input red, so every pixel
        // comes out with its R and B swapped.
        converter.SetColorCorrectionMatrix3x3(new float[,] { { 0, 0, 1 }, { 0, 1, 0 }, { 1, 0, 0 } });
        var swapped = StubPattern.Data(converter.Convert(frame), 3);
        Assert.All(Enumerable.Range(0, 16 * 8), i =>
            Assert.Equal(new[] { source[i * 3 + 2], source[i * 3 + 1], source[i * 3] }, swapped.Skip(i * 3).Take(3)));

        // The identity matrix undoes the swap. Gamma 2.0 is expected to raise each normalised
        // value to the power 1/2. For example, 64 becomes round(255 * sqrt(64 / 255)) =
        // round(127.75) = 128.
        converter.SetColorCorrectionMatrix3x3(new float[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }).SetGammaCorrection(2.0f);
        var corrected = StubPattern.Data(converter.Convert(frame), 3);
        Assert.Equal(source.Select(value => (byte)Math.Round(255 * Math.Pow(value / 255.0, 0.5))), corrected);

        using var monoFrame = Acquire(system, "DEV_MONO_1", "Mono8", 32, 16);
        // Gamma is also applied when a mono frame is converted to the same mono format.
        using var mono = IFrameConverter.Create(IFrame.PixelFormatValue.Mono8, 1).SetGammaCorrection(2.0f);
        Assert.Equal(StubPattern.Data(monoFrame, 1).Select(value => (byte)Math.Round(255 * Math.Pow(value / 255.0, 0.5))),
            StubPattern.Data(mono.Convert(monoFrame), 1));
    }

    [Fact]
    public void DeinterlacingSplitsAFrameByItsPattern()
    {
        using var system = IVmbSystem.Startup();
        using var frame = Acquire(system, "DEV_MONO_1", "Mono8", 32, 16);
        // Each target format is paired with its bytes per pixel: Mono16 gives 2 bytes per pixel,
        // so pixel i starts at byte i * 2.
        foreach (var (format, bytes) in new[] { (IFrame.PixelFormatValue.Mono8, 1), (IFrame.PixelFormatValue.Mono16, 2) })
        {
            using var converter = IFrameConverter.Create(format, 4);
            // With this 2x2 pattern, each position in every 2x2 block of the frame goes to its own
            // output part. The 32x16 frame therefore splits into four 16x8 parts.
            converter.SetDeinterlacingPixelPattern(new uint[,] { { 0, 1 }, { 2, 3 } });

            for (uint index = 0; index < 4; index++)
            {
                var part = converter.Convert(frame, index);
                Assert.Equal((16u, 8u), (part.Width, part.Height));
                var data = StubPattern.Data(part, bytes);
                // Index 1 gives px = 1 and py = 0. Part pixel i then comes from source (2 * (i %
                // 16) + 1, 2 * (i / 16)). For example, i = 17 reads source (3, 2).
                int px = (int)index % 2, py = (int)index / 2;
                Assert.All(Enumerable.Range(0, 16 * 8), i =>
                    Assert.Equal(StubPattern.Mono8(2 * (i % 16) + px, 2 * (i / 16) + py, frame.Id), data[i * bytes + bytes - 1]));
            }
            // Once a pattern is set, a conversion that does not name a part index must fail.
            Assert.ThrowsAny<VmbNETException>(() => converter.Convert(frame));
        }
    }

    [Fact]
    public void MalformedDeinterlacingPatternsThrow()
    {
        using var converter = IFrameConverter.Create(IFrame.PixelFormatValue.Mono8, 4);

        // Uses a pattern larger than 2x2, whose indices run up to 5 although four parts were
        // requested.
        Assert.ThrowsAny<VmbNETException>(() => converter.SetDeinterlacingPixelPattern(new uint[,] { { 0, 1, 2 }, { 3, 4, 5 } }));
        Assert.Equal("No frame index equal to 1 is present in the pixel pattern.",
            Assert.ThrowsAny<VmbNETException>(() => converter.SetDeinterlacingPixelPattern(new uint[,] { { 0, 2 }, { 2, 3 } })).Message);
        // This pattern has no 0, so it fails the same completeness rule.
        Assert.ThrowsAny<VmbNETException>(() => converter.SetDeinterlacingPixelPattern(new uint[,] { { 1, 1 }, { 2, 2 } }));
        using var rgb = IFrameConverter.Create(IFrame.PixelFormatValue.RGB8, 4);
        // An RGB8 converter refuses deinterlacing patterns.
        Assert.ThrowsAny<VmbNETException>(() => rgb.SetDeinterlacingPixelPattern(new uint[,] { { 0, 1 }, { 2, 3 } }));

        using var system = IVmbSystem.Startup();
        using var frame = Acquire(system, "DEV_MONO_1", "Mono8", 32, 16);
        // This pattern passes the checks made when it is set, because indices 0 and 1 are both
        // present. It fails only at conversion, with a different message.
        converter.SetDeinterlacingPixelPattern(new uint[,] { { 0, 0 }, { 0, 1 } });
        Assert.Equal("Attempted to deinterlace an image but some parameter is incorrect.",
            Assert.ThrowsAny<VmbNETException>(() => converter.Convert(frame, 0)).Message);
    }

    [Fact]
    public void ConversionQueriesFollowTheTransformLibrary()
    {
        var targets = new[] { IFrame.PixelFormatValue.Mono8, IFrame.PixelFormatValue.Mono16, IFrame.PixelFormatValue.RGB8,
            IFrame.PixelFormatValue.BGR8, IFrame.PixelFormatValue.RGBa8, IFrame.PixelFormatValue.BGRa8 };

        Assert.True(IFrameConverter.IsPixelFormatConversionSupported(IFrame.PixelFormatValue.Mono12, IFrame.PixelFormatValue.BGRa8));
        Assert.False(IFrameConverter.IsPixelFormatConversionSupported(IFrame.PixelFormatValue.RGB8, IFrame.PixelFormatValue.BayerRG8));
        Assert.True(IFrameConverter.IsPixelFormatConversionSupported("BayerGB8", "Mono16"));
        Assert.False(IFrameConverter.IsPixelFormatConversionSupported("NoSuchFormat", "RGB8"));
        // Both results are sorted before comparing, because the order in which the supported
        // targets are returned is not checked.
        Assert.Equal(targets.OrderBy(format => format), IFrameConverter.GetSupportedPixelFormatConversions(IFrame.PixelFormatValue.BGR8).OrderBy(format => format));
        // Mono10 is looked up by name and must list the same six targets as BGR8.
        Assert.Equal(targets.OrderBy(format => format), IFrameConverter.GetSupportedPixelFormatConversions("Mono10").OrderBy(format => format));
        // An unknown name yields an empty list rather than an exception.
        Assert.Empty(IFrameConverter.GetSupportedPixelFormatConversions("NoSuchFormat"));
        Assert.Equal("1.0.0.0", IFrameConverter.VmbImageTransformVersion);
        // Unlike the queries above, Create throws for an unknown format name.
        Assert.ThrowsAny<VmbNETException>(() => IFrameConverter.Create("NoSuchFormat", 2));
    }
}
