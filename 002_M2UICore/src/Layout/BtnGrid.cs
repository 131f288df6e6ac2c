/*
 * Converts BTNPOS grid slots written as row_col to pixel positions and back. A slot sits at Begin
 * + n * Space LUA units scaled to pixels, with row 8 at the bottom.
 */
namespace M2UI.Core.Layout;

/// <summary>BTNPOS 格線（"row_col"，1..8）。LUA 單位 ≠ 像素：GameConfig ×0.8533。</summary>
public static class BtnGrid
{
    public const double Begin = 23; // LUA
    public const double Space = 75; // LUA
    public const int MaxRow = 8;
    public const int MaxCol = 8;

    /// <summary>
    /// Needs exactly two parts, each 1..8: 3_5 gives row 3 and column 5, while 0_1 or 3_5_1 fail.
    /// </summary>
    public static bool TryParse(string btnpos, out int row, out int col)
    {
        row = col = 0;
        var parts = btnpos.Split('_');
        return parts.Length == 2
            && int.TryParse(parts[0], out row) && row is >= 1 and <= MaxRow
            && int.TryParse(parts[1], out col) && col is >= 1 and <= MaxCol;
    }

    /// <summary>
    /// Row 1 col 1 gives (19.63, 467.63); row 8 col 8 gives (467.63, 19.63).
    /// </summary>
    public static Point2? ToPixel(string btnpos)
        => TryParse(btnpos, out int r, out int c) ? ToPixel(r, c) : null;

    // LUA 單位 → 像素（GameConfig ×0.8533）
    static double ToPx(double lua) => lua * 0.8533333333333334;

    // 格位座標 = kGridBegin + n * kGridSpace；row 1 在最上方（engine y 向上）
    public static Point2 ToPixel(int row, int col)
        => new(ToPx(Begin + (col - 1) * Space), ToPx(Begin + (MaxRow - row) * Space));

    /// <summary>以畫面高度過濾超出畫面的格位。</summary>
    public static IEnumerable<(int Row, int Col, Point2 Px)> VisibleSlots(int screenHeight)
    {
        // A slot is kept when its y is at most the height, so at 320 px only rows 4 to 8 remain.
        for (int r = 1; r <= MaxRow; r++)
            for (int c = 1; c <= MaxCol; c++)
                if (ToPixel(r, c) is var px && px.Y <= screenHeight)
                    yield return (r, c, px);
    }

    /// <summary>Pixel (hit-test / drop) → nearest grid slot, clamped to 1..8.</summary>
    public static string FromPixel(double x, double y)
    {
        double lx = x / 0.8533333333333334, ly = y / 0.8533333333333334;
        // Math.Round rounds midpoints to even. Example: (100, 100) is 117.19 LUA units, 1.26
        // spaces past Begin, which gives column 2 and row 7, so 7_2.
        int col = (int)Math.Clamp(Math.Round((lx - Begin) / Space) + 1, 1, MaxCol);
        int row = (int)Math.Clamp(MaxRow - Math.Round((ly - Begin) / Space), 1, MaxRow);
        return $"{row}_{col}";
    }
}
