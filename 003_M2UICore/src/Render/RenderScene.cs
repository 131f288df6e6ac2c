/*
 * Groups the items of one previewed screen with the screen metrics they are resolved against,
 * which default to 1280 by 720, and the canvas size the stage draws on. The scene's own source
 * text and any extra per-module sources sit alongside for display.
 */
namespace M2UI.Core.Render;

using M2UI.Core.Layout;

public sealed class RenderScene
{
    public required string Title { get; init; }
    /// <summary>Owner module base name (PixelOther/…).</summary>
    public required string ModuleName { get; init; }
    public ScreenMetrics Metrics { get; set; } = ScreenMetrics.Make(1280, 720);
    /// <summary>
    /// Items keep insertion order; nothing here rejects two items with the same Id.
    /// </summary>
    public List<RenderItem> Items { get; } = new();
    /// <summary>Stage-canvas size: scene window for panels, fixed 1280×998 for main
    /// (hero-v2; module authored to 0-1279/0-998, not derivable from w×h).</summary>
    public double CanvasW { get; set; }
    public double CanvasH { get; set; }
    /// <summary>True for panel scenes: anchors resolve against the scene window (px-local coords).</summary>
    public bool IsPanelLocal { get; set; }
    /// <summary>Module-specific stage background colour (null = default); cosmetic only.</summary>
    public string? Background { get; set; }

    /// <summary>Extra .cs sources keyed by module (panels).</summary>
    public Dictionary<string, string> ExtraSources { get; } = new();
    public string? SourceText { get; set; }
}
