/*
 * Draws an editing scene into a WPF DrawingContext and maps clicks back to scene items. Engine
 * coordinates have Y pointing up, and they become screen coordinates with Y pointing down by
 * subtracting from the canvas height. ItemSize and ItemEngineRect give each item's unzoomed,
 * flipped rectangle, and both HitTest and DrawItem build on it, so the area a click hits matches
 * what is drawn. Draw paints the board, an optional stretched background, optional guides and a
 * button grid, then every visible item in list order, so later items cover earlier ones. Pens and
 * brushes are frozen once, and solid-fill brushes are created lazily per colour.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using M2UI.Core.Layout;
using M2UI.Core.Render;

namespace M2UI.App.Rendering;

/// <summary>
/// 场景渲染器（WPF DrawingContext）：引擎棋盘（Y 向上）→ 屏幕（Y 向下），由 canvas 高度翻转。
/// </summary>
public static partial class SceneRenderer
{
    private static readonly Brush Board = new SolidColorBrush(Color.FromRgb(15, 13, 10));
    private static readonly Brush BoxFill = new SolidColorBrush(Color.FromArgb(85, 110, 140, 168));
    private static readonly Pen BoxPen = new(new SolidColorBrush(Color.FromArgb(170, 142, 172, 200)), 1);// #8eacc8
    private static readonly Pen SelPen = new(new SolidColorBrush(Color.FromRgb(245, 210, 100)), 2);      // #F5D264
    private static readonly Pen GuidePen = new(new SolidColorBrush(Color.FromArgb(64, 154, 143, 118)), 1);
    private static readonly Pen CutPen = new(new SolidColorBrush(Color.FromArgb(112, 200, 110, 90)), 1) { DashStyle = DashStyles.Dash };
    private static readonly Pen GridPen = new(new SolidColorBrush(Color.FromArgb(34, 154, 143, 118)), 0.5);
    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(232, 224, 204));
    private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(154, 143, 118));
    private static readonly Brush CutBrush = new SolidColorBrush(Color.FromArgb(176, 200, 110, 90));
    private static readonly Typeface Face = new("Microsoft YaHei");
    /// <summary>
    /// Keyed by the packed ARGB value. Entries are never removed, so the cache grows by one brush
    /// for each distinct colour requested.
    /// </summary>
    private static readonly Dictionary<uint, Brush> FillCache = new();

    /// <summary>
    /// Freezing makes the shared pens and brushes unmodifiable, which lets WPF skip change tracking
    /// when it renders them.
    /// </summary>
    static SceneRenderer()
    {
        BoxPen.Freeze(); SelPen.Freeze(); GuidePen.Freeze(); CutPen.Freeze(); GridPen.Freeze();
        Board.Freeze(); BoxFill.Freeze(); LabelBrush.Freeze(); MutedBrush.Freeze(); CutBrush.Freeze();
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB by shifting and keeping the low byte of each shift. For example,
    /// 0x80FF0000 gives alpha 128, red 255, green 0 and blue 0.
    /// </summary>
    private static Brush FillBrush(uint argb)
    {
        if (!FillCache.TryGetValue(argb, out var b))
        {
            b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            b.Freeze();
            FillCache[argb] = b;
        }
        return b;
    }

    /// <summary>部件在逻辑（引擎）世界的显示尺寸 = 素材 PixelSize × Scale；按钮或拉伸到盒子的部件用盒子尺寸。</summary>
    public static (double W, double H) ItemSize(RenderItem it, AssetImageCache imgs)
    {
        // Image-sized items use bitmap pixels times Scale, so a 100×40 bitmap at Scale 1.5 gives
        // 150×60. A bitmap that fails to load falls back to the box size, as buttons and stretched
        // items always do.
        if (it.Kind != ItemKind.Button && !it.StretchToBox)
        {
            var bmp = imgs.Get(it.Bg);
            if (bmp != null) return (bmp.PixelWidth * it.Scale, bmp.PixelHeight * it.Scale);
        }
        return (it.BoxW, it.BoxH);
    }

    /// <summary>以部件子矩形（anchor 对齐）算出引擎坐标里的矩形。</summary>
    public static Rect ItemEngineRect(RenderItem it, AssetImageCache imgs, RenderScene scene)
    {
        var (w, h) = ItemSize(it, imgs);
        // Anchors are fractions of the size: with AnchorX 0.5 and width 150, the left edge lies 75
        // units left of X.
        double left = it.X - it.AnchorX * w;
        // The value is the rectangle's top edge in flipped space. For example, with CanvasH 1080,
        // Y 100, AnchorY 0 and h 60, the top is 920, so the rectangle spans 920 to 980.
        double bottom = scene.CanvasH - it.Y - (1.0 - it.AnchorY) * h; // 翻转 Y：引擎 y 向上 → 屏幕 y 向下（矩形上边）
        return new Rect(left, bottom, w, h);
    }

    /// <summary>点击命中（引擎坐标）：从后往前找第一个包含该点的可见部件。</summary>
    public static RenderItem? HitTest(RenderScene scene, AssetImageCache imgs, Point enginePt)
    {
        // Walks backwards because later items are drawn on top, so the topmost visible item wins.
        // Locked items can still be hit.
        for (var i = scene.Items.Count - 1; i >= 0; i--)
        {
            var it = scene.Items[i];
            if (it.Hidden) continue;
            if (ItemEngineRect(it, imgs, scene).Contains(enginePt)) return it;
        }
        return null;
    }

    /// <summary>把整个场景画到给定 DrawingContext 上（逻辑尺寸 × zoom）。</summary>
    public static void Draw(DrawingContext dc, RenderScene scene, AssetImageCache imgs, double zoom, string? selectedId, RenderOptions opt)
    {
        // The board is sized in zoomed screen units, while item rectangles stay unzoomed until
        // DrawItem scales them.
        double cw = scene.CanvasW * zoom;
        double ch = scene.CanvasH * zoom;
        dc.DrawRectangle(Board, null, new Rect(0, 0, cw, ch));

        if (scene.Background is { } bgPath && imgs.Get(bgPath) is { } bg)
            dc.DrawImage(bg, new Rect(0, 0, cw, ch)); // 背景铺满画布

        if (opt.ShowGuides) DrawGuides(dc, scene, zoom, opt);
        // Panel-local scenes get no button grid, just as DrawGuides leaves out the centre line and
        // cut lines for them.
        if (opt.ShowBtnGrid && !scene.IsPanelLocal) DrawBtnGrid(dc, scene, zoom);

        foreach (var it in scene.Items)
        {
            if (it.Hidden) continue;
            DrawItem(dc, it, imgs, zoom, scene, it.Id == selectedId, opt);
        }
    }

    private static void DrawItem(DrawingContext dc, RenderItem it, AssetImageCache imgs, double zoom,
        RenderScene scene, bool selected, RenderOptions opt)
    {
        var er = ItemEngineRect(it, imgs, scene);
        var r = new Rect(er.X * zoom, er.Y * zoom, er.Width * zoom, er.Height * zoom);

        // 锁定部件淡显：不透明度 0.45
        double opacity = it.Locked && opt.ShowLockedFaint ? 0.45 : 1.0;
        // This push is balanced by the Pop below. The selection outline is drawn after that Pop,
        // so it stays fully opaque even on faded locked items.
        dc.PushOpacity(opacity);

        // Buttons never draw Bg. They fall through to their child layers or to the placeholder
        // box.
        var bmp = it.Kind == ItemKind.Button ? null : imgs.Get(it.Bg);
        if (bmp != null)
        {
            dc.DrawImage(bmp, r);
            // 角色/物品立绘在正中
            var art = imgs.Get(it.Sprite);
            if (art != null)
            {
                double aw = art.PixelWidth * it.Scale * zoom;
                double ah = art.PixelHeight * it.Scale * zoom;
                // The sprite is centred on the item, and its size comes from its own pixels, so it
                // can extend past the box.
                dc.DrawImage(art, new Rect(r.X + (r.Width - aw) / 2, r.Y + (r.Height - ah) / 2, aw, ah));
            }
            // 文字美术字压在底部
            var ta = imgs.Get(it.TextArt);
            if (ta != null)
            {
                double tw = ta.PixelWidth * it.Scale * zoom;
                double th = ta.PixelHeight * it.Scale * zoom;
                // The text art is bottom-aligned, 4 zoomed units above the item's lower edge.
                dc.DrawImage(ta, new Rect(r.X + (r.Width - tw) / 2, r.Bottom - th - 4 * zoom, tw, th));
            }
            // 底图上的切图层
            DrawChildren(dc, it, imgs, r, zoom);
        }
        else if (it.Children.Count > 0)
        {
            // 无底图但有切图层：只画切图层
            DrawChildren(dc, it, imgs, r, zoom);
        }
        else
        {
            // 节点：实色底板（冰蓝描述盒样式）+ 名称
            dc.DrawRoundedRectangle(BoxFill, BoxPen, r, 4, 4);
            DrawLabel(dc, it.Name, r, opt.PixelsPerDip);
        }

        dc.Pop();

        if (selected)
        {
            // The outline sits 2 screen pixels outside the item on each side, independent of zoom.
            var s = r; s.Inflate(2, 2);
            dc.DrawRectangle(null, SelPen, s);
        }
    }

    /// <summary>画切图层：有 Path 按 PNG 画（W/H 未给时用像素尺寸×Scale），
    /// 无 Path 的纯色底板以 W×H 填 ARGB 色；均按 anchor 定位，引擎 Y 向上 → 屏幕 Y 向下。</summary>
    private static void DrawChildren(DrawingContext dc, RenderItem it, AssetImageCache imgs, Rect rect, double zoom)
    {
        foreach (var c in it.Children)
        {
            double w, h;
            BitmapSource? bmp = null;
            if (c.Path != null)
            {
                bmp = imgs.Get(c.Path);
                // A child whose image fails to load is skipped. A positive W or H overrides the
                // scaled pixel size.
                if (bmp == null) continue;
                w = c.W > 0 ? c.W : bmp.PixelWidth * c.Scale;
                h = c.H > 0 ? c.H : bmp.PixelHeight * c.Scale;
            }
            else
            {
                w = c.W; h = c.H;
                // A solid-colour child is drawn only when it has a positive size.
                if (w <= 0 || h <= 0) continue;
            }
            // Child positions are measured from the parent's bottom-left in engine units. For
            // example, with the parent at (10,20), height 100 and zoom 1, a child at X 5, Y 10
            // with Ax 0, Ay 0 and h 30 gets cx 15 and cy 20+100-40 = 80.
            double cx = rect.X + (c.X - c.Ax * w) * zoom;
            double cy = rect.Y + rect.Height - (c.Y + (1.0 - c.Ay) * h) * zoom; // 引擎 → 屏幕
            var cr = new Rect(cx, cy, w * zoom, h * zoom);
            if (bmp != null)
            {
                dc.DrawImage(bmp, cr);
            }
            else
            {
                dc.DrawRectangle(FillBrush(c.FillArgb), null, cr);
            }
        }
    }

    private static void DrawLabel(DrawingContext dc, string text, Rect rect, double ppd)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The label wraps to at most two lines and is trimmed with an ellipsis. The floor of 10
        // keeps the width positive when the box is narrower than 14.
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 12, LabelBrush, ppd)
        {
            MaxTextWidth = Math.Max(10, rect.Width - 4),
            MaxLineCount = 2,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Centres the measured text block inside the item's rectangle.
        dc.DrawText(ft, new Point(rect.X + (rect.Width - ft.Width) / 2, rect.Y + (rect.Height - ft.Height) / 2));
    }

    /// <summary>UI 辅助线：画布边框；中线；20:9 顶边 432；3:2 顶边 640；尺寸标注。</summary>
    private static void DrawGuides(DrawingContext dc, RenderScene scene, double zoom, RenderOptions opt)
    {
        double cw = scene.CanvasW * zoom;
        double ch = scene.CanvasH * zoom;
        dc.DrawRectangle(null, GuidePen, new Rect(0, 0, cw, ch));
        // Panel-local scenes show only the border and the size label.
        if (!scene.IsPanelLocal)
        {
            dc.DrawLine(GuidePen, new Point(cw / 2, 0), new Point(cw / 2, ch));
            DrawCutLine(dc, scene, zoom, 432, "20:9 长屏可视顶边 432", opt);
            DrawCutLine(dc, scene, zoom, 640, "3:2 可视顶边 640", opt);
        }
        // 尺寸标注
        var sz = new FormattedText($"{(int)scene.CanvasW} × {(int)scene.CanvasH}", CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Face, 12, MutedBrush, opt.PixelsPerDip);
        // The size label is placed in the bottom-right corner with an 8 by 6 margin.
        dc.DrawText(sz, new Point(cw - sz.Width - 8, ch - sz.Height - 6));
    }

    private static void DrawCutLine(DrawingContext dc, RenderScene scene, double zoom, int deviceH, string text, RenderOptions opt)
    {
        // The line lies deviceH engine units above the canvas bottom. For example, with CanvasH
        // 1080, deviceH 432 and zoom 0.5, it is drawn at y 324.
        if (scene.CanvasH <= deviceH) return; // 画布不高于该顶边：无切线
        double yCut = (scene.CanvasH - deviceH) * zoom; // 屏幕 y = (H - deviceH) × zoom
        double cw = scene.CanvasW * zoom;
        dc.DrawLine(CutPen, new Point(0, yCut), new Point(cw, yCut));
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 10, CutBrush, opt.PixelsPerDip);
        // The caption is right-aligned just below the dashed line.
        dc.DrawText(ft, new Point(cw - ft.Width - 8, yCut + 2));
    }

    /// <summary>按钮网格叠加（格子边长 75；棋盘 Y 向上→屏幕 y = H-引擎y）。</summary>
    private static void DrawBtnGrid(DrawingContext dc, RenderScene scene, double zoom)
    {
        // Only each slot's position is used. The canvas height is truncated to an int before the
        // slots are queried.
        foreach (var (_, _, pos) in BtnGrid.VisibleSlots((int)scene.CanvasH))
        {
            // Slot positions are cell centres; Space is the cell edge, so the half offsets reach the
            // corners.
            const double half = BtnGrid.Space / 2;
            double left = pos.X - half;
            // This is the same flip as ItemEngineRect, with the anchor at the cell centre, which
            // gives the cell's top edge.
            double bottom = scene.CanvasH - pos.Y - half; // 屏幕 y（上边）
            dc.DrawRectangle(null, GridPen, new Rect(left * zoom, bottom * zoom, BtnGrid.Space * zoom, BtnGrid.Space * zoom));
        }
    }
}
