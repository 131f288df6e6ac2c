/*
 * Reads a pack file. Open checks the fixed header, loads the table of contents into entry records
 * and builds the lookups, then keeps the file stream open for later reads. Entries can be found by
 * resolved engine path or by their 16-digit uppercase hex name hash, and both lookups ignore case.
 * Ordered keeps the TOC order, which Audit and the writer's record offsets rely on. Read seeks the
 * shared stream under a lock, then inflates, decodes or returns the stored bytes depending on the
 * entry's flags. The instance owns the stream, so it must be disposed to release the file.
 */
using System.Buffers.Binary;

namespace M2UI.Core.Packs;
public sealed class YcPack : IDisposable
{
    public string Path { get; }
    public uint TocOffset { get; }

    public long FileLength { get; }

    // 雙索引都保留:Entries 給 O(1) lookup,Ordered 給 TOC 連續性分析
    public IReadOnlyDictionary<string, YcEntry> Entries { get; }
    public IReadOnlyList<YcEntry> Ordered { get; }

    /// <summary>
    /// Opened in Open and shared by every Read. It is disposed only by Dispose, or by Open itself
    /// when construction fails.
    /// </summary>
    readonly FileStream _fs;
    readonly object _gate = new();

    YcPack(string path, FileStream fs, uint tocOffset, long fileLength,
        Dictionary<string, YcEntry> byHash, Dictionary<string, YcEntry> byName, YcEntry[] ordered)
    {
        Path = path;
        _fs = fs;
        TocOffset = tocOffset;
        FileLength = fileLength;
        // 解不出路徑的 entry 仍可用 16 字 hex hash 查到
        foreach (var (hash, e) in byHash) byName.TryAdd(hash, e);
        Entries = byName;
        Ordered = ordered;
    }

