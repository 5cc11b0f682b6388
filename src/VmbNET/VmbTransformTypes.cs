/*
 * Holds structures and enums for image transforms, several of them laid out for marshalling, plus
 * a reflection helper that prints them. StructToString walks a struct's public fields. It prints
 * primitives and enums as they are and asks nested structs for their ToIndentedString output, so
 * Image nests ImageInfo and ImageInfo nests PixelInfoType, each level indented further.
 * TransformInfo pairs a TransformTypeValue with a TransformParameter union whose members all
 * overlay the same bytes, and its ToString reads only the member that the type selects.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using VmbNET.Internal;

namespace VmbNET
{
    internal static class VmbTransformTypes
    {
        /// <summary>
        /// Builds one "name: value" part for each public field and joins the parts. Primitive and
        /// enum fields print directly, and IntPtr counts as primitive. Any other field type must
        /// have a public ToIndentedString(uint) method, found by name at run time, which receives
        /// the indent currentIndent + nextIndent + 2. If that method is absent, or the field value
        /// is null, the call throws.
        /// </summary>
        internal static string StructToString(object structInstance, uint currentIndent, uint nextIndent)
        {
            FieldInfo[] fields = structInstance.GetType().GetFields();
            string[] parts
                = fields.Select((FieldInfo fieldInfo) =>
                    {
                        object value = fieldInfo.GetValue(structInstance);

                        return fieldInfo.Name + string.Format(": {0}"
                            , fieldInfo.FieldType.IsPrimitive || fieldInfo.FieldType.IsEnum ?
                                value : value.GetType().GetMethod("ToIndentedString").Invoke(value, new object[] { currentIndent + nextIndent + 2 }));
                    }).ToArray();

            // Parts are separated by a comma, a newline and currentIndent spaces. Tracing
            // Image.ToIndentedString(0): nextIndent is nameof(ImageInfo).Length = 9, so imageInfo
            // is printed with indent 11, and its pixelInfo with 11 + 9 + 2 = 22.
            return string.Join(",\n" + new string(' ', (int)currentIndent), parts);
        }

        /// <summary>
        /// Status returned by VmbImageTransform functions, valued as <see cref="VmbErrorCode"/>.
        /// </summary>
        internal enum TransformStatus : int
        {
            Success = VmbErrorCode.Success
        }

        /// <summary>
        /// Pairs a transform kind with its parameter; only the TransformParameter member that
        /// matches TransformType holds meaningful data, since all the members share the same bytes.
        /// </summary>
        internal struct TransformInfo
        {
            public TransformTypeValue TransformType;
            public TransformParameter Parameter;

            /// <summary>
            /// Formats only the parameter member that TransformType selects; the matrix prints row
            /// by row as nine values, and any unlisted type gives "Nothing defined".
            /// </summary>
            public override string ToString()
            {
                string result;

                switch (TransformType)
                {
                case TransformTypeValue.None:
                    result = "None";
                    break;

                case TransformTypeValue.DebayerMode:
                    result = string.Format("Debayer: {0}", Parameter.Debayer.debayerMode);
                    break;

                case TransformTypeValue.ColorCorrectionMatrix:
                    result = string.Format("Matrix: ({0}, {1}, {2}, ", Parameter.Matrix3x3.matrix00, Parameter.Matrix3x3.matrix01, Parameter.Matrix3x3.matrix02)
                             + string.Format("{0}, {1}, {2}, ", Parameter.Matrix3x3.matrix10, Parameter.Matrix3x3.matrix11, Parameter.Matrix3x3.matrix12)
                             + string.Format("{0}, {1}, {2})", Parameter.Matrix3x3.matrix20, Parameter.Matrix3x3.matrix21, Parameter.Matrix3x3.matrix22);
                    break;

                case TransformTypeValue.GammaCorrection:
                    result = string.Format("Gamma: {0}", Parameter.Gamma.gamma);
                    break;

                case TransformTypeValue.Offset:
                    result = string.Format("Offset: {0}", Parameter.Offset.offset);
                    break;

                case TransformTypeValue.Gain:
                    result = string.Format("Gain: {0}", Parameter.Gain.gain);
                    break;

                default:
                    result = "Nothing defined";
                    break;
                }

                return result;
            }
        }

        public struct PixelInfoType
        {
            public uint bitsPerPixel;
            public uint bitsUsed;
            public AlignmentValue alignment;
            public EndiannessValue endianness;
            public PixelLayoutValue pixelLayout;
            public BayerPatternValue bayerPattern;
            public ColorSpaceValue colorSpace;

            /// <summary>
            /// Every field here is a uint or an enum, so nothing recurses and the nextIndent
            /// argument, 17 from nameof(BayerPatternValue), never shows in the output.
            /// </summary>
            public string ToIndentedString(uint currentIndent) => StructToString(this, currentIndent, (uint)nameof(BayerPatternValue).Length);
        }

        public enum AlignmentValue : uint
        {
            MSB = 0,
            LSB = 1,
            LAST = 0xFF
        }

        public enum BayerPatternValue : uint
        {
            RGGB = 0,
            GBRG = 1,
            GRBG = 2,
            BGGR = 3,
            CYGM = 0x80,
            GMCY = 0x81,
            CYMG = 0x82,
            MGCY = 0x83,
            LAST = 0xFF
        }

        public enum ColorSpaceValue : uint
        {
            //Unspecified color space.
            Undefined = 0,
            // ITU BT.709.
            ITU_BT709 = 1,
            // ITU BT.601.
            ITU_BT601 = 2
        }

        public enum EndiannessValue : uint
        {
            Little = 0,
            Big = 1,
            Last = 0xFF
        }

        public enum PixelLayoutValue : uint
        {
            Mono = 0,             // 8-16 bits per pixel, actual bit depth specified in image descriptor
            MonoPacked = 1,             // 8-12 bit grey pixel data with 8/12 bits per pixel, packed together in memory such that each pixel shares its bits with adjacent pixels
            Raw = 2,             // 8-16 bit Bayer pixel data, actual bit depth and Bayer arrangement specified in image descriptor, Bayer tile usually 2x2
            RawPacked = 3,             // 8-12 bit Bayer color filtered pixel data with 8/12 bits per pixel, packed together in memory such that each pixel shares its bits with adjacent pixels
            RGB = 4,
            BGR = 5,
            RGBA = 6,
            BGRA = 7,
            YUV411_UYYVYY = 8,
            YUV411_YYUYYV = 9,
            YUV422_UYVY = 10,
            YUV422_YUYV = 11,
            YUV444_UYV = 12,
            YUV444_YUV = 13,

            // additional original non-packed bit pixel types for proper little and big endian multibyte representation
            MonoP = 14,
            MonoPl = 15,
            RawP = 16,
            RawPl = 17,

            /// <summary>
            /// These six names alias the values 8 to 13 above, so each of those numbers has two
            /// names and converting one to text yields only one of them.
            /// </summary>
            YYCbYYCr411 = 9,
            CbYYCrYY411 = 8,
            YCbYCr422 = 11,
            CbYCrY422 = 10,
            YCbCr444 = 13,
            CbYCr444 = 12,

            Last = 0xFF
        }

        internal struct PixelPattern
        {
            public IntPtr frameIndices;
        }

        public struct ImageInfo
        {
            public uint width;
            public uint height;
            public int stride;              // signed stride might help on bottom-up images  
            public PixelInfoType pixelInfo;

            public string ToIndentedString(uint currentIndent) => StructToString(this, currentIndent, (uint)nameof(ImageInfo).Length);
        }

        internal struct Image
        {
            public uint size;
            public IntPtr buffer;
            public ImageInfo imageInfo;

            /// <summary>
            /// Writes the struct's own marshalled size into size. The constructor runs only for new
            /// Image(); default(Image) and array elements keep size at 0.
            /// </summary>
            public Image()
            {
                buffer = default;
                imageInfo = default;
                size = (uint)Marshal.SizeOf<Image>();
            }

            public string ToIndentedString(uint currentIndent) => StructToString(this, currentIndent, (uint)nameof(ImageInfo).Length);
        }

        public enum TransformTypeValue : uint
        {
            None = 0,
            DebayerMode = 1,
            ColorCorrectionMatrix = 2,
            GammaCorrection = 3,
            Offset = 4,
            Gain = 5
        }

        internal struct TransformParameterMatrix3x3
        {
            public float matrix00, matrix01, matrix02;
            public float matrix10, matrix11, matrix12;
            public float matrix20, matrix21, matrix22;
        }

        internal struct TransformParameterGamma
        {
            public float gamma;
        }

        internal struct TransformParameterOffset
        {
            public int offset;
        }

        internal struct TransformParameterGain
        {
            public uint gain;
        }

        internal struct TransformParameterDebayer
        {
            public IFrameConverter.DebayerModeValue debayerMode;
        }

        /// <summary>
        /// All five members start at offset 0, so the union is sized for its largest member,
        /// Matrix3x3 with nine floats, and writing one member overwrites the others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct TransformParameter
        {
            [FieldOffset(0)]
            public TransformParameterMatrix3x3 Matrix3x3;

            [FieldOffset(0)]
            public TransformParameterDebayer Debayer;

            [FieldOffset(0)]
            public TransformParameterGamma Gamma;

            [FieldOffset(0)]
            public TransformParameterOffset Offset;

            [FieldOffset(0)]
            public TransformParameterGain Gain;
        }

    }

}
