using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Collections;

namespace VmbNET
{
    /// <summary>
    /// This is the adapter for the VmbTransform library. The transformer interface is implemented as a nested class.
    /// </summary>
    internal class VmbTransformAdapter : IVmbTransformAdapter
    {
        /// <summary>
        /// Parameters for VmbTransform_GetImageTransformVersion to throw meaningful exceptions on errors.
        /// </summary>
        private static readonly Dictionary<VmbErrorCode, string> _getImageTransformVersionExceptionParameters =
            new Dictionary<VmbErrorCode, string>() {
                { VmbErrorCode.Other, "Attempted to get the image transform version but received an error code." },
        };

        /// <summary>
        /// Returns the VmbTransform major.minor.patch.build version.
        /// </summary>
        public static unsafe string GetImageTransformVersion()
        {
            // This must start initialised because it is passed by ref; the native call overwrites
            // it on success.
            UInt32 version = 0;

            // Returns version like major:minor:patch:build, each one byte long
            ThrowExceptionOnFailure<TransformError>(_getImageTransformVersionExceptionParameters, IVmbTransformAdapter.Logger)(
                VmbTransform.GetImageTransformVersion(ref version));

            // The four bytes are read in memory order, so on a little-endian machine ptr[0] is the
            // least significant byte of version.
            byte* ptr = (byte*)&version;

            return ptr[0].ToString() + "." + ptr[1].ToString() + "." + ptr[2].ToString() + "." + ptr[3].ToString();
        }

        /// <summary>
        /// Cached values of converted formats for a specific pixel format <see cref="_formatToConversionFormats"/>
        /// and their matching layout and bitsPerPixel parameters <see cref="_formatsToLayout"/>
        /// </summary>
        private static Dictionary<IFrame.PixelFormatValue, HashSet<IFrame.PixelFormatValue>> _formatToConversionFormats = new();

        /// <summary>
        /// This maps (original, transformed) to the layout and bit depth the native library
        /// reported for that pair. The transformer and the static queries both fill it, and it is
        /// shared by every Transformer.
        /// </summary>
        private static Dictionary<(IFrame.PixelFormatValue original, IFrame.PixelFormatValue transformed), (VmbTransformTypes.PixelLayoutValue layout, uint bitsPerPixel)> _formatsToLayout = new();
        
        /// <summary>
        /// A call to VmbTransform.GetCompatiblePixelFormat for a pixel format, layout and bits per pixel always yields the same result.
        /// This is used to avoid unnecessarily calling this method multiple times with the same arguments.
        /// </summary>
        private static HashSet<(IFrame.PixelFormatValue, VmbTransformTypes.PixelLayoutValue, uint)> _getCompatiblePixelFormatCallSet = new HashSet<(IFrame.PixelFormatValue, VmbTransformTypes.PixelLayoutValue, uint)>();

        /// <summary>
        /// This class caches image infos keyed on the last source format, width and height. It owns
        /// native memory for the pixel pattern and the deinterlaced entry array, which
        /// DeleteUnmanagedResources frees.
        /// </summary>
        internal class Transformer : IVmbTransformAdapter.ITransformer
        {
            /// <summary>
            /// Parameters for VmbTransform_SetImageInfoFromPixelFormat to throw meaningful exceptions on errors.
            /// </summary>
            private static readonly Dictionary<VmbErrorCode, string> _setImageInfoFromPixelFormatExceptionParameters =
            new Dictionary<VmbErrorCode, string>() {
                { VmbErrorCode.Other, "Attempted to set image info from a pixel format but received an error code." },
            };

            /// <summary>
            /// Parameters for VmbTransform_SetImageInfoFromInputParameters to throw meaningful exceptions on errors.
            /// </summary>
            private static readonly Dictionary<VmbErrorCode, string> _setImageInfoFromInputParametersExceptionParameters =
            new Dictionary<VmbErrorCode, string>() {
                { VmbErrorCode.NotImplemented, "Attempted to set image info from input parameters but no suitable transformation is implemented."},
                { VmbErrorCode.Other, "Attempted to set image info from input parameters but received an error code."},
            };

            /// <summary>
            /// Parameters for VmbTransform_ImageTransform to throw meaningful exceptions on errors.
            /// </summary>
            private static readonly Dictionary<VmbErrorCode, string> _imageTransformExceptionParameters =
            new Dictionary<VmbErrorCode, string>() {
                { VmbErrorCode.BadParameter, "Attempted to transform an image but either the transformation is not supported or some other parameter is incorrect." },
                { VmbErrorCode.NotImplemented, "Attempted to transform an image but no suitable transformation is implemented." },
                { VmbErrorCode.Other, "Attempted to transform an image but received an error code." },
            };

            /// <summary>
            /// Parameters for VmbTransform_DeinterlaceImage to throw meaningful exceptions on errors.
            /// </summary>
            private static readonly Dictionary<VmbErrorCode, string> _deinterlaceFrameExceptionParameters =
            new Dictionary<VmbErrorCode, string>() {
                { VmbErrorCode.BadParameter, "Attempted to deinterlace an image but some parameter is incorrect." },
            };

            #region Fields

            /// <summary>
            /// The list of transformation instructions which are applied to produce a transformed image.
            /// </summary>
            private readonly List<VmbTransformTypes.TransformInfo> _transformInfos;

            /// <summary>
            /// The original image properties optionally with a buffer containing a original image to be transformed.
            /// </summary>
            private VmbTransformTypes.Image? _image;

            /// <summary>
            /// The deinterlaced original image properties optionally with buffer containing a deinterlaced original image to be transformed.
            /// </summary>
            private VmbTransformTypes.Image? _deinterlacedImage;

            /// <summary>
            /// The transformed image properties optionally with a buffer containing a transformed image.
            /// </summary>
            private VmbTransformTypes.Image? _transformedImage;

            /// <summary>
            /// The pixel format that the transformed images should have.
            /// </summary>
            private IFrame.PixelFormatValue _transformedImagePixelFormat;

            /// <summary>
            /// The pixel format of previously received images.
            /// </summary>
            private IFrame.PixelFormatValue _previousPixelFormat;

            /// <summary>
            /// The width of previously received images.
            /// </summary>
            private uint _previousWidth;

            /// <summary>
            /// The height of previously received images.
            /// </summary>
            private uint _previousHeight;

            /// <summary>
            /// The number of frame buffers for data of transformed images. If set to 0, then own frame buffer will be allocated.
            /// </summary>
            private uint _bufferCount;

