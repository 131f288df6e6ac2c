/*
 * Lists the ways a layout component anchors on the stage, and Left, as the first member, is the
 * enum's default value.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// Como um componente se ancora no palco.
/// </summary>
public enum AnchorKind
{
    Left,
    TopLeft,
    Right,
    Center,
    // The corner codes LT, RT, LB and RB.
    LeftTop,
    RightTop,
    LeftBottom,
    RightBottom,
}
