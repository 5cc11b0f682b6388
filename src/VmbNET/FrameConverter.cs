using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using static VmbNET.IFrame;

namespace VmbNET;

/// <summary>
/// Class that converts frames into a given <see cref="IFrame.PixelFormatValue"/>.
/// </summary>
internal class FrameConverter : IFrameConverter
{
    /// <summary>
    /// All converter settings and conversions go through this transformer, and it owns the frame
    /// buffers. Those buffers are released only through DeleteUnmanagedResources.
    /// </summary>
    private IVmbTransformAdapter.ITransformer _transformer;

    /// <summary>
    /// Set only by Dispose. The finalizer checks it so that buffers already released by an explicit
    /// Dispose are not released a second time.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a transformer that allocates its own pool of bufferCount buffers.
    /// </summary>
    private FrameConverter(IFrame.PixelFormatValue conversionPixelFormat, uint bufferCount)
    {
        _transformer = IVmbTransformAdapter.CreateTransformer(conversionPixelFormat, bufferCount, IFrameConverter.Logger);
    }

    /// <summary>
    /// Creates a transformer that takes its buffers from the caller's pool instead of allocating
    /// them.
    /// </summary>
    private FrameConverter(IFrame.PixelFormatValue conversionPixelFormat, IFrameBufferPool frameBufferPool)
    {
        _transformer = IVmbTransformAdapter.CreateTransformer(conversionPixelFormat, frameBufferPool, IFrameConverter.Logger);
    }

    /// <summary>
    /// Check if pixel format conversion is supported from source pixel format to destination pixel format.
    /// </summary>
    /// <param name="pixelFormat">Source pixel format identifier.</param>
    /// <param name="conversionPixelFormat">Destination pixel format identifier.</param>
    public static bool IsPixelFormatConversionSupported(IFrame.PixelFormatValue pixelFormat, IFrame.PixelFormatValue conversionPixelFormat)
        => IVmbTransformAdapter.IsPixelFormatConversionSupported(pixelFormat, conversionPixelFormat);

    /// <inheritdoc cref="IsPixelFormatConversionSupported(IFrame.PixelFormatValue, IFrame.PixelFormatValue)"/>
    public static bool IsPixelFormatConversionSupported(string pixelFormatString, string conversionPixelFormatString)
    {
        // Enum.TryParse matches names case-sensitively and also accepts numeric strings. An
        // unknown name on either side gives false rather than an exception.
        if (Enum.TryParse(pixelFormatString, out IFrame.PixelFormatValue pixelFormat)
            && Enum.TryParse(conversionPixelFormatString, out IFrame.PixelFormatValue conversionPixelFormat))
        {
            return IVmbTransformAdapter.IsPixelFormatConversionSupported(pixelFormat, conversionPixelFormat);
        }
        return false;
    }

    /// <summary>
    /// Get a list of supported destination pixel formats for a given source pixel format.
    /// </summary>
    /// <param name="pixelFormat">Source pixel format identifier.</param>
    public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(IFrame.PixelFormatValue pixelFormat)
        => IVmbTransformAdapter.GetSupportedPixelFormatConversions(pixelFormat);

    /// <inheritdoc cref="GetSupportedPixelFormatConversions(IFrame.PixelFormatValue)"/>
    public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(string pixelFormatString)
    {
        // An unparseable source format gives a new empty list, not an exception.
        if (Enum.TryParse(pixelFormatString, out IFrame.PixelFormatValue pixelFormat))
        {
            return IVmbTransformAdapter.GetSupportedPixelFormatConversions(pixelFormat);
        }
        return new List<IFrame.PixelFormatValue>();
    }

    /// <summary>
    /// Create a transformer instance with an internal buffer pool.
    /// </summary>
    /// <param name="conversionPixelFormat">Destination pixel format.</param>
    /// <param name="bufferCount">Number of buffers in the internal buffer pool.</param>
    public static IFrameConverter Create(IFrame.PixelFormatValue conversionPixelFormat, uint bufferCount)
        => new FrameConverter(conversionPixelFormat, bufferCount);

