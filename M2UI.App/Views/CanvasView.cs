/*
 * Draws the edit session's current scene on a WPF element and turns mouse and keyboard input into
 * selection and moves. One transform maps engine coordinates to the screen: scale PixelsPerDip
 * times the user zoom, plus a horizontal pan. ToEngine inverts that same mapping for hit-testing
 * and dragging. SetScene must run first, because rendering and input return early until a session
 * and an image cache are set. Clicks, the host's Select and SetScene all write the one selection
 * field, and each raises SelectionChanged. Moves go through the session's MoveTo and raise Edited.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using M2UI.App.Rendering;
using M2UI.Core.Editing;
using M2UI.Core.Render;
using RenderOptions = M2UI.App.Rendering.RenderOptions;

namespace M2UI.App.Views;

/// <summary>
/// Zoomable device canvas. 1 engine pixel == <see cref="PixelZoom"/> screen pixels.
/// </summary>
public sealed partial class CanvasView : FrameworkElement
{
    /// <summary>
    /// Used for the canvas's desired size; the drawing scale itself comes from
    /// Options.PixelsPerDip, whose default is the same 2.
    /// </summary>
    private const double PixelZoom = 2.0;
    private const double SurfaceWidth = 1024;
    /// <summary>
    /// SetUserZoom clamps to this range, so wheel zoom stops at a quarter and at eight times.
    /// </summary>
    private const double MinZoom = 0.25;
    private const double MaxZoom = 8.0;

    /// <summary>
    /// Brushes and pen are frozen once and shared by every render call.
    /// </summary>
    private static readonly SolidColorBrush Surround = Make(18, 20, 26);
    private static readonly SolidColorBrush AreaFill = Make(32, 37, 50);
    private static readonly Pen Selection = MakePen(Make(255, 215, 64), 2);
    private static readonly Typeface LabelFace = new("Segoe UI");

    /// <summary>
    /// Every item of the scene, rebuilt by SetScene.
    /// </summary>
    private readonly List<RenderItem> _items = new();
    private AssetImageCache? _imgs;
    private EditSession? _session;
    /// <summary>
    /// Null means nothing is selected; OnRender then skips the outline, handles and metrics box.
    /// </summary>
    private RenderItem? _selected;
    private double _zoom = 1.0;
    private double _panX;
    private int _deviceHeight;

    /// <summary>Set by the host; owns the scale and guide toggles.</summary>
    public RenderOptions Options { get; set; } = new() { PixelsPerDip = PixelZoom, ShowGuides = true,
                                                         ShowBtnGrid = true, ShowLockedFaint = true };

    public RenderItem? Selected => _selected;
    public double UserZoom => _zoom;
    /// <summary>Fires after a selection change so the host can mirror it in the item tree.</summary>
    public event Action<RenderItem?>? SelectionChanged;
    /// <summary>Fires on any user interaction (select / drag / nudge).</summary>
    public event Action? Edited;
    /// <summary>Raw pointer position in pre-pan engine space.</summary>
    public event Action<double, double>? MouseEngine;
    /// <summary>Fires after zoom changes. Not on plain device-height changes.</summary>
    public event Action<double>? ZoomChanged;

    /// <summary>
    /// The scene argument only seeds _items; later draws and hits read the scene from the session.
    /// The null SelectionChanged lets the host clear its own selection too.
    /// </summary>
    public void SetScene(RenderScene scene, AssetImageCache imgs, EditSession session)
    {
        _imgs = imgs;
        _session = session;
        _selected = null;
        _items.Clear();
        _items.AddRange(scene.Items);
        SelectionChanged?.Invoke(null);
        InvalidateVisual();
    }

    /// <summary>Selects an item by programmatic reference and re-renders.</summary>
    public void Select(RenderItem? it)
    {
        // Takes the item as given, without checking that it belongs to the current scene, and
        // raises SelectionChanged even if it was already selected.
        _selected = it;
        SelectionChanged?.Invoke(it);
        InvalidateVisual();
    }

    /// <summary>
    /// Clamps before storing, so ZoomChanged reports the value actually used: 10 becomes 8, and 0.1
    /// becomes 0.25.
    /// </summary>
    public void SetUserZoom(double z) { _zoom = Math.Clamp(z, MinZoom, MaxZoom); InvalidateVisual(); ZoomChanged?.Invoke(_zoom); }

    public void SetDeviceHeight(int height) { _deviceHeight = height; InvalidateVisual(); }

    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// Asks for a fixed 2048 by 800 whatever the available space.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) => new(SurfaceWidth * PixelZoom, 800);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Surround, null, new Rect(0, 0, ActualWidth, ActualHeight));

        var scene = GetScene();
        if (scene == null || _imgs == null) return;

        var ppd = Options.PixelsPerDip;
        var surface = SurfaceWidth * ppd;
        // Drawn before the zoom transform is pushed, so the area is scaled by PixelsPerDip only.
        dc.DrawRectangle(AreaFill, null, new Rect(_panX, 0, surface, scene.CanvasH * ppd));

        // With PixelsPerDip 2 and zoom 1.5, engine point (10, 20) lands at screen (30 plus pan,
        // 60).
        dc.PushTransform(new MatrixTransform(
            ppd * _zoom, 0, 0, ppd * _zoom, _panX, 0));
        SceneRenderer.Draw(dc, scene, _imgs, 1, _selected?.Id, Options);
        // Outline and handles are drawn inside the transform, so they follow the item's engine
        // rect at any zoom.
        if (_selected != null)
        {
            var b = SceneRenderer.ItemEngineRect(_selected, _imgs, scene);
            dc.DrawRectangle(null, Selection, b);
            DrawHandles(dc, b, ppd);
        }
        if (GameMode) DrawIngameHud(dc, scene);
        // The overlay is drawn after the scene and without a selection, so it covers the scene.
        if (Overlay != null) SceneRenderer.Draw(dc, Overlay, _imgs, 1, null, Options);
        dc.Pop();

        // Drawn after Pop, so the metrics box sits in unscaled element pixels.
        if (_selected != null) DrawMetrics(dc, scene, _selected);
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Exponential in the delta, so each notch scales by the same factor: a delta of 120
        // multiplies zoom by about 1.197, and -120 by about 0.835.
        var k = Math.Pow(1.0015, e.Delta);
        SetUserZoom(_zoom * k);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_selected == null || _imgs == null) return;
        // Any modifier key leaves the key press to other handlers.
        if (e.KeyboardDevice.Modifiers != ModifierKeys.None) return;

        // Arrow keys move by one engine pixel; any other key leaves both deltas at zero and is
        // ignored.
        var dx = e.Key switch { Key.Right => 1, Key.Left => -1, _ => 0 };
        var dy = e.Key switch { Key.Down => 1, Key.Up => -1, _ => 0 };
        if (dx == 0 && dy == 0) return;

        // Engine Y grows upward, so the Down key lowers Y.
        _session!.MoveTo(_selected, _selected.X + dx, _selected.Y - dy);
        Edited?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Takes keyboard focus, so arrow keys nudge the selection instead of reaching the scene list.
        Focus();
        var scene = GetScene();
        if (scene == null || _imgs == null) return;

        // An open overlay takes the click and closes.
        if (CloseOverlay()) { e.Handled = true; return; }
        var p = ToEngine(e.GetPosition(this));
        MouseEngine?.Invoke(p.X, p.Y);
        var hit = SceneRenderer.HitTest(scene, _imgs, p);
        // In game mode a button with a navigation target asks the host to open it.
        if (GameMode && hit?.Nav is not null) { NavRequested?.Invoke(hit); e.Handled = true; return; }
        // A miss stores null, so clicking empty canvas clears the selection.
        _selected = hit;
        SelectionChanged?.Invoke(hit);
        InvalidateVisual();
        // Capture is taken only on a hit, and OnMouseMove drags only while captured, so clicking
        // empty space never starts a drag.
        if (hit != null)
        {
            CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured || _selected == null || _imgs == null) return;
        var p = ToEngine(e.GetPosition(this));
        MouseEngine?.Invoke(p.X, p.Y);
        // Edited fires on every move event of a drag, not once per drag.
        _session!.MoveTo(_selected, p.X, _session.Scene.CanvasH - p.Y);
        Edited?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Reports (-1, -1) as the pointer leaves, but not during a drag, when capture keeps delivering
    /// positions.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) { if (!IsMouseCaptured) MouseEngine?.Invoke(-1, -1); }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    // ------------------------------------------------------------------
    // Overlay (game-mode dialogs)
    // ------------------------------------------------------------------

    public bool GameMode { get; private set; }
    public RenderScene? Overlay { get; private set; }

    /// <summary>Emitted when the player activates an overlay button; forwarded to the host.</summary>
    public event Action<RenderItem>? NavRequested;
    /// <summary>Emitted when a modal overlay closes on its own.</summary>
    public event Action? OverlayClosed;

    public void SetGameMode(bool on) { GameMode = on; InvalidateVisual(); }

    public void ShowOverlay(RenderScene panel)
    {
        Overlay = panel;
        InvalidateVisual();
    }

    /// <summary>Closes the current overlay, if any.</summary>
    public bool CloseOverlay()
    {
        // Returns false without raising OverlayClosed when nothing is open, so the event fires
        // only on a real close.
        if (Overlay == null) return false;
        Overlay = null;
        OverlayClosed?.Invoke();
        InvalidateVisual();
        return true;
    }

    /// <summary>Draws the in-game HUD texts over the world render.</summary>
    private static void DrawIngameHud(DrawingContext dc, RenderScene scene)
    {
        // Only top-level items are visited; hidden items and items without text are skipped.
        foreach (var it in scene.Items)
        {
            if (it.Hidden || it.Name.Length == 0) continue;
            var texts = it.Name.Split('\n');
            // Lines stack downward 16 engine units apart from the item's position; a single line
            // gets a 140-high box, several lines get 12 each.
            double px = it.X, y = scene.CanvasH - it.Y;
            for (var i = 0; i < texts.Length; i++)
            {
                DrawText(dc, new Rect(px, y, 180, texts.Length > 1 ? 12 : 140), texts[i]);
                y += 16;
            }
        }
    }

    /// <summary>Position of the selected item plus its file, for quick reading in the corner.</summary>
    private static void DrawMetrics(DrawingContext dc, RenderScene scene, RenderItem it)
    {
        var file = it.Id;
        // Prefers the item's image file over the id when it is set; backslashes become forward
        // slashes for display.
        if (!string.IsNullOrEmpty(it.Bg)) file = it.Bg;
        var text = $"{it.Id}   x:{it.X} y:{it.Y}   {file.Replace('\\', '/')}";
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelFace,
                                   11, Brushes.White, 1.0);
        // Black box sized to the measured text plus padding, placed 26 above the viewport height.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)), null,
                         new Rect(10, scene.Metrics.Height - 26, ft.Width + 14, 19));
        dc.DrawText(ft, new Point(17, scene.Metrics.Height - 24));
    }

    private static void DrawText(DrawingContext dc, Rect r, string text) =>
        dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelFace, 11,
            Brushes.White, 1.0) { MaxTextWidth = r.Width, MaxTextHeight = r.Height }, r.TopLeft);

    /// <summary>Small squares on the corners of the selection, 6 / PixelsPerDip engine units across.</summary>
    private static void DrawHandles(DrawingContext dc, Rect b, double ppd)
    {
        var k = 6 / ppd;
        foreach (var c in new[] { b.TopLeft, b.TopRight, b.BottomLeft, b.BottomRight })
            dc.DrawRectangle(Brushes.White, Selection, new Rect(c.X - k / 2, c.Y - k / 2, k, k));
    }

    /// <summary>Screen point -> pre-pan engine space.</summary>
    private Point ToEngine(Point p) =>
        new((p.X - _panX) / (Options.PixelsPerDip * _zoom), p.Y / (Options.PixelsPerDip * _zoom));

    /// <summary>Returns the session's current scene.</summary>
    private RenderScene? GetScene() => _session?.Scene;

    private static SolidColorBrush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Pen MakePen(Brush brush, double thickness)
    {
        var p = new Pen(brush, thickness);
        p.Freeze();
        return p;
    }
}