            /// <summary>
            /// Frame buffers for data of transformed images. If set to null, then own frame buffer will be allocated.
            /// </summary>
            private IFrameBufferPool? _frameBufferPool;

            /// <summary>
            /// Allows to enumerate over <see cref="_frameBufferPool"/> asynchronous for client code.
            /// </summary>
            private IEnumerator<(nint framebufferPtr, uint framebufferSize)>? _frameBufferPoolEnumerator;

            /// <summary>
            /// Own frame buffer pools replaced by larger ones, kept until the frame buffers are deleted since cached deinterlaced images and returned frames still use them.
            /// </summary>
            private readonly List<IFrameBufferPool> _replacedFrameBufferPools = new();

            /// <summary>
            /// The buffer size of the transformed image that is to be decoded, if no preallocated frame buffers are used and one needs to be allocated.
            /// </summary>
            private uint _bufferSize;

            /// <summary>
            /// The id of a previously received frame as an not yet deinterlaced image.
            /// </summary>
            private ulong? _interlacedFrameId;

            /// <summary>
            /// Array of descriptions of deinterlaced images.
            /// </summary>
            private IntPtr _deinterlacedImagesPtr;

            /// <summary>
            /// Count of deinterlaced images to be retrieved from one original image that was specified on the transform call.
            /// </summary>
            private uint _deinterlacedFrameCount;

            /// <summary>
            /// The pixel pattern that is used to deinterlace the source frame.
            /// </summary>
            private VmbTransformTypes.PixelPattern? _pixelPattern;

            /// <summary>
            /// The pixel pattern row count to determine the height reduction factor for the deinterlaced images.
            /// </summary>
            private int _pixelPatternRows;

            /// <summary>
            /// The pixel pattern columns count to determine the width reduction factor for the deinterlaced images.
            /// </summary>
            private int _pixelPatternCols;

            /// <summary>
            /// A logger instance.
            /// </summary>
            private static ILogger? _logger;

            #endregion

            #region Construction and destruction
            /// <summary>
            /// A transformer which can be used to transform images to the target format
            /// while allocating its own buffers for the transformation to the heap.
            /// </summary>
            /// <param name="transformedPixelFormat">The desired pixel format of the output images.</param>
            /// <param name="bufferCount">How many buffers exactly should be used for transformation output images. Must be positive</param>
            public Transformer(IFrame.PixelFormatValue transformedPixelFormat, UInt32 bufferCount, ILogger logger)
            {
                _transformedImagePixelFormat = transformedPixelFormat;
                _transformInfos = new List<VmbTransformTypes.TransformInfo>();

                // Starting at width and height 0 makes the first frame with a real size count as a
                // change. _image is null at this point anyway, so the infos are built on the first
                // call.
                _previousPixelFormat = IFrame.PixelFormatValue.Mono8;
                _previousWidth = 0;
                _previousHeight = 0;
                // A nonzero count makes GetNextBuffer allocate own pools lazily. _bufferSize 0
                // forces that allocation on the first frame.
                _bufferCount = bufferCount;
                _bufferSize = 0;
                _logger = logger;
            }

            /// <summary>
            /// A transformer which can be used to transform images to the target format while using preallocated frame buffers.
            /// </summary>
            /// <param name="transformedPixelFormat">The desired pixel format of the output images.</param>
            /// <param name="frameBufferPool">Should not be null if the transform output image buffer is already allocated externally so that the frame buffer pool is to be used when transforming</param>
            public Transformer(IFrame.PixelFormatValue transformedPixelFormat, IFrameBufferPool frameBufferPool, ILogger logger)
            {
                _transformedImagePixelFormat = transformedPixelFormat;
                _transformInfos = new List<VmbTransformTypes.TransformInfo>();

                _previousPixelFormat = IFrame.PixelFormatValue.Mono8;
                _previousWidth = 0;
                _previousHeight = 0;
                // With this constructor _bufferCount stays 0. GetNextBuffer therefore never
                // replaces the pool, and DeleteUnmanagedResources leaves it to its owner.
                _frameBufferPool = frameBufferPool;
                // A null pool leaves the enumerator null, and the first GetNextBuffer call then
                // throws.
                _frameBufferPoolEnumerator = frameBufferPool?.GetEnumerator();
                _logger = logger;
            }

            public override void DeleteUnmanagedResources()
            {
                // Only pools this transformer allocated itself, recognised by a nonzero
                // _bufferCount, are disposed here.
                if (0 != (_bufferCount))
                {
                    _frameBufferPool?.Dispose();
                    _replacedFrameBufferPools.ForEach(frameBufferPool => frameBufferPool.Dispose());
                    _replacedFrameBufferPools.Clear();
                }

                if (_pixelPattern != null)
                {
                    // The memory comes from AllocHGlobal in SetDeinterlacingPixelPattern. Clearing
                    // the field afterwards keeps a second call from freeing it twice.
                    Marshal.FreeHGlobal(_pixelPattern.Value.frameIndices);
                    _pixelPattern = null;
                }

                if (_deinterlacedImagesPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_deinterlacedImagesPtr);
                    _deinterlacedImagesPtr = IntPtr.Zero;
                }
            }
            #endregion

            #region Public methods
            public override void SetDebayerMode(IFrameConverter.DebayerModeValue debayerMode)
            {
                VmbTransformTypes.TransformInfo transformInfo = new VmbTransformTypes.TransformInfo();
                transformInfo.TransformType = VmbTransformTypes.TransformTypeValue.DebayerMode;

                VmbTransformTypes.TransformParameterDebayer transformParameterDebayer = new VmbTransformTypes.TransformParameterDebayer();
                transformParameterDebayer.debayerMode = debayerMode;
                transformInfo.Parameter.Debayer = transformParameterDebayer;

                // At most one entry per transform type is kept. Replacing it in place keeps the
                // position where that type was first set, and that position is the order passed to
                // ImageTransform.
                int index = _transformInfos.FindIndex((VmbTransformTypes.TransformInfo foundTransformInfo) => foundTransformInfo.TransformType == VmbTransformTypes.TransformTypeValue.DebayerMode);

                if (index != -1)
                {
                    _transformInfos[index] = transformInfo;
                }
                else
                {
                    _transformInfos.Add(transformInfo);
                }
            }

