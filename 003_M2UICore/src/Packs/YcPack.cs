/*
 * Opens a pack file for shared reading, reads its table of contents once, and keeps the stream
 * open so payloads can be read on demand by seeking to each entry's offset. Name lookups ignore
 * case and accept forward slashes. The ordered list keeps every row as read, while the dictionary
 * keeps only the last row for a repeated name. Audit checks the rows against the file length and
 * the table's offset. After Dispose the stream is closed and reads throw.
 */
namespace M2UI.Core.Packs;

/// <summary>Read-only view of a Yc.pack: TOC entries keyed by engine path, plus payload reads.</summary>
public sealed partial class YcPack
{
    private readonly Dictionary<string, YcEntry> _entries;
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
}
