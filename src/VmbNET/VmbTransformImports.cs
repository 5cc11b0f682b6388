/*
 * Binds the native VmbImageTransform library, which converts frame images between pixel formats.
 * Most of its functions return a VmbErrorCode; GetCompatiblePixelFormat returns a TransformStatus
 * instead.
 */
using System;
using System.Runtime.InteropServices;

namespace VmbNET;

/// <summary>
/// P/Invoke declarations of the VmbImageTransform C API.
/// </summary>
internal static class VmbTransform
{
    private const string Library = "VmbImageTransform";

    [DllImport(Library, EntryPoint = "VmbGetImageTransformVersion")]
    public static extern VmbErrorCode GetImageTransformVersion(ref uint value);

    [DllImport(Library, EntryPoint = "VmbSetImageInfoFromPixelFormat")]
    public static extern VmbErrorCode SetImageInfoFromPixelFormat(IFrame.PixelFormatValue pixelFormat, uint width, uint height, ref VmbTransformTypes.Image image);

    [DllImport(Library, EntryPoint = "VmbSetImageInfoFromInputParameters")]
    public static extern VmbErrorCode SetImageInfoFromInputParameters(IFrame.PixelFormatValue inputPixelFormat, uint width, uint height,
        VmbTransformTypes.PixelLayoutValue outputPixelLayout, uint bitsPerPixel, ref VmbTransformTypes.Image outputImage);

    /// <summary>
    /// Its result is a TransformStatus rather than a VmbErrorCode, so it needs its own check; the
    /// format found comes back through compatiblePixelFormat.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbGetCompatiblePixelFormat")]
    public static extern VmbTransformTypes.TransformStatus GetCompatiblePixelFormat(ref IFrame.PixelFormatValue compatiblePixelFormat, IFrame.PixelFormatValue inputPixelFormat,
        VmbTransformTypes.PixelLayoutValue outputPixelLayout, uint bitsPerPixel);

    /// <summary>
    /// source and destination pass by ref as structs, and the TransformInfo array is marshaled
    /// alongside parameterCount.
    /// </summary>
    [DllImport(Library, EntryPoint = "VmbImageTransform")]
    public static extern VmbErrorCode ImageTransform(ref VmbTransformTypes.Image source, ref VmbTransformTypes.Image destination,
        VmbTransformTypes.TransformInfo[] parameter, uint parameterCount);

    [DllImport(Library, EntryPoint = "VmbDeinterlaceImage")]
    public static extern VmbErrorCode DeinterlaceImage(ref VmbTransformTypes.Image source, IntPtr pixelPattern, IntPtr destinationImages, uint destinationCount);
}
