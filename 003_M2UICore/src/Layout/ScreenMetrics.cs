namespace M2UI.Core.Layout;

/// <summary>
/// Screen size for layout: the width is the constant <see cref="Width"/>, the height follows the device.
/// <see cref="Cx"/> and <see cref="Cy"/> are derived from <see cref="Height"/>.
/// </summary>
public readonly record struct ScreenMetrics(int Height)
{
    /// <summary>Screen width (constant).</summary>
    public const int Width = 960;

    /// <summary>Design baseline: 960×540.</summary>
    public static readonly ScreenMetrics Design = new(540);

    /// <summary>Horizontal offset, <see cref="Height"/>/2 − 121.</summary>
    public int Cx => Height / 2 - 121;

    /// <summary>Vertical offset, <see cref="Height"/>/2 + 60.</summary>
    public double Cy => Height / 2 + 60.0;

    /// <summary>Device presets for the selector (label, height).</summary>
    public static readonly (string Label, int Height)[] Devices =
    [
        ("540p",  540),
        ("winpc", 720),
        ("FHD",   1080),
    ];

    /// <inheritdoc />
    public override string ToString() => $"{Width}×{Height}";
}
