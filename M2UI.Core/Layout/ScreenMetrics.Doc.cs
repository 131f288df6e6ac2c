/*
 * Holds the screen height for pixel conversion, with the width fixed at 960, plus a table of
 * sample device heights.
 */
namespace M2UI.Core.Layout;

public readonly partial record struct ScreenMetrics
{
}
