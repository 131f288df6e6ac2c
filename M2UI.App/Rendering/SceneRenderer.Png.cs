/*
 * RenderToPng draws a scene into an offscreen bitmap sized to its visible content and saves it as
 * PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using M2UI.Core.Render;

namespace M2UI.App.Rendering;

/// <summary>DrawingContext front end for the scene drawing. Engine px == DIP * PixelsPerDip.</summary>
public static partial class SceneRenderer
{
    /// <summary>Headless PNG export of a scene.</summary>
    public static void RenderToPng(RenderScene scene, AssetImageCache imgs, string outPath, double zoom = 1.0, RenderOptions? opt = null)
    {
        opt ??= new RenderOptions { PixelsPerDip = 2.0, ShowGuides = true, ShowBtnGrid = true, ShowLockedFaint = true };
        // Bounds start from the canvas width; only visible items widen them.
        var visible = scene.Items.Where(i => !i.Hidden).ToList();

        // Bounds in PRE-PAN engine space: pan only moves the surface, it is not content.
        double x0 = 0, y0 = int.MaxValue, x1 = scene.CanvasW, y1 = int.MinValue;
        foreach (var it in visible)
        {
            var r = ItemEngineRect(it, imgs, scene);
            x0 = Math.Min(x0, Math.Floor(r.Left));   y0 = Math.Min(y0, Math.Floor(r.Top));
            x1 = Math.Max(x1, Math.Ceiling(r.Right)); y1 = Math.Max(y1, Math.Ceiling(r.Bottom));
        }
        // With nothing visible, the height becomes 0 to 512.
        if (visible.Count == 0) { y0 = 0; y1 = 512; }

        var ppd = opt.PixelsPerDip * zoom;
        // Two extra pixels pad the size: bounds of 0..256 by 0..512 at PixelsPerDip 2 and zoom 1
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
            Draw(dc, scene, imgs, 1, null, flat);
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
