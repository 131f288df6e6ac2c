namespace M2UI.Core.Render;

public sealed partial class RenderScene
{
    public required string Title { get; init; }
    /// <summary>Owner module base name (PixelOther/…).</summary>
    public required string ModuleName { get; init; }
    /// <summary>
    /// Items keep insertion order; nothing here rejects two items with the same Id.
    /// </summary>
    public List<RenderItem> Items { get; } = new();
    /// <summary>True for panel scenes: anchors resolve against the scene window (px-local coords).</summary>
    public bool IsPanelLocal { get; set; }
    /// <summary>Module-specific stage background colour (null = default); cosmetic only.</summary>
    public string? Background { get; set; }
}
