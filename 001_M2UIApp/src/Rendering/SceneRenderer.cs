/*
 * Connects RenderContext to WPF. Size and rect queries get image pixel sizes from the cache,
 * hit-testing checks items from the top down, and drawing wraps RenderContext.DrawScene in an
 * engine-to-screen transform. RenderToPng draws a scene into an offscreen bitmap sized to its
 * visible content and saves it as PNG.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using M2UI.App.Rendering;
using M2UI.Core.Render;

namespace M2UI.App.Rendering;

public sealed class RenderOptions
{
    public double PixelsPerDip { get; init; }
    public bool ShowGuides { get; init; }
    public bool ShowBtnGrid { get; init; }
    public bool ShowLockedFaint { get; init; }
}

/// <summary>DrawingContext front end for <see cref="RenderContext"/>. Engine px == DIP * PixelsPerDip.</summary>
public static class SceneRenderer
{
    /// <summary>
    /// A missing image is passed to the core routine as a null size.
    /// </summary>
    public static (double w, double h) ItemSize(RenderItem it, AssetImageCache imgs) =>
        RenderContext.ItemSizeCore(it, p => { var b = imgs.Get(p); return b == null ? null : (b.PixelWidth, b.PixelHeight); });

    public static Rect ItemEngineRect(RenderItem it, AssetImageCache imgs, RenderScene scene) =>
        RenderContext.ItemEngineRect(it, p => { var b = imgs.Get(p); return b == null ? null : (b.PixelWidth, b.PixelHeight); }, scene);

    /// <summary>Topmost item whose rect contains <paramref name="enginePt"/> (pre-pan engine space).</summary>
    public static RenderItem? HitTest(RenderScene scene, AssetImageCache imgs, System.Windows.Point enginePt)
    {
        // Walks the list backwards, so the last listed item wins; only top-level items are tested.
        foreach (var it in scene.Items.AsEnumerable().Reverse())
        {
            var r = ItemEngineRect(it, imgs, scene);
            if (r.Contains(enginePt)) return it;
        }
        return null;
    }

    public static void Draw(DrawingContext dc, RenderScene scene, AssetImageCache imgs, double zoom, string? selectedId, RenderOptions opt)
    {
        // Same scale as CanvasView, but the offset comes from scene.PanX times PixelsPerDip.
        var ppd = opt.PixelsPerDip;
        // Engine px -> screen px, then scene pan (top-origin: no HeightY transform needed).
        dc.PushTransform(new MatrixTransform(
            ppd * zoom, 0, 0, ppd * zoom,
            scene.PanX * ppd, 0));
        RenderContext.DrawScene(dc, scene, imgs, selectedId, opt);
        dc.Pop();
    }

    /// <summary>Headless PNG export of a scene.</summary>
    public static void RenderToPng(RenderScene scene, AssetImageCache imgs, string outPath, double zoom = 1.0, RenderOptions? opt = null)
    {
        opt ??= new RenderOptions { PixelsPerDip = 2.0, ShowGuides = true, ShowBtnGrid = true, ShowLockedFaint = true };
        // Bounds start from the 256-wide horizontal band for the screen style, so style 1 covers
        // at least 256 to 512; only visible items widen them.
        int style = (int)scene.Metrics.Style;
        var visible = scene.Items.Where(i => i.Visible).ToList();

        // Bounds in PRE-PAN engine space: pan only moves the surface, it is not content.
        double x0 = style * 256, y0 = int.MaxValue, x1 = (style + 1) * 256, y1 = int.MinValue;
        foreach (var it in visible)
        {
            var r = ItemEngineRect(it, imgs, scene);
            x0 = Math.Min(x0, Math.Floor(r.Left));   y0 = Math.Min(y0, Math.Floor(r.Top));
            x1 = Math.Max(x1, Math.Ceiling(r.Right)); y1 = Math.Max(y1, Math.Ceiling(r.Bottom));
        }
        // With nothing visible, the height becomes 0 to 512.
        if (visible.Count == 0) { y0 = 0; y1 = 512; }

        var ppd = opt.PixelsPerDip * zoom;
        // Two extra pixels pad the size: bounds of 256..512 by 0..512 at PixelsPerDip 2 and zoom 1
        // give 514 by 1026.
        int w = (int)((x1 - x0) * ppd) + 2, h = (int)((y1 - y0) * ppd) + 2;

        var dv = new DrawingVisual();
        // Guide toggles are copied, but locked items are never drawn faint and nothing is drawn as
        // selected.
        RenderOptions flat = new()
        {
            PixelsPerDip = opt.PixelsPerDip,
            ShowGuides = opt.ShowGuides,
            ShowBtnGrid = opt.ShowBtnGrid,
            ShowLockedFaint = false
        };
        if (w > 0 && h > 0)
        {
            using var dc = dv.RenderOpen();
            // Moves the bounds' top-left corner to the bitmap origin.
            dc.PushTransform(new MatrixTransform(ppd, 0, 0, ppd, -x0 * ppd, -y0 * ppd));
            RenderContext.DrawScene(dc, scene, imgs, null, flat);
        }

        // At least 1 by 1 at 96 DPI, so a zero-size bound still produces a blank image.
        var bmp = new RenderTargetBitmap(Math.Max(1, w), Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file at outPath.
        using var s = File.Create(outPath);
        enc.Save(s);
    }
}
