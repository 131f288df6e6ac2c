namespace M2UI.Core.Layout;

/// <summary>
/// Screen size for layout: the width is the constant <see cref="Width"/>, the height follows the device.
/// <see cref="Cx"/> and <see cref="Cy"/> are derived from <see cref="Height"/>.
/// </summary>
public readonly partial record struct ScreenMetrics
{
}