    public static YcPack Open(string path)
    {
        var fs = File.OpenRead(path);
        try
        {
            Span<byte> h = stackalloc byte[0x58];
            fs.ReadExactly(h);
            // Header layout read here: a u64 magic at 0, a u32 TOC offset at 16 and an i32 entry
            // count at 28, all little-endian.
            if (BinaryPrimitives.ReadUInt64LittleEndian(h) != YcFormat.SpackMagic)
                throw new InvalidDataException($"not a Spark pack (magic mismatch): {path}");

            uint tocOff = BinaryPrimitives.ReadUInt32LittleEndian(h[16..]);
            int n = BinaryPrimitives.ReadInt32LittleEndian(h[28..]);

            long fileLen = fs.Length;
            // The size is computed in long and compared as tocBytes > fileLen - tocOff, so a large
            // count cannot overflow the check. A negative count is rejected by the same test.
            long tocBytes = (long)n * YcFormat.EntrySize;
            if (n < 0 || tocOff > fileLen || tocBytes > fileLen - tocOff)
                throw new InvalidDataException(
                    $"TOC outside pack bounds: off=0x{tocOff:X} count={n} file={fileLen}: {path}");

            fs.Position = tocOff;
            var raw = new byte[n * YcFormat.EntrySize];
            fs.ReadExactly(raw);

            var ordered = new YcEntry[n];
            for (int i = 0; i < n; i++)
            {
                var s = raw.AsSpan(i * YcFormat.EntrySize, YcFormat.EntrySize);
                // PosInTable records the TOC slot, so YcPackWriter can locate this record's bytes
                // at TocOffset + PosInTable * EntrySize.
                ordered[i] = new YcEntry(
                    NameHash:     BinaryPrimitives.ReadUInt64LittleEndian(s),
                    Offset:       BinaryPrimitives.ReadUInt32LittleEndian(s[0x08..]),
                    SizeInTable:  BinaryPrimitives.ReadInt32LittleEndian(s[0x10..]),
                    SizeOnDisk:   BinaryPrimitives.ReadInt32LittleEndian(s[0x14..]),
                    NodeId:       BinaryPrimitives.ReadInt32LittleEndian(s[0x18..]),
                    Index:        BinaryPrimitives.ReadInt32LittleEndian(s[0x1C..]),
                    Flags:        s[0x20],
                    CompressionD: s[0x21],
                    CompressionE: BinaryPrimitives.ReadInt16LittleEndian(s[0x22..]),
                    Transform:    BinaryPrimitives.ReadInt16LittleEndian(s[0x24..]),
                    Guid:         BinaryPrimitives.ReadInt16LittleEndian(s[0x26..]),
                    PosInTable:   i);
            }

            var info = new FileInfo(path);

            var byHash = new Dictionary<string, YcEntry>(n);
            // A repeated hash overwrites the earlier one, so the last TOC record with that hash
            // wins here, while byName below keeps the first.
            foreach (var e in ordered) byHash[e.NameHash.ToString("X16")] = e;

            // 若兩個不同 16 字 hash 撞同一個 engine 路徑,以先出現者為準(TOC 內不應有此情況,
            // 但 dictionary 命名鍵仍須避免 ArgumentException)。
            var byName = new Dictionary<string, YcEntry>(n, StringComparer.OrdinalIgnoreCase);
            foreach (var e in ordered)
            {
                var name = YcFormat.ResolveName(e.NameHash);
                if (name is not null && !byName.ContainsKey(name)) byName[name] = e;
            }

            // From here the stream belongs to the instance; the catch disposes it only when
            // construction fails.
            return new YcPack(path, fs, tocOff, info.Length, byHash, byName, ordered);
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    public byte[] Read(YcEntry entry)
    {
        // SizeInTable 可為 0（已舍棄的檔空記錄）→ 結果為空陣列。
        if (entry.SizeInTable <= 0) return [];
        // The check compares by subtraction, so Offset + SizeInTable cannot overflow. FileLength
        // is the length captured at Open.
        if (entry.Offset > FileLength || entry.SizeInTable > FileLength - entry.Offset)
            throw new InvalidDataException(
                $"entry {entry.ToHex()} outside pack bounds: off=0x{entry.Offset:X} sz={entry.SizeInTable} file={FileLength}");

        byte[] buf;
        // Position and ReadExactly must run as one step, because another thread moving the shared
        // position between them would read the wrong bytes.
        lock (_gate)
        {
            _fs.Position = entry.Offset;
            buf = new byte[entry.SizeInTable];
            _fs.ReadExactly(buf);
        }

        // The deflate check runs before the versioned-flag check, so an entry matching both is
        // only inflated. DeflateStream expects raw deflate data without a zlib header.
        if (entry.IsDeflate)
        {
            using var ms = new MemoryStream(buf);
            using var df = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
            var output = new MemoryStream();
            df.CopyTo(output);
            return output.ToArray();
        }

        if (entry.Flags == YcFormat.FlagVersioned)
            return YcMerger.Decode(buf);

        return buf;
    }

    public bool TryRead(string enginePath, out byte[] data)
    {
        // Accepts either an engine path or a hex hash key. A found entry can still make Read throw
        // if it lies outside the pack.
        if (Entries.TryGetValue(enginePath, out var e))
        {
            data = Read(e);
            return true;
        }
        data = [];
        return false;
    }

    // 連續性健康檢查
    public PackAudit Audit()
    {
        // Walks the entries in TOC order, starting from 0, and expects each to start exactly where
        // the previous one ended (Offset + SizeOnDisk). Example: (0,100), (100,50), (160,20)
        // counts one break at the third entry and gives DataEnd 180.
        long prev = 0;
        int outOfBounds = 0;
        foreach (var e in Ordered)
        {
            if (e.Offset != prev) outOfBounds++;
            prev = e.Offset + e.SizeOnDisk;
        }

        // GapToToc is how far the TOC starts past the end of the last entry; with no entries it
        // equals TocOffset.
        return new(Count: Ordered.Count, OutOfBounds: outOfBounds, DataEnd: prev, GapToToc: TocOffset - prev);
    }

    public void Dispose() => _fs.Dispose();
}

public readonly record struct PackAudit(int Count, int OutOfBounds, long DataEnd, long GapToToc)
{
    /// <summary>
    /// Healthy only when no entry breaks the chain and the data ends exactly at the TOC.
    /// </summary>
    public bool Healthy => OutOfBounds == 0 && GapToToc == 0;
}
