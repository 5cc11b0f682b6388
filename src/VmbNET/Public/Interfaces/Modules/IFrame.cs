/*
 * Describes one captured frame and the codes used to interpret it. Each PixelFormatValue code is
 * built from three parts defined further down: a VmbPixelTypeValue in the top byte, a
 * VmbPixelOccupyTypeValue bit count in bits 16–23, and a per-format number in the low 16 bits.
 * AvailableInfoValues, PayloadTypeValue and FrameStatusValue classify what a frame carries and how
 * capture ended. The properties expose the memory block, the image geometry, the id and the
 * timestamp. Chunk data is reached through a callback, and Release is offered alongside Dispose.
 */
using System;

namespace VmbNET;

public interface IFrame : IDisposable
{
    /// <summary>
    /// Each value ORs together a type, a bit count and an id. For Mono8, 0x01000000 | 0x00080000 |
    /// 0x0001 = 0x01080001; shifting that right by 16 and masking with 0xFF gives back 8. Formats
    /// that share type and width, such as Mono10 through Mono16 (all Bit16), differ only in the low
    /// id.
    /// </summary>
    public enum PixelFormatValue : uint
    {
        Mono8 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit8 | 0x0001),
        Mono10 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0003),
        /// <summary>
        /// Packed variants use their packed bit count: Mono10p is 0x01000000 | 0x000A0000 | 0x0046
        /// = 0x010A0046, while Mono10 above uses Bit16.
        /// </summary>
        Mono10p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit10 | 0x0046),
        Mono12 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0005),
        Mono12Packed = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0006),
        Mono12p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0047),
        Mono14 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0025),
        Mono16 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0007),
        /// <summary>
        /// Bayer entries also carry the Mono type bit, so the top byte alone does not tell Bayer
        /// from mono; only the low id does.
        /// </summary>
        BayerGR8 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit8 | 0x0008),
        BayerRG8 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit8 | 0x0009),
        BayerGB8 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit8 | 0x000A),
        BayerBG8 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit8 | 0x000B),
        BayerGR10 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x000C),
        BayerRG10 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x000D),
        BayerGB10 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x000E),
        BayerBG10 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x000F),
        BayerGR12 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0010),
        BayerRG12 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0011),
        BayerGB12 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0012),
        BayerBG12 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0013),
        BayerGR12Packed = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x002A),
        BayerRG12Packed = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x002B),
        BayerGB12Packed = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x002C),
        BayerBG12Packed = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x002D),
        BayerGR10p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit10 | 0x0056),
        BayerRG10p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit10 | 0x0058),
        BayerGB10p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit10 | 0x0054),
        BayerBG10p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit10 | 0x0052),
        BayerGR12p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0057),
        BayerRG12p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0059),
        BayerGB12p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0055),
        BayerGR16 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x002E),
        BayerRG16 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x002F),
        BayerGB16 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0030),
        BayerBG16 = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0031),
        BayerBG12p = ((uint)VmbPixelTypeValue.Mono | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0053),
        /// <summary>
        /// Color entries use 0x02000000; RGB8 is 0x02000000 | 0x00180000 | 0x0014 = 0x02180014,
        /// which means 24 bits per pixel.
        /// </summary>
        RGB8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x0014),
        BGR8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x0015),
        RGB10 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x0018),
        BGR10 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x0019),
        RGB12 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x001A),
        BGR12 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x001B),
        RGB14 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x005E),
        BGR14 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x004A),
        RGB16 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x0033),
        BGR16 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit48 | 0x004B),
        /// <summary>
        /// aRGB8 and RGBa8 both compute to 0x02200016, so they compare equal and turning that value
        /// back into a name yields only one of the two.
        /// </summary>
        aRGB8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit32 | 0x0016),
        RGBa8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit32 | 0x0016),
        BGRa8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit32 | 0x0017),
        /// <summary>
        /// The four-channel 10- to 16-bit formats all occupy Bit64; for example RGBa16 = 0x02000000
        /// | 0x00400000 | 0x0064 = 0x02400064.
        /// </summary>
        RGBa10 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x005F),
        BGRa10 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x004C),
        RGBa12 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x0061),
        BGRa12 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x004E),
        RGBa14 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x0063),
        BGRa14 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x0050),
        RGBa16 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x0064),
        BGRa16 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit64 | 0x0051),
        /// <summary>
        /// YUV and YCbCr codes use the Color type: 411 layouts occupy Bit12, 422 layouts Bit16, and
        /// 444 or 8_CbYCr layouts Bit24.
        /// </summary>
        Yuv411 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x001E),
        Yuv422 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x001F),
        Yuv444 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x0020),
        Yuv422_8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0032),
        YCbCr8_CbYCr = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x003A),
        YCbCr422_8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x003B),
        YCbCr411_8_CbYYCrYY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x003C),
        YCbCr601_8_CbYCr = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x003D),
        YCbCr601_422_8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x003E),
        YCbCr601_411_8_CbYYCrYY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x003F),
        YCbCr709_8_CbYCr = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x0040),
        YCbCr709_422_8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0041),
        YCbCr709_411_8_CbYYCrYY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x0042),
        YCbCr422_8_CbYCrY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0043),
        YCbCr601_422_8_CbYCrY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0044),
        YCbCr709_422_8_CbYCrY = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit16 | 0x0045),
        YCbCr411_8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit12 | 0x005A),