    /// <inheritdoc cref="Create(IFrame.PixelFormatValue, uint)"/>
    public static IFrameConverter Create(string conversionPixelFormatString, uint bufferCount)
    {
        // Unlike the query overloads, an unknown format name here throws, because no converter can
        // be built without a destination format.
        if (Enum.TryParse(conversionPixelFormatString, out IFrame.PixelFormatValue conversionPixelFormat))
        {
            return new FrameConverter(conversionPixelFormat, bufferCount);
        }
        throw new VmbNETException(IFrameConverter.Logger, $"Cannot handle pixel format \"{conversionPixelFormatString}\".");
    }

    /// <summary>
    /// Create a transformer instance with an external buffer pool.
    /// </summary>
    /// <param name="conversionPixelFormat">Destination pixel format.</param>
    public static IFrameConverter Create(IFrame.PixelFormatValue conversionPixelFormat, IFrameBufferPool frameBufferPool)
        => new FrameConverter(conversionPixelFormat, frameBufferPool);

    /// <inheritdoc cref="Create(IFrame.PixelFormatValue, IFrameBufferPool)"/>
    public static IFrameConverter Create(string conversionPixelFormatString, IFrameBufferPool frameBufferPool)
    {
        if (Enum.TryParse(conversionPixelFormatString, out IFrame.PixelFormatValue conversionPixelFormat))
        {
            return new FrameConverter(conversionPixelFormat, frameBufferPool);
        }
        throw new VmbNETException(IFrameConverter.Logger, $"Cannot handle pixel format \"{conversionPixelFormatString}\".");
    }

    /// <summary>
    /// Get the version of the image transform library.
    /// </summary>
    public static string VmbImageTransformVersion => _vmbImageTransformVersion.Value;

    /// <summary>
    /// The version is read on first access and cached from then on. With Lazy's default
    /// thread-safety mode, an exception from the first read is cached and rethrown on every later
    /// access.
    /// </summary>
    private static Lazy<string> _vmbImageTransformVersion = new(IVmbTransformAdapter.GetImageTransformVersion);

    /// <inheritdoc/>
    public override IFrameConverter SetDebayerMode(IFrameConverter.DebayerModeValue debayerMode)
    {
        _transformer.SetDebayerMode(debayerMode);
        // Returning this lets settings be chained, for example
        // SetDebayerMode(...).SetGammaCorrection(2.2f).
        return this;
    }

    /// <inheritdoc/>
    public override IFrameConverter SetColorCorrectionMatrix3x3(float[,] matrix)
    {
        _transformer.SetColorCorrectionMatrix3x3(matrix);
        return this;
    }

    /// <inheritdoc/>
    public override IFrameConverter SetGammaCorrection(float gamma)
    {
        _transformer.SetGammaCorrection(gamma);
        return this;
    }

    /// <inheritdoc/>
    public override IFrameConverter SetDeinterlacingPixelPattern(uint[,] frameIndexPattern)
    {
        _transformer.SetDeinterlacingPixelPattern(frameIndexPattern);
        return this;
    }

    /// <inheritdoc/>
    public override IFrame Convert(IFrame frame)
        => _transformer.GetTransformedFrame(frame);

    /// <inheritdoc/>
    public override IFrame Convert(IFrame frame, uint deinterlacedFrameIndex)
        => _transformer.GetTransformedFrame(frame, (byte)deinterlacedFrameIndex);

    /// <inheritdoc/>
    public override void DeleteFrameBuffers()
    {
        // Releases the buffers but leaves the converter in place. Dispose and the finalizer both
        // end up here.
        _transformer.DeleteUnmanagedResources();
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        IFrameConverter.Logger?.LogDebug("Disposing FrameConverter instance.");
        // Buffers are released before the flag is set. If the release throws, the instance stays
        // unmarked and the finalizer will try again.
        DeleteFrameBuffers();
        _disposed = true;
    }

    /// <summary>
    /// Runs only if Dispose was never called, so unmanaged buffers still get released for
    /// converters that are abandoned undisposed.
    /// </summary>
    ~FrameConverter()
    {
        if (!_disposed)
            DeleteFrameBuffers();
    }
}
