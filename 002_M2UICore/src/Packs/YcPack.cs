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
public sealed partial class YcPack
{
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
}
