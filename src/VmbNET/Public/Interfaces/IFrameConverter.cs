/*
 * The public face of the frame converter. Its static members pass each call straight on to the
 * internal FrameConverter, and its abstract members are what a created converter implements. The
 * Create overloads differ in two ways: the target pixel format is given as an enum value or as a
 * string, and the output buffers come from a count or from the caller's IFrameBufferPool. The
 * setters are typed to return IFrameConverter, so settings can be chained before Convert.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <summary>
/// Converts frames into a pixel format with VmbImageTransform; create one with <see cref="Create(IFrame.PixelFormatValue, uint)"/>.
/// </summary>
public abstract class IFrameConverter : IDisposable
{
    public enum DebayerModeValue : uint
    {
        Mode2x2 = 0,
        Mode3x3 = 1,
        ModeLCAA = 2,
        ModeLCAAV = 3,
        ModeYUV422 = 4
    }

    /// <summary>
    /// There is no separate setting here: each read returns IVmbSystem.Logger, so a later
    /// assignment to that property shows here as well.
    /// </summary>
    public static ILogger? Logger => IVmbSystem.Logger;

    /// <summary>
    /// The converter allocates bufferCount output buffers itself; the pool overloads below take
    /// their buffers from the caller instead.
    /// </summary>
    public static IFrameConverter Create(IFrame.PixelFormatValue conversionPixelFormat, uint bufferCount)
        => FrameConverter.Create(conversionPixelFormat, bufferCount);

    /// <summary>
    /// Same as the enum overload, but the target format is named by its string.
    /// </summary>
    public static IFrameConverter Create(string conversionPixelFormatString, uint bufferCount)
        => FrameConverter.Create(conversionPixelFormatString, bufferCount);

    public static IFrameConverter Create(IFrame.PixelFormatValue conversionPixelFormat, IFrameBufferPool frameBufferPool)
        => FrameConverter.Create(conversionPixelFormat, frameBufferPool);

    public static IFrameConverter Create(string conversionPixelFormatString, IFrameBufferPool frameBufferPool)
        => FrameConverter.Create(conversionPixelFormatString, frameBufferPool);

    /// <summary>
    /// Asks whether a frame in pixelFormat can be converted into conversionPixelFormat, without
    /// creating a converter.
    /// </summary>
    public static bool IsPixelFormatConversionSupported(IFrame.PixelFormatValue pixelFormat, IFrame.PixelFormatValue conversionPixelFormat)
        => FrameConverter.IsPixelFormatConversionSupported(pixelFormat, conversionPixelFormat);

    public static bool IsPixelFormatConversionSupported(string pixelFormatString, string conversionPixelFormatString)
        => FrameConverter.IsPixelFormatConversionSupported(pixelFormatString, conversionPixelFormatString);

    /// <summary>
    /// Lists the target formats that pixelFormat can be converted into.
    /// </summary>
    public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(IFrame.PixelFormatValue pixelFormat)
        => FrameConverter.GetSupportedPixelFormatConversions(pixelFormat);

    public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(string pixelFormatString)
        => FrameConverter.GetSupportedPixelFormatConversions(pixelFormatString);

    /// <summary>
    /// Read from FrameConverter on each access, like the other static members.
    /// </summary>
    public static string VmbImageTransformVersion => FrameConverter.VmbImageTransformVersion;

    /// <summary>
    /// Each setter is typed to return IFrameConverter, so calls can be chained before Convert.
    /// </summary>
    public abstract IFrameConverter SetDebayerMode(DebayerModeValue debayerMode);
    public abstract IFrameConverter SetColorCorrectionMatrix3x3(float[,] matrix);
    public abstract IFrameConverter SetGammaCorrection(float gamma);
    public abstract IFrameConverter SetDeinterlacingPixelPattern(uint[,] frameIndexPattern);
    /// <summary>
    /// Returns an IFrame in the format chosen at Create.
    /// </summary>
    public abstract IFrame Convert(IFrame frame);
    public abstract IFrame Convert(IFrame frame, uint deinterlacedFrameIndex);
    /// <summary>
    /// Frees the output buffers the converter holds.
    /// </summary>
    public abstract void DeleteFrameBuffers();
    public abstract void Dispose();
}
