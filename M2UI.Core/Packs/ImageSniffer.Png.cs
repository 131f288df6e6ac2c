/*
 * Classifies a pack entry's payload by its leading bytes and, for PNG data, finds how many bytes
 * the image really occupies by walking its chunk chain. PngRealLength calls Detect first, so
 * anything that does not start with the PNG signature yields null there.
 */
namespace M2UI.Core.Packs;

/// <summary>Magic-byte classification of an entry's payload.</summary>
public static partial class ImageSniffer
{
    private static readonly byte[] Tga2 = "TRUEVISION-XFILE.\0"u8.ToArray();

    /// <summary>PNG real length = 8 (signature) + chunks up to and including IEND (Length + ChunkType("IEND") + CRC).
    /// Returns null if not a PNG / chunks inconsistent.</summary>
    public static int? PngRealLength(ReadOnlySpan<byte> data)
    {
        if (Detect(data) != ImageFormat.Png) return null;
        // Chunks start right after the 8-byte signature. Each chunk needs 12 bytes (length, type,
        // CRC) in range before its length is read, so truncated data ends the loop with null.
        int pos = 8;
        while (pos + 12 <= data.Length)
        {
            // Length is big-endian; can be any value up to 2^31-1, so
            // Group the bytes as unsigned explicitly before widening to long.
            uint lenU =
                ((uint)data[pos] << 24) |
                ((uint)data[pos + 1] << 16) |
                ((uint)data[pos + 2] << 8) |
                (uint)data[pos + 3];
            long len = lenU; // 0 .. 2^32-1, avoids sign inversion

            // Only an IEND chunk ends the walk, and bytes after it are excluded. For example, an
            // IHDR of length 13 at 8 moves pos to 8 + 12 + 13 = 33, and an empty IEND at 57
            // returns 57 + 12 = 69.
            if (!data.Slice(pos + 4, 4).SequenceEqual("IEND"u8))
                pos = (int)Math.Min(pos + 12 + len, data.Length);       // ChunkType+CRC=8, plus Length=4
            else
                // 12 = Length(4) + ChunkType(4) + CRC(4)
                return (int)(pos + 12 + len);    // includes CRC
        }
        return null;
    }
}
