using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace VmbNET;

// **NOTE**: The ILogger type comes from https://learn.microsoft.com/en-us/dotnet/core/extensions/logging?tabs=command-line.
internal abstract class IVmbTransformAdapter
{
    /// <summary>
    /// For the purpose of accessing the logger.
    /// </summary>
    public static ILogger Logger => IVmbSystem.Logger;

    /**
    * \brief Gets [static factory] VmbImageTransform library version as string.
    *
    * \return Version
    */
    public static string GetImageTransformVersion()
        => VmbTransformAdapter.GetImageTransformVersion();

    /**
    * \brief Creates the VimbaImageTransform.
    *
    * \param[in] transformedPixelFormat   Target pixel format of the transformation.
    * \param[in] bufferCount              Buffer count for pipelining transform.
    *
    * \return Transformer
    */
    public static ITransformer CreateTransformer(IFrame.PixelFormatValue transformedPixelFormat, uint bufferCount, ILogger? logger)
        => VmbTransformAdapter.CreateTransformer(transformedPixelFormat, bufferCount, logger);

    /**
    * \brief Creates the VimbaImageTransform with its own buffers for transformation.
    *
    * \param[in] transformedPixelFormat   Target pixel format of the transformation.
    * \param[in] frameBufferPool          Pool of buffers for transformation.
    *
    * \return Transformer
    */
    public static ITransformer CreateTransformer(IFrame.PixelFormatValue transformedPixelFormat, IFrameBufferPool frameBufferPool, ILogger? logger)
        => VmbTransformAdapter.CreateTransformer(transformedPixelFormat, frameBufferPool, logger);

    /**
    * \brief Query the availability of pixel format conversion.
    *
    * \param[in] pixelFormat              Source pixel format.
    * \param[in] conversionPixelFormat    Target pixel format.
    *
    * \return bool
    */
    public static bool IsPixelFormatConversionSupported(IFrame.PixelFormatValue pixelFormat, IFrame.PixelFormatValue conversionPixelFormat)
        => VmbTransformAdapter.IsPixelFormatConversionSupported(pixelFormat, conversionPixelFormat);

    /**
    * \brief Returns supported pixel format conversions.
    *
    * \param[in] pixelFormat              Source pixel format.
    *
    * \return List of pixel formats
    */
    public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(IFrame.PixelFormatValue pixelFormat)
        => VmbTransformAdapter.GetSupportedPixelFormatConversions(pixelFormat);

    /**
    * \brief Transformer
    */
    public abstract class ITransformer
    {
        /**
        * \brief Frees the unmanaged resources of the transformer.
        *
        * \return void
        */
        public abstract void DeleteUnmanagedResources();

        /**
        \brief Sets debayering mode

        \param[in] debayerMode    Debayer mode

        \return void
        */
        public abstract void SetDebayerMode(IFrameConverter.DebayerModeValue debayerMode);

        /**
        \brief Sets color correction matrix

        \param[in] matrix   Color correction matrix

        \return void
        */
        public abstract void SetColorCorrectionMatrix3x3(float[,] matrix);

        /**
        \brief Sets image gamma correction

        \param[in] gamma    Gamma

        \return void
        */
        public abstract void SetGammaCorrection(float gamma);

        /**
        \brief Sets deinterlacing pixel pattern

        \param[in] frameIndexPattern     Each element in this two dimensional array represent the index of a deinterlaced frame in the final product.

        \return void
        */
        public abstract void SetDeinterlacingPixelPattern(uint[,] frameIndexPattern);

        /**
        \brief Gets transformed frame

        \param[in] frame     Input image frame

        \return Converted image frame
        */
        public abstract IFrame GetTransformedFrame(IFrame frame);
            
        /**
        \brief Gets a deinterlaced frame.
        
        \param[in] frame     Input raw frame
        \param[in] deinterlacedFrameIndex     Index of the deinterlaced frame.

        \return Converted image frame
        */
        public abstract IFrame GetTransformedFrame(IFrame frame, byte deinterlacedFrameIndex);
    }
}
