/*
 * Holds the screen height for pixel conversion, with the width fixed at 960, plus a table of
 * sample device heights.
 */
namespace M2UI.Core.Layout;

public readonly record struct ScreenMetrics(int Height)
{
    // 設計寬固定 960 px；高度依裝置而異
    public const int Width = 960;

    public static readonly ScreenMetrics Design = new(540);

    public static readonly (string D, int H)[] Devices =
    [
	   ("Desktop",            540), ("Laptop",             768),
        ("Portrait (Phone)",  723), ("Portrait (Tablet)",  1024),
        ("iPad (HIGH)",      1024), ("iPad (LOW)",         768),
        ("Galaxy Fold",       320), ("Pixel 7",            768),
    ];

    public int Cx => Width / 2;      // 480
    /// <summary>
    /// Half the height as a double, so 723 gives 361.5, while Cx uses integer division.
    /// </summary>
    public double Cy => Height / 2.0;
}