            public override void SetColorCorrectionMatrix3x3(float[,] matrix)
            {
                VmbTransformTypes.TransformInfo transformInfo = new VmbTransformTypes.TransformInfo();
                transformInfo.TransformType = VmbTransformTypes.TransformTypeValue.ColorCorrectionMatrix;

                VmbTransformTypes.TransformParameterMatrix3x3 transformParameterMatrix3x3 = new VmbTransformTypes.TransformParameterMatrix3x3();
                // The matrix must be at least 3x3; a smaller array throws
                // IndexOutOfRangeException. Element [r, c] is copied to field matrix rc.
                transformParameterMatrix3x3.matrix00 = matrix[0, 0];
                transformParameterMatrix3x3.matrix01 = matrix[0, 1];
                transformParameterMatrix3x3.matrix02 = matrix[0, 2];
                transformParameterMatrix3x3.matrix10 = matrix[1, 0];
                transformParameterMatrix3x3.matrix11 = matrix[1, 1];
                transformParameterMatrix3x3.matrix12 = matrix[1, 2];
                transformParameterMatrix3x3.matrix20 = matrix[2, 0];
                transformParameterMatrix3x3.matrix21 = matrix[2, 1];
                transformParameterMatrix3x3.matrix22 = matrix[2, 2];
                transformInfo.Parameter.Matrix3x3 = transformParameterMatrix3x3;

                int index = _transformInfos.FindIndex((VmbTransformTypes.TransformInfo foundTransformInfo) => foundTransformInfo.TransformType == VmbTransformTypes.TransformTypeValue.ColorCorrectionMatrix);

                if (index != -1)
                {
                    _transformInfos[index] = transformInfo;
                }
                else
                {
                    _transformInfos.Add(transformInfo);
                }
            }

            /// <remarks><inheritdoc cref="IVmbTransformAdapter.ITransformer.SetGammaCorrection(float)"/></remarks>
            public override void SetGammaCorrection(float gamma)
            {
                VmbTransformTypes.TransformInfo transformInfo = new VmbTransformTypes.TransformInfo();
                transformInfo.TransformType = VmbTransformTypes.TransformTypeValue.GammaCorrection;

                VmbTransformTypes.TransformParameterGamma transformParameterGamma = new VmbTransformTypes.TransformParameterGamma();
                transformParameterGamma.gamma = gamma;
                transformInfo.Parameter.Gamma = transformParameterGamma;

                // Same rule as the other setters: one entry per type, replaced in place.
                int index = _transformInfos.FindIndex((VmbTransformTypes.TransformInfo foundTransformInfo) => foundTransformInfo.TransformType == VmbTransformTypes.TransformTypeValue.GammaCorrection);

                if (index != -1)
                {
                    _transformInfos[index] = transformInfo;
                }
                else
                {
                    _transformInfos.Add(transformInfo);
                }
            }

            /// <remarks><inheritdoc cref="IVmbTransformAdapter.ITransformer.SetDeinterlacingPixelPattern(uint[,])"/></remarks>
            public override void SetDeinterlacingPixelPattern(uint[,] frameIndexPattern)
            {
                // Deinterlacing works only with packed mono pixel format or unpacked format with maximum bit depthes between 8 and 16
                if (_transformedImagePixelFormat != IFrame.PixelFormatValue.Mono8
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono10
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono12
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono14
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono16)
                {
                    // The check is against the target format, not the format of incoming frames.
                    throw new VmbNETException(_logger, "Only deinterlaced frames in unpacked mono format are currently supported");
                }

                // Dimension 0 holds the rows and dimension 1 the columns.
                int rowCount = frameIndexPattern.GetLength(0);
                int colCount = frameIndexPattern.GetLength(1);

                // Currently exactly 2u times 2u
                if (2 != rowCount || 2 != colCount)
                {
                    throw new VmbNETException(_logger, "Only 2x2 pixel patterns are currently supported for deinterlacing.");
                }

                // Check if the pattern is well formed
                SortedSet<uint> frameIndices = new SortedSet<uint>();

                // The SortedSet drops duplicate indices and keeps the rest in ascending order,
                // which the checks below rely on.
                for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    for (int colIndex = 0; colIndex < colCount; colIndex++)
                    {
                        frameIndices.Add(frameIndexPattern[rowIndex, colIndex]);
                    }
                }
                // Is the pattern well formed?
                if (0 != frameIndices.First())
                {
                    throw new VmbNETException(_logger, "No frame index equal to 0 is present in the pixel pattern.");
                }

                // After the loop this equals the number of distinct indices and becomes
                // _deinterlacedFrameCount. {{0,1},{2,3}} gives 4; {{0,1},{1,0}} gives 2.
                uint nextIndex = 0;

                // Check pattern for holes
                foreach (uint j in frameIndices)
                {
                    // The set is sorted and starts at 0, so the first gap shows up as the first
                    // mismatch. The message subtracts 1 because nextIndex was already
                    // post-incremented. Example: the set {0, 2} fails at j = 2 with nextIndex then
                    // 2, and it reports that index 1 is missing.
                    if (j != nextIndex++)
                    {
                        throw new VmbNETException(_logger, $"No frame index equal to {nextIndex - 1} is present in the pixel pattern.");
                    }
                }

                VmbTransformTypes.PixelPattern pixelPattern = new VmbTransformTypes.PixelPattern();
                // The native side takes one byte per cell. The hole check above limits a 2x2
                // pattern to indices 0..3, so the byte cast below never truncates.
                pixelPattern.frameIndices = Marshal.AllocHGlobal(rowCount * colCount);

                for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    for (int colIndex = 0; colIndex < colCount; colIndex++)
                    {
                        // For the 2x2 pattern this offset is plain row-major order: cells [0,0],
                        // [0,1], [1,0] and [1,1] land at bytes 0, 1, 2 and 3.
                        Marshal.WriteByte(pixelPattern.frameIndices, rowIndex * rowCount + colIndex, (byte)frameIndexPattern[rowIndex, colIndex]);
                    }
                }

                // A transformed image info cached by the non-deinterlacing overload was built at
                // full width and height. Deinterlaced output is smaller by the pattern size, so it
                // has to be rebuilt.
                if (_pixelPattern == null)
                {
                    // Require update of original image infos. In case that the pixel format on the client is already changed, recreate image infos
                    _transformedImage = null;
                }
                else
                {
                    // Pixel pattern will be updated
                    Marshal.FreeHGlobal(_pixelPattern.Value.frameIndices);

                    // Require new allocation of deinterlaced array
                    if (_deinterlacedImagesPtr != IntPtr.Zero
                        && _deinterlacedFrameCount != nextIndex)
                    {
                        // The array is sized for the old count. GetTransformedFrame(IFrame, byte)
                        // reallocates it lazily with the new count; if the count is unchanged, the
                        // existing array is reused.
                        Marshal.FreeHGlobal(_deinterlacedImagesPtr);
                        _deinterlacedImagesPtr = IntPtr.Zero;
                    }
                }

