/*
 * Converts a control's position between the engine frame, where y grows upward, and a canvas whose
 * y grows downward from the top. The anchor's fractions shift x by (ax - 0.5) widths and y by (ay
 * - 1) heights. ToEngine undoes ToCanvas exactly.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// Engine 座標（y 向上）↔ 畫布座標（y 向下、左上原點）換算，依錨點調整。
/// </summary>
public static partial class CoordMap
{
}
