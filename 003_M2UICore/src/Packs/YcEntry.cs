/*
 * One row of the pack's table of contents: the entry's lookup name, where its payload lies in the
 * file and how many bytes it has, plus a source rectangle and a storage code.
 */
namespace M2UI.Core.Packs;

/// <summary>One TOC row of a Yc.pack.</summary>
public sealed class YcEntry
{
    public required string Name { get; init; }     // lowercase relative path, '/' -> '\'
    public byte[]? RawNameBytes { get; init; }      // raw name bytes; overrides Name encoding if non-ASCII
    public required uint StoredSize { get; init; } // u32 StoredSize (compressed/stored length)
    public required uint Offset { get; init; }      // u32 Offset (absolute)
    public short X { get; init; }                   // source rect
    public short Y { get; init; }
    public short Width { get; init; }
    public short Height { get; init; }
    public byte Code { get; init; }                 // 0x00 raw, 0x80 RLE bitstream

    public override string ToString() => $"{Name} [{Width}x{Height}@{Offset:X} {Code:X2}]";
}
