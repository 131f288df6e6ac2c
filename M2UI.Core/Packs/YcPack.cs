/*
 * Opens a ycPack archive and checks its 16-byte header. It then reads the whole TOC, from the
 * offset in the header to the end of the file, and parses it once into a case-sensitive name
 * lookup and a list in TOC order. Entry payloads are read later, on demand, from the FileStream
 * that stays open, with a lock around each Seek and Read pair. Audit checks each entry's data
 * range against the TOC region and the file end. The pack owns the stream, and Dispose closes it.
 */
using System.Buffers.Binary;
using System.Text;

namespace M2UI.Core.Packs;

/// <summary>
/// ycPack 资源包目录里的一条。
///
/// 包布局
/// ─ header  16 B = "www.sdo.com\0" + toc_offset:u32
/// ─ payload[]      无填充
/// ─ TOC            count:u32 + entry×count,到 EOF
///   entry = name_length:u32 + name(\0 填充) + file_size:u32 + offset:u32
///         + cut_x:s16 + cut_y:s16 + load_w:s16 + load_h:s16 + code:u8
/// </summary>
public sealed partial class YcEntry
{
    public required string Name { get; init; }          // 文件名(在 \0 处截断后按 UTF-8 解码)
    public byte[]? RawNameBytes { get; init; }          // 包里登记的原始名字字节
    public required uint StoredSize { get; init; }
    public required uint Offset { get; init; }
    public short X { get; init; }                        // cut_x/cut_y/load_w/load_h 贴图元数据
    public short Y { get; init; }
    public short Width { get; init; }
    public short Height { get; init; }
    public byte Code { get; init; }                       // code 字节

    public override string ToString() => $"{Name} ({StoredSize}B @{Offset} {Width}x{Height} code={Code})";
}

public sealed partial class YcPack : IDisposable
{
    internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("www.sdo.com\0");
    private const int HeaderLength = 16;        // 魔数 12 B + TOC 偏移 4 B(TOC 偏移在 [12..16])
    /// <summary>
    /// 17 = 4 (file_size) + 4 (offset) + 4×2 (the four s16 fields) + 1 (code).
    /// </summary>
    internal const int EntryTailLength = 17;     // file_size + offset + cut_x/cut_y/load_w/load_h + code

    private readonly FileStream _stream;
    private readonly object _readLock = new();   // 共享 FileStream 的 Seek + Read 要加锁

    public string Path { get; }
    public uint TocOffset { get; }
    public long FileLength { get; }
    /// <summary>
    /// When two entries share a decoded name, only the later one is kept here, while Ordered still
    /// holds both.
    /// </summary>
    public IReadOnlyDictionary<string, YcEntry> Entries { get; }   // Ordinal:文件名大小写敏感

    /// <summary>
    /// 按 TOC 里的原始顺序排列。
    /// </summary>
    public IReadOnlyList<YcEntry> Ordered { get; }

    /// <summary>
    /// Only Open builds a pack. FileLength is captured once at open, so Read checks its bounds
    /// against that snapshot.
    /// </summary>
    private YcPack(string path, FileStream stream, uint tocOffset, Dictionary<string, YcEntry> entries, List<YcEntry> ordered)
    {
        Path = path; _stream = stream; TocOffset = tocOffset; FileLength = stream.Length;
        Entries = entries; Ordered = ordered;
    }

    public static YcPack Open(string path)
    {
        // FileShare.Read lets other readers open the same pack. The RandomAccess hint suits the
        // seek-then-read access pattern.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.RandomAccess);
        try
        {
            Span<byte> header = stackalloc byte[HeaderLength];
            // A file shorter than 16 bytes fails here, before the magic is checked.
            if (fs.Read(header) != HeaderLength) throw new InvalidDataException("文件太小,不是 ycPack: " + path);
            // 只核对 MAGIC[0..12]
            if (!header[..12].SequenceEqual(Magic)) throw new InvalidDataException("魔数不匹配,期望 www.sdo.com\\0: " + path);
            var tocOffset = BinaryPrimitives.ReadUInt32LittleEndian(header[12..16]);
            // Rejecting an offset at or past the end guarantees the TOC blob has at least one
            // byte. ParseToc then requires four.
            if (tocOffset >= fs.Length) throw new InvalidDataException($"TOC 偏移 {tocOffset} 超出文件长度 {fs.Length}");

            fs.Seek(tocOffset, SeekOrigin.Begin);
            // The TOC runs to EOF. For example, a length of 1000 and an offset of 900 give a
            // 100-byte blob.
            var tocBytes = new byte[fs.Length - tocOffset];
            ReadExactly(fs, tocBytes);

            var (byName, ordered) = ParseToc(tocBytes);
            return new YcPack(path, fs, tocOffset, byName, ordered);
        }
        catch
        {
            // No YcPack will own the stream on failure, so it is closed here before the exception
            // propagates.
            fs.Dispose();
            throw;
        }
    }

