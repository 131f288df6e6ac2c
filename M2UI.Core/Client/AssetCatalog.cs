/*
 * Serves the entries of one YcPack by engine path, returning raw bytes plus a sniffed image
 * format, and keeps the bytes in an in-memory cache bounded by CacheLimitBytes. TryRead is the
 * central path: check the pack's entry table, then the cache, then read from the pack and try to
 * cache. Info goes through TryRead, so asking for info also reads and may cache the whole entry.
 * ByPrefix and SubDirs only walk entry names. Disposing the catalog disposes the pack it was
 * given.
 */
namespace M2UI.Core.Client;

using M2UI.Core.Packs;

/// <summary>
/// 客户端里所有挂在 rs.zip Index 体系下的资源的目录。
/// </summary>
public sealed class AssetCatalog : IDisposable
{
    private readonly YcPack _pack;
    private readonly Dictionary<string, byte[]> _cache = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();
    /// <summary>
    /// Running total of cached bytes; nothing in this class ever removes cache entries, so once the
    /// budget is used up every later miss is read from the pack.
    /// </summary>
    private long _cacheBytes;

    /// <summary>
    /// 缓存上限,默认 <c>48 MB</c>。超出预算的数据不再进缓存,下次直接读包。
    /// </summary>
    public long CacheLimitBytes { get; init; } = 48L << 20;   // 48 MB

    public AssetCatalog(YcPack pack) => _pack = pack;

    public static AssetCatalog Open(ClientPaths paths) => new(YcPack.Open(paths.PackFile));

    public IReadOnlyDictionary<string, YcEntry> Entries => _pack.Entries;
    public int Count => _pack.Entries.Count;

    public PackAudit Audit() => _pack.Audit();

    /// <summary>是不是有这个资源。</summary>
    public bool Exists(string enginePath) => _pack.Entries.ContainsKey(enginePath);

    /// <summary>取原始字节,顺带给出格式。</summary>
    public bool TryRead(string enginePath, out byte[] data, out ImageFormat format)
    {
        data = Array.Empty<byte>();
        format = ImageFormat.Unknown;
        // The pack's entry table is checked before the cache, so an unknown path returns false
        // with empty data and Unknown format.
        if (!_pack.Entries.TryGetValue(enginePath, out var entry)) return false;

        // 缓存命中直接返回原数组(不拷贝)。
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(enginePath, out var hit))
            {
                data = hit;
                format = ImageSniffer.Detect(hit);
                return true;
            }
        }

        // The pack read runs outside the lock, so two threads missing the same path can both read
        // it; TryAdd keeps only the first copy and counts only its bytes.
        data = _pack.Read(entry);
        format = ImageSniffer.Detect(data);

        lock (_cacheLock)
        {
            // With the default 48 MB (50,331,648 bytes) and 50,000,000 bytes cached, a
            // 400,000-byte entry is not cached but a later 300,000-byte entry still fits.
            if (_cacheBytes + data.Length <= CacheLimitBytes)
                if (_cache.TryAdd(enginePath, data)) _cacheBytes += data.Length;
        }
        return true;
    }

    public AssetInfo? Info(string enginePath)
    {
        if (!_pack.Entries.TryGetValue(enginePath, out var entry)) return null;
        var format = ImageFormat.Unknown;
        // 只读头部就能判格式,但为统一直接 TryRead(会缓存)
        if (TryRead(enginePath, out _, out var f)) format = f;
        return new AssetInfo(enginePath, entry.Width, entry.Height, format, entry.StoredSize);
    }

    /// <summary>名字以 prefix 开头的所有条目,按名字排序。</summary>
    public IEnumerable<YcEntry> ByPrefix(string prefix)
        => _pack.Entries.Values.Where(e => e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                               .OrderBy(e => e.Name, StringComparer.Ordinal);

    /// <summary>把名字按 prefix 切出下一层目录名。</summary>
    public IEnumerable<string> SubDirs(string prefix)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var e in _pack.Entries.Values)
        {
            if (!e.Name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // Unlike ByPrefix, matching here is case-sensitive. With prefix "ui/", "ui/bag/a.png"
            // yields "bag" and "ui/a.png" is skipped. With prefix "ui", the rest is "/bag/a.png",
            // the slash is at 0, and nothing is added.
            var rest = e.Name[prefix.Length..];
            var slash = rest.IndexOf('/');
            if (slash > 0) set.Add(rest[..slash]);
        }
        return set;
    }

    public void Dispose() => _pack.Dispose();
}
