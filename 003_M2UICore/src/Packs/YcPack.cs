/*
 * Opens a pack file for shared reading, reads its table of contents once, and keeps the stream
 * open so payloads can be read on demand by seeking to each entry's offset. Name lookups ignore
 * case and accept forward slashes. The ordered list keeps every row as read, while the dictionary
 * keeps only the last row for a repeated name. Audit checks the rows against the file length and
 * the table's offset. After Dispose the stream is closed and reads throw.
 */
namespace M2UI.Core.Packs;

/// <summary>Read-only view of a Yc.pack: TOC entries keyed by engine path, plus payload reads.</summary>
public sealed partial class YcPack : IDisposable
{
    private readonly FileStream _stream;
    private readonly Dictionary<string, YcEntry> _entries;

    public string Path { get; }
    public uint TocOffset { get; }
    public long FileLength { get; }
    public IReadOnlyDictionary<string, YcEntry> Entries => _entries;
    public IReadOnlyList<YcEntry> Ordered { get; }

    private YcPack(string path, FileStream stream, uint tocOffset, List<YcEntry> ordered)
    {
        Path = path;
        _stream = stream;
        TocOffset = tocOffset;
        FileLength = stream.Length;
        Ordered = ordered;
        _entries = new Dictionary<string, YcEntry>(StringComparer.OrdinalIgnoreCase);
        // A later row overwrites an earlier one with the same name, ignoring case, so Entries can
        // hold fewer rows than Ordered.
        foreach (var e in ordered)
            _entries[e.Name] = e;
    }

    public static YcPack Open(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // If reading the table throws, the stream is closed before the exception propagates, so a
        // failed Open leaves no file handle behind.
        try
        {
            var ordered = ReadToc(stream, out uint tocOffset);
            return new YcPack(path, stream, tocOffset, ordered);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public byte[] Read(YcEntry entry)
    {
        var data = new byte[entry.StoredSize];
        // Every read moves the one shared stream position, so reads on the same pack must not
        // overlap. ReadExactly throws if the file ends before StoredSize bytes are read.
        _stream.Position = entry.Offset;
        _stream.ReadExactly(data);
        return data;
    }

    public bool TryRead(string enginePath, out byte[] data)
    {
        // Table names use backslashes, so forward slashes are converted before the
        // case-insensitive lookup. On a miss, data is an empty array rather than null.
        string key = enginePath.Replace('/', '\\');
        if (_entries.TryGetValue(key, out var entry))
        {
            data = Read(entry);
            return true;
        }
        data = Array.Empty<byte>();
        return false;
    }

    public PackAudit Audit()
    {
        int outOfBounds = 0;
        long dataEnd = 0;
        foreach (var e in Ordered)
        {
            // Widened to long so that a large offset plus size cannot wrap around in uint
            // arithmetic.
            long end = (long)e.Offset + e.StoredSize;
            if (end > FileLength) outOfBounds++;
            else if (end > dataEnd) dataEnd = end;
        }
        // GapToToc is the space between the last in-bounds payload and the table. For example, a
        // table at 1000 with data ending at 1040 gives -40, meaning the data runs into the table.
        return new PackAudit(Ordered.Count, outOfBounds, dataEnd, TocOffset - dataEnd);
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>Result of YcPackWriter.ReplaceEntry.</summary>
public sealed record PackReplaceResult(string PackPath, string BackupPath, int EntryCount, long OldLength, long NewLength);

/// <summary>Boot-region header audit: TOC entries that are out-of-bounds or collide with the data region.</summary>
public readonly record struct PackAudit(int Count, int OutOfBounds, long DataEnd, long GapToToc)
{
    /// <summary>
    /// Requires every row to lie inside the file and no payload to reach past the table offset;
    /// rows out of bounds are not counted in DataEnd.
    /// </summary>
    public bool Healthy => OutOfBounds == 0 && GapToToc >= 0;
}
