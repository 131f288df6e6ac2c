/*
 * Maps positions between the script's anchored engine coordinates and the canvas, where Y grows
 * the other way. Each anchor becomes a fraction of the element size per axis. X shifts by that
 * fraction of the width, and Y is mirrored against the container height. ParseAnchor also accepts
 * long aliases, while ToLua writes every anchor back as one of the five short codes.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// Conversion between engine coordinates (anchored by <see cref="AnchorKind"/>) and canvas coordinates.
/// </summary>
public static class CoordMap
{
    /// <returns>
    /// Anchor point as a fraction of the element size — (0.5, 0.5) for <see cref="AnchorKind.Center"/>,
    /// 0 or 1 per axis for the corners.
    /// </returns>
    public static (double Ox, double Oy) AnchorOf (AnchorKind k) => k switch
    {
        AnchorKind.LeftTop     => (0.0, 0.0),
        AnchorKind.RightTop    => (1.0, 0.0),
        AnchorKind.LeftBottom  => (0.0, 1.0),
        AnchorKind.RightBottom => (1.0, 1.0),
        _                      => (0.5, 0.5)
    };

    /// <summary>
    /// Anchor from its script text; unknown or missing text gives <paramref name="fallback"/>.
    /// </summary>
    public static AnchorKind ParseAnchor (string? s, AnchorKind fallback = AnchorKind.Center) =>
        s switch
        {
            "E" or "center"              => AnchorKind.Center,
            "LT" or "XY" or "cornertl"   => AnchorKind.LeftTop,
            "RT" or "cornertr"           => AnchorKind.RightTop,
            "LB" or "cornerbl"           => AnchorKind.LeftBottom,
            "RB" or "cornerbr"           => AnchorKind.RightBottom,
            _                            => fallback,
        };

    /// <summary>
    /// Script text of an anchor (the reverse of <see cref="ParseAnchor"/>).
    /// </summary>
    public static string ToLua (AnchorKind k) => k switch
    {
        AnchorKind.Center      => "E",
        AnchorKind.LeftTop     => "LT",
        AnchorKind.RightTop    => "RT",
        AnchorKind.LeftBottom  => "LB",
        AnchorKind.RightBottom => "RB",
        _                      => "E",
    };

    /// <summary>
    /// Engine → canvas. <paramref name="containerHeight"/> is the height of the container; the Y axis is flipped.
    /// </summary>
    public static Point2 ToCanvas (Point2 engine, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ox, oy) = AnchorOf(anchor);
        // Example with Center, size 100×40, container height 540 and engine (10, 100): X = 10 +
        // 0.5·100 = 60, Y = 540 − 100 − 0.5·40 − 20 = 400.
        return new Point2(engine.X + ox * size.Width, containerHeight - engine.Y - oy * size.Height - size.Height / 2);
    }

    /// <summary>Canvas → engine, the inverse of <see cref="ToCanvas"/>.</summary>
    public static Point2 ToEngine (Point2 canvas, Size2 size, AnchorKind anchor, double containerHeight)
    {
        var (ox, oy) = AnchorOf(anchor);
        // Solves the same formula for the engine point, so canvas (60, 400) with those inputs
        // gives back (10, 100).
        return new Point2(canvas.X - ox * size.Width, containerHeight - canvas.Y - oy * size.Height - size.Height / 2);
    }
}