                _deinterlacedFrameCount = nextIndex;
                _pixelPattern = pixelPattern;
                _pixelPatternRows = rowCount;
                _pixelPatternCols = colCount;
            }

            #endregion
            #region Private methods

            /// <summary>
            /// Get the next buffer from the frame buffer pool
            /// </summary>
            /// <param name="imageInfo">Image infos for calculating required size</param>
            /// <param name="allocationResizeFactor">Additional factor to count with when retrieving the next buffer</param>
            /// <returns>Pointer to the next buffer</returns>
            /// <exception cref="VmbNETException"></exception>
            private nint GetNextBuffer(VmbTransformTypes.ImageInfo imageInfo, uint allocationResizeFactor)
            {
                // Bytes needed = width × height × bitsPerPixel × allocationResizeFactor / 8.
                // Example: 640 × 480 × 16 × 2 / 8 = 1,228,800.
                uint bufferSize = imageInfo.width * imageInfo.height * imageInfo.pixelInfo.bitsPerPixel * allocationResizeFactor / 8;

                // (Re-)Allocate own heap buffers if needed
                if (_bufferCount != 0 && _bufferSize < bufferSize)
                {
                    // Own pools only ever grow. A replaced pool is kept, not disposed, because
                    // frames returned earlier and cached deinterlaced images still point into its
                    // buffers.
                    _bufferSize = bufferSize;
                    if (_frameBufferPool != null)
                    {
                        _replacedFrameBufferPools.Add(_frameBufferPool);
                    }
                    _frameBufferPool = new SingleUseFrameBufferPool(_bufferCount, _bufferSize, 1, IFrameConverter.Logger);
                    // A fresh enumerator starts again at the new pool's first buffer.
                    _frameBufferPoolEnumerator = _frameBufferPool.GetEnumerator();
                }

                // This is reached when the transformer was built with bufferCount 0, or with a
                // null pool.
                if (_frameBufferPoolEnumerator == null)
                {
                    throw new VmbNETException(IFrameConverter.Logger, $"Frame buffer pool cannot be enumerated.");
                }

                // When the buffers run out, enumeration restarts at the first one, so buffers are
                // handed out in a cycle. A frame returned earlier is overwritten once every other
                // buffer has been used after it.
                if (!_frameBufferPoolEnumerator.MoveNext())
                {
                    // Fallback: this only happens if expertModeOn == true, and the framebufferCount provided is insufficient
                    _frameBufferPoolEnumerator.Reset();
                    _frameBufferPoolEnumerator.MoveNext();
                }

                // An external pool may hold buffers smaller than the current image needs. Own
                // pools are always at least this size.
                if (_frameBufferPoolEnumerator.Current.framebufferSize < bufferSize)
                {
                    throw new VmbNETException(_logger, $"Required buffer size is {bufferSize}, but provided size is {_frameBufferPoolEnumerator.Current.framebufferSize}.");
                }

                return _frameBufferPoolEnumerator.Current.framebufferPtr;
            }

            /// <remarks><inheritdoc cref="IVmbTransformAdapter.ITransformer.GetTransformedFrame(IFrame)"/></remarks>
            public override IFrame GetTransformedFrame(IFrame frame)
            {
                // Once a pixel pattern is set, only the overload taking a deinterlaced frame index
                // can be used.
                if (_pixelPattern != null)
                {
                    throw new VmbNETException(IFrameConverter.Logger, "Deinterlaced frame index was not specified.");
                }

                // If the pixel format has changed or we have not transformed the first frame, setup ready for transform data...
                if (frame.PixelFormat != _previousPixelFormat ||
                    frame.Width != _previousWidth ||
                    frame.Height != _previousHeight)
                {
                    /* Force src/transform data out of date */
                    _image = null;
                    // Transformed infos depend on the source size and format as well, so they are
                    // rebuilt together with the source infos.
                    _transformedImage = null;
                    _previousPixelFormat = frame.PixelFormat;
                    _previousWidth = frame.Width;
                    _previousHeight = frame.Height;
                }

                VmbTransformTypes.Image image;
                // Update image infos if needed
                if (_image == null)
                {
                    image = GetNewImageInfos(frame, 1, 1);

                    _image = image;
                }
                else
                {
                    image = _image.Value;
                }

                // Image is a value type, so setting the buffer here changes only the local copy.
                // The cached _image keeps its infos without pointing at any particular frame's
                // data.
                image.buffer = frame.ImageData;

                VmbTransformTypes.Image transformedImage;

                // In case the source buffer does not need to be transformed, apply source buffer and image info directly
                if (_transformInfos.Count == 0
                    && _transformedImagePixelFormat == frame.PixelFormat)
                {
                    // transformedImage is a copy of the source infos, including the source buffer.
                    // The buffer is replaced by a pool buffer just below, so even this path writes
                    // its output into a pool buffer and never returns the caller's frame memory.
                    transformedImage = image;
                }
                else
                {
                    // Update transformed image infos if needed
                    if (null == _transformedImage)
                    {
                        // Obtain the transformed image infos
                        transformedImage = GetNewTransformedImageInfos(frame, 1, 1);
                        _transformedImage = transformedImage;
                    }
                    else
                    {
                        transformedImage = _transformedImage.Value;
                    }
                }

                transformedImage.buffer = GetNextBuffer(transformedImage.imageInfo, 1);

                // Transform the image
                GetTransformedImage(image, transformedImage);

                VmbTransformTypes.ImageInfo imageInfo = transformedImage.imageInfo;

                // The returned frame has a no-op release callback and a chunk accessor that always
                // throws. Its data lives in a pool buffer that stays valid until the pool
                // enumerator wraps around to it again.
                return new Frame(() => { }, (_) => throw new VmbNETException(IFrameConverter.Logger,
                    "Chunk data is not available in this frame."), IFrameConverter.Logger)
                {
                    Id = frame.Id,
                    Buffer = transformedImage.buffer,
                    BufferSize = imageInfo.width * imageInfo.height * imageInfo.pixelInfo.bitsPerPixel / 8,
                    ImageData = transformedImage.buffer,
                    FrameStatus = frame.FrameStatus,
                    PayloadType = frame.PayloadType,
                    PixelFormat = _transformedImagePixelFormat,
                    Width = imageInfo.width,
                    Height = imageInfo.height,
                    OffsetX = frame.OffsetX,
                    OffsetY = frame.OffsetY,
                    Timestamp = frame.Timestamp,
                    ContainsChunkData = false
                };
            }

            /// <remarks><inheritdoc cref="IVmbTransformAdapter.ITransformer.GetTransformedFrame(IFrame, byte)"/></remarks>
            public override IFrame GetTransformedFrame(IFrame frame, byte deinterlacedFrameIndex)
            {
                // This repeats the format rule of SetDeinterlacingPixelPattern, because the target
                // format is fixed at construction.
                if (_transformedImagePixelFormat != IFrame.PixelFormatValue.Mono8
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono10
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono12
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono14
                    && _transformedImagePixelFormat != IFrame.PixelFormatValue.Mono16)
                {
                    throw new VmbNETException(_logger, "Only deinterlaced frames in unpacked mono format are currently supported");
                }

                if (_pixelPattern == null)
                {
                    throw new VmbNETException(IFrameConverter.Logger, "Pixel pattern for deinterlacing was not specified.");
                }

                // If the pixel format has changed or we have not transformed the first frame, setup ready for transform data...
                if (frame.PixelFormat != _previousPixelFormat ||
                    frame.Width != _previousWidth ||
                    frame.Height != _previousHeight)
                {
                    /* Force src/transform data out of date */
                    _image = null;
                    // Every deinterlaced entry carries the old reduced size, so both the infos and
                    // the entry array are rebuilt for the new source geometry.
                    _deinterlacedImage = null;
                    _transformedImage = null;

                    if (_deinterlacedImagesPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_deinterlacedImagesPtr);
                        _deinterlacedImagesPtr = IntPtr.Zero;
                    }

                    _previousPixelFormat = frame.PixelFormat;
                    _previousWidth = frame.Width;
                    _previousHeight = frame.Height;
                }

                // Deinterlacing runs once per source frame. Later calls with the same frame Id and
                // intact caches only read another entry from _deinterlacedImagesPtr, so asking for
                // every index of one frame costs a single native deinterlace.
                VmbTransformTypes.Image image;

                // Recreate original image infos array if needed
                if (_interlacedFrameId != frame.Id ||
                    _deinterlacedImagesPtr == IntPtr.Zero ||
                    _image == null ||
                    _deinterlacedImage == null)
                {
                    // Update image infos if needed
                    if (_image == null)
                    {
                        image = GetNewImageInfos(frame, 1, 1);

                        _image = image;
                    }
                    else
                    {
                        image = _image.Value;
                    }

                    image.buffer = frame.ImageData;

                    VmbTransformTypes.Image deinterlacedImageInfos;

                    // Update deinterlaced image infos if needed
                    if (_deinterlacedImage == null)
                    {
                        // Obtain the transformed image infos
                        deinterlacedImageInfos = GetNewImageInfos(frame, (uint)_pixelPatternCols, (uint)_pixelPatternRows);

                        _deinterlacedImage = deinterlacedImageInfos;
                    }
                    else
                    {
                        deinterlacedImageInfos = _deinterlacedImage.Value;
                    }

                    if (_deinterlacedImagesPtr == IntPtr.Zero)
                    {
                        // One Image struct per deinterlaced output. The size must follow
                        // _deinterlacedFrameCount, which is why changing the pattern count frees
                        // this array.
                        _deinterlacedImagesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<VmbTransformTypes.Image>() * (int)_deinterlacedFrameCount);
                    }

                    // Deinterlace the image
                    GetDeinterlacedImages(image, deinterlacedImageInfos);

                    // The Id is recorded only after DeinterlaceImage succeeded. If that call
                    // throws, the next call for the same frame deinterlaces again instead of
                    // reading stale entries.
                    _interlacedFrameId = frame.Id;
                }

                // This reads a copy of one entry; deinterlacedFrameIndex must be below
                // _deinterlacedFrameCount. The offset is index × size of Image, so index 2 starts
                // two structs past the array start.
                image = Marshal.PtrToStructure<VmbTransformTypes.Image>(_deinterlacedImagesPtr + (deinterlacedFrameIndex * Marshal.SizeOf<VmbTransformTypes.Image>()));

                IntPtr imageBuffer;
                VmbTransformTypes.ImageInfo imageInfo;

                // In case the source buffer does not need to be transformed, apply source buffer and image info directly
                if (_transformInfos.Count == 0
                    && _transformedImagePixelFormat == frame.PixelFormat
                    && _pixelPattern != null)
                {
                    // No further transform is needed, so the returned frame points straight at the
                    // pool buffer the deinterlacer filled. That buffer is handed out again once
                    // the pool enumerator wraps around.
                    imageBuffer = image.buffer;
                    imageInfo = image.imageInfo;
                }
                else
                {
                    VmbTransformTypes.Image transformedImage;

                    // Update transformed image infos if needed
                    if (null == _transformedImage)
                    {
                        // Obtain the transformed image infos
                        transformedImage = GetNewTransformedImageInfos(frame, (uint)_pixelPatternCols, (uint)_pixelPatternRows);
                        _transformedImage = transformedImage;
                    }
                    else
                    {
                        transformedImage = _transformedImage.Value;
                    }

                    // The requested size is twice the image size, e.g. 1,228,800 bytes for 640x480
                    // Mono16.
                    imageBuffer = GetNextBuffer(transformedImage.imageInfo, 2);

                    transformedImage.buffer = imageBuffer;

                    // Transform the image
                    GetTransformedImage(image, transformedImage);

                    imageInfo = transformedImage.imageInfo;
                }

                return new Frame(() => { }, (_) => throw new VmbNETException(IFrameConverter.Logger,
                    "Chunk data is not available in this frame."), IFrameConverter.Logger)
                {
                    Id = frame.Id,
                    Buffer = imageBuffer,
                    BufferSize = imageInfo.width * imageInfo.height * imageInfo.pixelInfo.bitsPerPixel / 8,
                    ImageData = imageBuffer,
                    FrameStatus = frame.FrameStatus,
                    PayloadType = frame.PayloadType,
                    PixelFormat = _transformedImagePixelFormat,
                    Width = imageInfo.width,
                    Height = imageInfo.height,
                    OffsetX = frame.OffsetX,
                    OffsetY = frame.OffsetY,
                    Timestamp = frame.Timestamp,
                    ContainsChunkData = false
                };
            }

            /// <summary>
            /// Gets a new image info struct from a frame and a potential reduction of frame width and columns for checking pixel formats and
            /// layout conversion possibilities
            /// </summary>
            private VmbTransformTypes.Image GetNewImageInfos(IFrame frame, uint widthReductionFactor, uint heightReductionFactor)
            {
                _logger?.LogDebug($"Transforming from image with pixel format: {frame.PixelFormat}, width: {frame.Width}, height: {frame.Height}");

                // The zero-initialised struct is filled by the native call. Width and height are
                // divided as integers, so with a factor of 2 a width of 1281 becomes 640 and the
                // last column is dropped.
                VmbTransformTypes.Image image = new VmbTransformTypes.Image();

                // Let Vimba X to set the image info for the frame
                ThrowExceptionOnFailure<TransformError>(_setImageInfoFromPixelFormatExceptionParameters, IVmbTransformAdapter.Logger)(
                    VmbTransform.SetImageInfoFromPixelFormat(frame.PixelFormat,
                    frame.Width / widthReductionFactor,
                    frame.Height / heightReductionFactor,
                    ref image));

                _logger?.LogDebug($"Transforming from image with info:\n" + image.ToIndentedString(0));

                return image;
            }

            /// <summary>
            /// Gets a new image info struct for a transformed image from a frame and a potential reduction of frame width and columns for checking pixel formats and
            /// layout conversion possibilities
            /// </summary>
            private VmbTransformTypes.Image GetNewTransformedImageInfos(IFrame frame, uint widthReductionFactor, uint heightReductionFactor)
            {
                // Determine the pixel layout corresponding to the target pixel format
                IFrame.PixelFormatValue originalPixelFormat = frame.PixelFormat;

                // Last serves as the "not found" marker tested after the search.
                VmbTransformTypes.PixelLayoutValue pixelLayout = VmbTransformTypes.PixelLayoutValue.Last;

                // Convert the pixel formats to layouts in the range 8Bpp-16Bpp and store them for later use when transforming or deinterlacing
                // Note that the cache will not be updated with every call even though a pixel format conversion is supported. This is intended behavior in order to avoid
                // unnecessary calls. For the low padding unpacked mono pixel formats it is intended to output them as packed format when deinterlacing for example.
                uint bitsPerPixel = 0;
                VmbTransformTypes.Image transformedImage = new VmbTransformTypes.Image();

                // Check if conversion was already executed
                if (_formatsToLayout.TryGetValue((originalPixelFormat, _transformedImagePixelFormat), out (VmbTransformTypes.PixelLayoutValue layout, uint bitsPerPixel) layoutAndBitsPerPixelForConversion))
                {
                    // A cache hit skips every native query. Entries come from this method, from
                    // IsPixelFormatConversionSupported or from GetSupportedPixelFormatConversions.
                    pixelLayout = layoutAndBitsPerPixelForConversion.layout;
                    bitsPerPixel = layoutAndBitsPerPixelForConversion.bitsPerPixel;
                }
                else
                {
                    // Layouts are tried in enum value order and, within each layout, 8 bits before
                    // 16. The first combination that yields the target format wins, so reordering
                    // either changes the chosen layout.
                    UInt32[] bitsPerPixelSet = new uint[] { 8, 16 };

                    // Obtain possible target pixel layouts until the conversion is compatible with the targeted pixel format
                    foreach (VmbTransformTypes.PixelLayoutValue targetLayout in Enum.GetValues(typeof(VmbTransformTypes.PixelLayoutValue)).Cast<VmbTransformTypes.PixelLayoutValue>())
                    {
                        bool conversionFound = false;

                        // Find a conversion, iterate with both bit depthes 8 and 16 first
                        foreach (uint targetBitsPerPixel in bitsPerPixelSet)
                        {
                            // Insert new combination if the target pixel format is not in one of the sets of converted formats.
                            if (_getCompatiblePixelFormatCallSet.Add((originalPixelFormat, targetLayout, targetBitsPerPixel)))
                            {
                                // Each (format, layout, bits) triple is queried natively only once
                                // per process. A triple already used by an earlier search had any
                                // successful result stored in _formatsToLayout, which the lookup
                                // above already consulted. Mono8 is only an out placeholder,
                                // overwritten when the call succeeds.
                                IFrame.PixelFormatValue newTargetPixelFormat = IFrame.PixelFormatValue.Mono8;
                                VmbTransformTypes.TransformStatus status = VmbTransform.GetCompatiblePixelFormat(ref newTargetPixelFormat,
                                    originalPixelFormat,
                                    targetLayout,
                                    targetBitsPerPixel);

                                // If a new target pixel layout and bits per pixel parameters are discovered, add it to map (original pixel format -> new converted pixel formats)
                                if (status == VmbTransformTypes.TransformStatus.Success)
                                {
                                    if (!_formatToConversionFormats.ContainsKey(originalPixelFormat))
                                    {
                                        _formatToConversionFormats[originalPixelFormat] = new HashSet<IFrame.PixelFormatValue>();
                                    }

                                    _formatToConversionFormats[originalPixelFormat].Add(newTargetPixelFormat);

                                    // Furthermore, the discovered layout and bits per pixel parameters are stored so that these conversions are not executed again
                                    _formatsToLayout[(originalPixelFormat, newTargetPixelFormat)] = (targetLayout, targetBitsPerPixel);

                                    // If the obtained pixel format is the one we actually want, stop here and record the pixel layout
                                    if (newTargetPixelFormat == _transformedImagePixelFormat)
                                    {
                                        pixelLayout = targetLayout;
                                        bitsPerPixel = targetBitsPerPixel;
                                        conversionFound = true;
                                        // This ends the bit-depth loop; the flag below ends the
                                        // layout loop as well.
                                        break;
                                    }
                                }
                            }
                        }

                        if (conversionFound)
                        {
                            break;
                        }
                    }

                    // A failed search still leaves its triples in
                    // _getCompatiblePixelFormatCallSet. A repeat request for the same pair
                    // therefore makes no native calls and throws again.
                    if (pixelLayout == VmbTransformTypes.PixelLayoutValue.Last)
                    {
                        throw new VmbNETException(_logger, $"No converted pixel format exists for the frame's pixel format.");
                    }
                }

                _logger?.LogDebug($"Transformed image pixel layout: {pixelLayout}, bits per pixel: {bitsPerPixel}");

                // Let Vimba X set the image infos
                ThrowExceptionOnFailure<TransformError>(_setImageInfoFromInputParametersExceptionParameters, IVmbTransformAdapter.Logger)(
                    VmbTransform.SetImageInfoFromInputParameters(originalPixelFormat,
                    frame.Width / widthReductionFactor,
                    frame.Height / heightReductionFactor,
                    pixelLayout,
                    bitsPerPixel,
                    ref transformedImage));

                // The library may settle on a different layout than requested. This guard keeps
                // infos that disagree with the cached layout from reaching the transform.
                if (transformedImage.imageInfo.pixelInfo.pixelLayout != pixelLayout)
                {
                    throw new VmbNETException(_logger, "Problem in VmbImageTransform");
                }

                _logger?.LogDebug("Transformed image info:\n" + transformedImage.ToIndentedString(0));

                _logger?.LogDebug("Using transform infos:\n" + string.Join(", \n", _transformInfos.Select((VmbTransformTypes.TransformInfo transformInfo) => transformInfo.ToString()).ToArray()));

                return transformedImage;
            }

            /// <summary>
            /// Calls the native transform
            /// </summary>
            /// <param name="image">the source image</param>
            /// <param name="transformedImage">the destination image</param>
            private void GetTransformedImage(VmbTransformTypes.Image image, VmbTransformTypes.Image transformedImage)
            {
                // The transforms are passed in list order as a snapshot array. The structs are
                // copies, so only the native side writes into the output buffer.
                ThrowExceptionOnFailure<TransformError>(_imageTransformExceptionParameters, IVmbTransformAdapter.Logger)(
                    VmbTransform.ImageTransform(
                        ref image,
                        ref transformedImage,
                        _transformInfos.ToArray(),
                        (uint)_transformInfos.Count()));
            }


            /// <summary>
            /// Get the individual deinterlaced images for a source image and deinterlaced image info that can be transformed more 
            /// </summary>
            /// <param name="image">Source image</param>
            /// <param name="deinterlacedImage">Target deinterlaced image info</param>
            /// <exception cref="VmbNETException"></exception>
            private void GetDeinterlacedImages(VmbTransformTypes.Image image, VmbTransformTypes.Image deinterlacedImage)
            {
                // This is a temporary native array of pointers, one per output, each pointing at a
                // slot in _deinterlacedImagesPtr. The finally block frees it whether or not the
                // native call throws; the slots themselves stay cached.
                var deinterlacedImagesPtr = Marshal.AllocHGlobal((int)_deinterlacedFrameCount * IntPtr.Size);
                try
                {
                    // Allocate and set all needed deinterlaced images structs in the array
                    for (uint i = 0; i < _deinterlacedFrameCount; i++)
                    {
                        // Each deinterlaced output gets its own pool buffer. A pool with fewer
                        // buffers than _deinterlacedFrameCount wraps around and hands the same
                        // buffer to more than one output.
                        deinterlacedImage.buffer = GetNextBuffer(deinterlacedImage.imageInfo, 2);

                        IntPtr imagePtr = _deinterlacedImagesPtr + (int)i * Marshal.SizeOf<VmbTransformTypes.Image>();

                        Marshal.StructureToPtr<VmbTransformTypes.Image>(deinterlacedImage, imagePtr, false);
                        Marshal.WriteIntPtr(deinterlacedImagesPtr, (int)((uint)IntPtr.Size * i), imagePtr);
                    }

                    // Callers reach this only after checking that _pixelPattern is set, so Value
                    // does not throw here.
                    ThrowExceptionOnFailure<TransformError>(_deinterlaceFrameExceptionParameters, IVmbTransformAdapter.Logger)(
                        VmbTransform.DeinterlaceImage(ref image, _pixelPattern.Value.frameIndices, deinterlacedImagesPtr, _deinterlacedFrameCount));
                }
                finally
                {
                    Marshal.FreeHGlobal(deinterlacedImagesPtr);
                }
            }
            #endregion
        }
        #region Static methods

        /// <summary>
        /// Create a transformer that allocates its own heap space for transformed output images
        /// </summary>
        /// <param name="transformedPixelFormat">The pixel format to transform images to</param>
        /// <param name="bufferCount">How many frame buffers need to be allocated for output images on the heap. Must be positive</param>
        /// <returns>Transformed data in memory</returns>
        public static IVmbTransformAdapter.ITransformer CreateTransformer(IFrame.PixelFormatValue transformedPixelFormat, uint bufferCount, ILogger logger)
        {
            return new Transformer(transformedPixelFormat, bufferCount, logger);
        }

        /// <summary>
        /// Create a transformer that uses a frame buffer pool as allocated output memory for transformation
        /// </summary>
        /// <param name="transformedPixelFormat">The pixel format to transform images to</param>
        /// <param name="frameBufferPool">Frame buffers that should be used when storing the output data</param>
        /// <returns>Transformed data in memory</returns>
        public static IVmbTransformAdapter.ITransformer CreateTransformer(IFrame.PixelFormatValue transformedPixelFormat, IFrameBufferPool frameBufferPool, ILogger logger)
        {
            return new Transformer(transformedPixelFormat, frameBufferPool, logger);
        }

        /// <summary>
        /// Checks whether a specifc pixel format supports a specific conversion to another pixel format.
        /// </summary>
        public static bool IsPixelFormatConversionSupported(IFrame.PixelFormatValue pixelFormat, IFrame.PixelFormatValue conversionPixelFormat)
        {
            // Found the conversion pair in the cache and it exists. Return true
            if (_formatToConversionFormats.ContainsKey(pixelFormat) &&
                _formatToConversionFormats[pixelFormat].Contains(conversionPixelFormat))
            {
                // Only successful conversions are cached here. A pair that failed before is still
                // answered without native calls, because every triple it needs is already in
                // _getCompatiblePixelFormatCallSet.
                return true;
            }

            UInt32[] bitsPerPixelSet = new uint[] { 8, 16 };

            // Check by brute force if the pixel format is supported. First iterate with 8 and then with 16 bits per pixel
            foreach (VmbTransformTypes.PixelLayoutValue targetLayout in Enum.GetValues(typeof(VmbTransformTypes.PixelLayoutValue)).Cast<VmbTransformTypes.PixelLayoutValue>())
            {
                foreach (uint targetBitsPerPixel in bitsPerPixelSet)
                {
                    // Do not call the function if the cached sets already determined conversion was not successful
                    if (_getCompatiblePixelFormatCallSet.Add((pixelFormat, targetLayout, targetBitsPerPixel)))
                    {
                        IFrame.PixelFormatValue newConversionPixelFormat = IFrame.PixelFormatValue.Mono8;
                        VmbTransformTypes.TransformStatus status = VmbTransform.GetCompatiblePixelFormat(
                            ref newConversionPixelFormat,
                            pixelFormat,
                            targetLayout,
                            targetBitsPerPixel);

                        // Found a conversion not previously stored, update cache
                        if (status == VmbTransformTypes.TransformStatus.Success)
                        {
                            // Save new target format
                            if (!_formatToConversionFormats.ContainsKey(pixelFormat))
                            {
                                _formatToConversionFormats[pixelFormat] = new HashSet<IFrame.PixelFormatValue>();
                            }

                            _formatToConversionFormats[pixelFormat].Add(newConversionPixelFormat);

                            // Also store the layout parameters for when they are needed in the Transformer class
                            _formatsToLayout[(pixelFormat, newConversionPixelFormat)] = (targetLayout, targetBitsPerPixel);

                            if (newConversionPixelFormat == conversionPixelFormat)
                            {
                                // This returns early and leaves the remaining triples unqueried,
                                // so a later call can still discover them.
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <remarks><inheritdoc cref="IVmbTransformAdapter.GetSupportedPixelFormatConversions(IFrame.PixelFormatValue)"/></remarks>
        public static List<IFrame.PixelFormatValue> GetSupportedPixelFormatConversions(IFrame.PixelFormatValue pixelFormat)
        {
            HashSet<IFrame.PixelFormatValue>? conversionPixelFormats = null;

            UInt32[] bitsPerPixelSet = new uint[] { 8, 16 };

            // Check by brute force if the pixel format is supported. First iterate with 8 and then with 16 bits per pixel
            foreach (VmbTransformTypes.PixelLayoutValue targetLayout in Enum.GetValues(typeof(VmbTransformTypes.PixelLayoutValue)).Cast<VmbTransformTypes.PixelLayoutValue>())
            {
                foreach (uint targetBitsPerPixel in bitsPerPixelSet)
                {
                    // Do not call the function if the cached sets already determined conversion was not successful
                    if (_getCompatiblePixelFormatCallSet.Add((pixelFormat, targetLayout, targetBitsPerPixel)))
                    {
                        IFrame.PixelFormatValue newConversionPixelFormat = IFrame.PixelFormatValue.Mono8;
                        VmbTransformTypes.TransformStatus status = VmbTransform.GetCompatiblePixelFormat(
                            ref newConversionPixelFormat,
                            pixelFormat,
                            targetLayout,
                            targetBitsPerPixel);

                        // Found the conversion and it is the one not previously stored. Conversion is supported, update cache
                        if (status == VmbTransformTypes.TransformStatus.Success)
                        {
                            // Save new target format
                            if (!_formatToConversionFormats.ContainsKey(pixelFormat))
                            {
                                _formatToConversionFormats[pixelFormat] = new HashSet<IFrame.PixelFormatValue>();
                            }

                            // This refers to the shared cached set, so conversions found by
                            // earlier calls are included in the result.
                            conversionPixelFormats = _formatToConversionFormats[pixelFormat];
                            conversionPixelFormats.Add(newConversionPixelFormat);

                            // Also store the layout parameters for when they are needed in the Transformer class
                            _formatsToLayout[(pixelFormat, newConversionPixelFormat)] = (targetLayout, targetBitsPerPixel);
                        }
                    }
                }
            }

            // This covers the case where every triple was already queried, so the answer comes
            // from the cache alone.
            if (conversionPixelFormats == null && _formatToConversionFormats.ContainsKey(pixelFormat))
            {
                conversionPixelFormats = _formatToConversionFormats[pixelFormat];
            }

            // ToList hands out a copy, so callers cannot change the cache. The result is an empty
            // list when no conversion is known.
            return conversionPixelFormats?.ToList() ?? new List<IFrame.PixelFormatValue>();
        }
        #endregion

        /// <summary>
        /// Generate an exception handler function for a given lookup of exception messages based on return codes (<see cref="exceptionParameters"/>).
        /// </summary>
        /// <typeparam name="TSourceError">Exception construction type parameter.</typeparam>
        /// <param name="exceptionParameters">Lookup between possible error values and exception parameter msgs.</param>
        /// <param name="logger">Relevant logger, may be null.</param>
        /// <param name="args">Optional exception parameter msg format arguments.</param>
        /// <returns>Generated exception handler.</returns>
        private static Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnFailure<TSourceError>(Dictionary<VmbErrorCode, string> exceptionParameters,
            ILogger? logger, params object[] args) where TSourceError : struct
        {
            // Same as the overload below, with no error codes excluded.
            return ThrowExceptionOnFailure<TSourceError>(exceptionParameters, Array.Empty<VmbErrorCode>(), logger, args);
        }
       
        /// <summary>
        /// Generate an exception handler function for a given lookup of exception messages based on return codes (<see cref="exceptionParameters"/>).
        /// </summary>
        /// <typeparam name="TSourceError">Exception construction type parameter.</typeparam>
        /// <param name="exceptionParameters">Lookup between possible error values and exception parameter msgs.</param>
        /// <param name="excludedErrorCodes">Error codes for which no exception is thrown.</param>
        /// <param name="logger">Relevant logger, may be null.</param>
        /// <param name="args">Optional exception parameter msg format arguments.</param>
        /// <returns>Generated exception handler.</returns>
        private static Func<VmbErrorCode, VmbErrorCode> ThrowExceptionOnFailure<TSourceError>(Dictionary<VmbErrorCode,
            string> exceptionParameters, VmbErrorCode[] excludedErrorCodes, ILogger? logger, 
            params object[] args) where TSourceError : struct
        {
            // The returned function is applied to the native return code, as in
            // ThrowExceptionOnFailure(...)(NativeCall(...)). The native call therefore runs before
            // any check.
            return (VmbErrorCode error) =>
            {
                if (error != VmbErrorCode.Success && !excludedErrorCodes.Contains(error))
                {
                    // A message for the exact code is used first, then the Other message, then a
                    // generic text. Messages go through string.Format with args, so a brace in a
                    // message would be read as a placeholder.
                    if (exceptionParameters.TryGetValue(error, out string? msg))
                    {
                        throw new VmbException<TSourceError>(logger, string.Format(msg, args), error);
                    }
                    else if (exceptionParameters.TryGetValue(VmbErrorCode.Other, out string? otherMsg))
                    {
                        throw new VmbException<TSourceError>(logger, string.Format(otherMsg, args), error);
                    }
                    else
                    {
                        throw new VmbNETException(logger, string.Format("Failure in VmbNET caused by VmbTransform error: {0}", error));
                    }
                }

                // Success and excluded codes pass through unchanged.
                return error;
            };
        }
    }
}
