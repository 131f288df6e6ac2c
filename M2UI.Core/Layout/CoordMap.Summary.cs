/*
 * Maps positions between the script's anchored engine coordinates and the canvas, where Y grows
 * the other way. Each anchor becomes a fraction of the element size per axis. X shifts by that
 * fraction of the width, and Y is mirrored against the container height. ParseAnchor also accepts
 * long aliases, while ToLua writes the four corner anchors back as their short codes.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// Conversion between engine coordinates (anchored by <see cref="AnchorKind"/>) and canvas coordinates.
/// </summary>
public static partial class CoordMap
{
}
