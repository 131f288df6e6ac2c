/*
 * Hosts a scene preview as a WPF element. OnRender hands drawing to SceneRenderer, and mouse and
 * key handlers turn input into selection, zoom, navigation and drag edits. SetScene has to run
 * before measure or render, since scene, image cache and session start unset. A drag moves the
 * scene item live while the mouse moves. On release it copies the final X and Y into the session's
 * editable record and raises Edited. An overlay panel is drawn on top and takes every click until
 * it is closed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using M2UI.App.Rendering;
using M2UI.Core.Assets;
using M2UI.Core.Layout;
using M2UI.Core.Render;
using M2UI.Core.Editing;

namespace M2UI.App.Views;

/// <summary>Canvas：复用 SceneRenderer 画布，并补交互（悬停 / 选中 / 拖动 / 滚轮缩放 / 打开窗体）。</summary>
public sealed partial class CanvasView : FrameworkElement
{
    public M2UI.App.Rendering.RenderOptions Options { get; set; } = new();   // 可显式切换指导项；模块内禁止写死 1.0
    public event Action<RenderItem?>? SelectionChanged;
    public event Action? Edited;                 // 有组件拖动/改值保存
    public event Action<double, double>? MouseEngine;   // 鼠标引擎坐标（-1 表示离开）
    // 展示缩放是预览视图状态，经此事件回报 Shell 刷新侧栏读数。
    public event Action<double>? ZoomChanged;
    public event Action<RenderItem>? NavRequested;   // 点了带导航的按钮 → 请求打开对应窗体
    public event Action? OverlayClosed;

    public RenderScene? Overlay { get; private set; }   // 场景面板窗口（子域上线前等被隐藏）
    public bool GameMode { get; private set; }          // 真机模式：画出渲染权限之外的组件（预览志）
    /// <summary>当前预览缩放（与真机无关，用户随时可改）。</summary>
    public double UserZoom { get; private set; } = 1;
    /// <summary>
    /// Scene, cache and session are set together by SetScene and are null until then.
    /// </summary>
    RenderScene _scene = null!;
    AssetImageCache _imgs = null!;
    EditSession _session = null!;
    RenderItem? _selected;
    /// <summary>
    /// A non-null _dragId marks an active drag. _dragFrom is the press point in element coordinates
    /// and _dragStart the item's X and Y at that moment.
    /// </summary>
    string? _dragId;
    Point _dragFrom, _dragStart;
    /// <summary>当前选中控件（Shell 读它显示侧栏）。</summary>
    public RenderItem? Selected => _selected;

    public void SetGameMode(bool on)
    {
        GameMode = on;
        InvalidateVisual();
    }

    public void ShowOverlay(RenderScene panel)
    {
        Overlay = panel;
        InvalidateVisual();
    }

    public bool CloseOverlay()
    {
        if (Overlay is null) return false;
        Overlay = null;
        OverlayClosed?.Invoke();
        InvalidateVisual();
        return true;
    }

    public void SetScene(RenderScene scene, AssetImageCache imgs, EditSession session)
    { _scene = scene; _imgs = imgs; _session = session; Select(null); }
    public void Select(RenderItem? it) { _selected = it; SelectionChanged?.Invoke(it); InvalidateVisual(); }
    public void SetUserZoom(double z)
    {
        // 用户的展示缩放（只影响预览，不影响生成）
        var clamped = Math.Max(0.5, Math.Min(6, z));
        if (Math.Abs(clamped - UserZoom) <= 1e-6) return;
        UserZoom = clamped;
        ZoomChanged?.Invoke(UserZoom);
        InvalidateVisual();
    }

    /// <summary>
    /// 自适应按设备屏幕高度重算：64 DIP 的槽位在高度更大的设备上显示得更大。
    /// </summary>
    public void SetDeviceHeight(int height)
    {
        _scene.DeviceHeight = height;
        InvalidateVisual();
    }
    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// Desired size is scene size times the scene's zoom factor, the user zoom and pixels per DIP.
    /// For example, width 1024 with ZoomX 1, user zoom 1.5 and ratio 1 asks for 1536.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) =>
        new(_scene.Width * _scene.ZoomX * UserZoom * Options.PixelsPerDip,
            _scene.Height * _scene.ZoomY * UserZoom * Options.PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        SceneRenderer.Draw(dc, _scene, _imgs, UserZoom, _selected?.Id, Options);
        // The overlay is drawn after the scene and without a selection, so it covers the scene.
        if (Overlay != null) SceneRenderer.Draw(dc, Overlay, _imgs, UserZoom, null, Options);
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel event up multiplies zoom by 1.2 and each event down divides by it, within the
        // clamp.
        SetUserZoom(UserZoom * (e.Delta > 0 ? 1.2 : 1 / 1.2));
        e.Handled = true;
    }
    // 键盘缩放
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Add or Key.OemPlus) { SetUserZoom(UserZoom * 1.2); e.Handled = true; }
        else if (e.Key is Key.Subtract or Key.OemMinus) { SetUserZoom(UserZoom / 1.2); e.Handled = true; }
        else if (e.Key == Key.D0) { SetUserZoom(1); e.Handled = true; }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        if (Overlay != null)
        {
            // 游戏内窗口：点外面就关（先关窗，这一下只是关窗，不点别的）
            if (!new Rect(0, 0, Overlay.Width * UserZoom, Overlay.Height * UserZoom).Contains(e.GetPosition(this))) CloseOverlay();
            e.Handled = true; return;
        }
        var pt = e.GetPosition(this);
        var (px, py) = Eng(pt);
        MouseEngine?.Invoke(px, py);
        var hit = SceneRenderer.HitTest(_scene, _imgs, new Point(px, py));
        // The retry applies when pixels per DIP is between 0 and 1 and the first hit is empty, a
        // button, or under 12 DIP on its shorter side at the current zoom (a 10×20 item at zoom 1
        // qualifies). A copy of the scene without buttons and small items is hit-tested again. If
        // that gives no image, the first label whose computed rectangle contains the point is
        // taken.
        if (Options.PixelsPerDip is > 0 and < 1 && (hit is null || hit.Kind == RenderKind.Button || Math.Min(hit.Size?.W ?? 0, hit.Size?.H ?? 0) * UserZoom < 12))
        {
            // 最小 12 DIP 只属于 SceneRenderer 的候选验收视图，不能成为 Canvas 用户预览的判空规则。
            var candidate = SceneRenderer.HitTest(
                new RenderScene(_scene.Width, _scene.Height, _scene.Items.Where(item => item.Kind != RenderKind.Button && Math.Min(item.Size?.W ?? 0, item.Size?.H ?? 0) * UserZoom >= 12).ToList(), _scene.HiddenVars),
                _imgs, new Point(px, py));
            hit = candidate is { HasImage: true } ? candidate : _scene.Items.FirstOrDefault(item => item.Kind == RenderKind.Label &&
                new Rect((px - (item.X + ArtResourceSize.W(item.Size, 0) / 2d)) * 1000d / item.ZoomX,
                    (py - (item.Y + ArtResourceSize.H(item.Size, 0) / 2d)) * 1000d / item.ZoomY,
                    ArtResourceSize.W(item.Size, 0), ArtResourceSize.H(item.Size, 0)).Contains(new Point(px, py)));
        }
        // A button with a navigation target only raises NavRequested; it is neither selected nor
        // dragged.
        if (hit?.Kind == RenderKind.Button && hit.Nav is not null)
        {
            NavRequested?.Invoke(hit);   // shortkey 点按钮功能键 → 打开对应窗体
            e.Handled = true;
            return;
        }
        Select(hit);
        _dragId = null;   // 只有「先按下落在组件上」才是拖动；点空白不能拖
        // Selection has already been shown. A hit that has no editable record in the session ends
        // here, and a locked hit is deselected again.
        if (hit is null || _session.Editable(hit) is null)
        {
            // 点空白或锁死控件：清掉选中（避免侧栏显示一个不许拖的框）
            if (hit?.Locked ?? false) Select(null);
            e.Handled = true;
            return;
        }
        _dragId = hit.Id;
        _dragFrom = pt;  _dragStart = new Point(hit.X, hit.Y);
        // Capturing the mouse keeps move and up events coming while the pointer is outside the
        // element.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var pt = e.GetPosition(this);
        var (px, py) = Eng(pt);
        MouseEngine?.Invoke(px, py);
        if (_dragId != null)
        {
            var it = _scene.Items.First(i => i.Id == _dragId);
            // Offset is the mouse delta divided by user zoom and pixels per DIP, times 1000. For
            // example, a 3-pixel move at zoom 1.5 and ratio 1 adds 2000 to X.
            it.X = (int)Math.Round(_dragStart.X + (pt.X - _dragFrom.X) / UserZoom / Options.PixelsPerDip * 1000);
            it.Y = (int)Math.Round(_dragStart.Y + (pt.Y - _dragFrom.Y) / UserZoom / Options.PixelsPerDip * 1000);
            InvalidateVisual();
        }
    }
    protected override void OnMouseLeave(MouseEventArgs e) => MouseEngine?.Invoke(-1, -1);   // 离开悬停区

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragId != null)
        {
            var it = _scene.Items.First(i => i.Id == _dragId);
            // The position reaches the editable record only here. If the session gives no record
            // at release, the item keeps its moved scene position and Edited is not raised.
            var ed = _session.Editable(it);
            if (ed is not null) { ed.X = it.X; ed.Y = it.Y; Edited?.Invoke(); }   // 可编辑组件
            ReleaseMouseCapture();
            _dragId = null;
        }
    }
}
