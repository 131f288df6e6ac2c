using System.Buffers.Binary;

namespace M2UI.Core.Packs;

/// <summary>
/// 美术资源不能信任文件名后缀,按内容头判定格式。
/// </summary>
public static class ImageSniffer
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
        return ImageFormat.Unknown;
    }

    /// <summary>
    /// PNG 文件的真实长度(到 IEND 块为止),解不出来返回 null。
    /// </summary>
    public static int? PngRealLength(ReadOnlySpan<byte> data)
    {
        if (Detect(data) != ImageFormat.Png) return null;
        var pos = 8;
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so chunk size =
        // len + 12.
        while (pos + 8 <= data.Length)
        {
            var len = BinaryPrimitives.ReadUInt32BigEndian(data[pos..]);
            var isIend = data[(pos + 4)..(pos + 8)].SequenceEqual("IEND"u8);
            // Computed in long because len is taken from the file and can be as high as 4 GiB.
            var next = pos + 8 + (long)len + 4;
            if (next > data.Length) return null;               // 截断
            pos = (int)next;
            // Trailing bytes after IEND are excluded, which gives the image length within a larger
            // blob.
            if (isIend) return pos;                            // IEND type+data+crc 共 12 字节已在内
        }
        return null;
    }
}