    private static (Dictionary<string, YcEntry>, List<YcEntry>) ParseToc(ReadOnlySpan<byte> blob)
    {
        if (blob.Length < 4) throw new InvalidDataException("TOC 在条目数处截断");
        var count = BinaryPrimitives.ReadUInt32LittleEndian(blob);
        // 每条至少占 name_length(4 B) + 尾部字段,条目数不能超过 TOC 剩余字节所能容纳的上限
        if (count > (uint)((blob.Length - 4) / (4 + EntryTailLength)))
            throw new InvalidDataException($"TOC 条目数 {count} 超出 TOC 长度 {blob.Length} 所能容纳的范围");
        var pos = 4;
        // The count check above bounds count by the blob size, so the int casts for the capacities
        // stay small. For example, a 46-byte blob allows at most (46 − 4) / 21 = 2 entries.
        var byName = new Dictionary<string, YcEntry>((int)count, StringComparer.Ordinal);
        var ordered = new List<YcEntry>((int)count);
        for (uint i = 0; i < count; i++)
        {
            if (pos + 4 > blob.Length) throw new InvalidDataException($"第 {i} 条:TOC 在路径长度处截断");
            // A name longer than 260 bytes, or one that leaves no room for the 17-byte tail,
            // throws instead of reading past the blob.
            var nl = BinaryPrimitives.ReadUInt32LittleEndian(blob[pos..]); pos += 4;
            // 名字在 \0 处截断
            if (nl > 260 || pos + nl + EntryTailLength > blob.Length) throw new InvalidDataException($"第 {i} 条:路径长度 {nl} 异常");
            // The full padded name bytes are kept, so Audit can recompute each entry's TOC
            // footprint.
            var rawName = blob.Slice(pos, (int)nl).ToArray();
            var raw = rawName.AsSpan();
            var zt = raw.IndexOf((byte)0);
            // For example, 8 name bytes "a.png\0\0\0" decode to "a.png".
            if (zt >= 0) raw = raw[..zt];
            var name = Encoding.UTF8.GetString(raw);
            pos += (int)nl;
            // The tail fields sit at offsets 0, 4, 8, 10, 12, 14 and 16 after the name.
            var fsz = BinaryPrimitives.ReadUInt32LittleEndian(blob[pos..]);
            var off = BinaryPrimitives.ReadUInt32LittleEndian(blob[(pos + 4)..]);
            var cx = BinaryPrimitives.ReadInt16LittleEndian(blob[(pos + 8)..]);
            var cy = BinaryPrimitives.ReadInt16LittleEndian(blob[(pos + 10)..]);
            var cw = BinaryPrimitives.ReadInt16LittleEndian(blob[(pos + 12)..]);
            var ch = BinaryPrimitives.ReadInt16LittleEndian(blob[(pos + 14)..]);
            var code = blob[pos + 16];
            pos += EntryTailLength;
            var entry = new YcEntry
            {
                Name = name, RawNameBytes = rawName, StoredSize = fsz, Offset = off,
                X = cx, Y = cy, Width = cw, Height = ch, Code = code,
            };
            byName[name] = entry;     // 同名时后者覆盖
            ordered.Add(entry);       // 条目表顺序
        }
        return (byName, ordered);
    }

    public byte[] Read(YcEntry entry)
    {
        // Adding in long avoids uint wraparound. For example, Offset 4,000,000,000 plus size
        // 500,000,000 exceeds uint.MaxValue.
        if ((long)entry.Offset + entry.StoredSize > FileLength) throw new EndOfStreamException();
        var buf = new byte[(int)entry.StoredSize];
        // The lock keeps another thread from moving the shared position between Seek and Read.
        lock (_readLock)
        {
            _stream.Seek(entry.Offset, SeekOrigin.Begin);
            ReadExactly(_stream, buf);
        }
        return buf;
    }

    /// <summary>
    /// The lookup is an exact ordinal match on the decoded name. On a miss, data is an empty array,
    /// not null.
    /// </summary>
    public bool TryRead(string enginePath, out byte[] data)
    {
        if (Entries.TryGetValue(enginePath, out var e)) { data = Read(e); return true; }
        data = [];
        return false;
    }

    public PackAudit Audit()
    {
        var escaping = 0;
        var maxEnd = 0L;
        // TOC size is recomputed as 4 + Σ(4 + name bytes + 17). For example, TocOffset 1000 with
        // names of 8 and 12 bytes gives 1000 + 4 + 29 + 33 = 1066.
        var tocEnd = TocOffset + 4L + Ordered.Sum(e => 4 + e.RawNameBytes!.Length + EntryTailLength);
        foreach (var e in Entries.Values)
        {
            var end = (long)e.Offset + e.StoredSize;
            // Counts entries whose data extends into the TOC region or past the file's end (data
            // appended after the TOC is sound); the last value is the gap between the data and the
            // TOC, which goes negative on overlap or append.
            if (e.Offset < tocEnd && end > TocOffset || end > FileLength) escaping++;
            // maxEnd is the furthest data end over the unique-name entries. It feeds the gap value
            // returned below.
            if (end > maxEnd) maxEnd = end;
        }
        // TocOffset < FileLength 已由 Open 保证
        return new PackAudit(Entries.Count, escaping, maxEnd, (long)TocOffset - maxEnd);
    }

    /// <summary>
    /// Loops until the buffer is full. A read of zero bytes before that point throws
    /// EndOfStreamException.
    /// </summary>
    private static void ReadExactly(Stream s, byte[] buf)
    {
        var off = 0;
        while (off < buf.Length)
        {
            var n = s.Read(buf, off, buf.Length - off);
            if (n <= 0) throw new EndOfStreamException();
            off += n;
        }
    }

    private static void ReadExactly(Stream s, Span<byte> buf)
    {
        var off = 0;
        while (off < buf.Length)
        {
            var n = s.Read(buf[off..]);
            if (n <= 0) throw new EndOfStreamException();
            off += n;
        }
    }

    /// <summary>
    /// Closing the shared stream makes later Read calls fail, although Entries and Ordered stay
    /// readable.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
