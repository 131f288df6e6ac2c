/*
 * Converts between engine draw points and Canvas top-left positions. In the engine, Y grows upward
 * and the point sits at an anchor on a box; on the Canvas, Y grows downward. AnchorOf gives each
 * anchor's fractional offset from the box's bottom-left corner. ToCanvas and ToEngine apply that
 * offset in opposite directions and flip Y against containerHeight, so they invert each other for
 * the same size, anchor and height. ParseAnchor and ToLua convert anchors to and from text.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// 引擎锚点绘制 ↔ Canvas 左上角绘制 的坐标换算。
/// 引擎:Y 自底向上,绘制点按锚定位(left=左下角,center=中点,topleft=左上角,right=右下角)。
/// Canvas:Y 自顶向下,绘制点 = 左上角。
/// </summary>
public static partial class CoordMap
{
    /// <summary>大写锚:绘制点相对盒左下角的插值系数。</summary>
    public static (double Ax, double Ay) AnchorOf(AnchorKind k) => k switch
    {
        AnchorKind.Left => (0.0, 0.0),
        AnchorKind.TopLeft => (0.0, 1.0),
        AnchorKind.Right => (1.0, 0.0),
        AnchorKind.LeftTop => (0.0, 1.0),
        AnchorKind.RightTop => (1.0, 1.0),
        AnchorKind.LeftBottom => (0.0, 0.0),
        AnchorKind.RightBottom => (1.0, 0.0),
        _ => (0.5, 0.5),
    };

    /// <summary>不区分大小写解析;未知返 fallback。</summary>
    /// <remarks>The short codes E, LT (or XY), RT, LB, RB and the corner aliases are read as written.</remarks>
    public static AnchorKind ParseAnchor(string? s, AnchorKind fallback = AnchorKind.Center)
        => s switch
        {
            "E"                          => AnchorKind.Center,
            "LT" or "XY" or "cornertl"   => AnchorKind.LeftTop,
            "RT" or "cornertr"           => AnchorKind.RightTop,
            "LB" or "cornerbl"           => AnchorKind.LeftBottom,
            "RB" or "cornerbr"           => AnchorKind.RightBottom,
            _ => s?.Trim().ToLowerInvariant() switch
            {
                "left" => AnchorKind.Left,
                "topleft" => AnchorKind.TopLeft,
                "right" => AnchorKind.Right,
                "center" => AnchorKind.Center,
                _ => fallback,
            },
        };

    /// <summary>
    /// The four corner kinds are written as short codes, so ParseAnchor reads every output back as
    /// the same kind. TopLeft and LeftTop share an offset but keep distinct text.
    /// </summary>
    public static string ToLua(AnchorKind k) => k switch
    {
        AnchorKind.Left => "left",
        AnchorKind.TopLeft => "topleft",
        AnchorKind.Right => "right",
        AnchorKind.LeftTop     => "LT",
        AnchorKind.RightTop    => "RT",
        AnchorKind.LeftBottom  => "LB",
        AnchorKind.RightBottom => "RB",
        _ => "center",
    };

    /// <summary>
    /// engine 绘制点 → Canvas 盒左上角坐标。
    /// size 为盒尺寸;containerHeight = 游戏场景高度。
    /// </summary>
    public static Point2 ToCanvas(Point2 engine, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ax, ay) = AnchorOf(anchor);
        double x = engine.X - ax * size.Width;
        // Example with the center anchor, a 100x40 box, engine point (200,300) and height 640: x =
        // 200-50 = 150 and y = 640-300-20 = 320.
        double y = containerHeight - engine.Y - (1 - ay) * size.Height;
        return new Point2(x, y);
    }

    /// <summary>Canvas 盒左上角坐标 → engine 绘制点。</summary>
    public static Point2 ToEngine(Point2 canvas, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ax, ay) = AnchorOf(anchor);
        double x = canvas.X + ax * size.Width;
        double y = containerHeight - (canvas.Y + (1 - ay) * size.Height);
        return new Point2(x, y);
    }
}
