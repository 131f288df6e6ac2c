/*
 * Turns an engine path into a decoded, frozen WPF bitmap the first time it is requested, reading
 * bytes and format from the catalog, and remembers the result per exact path. A catalog miss, an
 * unknown format or a decode exception all give null.
 */
using System.IO;
using System.Windows.Media.Imaging;
using M2UI.Core.Client;
using M2UI.Core.Packs;

namespace M2UI.App.Rendering;

/// <summary>把引擎路径按需解码成 <see cref="BitmapSource"/> 并缓存。解不了就返回 null。</summary>
public sealed class AssetImageCache
{
    private readonly AssetCatalog _catalog;
    private readonly Dictionary<string, BitmapSource?> _cache = new(StringComparer.Ordinal);

    public AssetImageCache(AssetCatalog catalog) => _catalog = catalog;

    public bool Exists(string enginePath) => _catalog.Exists(enginePath);

    public BitmapSource? Get(string enginePath)
    {
        if (string.IsNullOrEmpty(enginePath)) return null;
        if (_cache.TryGetValue(enginePath, out var hit)) return hit;

        BitmapSource? bmp = null;
        if (_catalog.TryRead(enginePath, out var data, out var fmt) && fmt != ImageFormat.Unknown)
        {
            try
            {
                using var ms = new MemoryStream(data, false);
                var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var frame = dec.Frames[0];
                frame.Freeze();
                bmp = frame;
            }
            catch { bmp = null; }   // 坏图不该拖垮整张表单
        }
        // Null is stored too, so a path that failed once is not read or decoded again for the life
        // of this cache instance.
        _cache[enginePath] = bmp;
        return bmp;
    }
}
