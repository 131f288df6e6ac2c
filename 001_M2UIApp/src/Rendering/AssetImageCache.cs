/*
 * Caches catalog image loads by engine path, case-insensitively. Failed loads are cached too, so a
 * missing image is looked up and logged only once.
 */
using System.Windows.Media.Imaging;
using M2UI.Core.Client;

namespace M2UI.App.Rendering;

/// <summary>
/// Loads images from the asset catalog into <see cref="System.Windows.Media.Imaging.BitmapSource"/>
/// once, caches them, logs misses once.
/// </summary>
public sealed class AssetImageCache
{
    private readonly AssetCatalog _catalog;
    private readonly Dictionary<string, BitmapSource?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    public AssetImageCache(AssetCatalog catalog) => _catalog = catalog;

    public bool Exists(string enginePath) => _catalog.Exists(enginePath);

    public BitmapSource? Get(string enginePath)
    {
        // A cached null also returns here, so later calls for a missing path skip the catalog.
        if (_cache.TryGetValue(enginePath, out var cached)) return cached;
        var bmp = _catalog.Load(enginePath);
        if (bmp == null && _missing.Add(enginePath))
            Console.Error.WriteLine($"[asset] missing: {enginePath}");
        _cache[enginePath] = bmp;
        return bmp;
    }
}