#pragma warning disable CA1069 // Enums values should not be duplicated
        YCbCr8 = ((uint)VmbPixelTypeValue.Color | (uint)VmbPixelOccupyTypeValue.Bit24 | 0x005B),
#pragma warning restore CA1069 // Enums values should not be duplicated

    }

    /// <summary>
    /// Each value is a pixel bit count shifted left by 16, for example Bit12 = 12 &lt;&lt; 16 =
    /// 0x000C0000 and Bit64 = 64 &lt;&lt; 16 = 0x00400000, and every count fits in bits 16–23.
    /// </summary>
    public enum VmbPixelOccupyTypeValue : uint
    {
        Bit8 = 0x00080000,
        Bit10 = 0x000A0000,
        Bit12 = 0x000C0000,
        Bit14 = 0x000E0000,
        Bit16 = 0x00100000,
        Bit24 = 0x00180000,
        Bit32 = 0x00200000,
        Bit48 = 0x00300000,
        Bit64 = 0x00400000
    }

    /// <summary>
    /// These values sit in bits 24 and up, above the bit-count field, so OR-ing the two never
    /// overlaps.
    /// </summary>
    public enum VmbPixelTypeValue : uint
    {
        Mono = 0x01000000,
        Color = 0x02000000
    }

    /// <summary>
    /// Flags that say which frame fields hold data; for example Dimension | Timestamp = 9, and None
    /// means no field.
    /// </summary>
    [Flags]
    public enum AvailableInfoValues : uint
    {
        None = 0,
        Dimension = 1,
        Offset = 2,
        FrameId = 4,
        Timestamp = 8,
        ImageData = 16,
        PayloadType = 32,
        ContainsChunkData = 64

    }

    /// <summary>
    /// The numbers 4 and 10 have no name here, so casting either value yields an unnamed member.
    /// </summary>
    public enum PayloadTypeValue : uint
    {
        Unknown = 0,
        Image = 1,
        Raw = 2,
        File = 3,
        JPEG = 5,
        JPEG2000 = 6,
        H264 = 7,
        ChunkOnly = 8,
        DeviceSpecific = 9,
        GenDC = 11,
    }

    // note: Don't change the values of these enums because they are used in other code directly for performance reasons!
    public enum FrameStatusValue
    {
        /// <summary>
        /// Completed is zero and every other status is negative, so status &lt; 0 marks any status
        /// that is not completed.
        /// </summary>
        Completed = 0,
        Incomplete = -1,
        TooSmall = -2,
        Invalid = -3,
    }


    public ulong Id
    {
        get;
    }

    /// <summary>
    /// Buffer and BufferSize give the frame's memory block as a native pointer and a byte length;
    /// ImageData is a second pointer of its own.
    /// </summary>
    public nint Buffer
    {
        get;
    }

    public uint BufferSize
    {
        get;
    }

    public nint ImageData
    {
        get;
    }

    public FrameStatusValue FrameStatus
    {
        get;
    }

    public PayloadTypeValue PayloadType
    {
        get;
    }

    public PixelFormatValue PixelFormat
    {
        get;
    }

    public uint Width
    {
        get;
    }

    public uint Height
    {
        get;
    }

    public uint OffsetX
    {
        get;
    }

    public uint OffsetY
    {
        get;
    }

    public ulong Timestamp
    {
        get;
    }

    public bool ContainsChunkData
    {
        get;
    }

    /// <summary>
    /// Chunk features are handed to the supplied callback as an IFeatureContainer rather than
    /// returned.
    /// </summary>
    public void AccessChunkData(Action<IFeatureContainer> chunkFeatureContainerAction);
    public void Release();

}
