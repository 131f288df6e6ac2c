/*
 * Computes item sizes and engine-space rectangles, hit-tests points against them, and paints a
 * scene into a WPF drawing context, either live or offscreen into a PNG. ItemSize feeds
 * ItemEngineRect, which both HitTest and the selection steps of Draw rely on. Every image lookup
 * and existence check goes through the shared AssetImageCache. Draw paints the background,
 * optional guides, items in render order, the selection on top, a handle and an outline, all
 * inside one clip that it pops at the end.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using M2UI.Core.Assets;
using M2UI.Core.Formats;
using M2UI.Core.Layout;
using M2UI.Core.Render;

namespace M2UI.App.Rendering;

/// <summary>渲染时候选图 / 图驾的尺寸与锚位（WPF 取像素尺寸；缺资源回退声明的尺寸或默认值）。</summary>
public static partial class SceneRenderer
{
    /// <summary>
    /// Builds a VisualLayout from the cached bitmap's pixel size, the item's frame and its starting
    /// declared size, then returns the layout's engine width and height. A missing image gives zero
    /// pixel dimensions, and a non-positive declared width passes null instead of a size.
    /// </summary>
    public static (double W, double H) ItemSize(RenderItem it, AssetImageCache imgs)
    {
        var img = it.HasImage ? imgs.Get(it.Image!) : null;
        var size = ArtResourceSize.Starting(it.ImageSize, it.Size);
        var layout = new VisualLayout(
            it.Image,
            it.Image != null && img != null && img.Format != System.Windows.Media.PixelFormats.Rgba64,
            img?.PixelWidth ?? 0,
            img?.PixelHeight ?? 0,
            it.Frame,
            size.W <= 0 ? null : ArtResourceSize.Norm(size)
        );
        return (layout.EngineWidth, layout.EngineHeight);
    }

    /// <summary>组件在引擎坐标系下的像素矩形（引擎坐标自己就是“所绑定场景本地坐标”）。</summary>
    public static Rect ItemEngineRect(RenderItem it, AssetImageCache imgs, RenderScene scene)
    {
        var (w, h) = ItemSize(it, imgs);
        var ax = LuaOps.AnchorX(it.Anchor, scene.Width);
        var ay = LuaOps.AnchorY(it.Anchor, scene.Height);
        // Left edge is the anchor point minus the pivot share of the width plus the item offset.
        // For example, anchor x 100, width 40, a pivot fraction of 0.5 and X 10 give 100 - 20 + 10
        // = 90.
        var left = ax - w * LuaOps.PivotX(it.Pivot) + it.X;
        var top = ay - h * LuaOps.PivotY(it.Pivot) + it.Y;
        return new Rect(left, top, w, h);
    }

    /// <summary>点（引擎坐标）命中哪个组件 —— 后绘者优先。主窗也可点；点选不算编辑。</summary>
    public static RenderItem? HitTest(RenderScene scene, AssetImageCache imgs, Point enginePt)
    {
        // Walks from last to first so that, where rectangles overlap, the item drawn later wins.
        for (var i = scene.Items.Count - 1; i >= 0; i--)
        {
            var it = scene.Items[i];
            if (!it.Visible) continue;   // 看不见（字典资源缺失 / 主文件开关为假）就不该能点它
            if (ItemEngineRect(it, imgs, scene).Contains(enginePt)) return it;
        }
        return null;
    }

    /// <summary>按当前状态向绘制上下文画一帧。<paramref name="selectedId"/> 为当前选中 id（null 则无高亮）。</summary>
    public static void Draw(DrawingContext dc, RenderScene scene, AssetImageCache imgs, double zoom,
        string? selectedId, RenderOptions opt)
    {
        // Scene size scaled by zoom is the drawn area. The clip pushed here is popped at the very
        // end, so pushes and pops in between must stay balanced.
        var w = scene.Width * zoom;
        var h = scene.Height * zoom;
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

        var bg = opt.ShowLockedFaint ? WithAlpha(Ink.Bg, 120) : Ink.Bg;
        // The background asset is tried first; the flat colour is used only when it cannot be
        // drawn. That colour is faded to alpha 120 while hidden items are shown faint.
        if (!TryDrawAssetFill(dc, scene.Background, 0, 0, w, h, zoom, imgs)) dc.DrawRectangle(Fill(bg), null, new Rect(0, 0, w, h));

        if (opt.ShowGuides)
        {
            // 基线
            var bl = new Rect(480 * zoom - 1, 0, 3 * zoom, h);
            var cl = new Rect(580 * zoom, 0, zoom, h);
            var g = Ink.Baseline[0];
            dc.DrawRectangle(Fill(Color.FromArgb(80, g.R, g.G, g.B)), null, bl);
            dc.DrawRectangle(Fill(Ink.Baseline[1]), null, cl);
            dc.DrawText(Text($"? 1024   {scene.Width}×{scene.Height}", 9, Ink.Baseline[1]), new Point(483 * zoom, 17 * zoom));
        }

        var drewMatch = false;
        var selectedVisible = false;
        // 绘制顺序：UI_GROUP + level。
        foreach (var it in scene.RenderOrder)
        {
            // 被当前配置（职业 / 性别叠层 / 开关）命中的条目，客户端实际绘制它；其余的系统性缺失资源不该冒出来。
            var existing = (it.HasImage && imgs.Exists(it.Image!)) || it.MissingImageByStarting ||
                           it.UsesFallbackFrame || it.Matte is not null;
            if (!existing) continue;
            if (!it.Visible && !opt.ShowLockedFaint) continue;
            DrawItem(dc, it, zoom, imgs, selected: false, fade: !it.Visible);
            // Two flags are kept: drewMatch records that the selected id was drawn visible, and
            // selectedVisible also requires a non-empty rectangle.
            if (it.Visible && it.Id == selectedId && ItemEngineRect(it, imgs, scene) is { Width: > 0, Height: > 0 })
                selectedVisible = true;
            if (it.Visible && it.Id == selectedId) drewMatch = true;
        }

        // 绘制完成后再画选中高亮：若高亮放在循环里，会被后续同 group 组件压住，现场看起来像没选中。
        if (selectedId != null && drewMatch && selectedVisible)
        {
            // Redrawing after the loop puts the selected item above everything painted after it in
            // render order.
            var it = scene.Items.First(x => x.Id == selectedId);
            DrawItem(dc, it, zoom, imgs, selected: true, fade: false);
        }
        else if (selectedId != null)
        {
            // When the selection was not drawn with a non-empty rectangle, the first visible item
            // with that id whose image exists is drawn selected instead.
            foreach (var it in scene.Items)
            {
                if (it.Id != selectedId || !it.Visible || !it.HasImage || !imgs.Exists(it.Image!)) continue;
                DrawItem(dc, it, zoom, imgs, selected: true, fade: false);
                break;
            }
        }

        if (opt.ShowGuides && selectedId != null)
        {
            var it = scene.Items.FirstOrDefault(x => x.Id == selectedId);
            // The rectangle is in engine units and is multiplied by zoom below. A selected id with
            // no matching item gives an empty rectangle and no handle.
            var r = it is null ? Rect.Empty : ItemEngineRect(it, imgs, scene);
            if (!r.IsEmpty)
            {
                // The handle runs from 14 units left of the lower-right corner to that corner. The
                // half-pixel translate puts the 1-unit pen on pixel centres.
                var line = new LineSegment(new Point(r.Right * zoom - 0.5, r.Bottom * zoom - 0.5), false);
                var fig = new PathFigure(new Point(r.Right * zoom - 14, r.Bottom * zoom), new[] { line }, false);
                dc.PushTransform(new TranslateTransform(0.5, 0.5));
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(160, Ink.Handle.R, Ink.Handle.G, Ink.Handle.B)), 1),
                    new PathGeometry(new[] { fig }));
                dc.Pop();
            }
        }

        // The outline is drawn last, then the clip from the start of Draw is popped.
        dc.DrawRectangle(null, new Pen(Fill(Ink.BoxOut), 1), new Rect(0, 0, w, h));
        dc.Pop();
    }

    /// <summary>
    /// 把场景再渲染成一张 PNG（RenderTargetBitmap 离屏绘制）。<paramref name="opt"/> 的像素比可调高，
    /// 让高分辨率客户端一侧的资源以真实像素比例呈现，便于在那张图上读坐标。
    /// </summary>
    public static void RenderToPng(RenderScene scene, AssetImageCache imgs, string outPath, double zoom = 1,
        RenderOptions? opt = null)
    {
        // A null options object or a non-positive ratio falls back to 1. For example, a 1024×768
        // scene at zoom 1 and ratio 2 gives a 2048×1536 bitmap at 192 DPI.
        var pxpd = opt?.PixelsPerDip > 0 ? opt.PixelsPerDip : 1;
        var bmp = new RenderTargetBitmap((int)(scene.Width * zoom * pxpd), (int)(scene.Height * zoom * pxpd), 96 * pxpd, 96 * pxpd,
            PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // No selection is passed. Without options, guides are turned off so the image shows
            // only the scene.
            Draw(dc, scene, imgs, zoom, null, opt ?? new RenderOptions { ShowGuides = false });
        }
        bmp.Render(dv);
        BitmapDecoders.SavePng(bmp, outPath);
    }

    /// <summary>铺填 / 暗底回落是客户端静态页的一部分，验收导出不该缺这层背景。</summary>
    static bool TryDrawAssetFill(DrawingContext dc, string? path, double x, double y, double w, double h, double zoom, AssetImageCache imgs)
    {
        // Returns false in these cases so the caller paints a flat colour: an empty area, a null
        // path, a listed decode exception, or an image with no size.
        if (w <= 0 || h <= 0) return false;
        BitmapSource? image;
        try { image = path == null ? null : imgs.Get(path); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or BadImageFormatException) { return false; }
        if (image == null) return false;

        // Pixel size is preferred, and DIP size is used when a pixel dimension is zero.
        var srcW = image.PixelWidth > 0 ? image.PixelWidth : image.Width;
        var srcH = image.PixelHeight > 0 ? image.PixelHeight : image.Height;
        if (srcW <= 0 || srcH <= 0) return false;

        dc.PushClip(new RectangleGeometry(new Rect(x * zoom, y * zoom, w * zoom, h * zoom)));
        // tile is the largest power of two not above 16384 or either source side; for a 300×200
        // image it grows to 128.
        var tile = 1;
        while (tile * 2 <= 16384 && tile * 2 <= srcW && tile * 2 <= srcH) tile *= 2;
        // Copies are laid from the top-left in source-sized steps. Each copy is cut to the
        // remaining width and height so the last row and column stay inside the area. A decode
        // failure ends only the current row.
        for (double yy = 0; yy < h; yy += srcH)
        {
            for (double xx = 0; xx < w; xx += srcW)
            {
                BitmapSource frame;
                try { frame = ResolveImage(image, new Rect(0, 0, Math.Min(srcW, w - xx), Math.Min(srcH, h - yy)), tile); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or BadImageFormatException) { break; }
                dc.DrawImage(frame, new Rect((x + xx) * zoom, (y + yy) * zoom, frame.PixelWidth * zoom, frame.PixelHeight * zoom));
            }
        }
        dc.Pop();
        return true;
    }
}
