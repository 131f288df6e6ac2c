using System.Buffers.Binary;

namespace M2UI.Core.Packs;

/// <summary>
/// 美术资源不能信任文件名后缀,按内容头判定格式。
/// </summary>
public static partial class ImageSniffer
{
    private static ReadOnlySpan<byte> PngMagic => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static ImageFormat Detect(ReadOnlySpan<byte> data)
    {
        // The checks run in this order, and each one tests the length first so that short buffers
        // never index past their end.
        if (data.Length >= 8 && data[..8].SequenceEqual(PngMagic)) return ImageFormat.Png;
        // A RIFF container is only WebP when bytes 8–11 say so; other RIFF files return Unknown.
        if (data.Length >= 12 && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F'
            && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P')
            return ImageFormat.WebP;
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8) return ImageFormat.Jpeg;
        if (data.Length >= 3 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F') return ImageFormat.Gif;
        if (data.Length >= 2 && ((data[0] == 0x42 && data[1] == 0x4D) || (data[0] == 0x4D && data[1] == 0x50)))
            return ImageFormat.Bmp;                                       // "BM" (std) or "MP" (old)
        // The TGA test looks for the 18-byte signature at the very start of the data, not at its
        // end.
        if (data.Length >= 18 && data[..18].SequenceEqual(Tga2))
            return ImageFormat.TgaV2;                                     // TRUEVISION-XFILE.\0
        return ImageFormat.Unknown;
    }
}
