/*
 * Decodes engine images on demand and keeps each result, failures included as null, keyed by the
 * normalized path. Get tries a file the catalog resolves and opens through the reader, then loose
 * bytes peeked from the catalog. If neither is found, it stores null. Exists asks the same two
 * sources without decoding.
 */
using System.IO;
using System.Windows.Media.Imaging;
using M2UI.Core.Client;
using M2UI.Core.Formats;
using M2UI.Core.Reader;

namespace M2UI.App.Rendering;

/// <summary>
/// 解码并缓存图驾图（加载 / 锚定 / 悬停 / 框选刷新时反复要它们）。
/// 引擎路径按无后缀小写作键（兼容 .jpg / .tga / .dds 与换包层后的真实文件名）。
/// </summary>
public sealed class AssetImageCache
{
    readonly AssetCatalog _assets;
    readonly AssetReader _reader;
    readonly Dictionary<string, BitmapSource?> _c = new(StringComparer.Ordinal);

    public AssetImageCache(AssetCatalog assets, AssetReader reader) { _assets = assets; _reader = reader; }

    public bool Exists(string enginePath) =>
        _assets.TryResolveSync(enginePath, out _) || _assets.PeekLoose(enginePath, out _);

    public BitmapSource? Get(string enginePath)
    {
        // The path is normalized before lookup and reused as the store key. A stored null is
        // returned at once, so a path that failed earlier is not decoded again.
        if (_c.TryGetValue(enginePath = AssetCatalog.Norm(enginePath), out var v)) return v;
        BitmapSource? r = null;
        try
        {
            Stream? s = _assets.TryResolveSync(enginePath, out var fp) ? _reader.Open(fp)
                      : _assets.PeekLoose(enginePath, out var bytes) ? new MemoryStream(bytes, false)
                      : null;
            using (s)
            {
                if (s != null) r = BitmapDecoders.Decode(s, freeze: true);
            }
        }
        catch (BadImageFormatException) { r = BitmapDecoders.Decode(_reader.Open(enginePath)); }
        catch { /* 解不开就画占位 */ }
        // Failures caught above are stored as null as well as decoded bitmaps, so every later call
        // for the path returns the same object.
        return _c[enginePath] = r;
    }
}
