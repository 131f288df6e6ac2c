namespace M2UI.Core.Layout;

public readonly partial record struct ScreenMetrics(int Height)
{
    public const int Width = 960;
    /// <summary>
    /// Integer division; Width is even, so nothing is lost.
    /// </summary>
    public int Cx => Width / 2;      // 480
    /// <summary>
    /// Floating division, so odd heights such as 443 keep the half pixel.
    /// </summary>
    public double Cy => Height / 2.0;

    public override string ToString() => $"{Width}x{Height}";

    /// <summary>640 是 3:2 设计基准。</summary>
    public static readonly ScreenMetrics Design = new(640);

    /// <summary>
    /// Width stays 960, so only the height changes with aspect ratio; entries are ordered from
    /// tallest to shortest.
    /// </summary>
    /// <summary>Device presets for the selector (label, height).</summary>
    public static readonly (string Name, int Height)[] Devices =
    {
        ("4:3 平板", 720),
        ("3:2 设计基准", 640),
        ("16:9", 540),
        ("18:9", 480),
        ("19.5:9 刘海屏", 443),
        ("20:9 长屏", 432),
        ("540p",  540),
        ("winpc", 720),
        ("FHD",   1080),
    };
}
