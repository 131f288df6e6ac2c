/*
 * Converts a control's position between the engine frame, where y grows upward, and a canvas whose
 * y grows downward from the top. The anchor's fractions shift x by (ax - 0.5) widths and y by (ay
 * - 1) heights. ToEngine undoes ToCanvas exactly.
 */
namespace M2UI.Core.Layout;

public readonly record struct Point2(double X, double Y);
public readonly record struct Size2(double Width, double Height);

/// <summary>
/// Engine 座標（y 向上）↔ 畫布座標（y 向下、左上原點）換算，依錨點調整。
/// </summary>
public static class CoordMap
{
    public static (double X, double Y) AnchorOf(AnchorKind k) => k switch
    {
        AnchorKind.TL => (0, 0),
        AnchorKind.TC => (0.5, 0),
        AnchorKind.TR => (1, 0),
        AnchorKind.ML => (0, 0.5),
        AnchorKind.Center => (0.5, 0.5),
        AnchorKind.MR => (1, 0.5),
        AnchorKind.BL => (0, 1),
        AnchorKind.BC => (0.5, 1),
        AnchorKind.BR => (1, 1),
        _ => (0.5, 0.5),
    };

    /// <summary>
    /// Names parse case-insensitively; null, empty or unmatched text gives the fallback.
    /// </summary>
    public static AnchorKind ParseAnchor(string? s, AnchorKind fallback = AnchorKind.Center)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        return Enum.TryParse(s, true, out AnchorKind k) ? k : fallback;
    }

    /// <summary>
    /// Center is written as MC, and unknown values also fall back to MC.
    /// </summary>
    public static string ToLua(AnchorKind k) => k switch
    {
        AnchorKind.TL => "TL",
        AnchorKind.TC => "TC",
        AnchorKind.TR => "TR",
        AnchorKind.ML => "ML",
        AnchorKind.Center => "MC",
        AnchorKind.MR => "MR",
        AnchorKind.BL => "BL",
        AnchorKind.BC => "BC",
        AnchorKind.BR => "BR",
        _ => "MC",
    };

    public static Point2 ToCanvas(Point2 engine, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ax, ay) = AnchorOf(anchor);
        // Example: engine (100, 200), size 40x20, Center anchor and container 540: x stays 100,
        // yDown is 340 and the result is (100, 330).
        double x = engine.X + (ax - 0.5) * size.Width;
        double yDown = containerHeight - engine.Y;            // 先翻轉成 y 向下
        double yTop = yDown + (ay - 1) * size.Height;          // 再換成左上角
        return new Point2(x, yTop);
    }

    public static Point2 ToEngine(Point2 canvas, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ax, ay) = AnchorOf(anchor);
        // Subtracts the same offsets in reverse order, so (100, 330) with those inputs returns
        // (100, 200).
        double engX = canvas.X - (ax - 0.5) * size.Width;
        double yTop = canvas.Y;
        double yDown = yTop - (ay - 1) * size.Height;
        return new Point2(engX, containerHeight - yDown);
    }
}
