namespace M2UI.Core.Layout;

/// <summary>
/// btnpos("row-col")↔ 屏幕像素。行列均为 1..8,格距 Space,边距 Begin。
/// </summary>
public static partial class BtnGrid
{
    /// <summary>
    /// Columns count from the right edge of the 960-wide screen, rows from the top; a slot centre
    /// sits half a Space inside its cell plus the Begin margin.
    /// </summary>
    public const double Begin = 23;
    public const double Space = 75;
    public const int MaxRow = 8;
    public const int MaxCol = 8;

    public static bool TryParse(string? btnpos, out int row, out int col)
    {
        row = col = 0;
        if (string.IsNullOrWhiteSpace(btnpos)) return false;
        // The engine layout's row_col needs exactly two parts, each 1..8: 3_5 gives row 3 and
        // column 5, while 0_1 or 3_5_1 fail.
        if (btnpos.Contains('_'))
        {
            var parts = btnpos.Split('_');
            return parts.Length == 2
                && int.TryParse(parts[0], out row) && row is >= 1 and <= MaxRow
                && int.TryParse(parts[1], out col) && col is >= 1 and <= MaxCol;
        }
        var m = btnpos.Split('-');
        // Exactly one dash is required; parsed values are not range-checked here, so "0-9" parses
        // and ToPixel still yields a point.
        return m.Length == 2 && int.TryParse(m[0].Trim(), out row) && int.TryParse(m[1].Trim(), out col);
    }

    /// <summary>
    /// 中心像素坐标(14-8-big.lua)。cx=960-(col-0.5)*Space-BEGIN,cy=(row-0.5)*Space+BEGIN。
    /// </summary>
    public static Point2? ToPixel(string? btnpos)
    {
        if (!TryParse(btnpos, out var r, out var c)) return null;
        // 格位座標 = kGridBegin + n * kGridSpace；row 1 在最上方（engine y 向上）
        // Row 1 col 1 gives (19.63, 467.63); row 8 col 8 gives (467.63, 19.63).
        if (btnpos!.Contains('_')) return new Point2(ToPx(Begin + (c - 1) * Space), ToPx(Begin + (MaxRow - r) * Space));
        return ToPixel(r, c);
    }

    // LUA 單位 → 像素（GameConfig ×0.8533）
    static double ToPx(double lua) => lua * 0.8533333333333334;

    /// <summary>
    /// Example: row 1, col 1 gives (960-37.5-23, 37.5+23) = (899.5, 60.5).
    /// </summary>
    public static Point2 ToPixel(int row, int col)
        => new(ScreenMetrics.Width - (col - 0.5) * Space - Begin, (row - 0.5) * Space + Begin);

    /// <summary>
    /// 像素 → btnpos:row=round((y-BEGIN)/Space+0.5),
    /// col=round((960-x-BEGIN)/Space+0.5);超出 1..8 返回 null。
    /// </summary>
    /// <remarks>With <paramref name="engine"/>, the nearest engine slot row_col, clamped to 1..8.</remarks>
    public static string? FromPixel(double x, double y, bool engine = false)
    {
        if (engine)
        {
            double lx = x / 0.8533333333333334, ly = y / 0.8533333333333334;
            // Math.Round rounds midpoints to even. Example: (100, 100) is 117.19 LUA units, 1.26
            // spaces past Begin, which gives column 2 and row 7, so 7_2.
            int engineCol = (int)Math.Clamp(Math.Round((lx - Begin) / Space) + 1, 1, MaxCol);
            int engineRow = (int)Math.Clamp(MaxRow - Math.Round((ly - Begin) / Space), 1, MaxRow);
            return $"{engineRow}_{engineCol}";
        }
        // Inverse of ToPixel; rounding snaps any point inside a cell to its slot, so (899.5, 60.5)
        // returns "1-1".
        int col = (int)Math.Round((ScreenMetrics.Width - x - Begin) / Space + 0.5);
        int row = (int)Math.Round((y - Begin) / Space + 0.5);
        // Points outside the 8x8 grid, including the left or bottom of the screen, return null
        // rather than a clamped slot.
        if (row < 1 || col < 1 || row > MaxRow || col > MaxCol) return null;
        return $"{row}-{col}";
    }

    /// <summary>
    /// 屏高 screenHeight 下可见的格子(中心冲出屏幕的被丢弃)。
    /// </summary>
    public static IEnumerable<(int Row, int Col, Point2 Center)> VisibleSlots(int screenHeight)
    {
        for (int row = 1; row <= MaxRow; row++)
        for (int col = 1; col <= MaxCol; col++)
        {
            var p = ToPixel(row, col);
            // 中心超出屏幕半格(37.5)以上的格子丢弃。
            if (p.Y - 37.5 > screenHeight || p.X - 37.5 < 0d) continue;
            yield return (row, col, p);
        }
    }
}
