/*
 * Holds one previewed element: plain pixel and anchor values for drawing, plus the parsed position
 * and size expressions and the exact source spans they came from. The CanEdit flags decide which
 * values an edit path may change. They look at the Raw text of each span, so an expression and its
 * span are meant to be set together. FollowParentId and Children record this item's relations to
 * other items in the scene.
 */
using M2UI.Core.Lua;

namespace M2UI.Core.Render;

/// <summary>
/// One drawable element resolved against a ScreenMetrics (port of item()/box() in
/// tools/preview.ps1). Holds the parsed Lua expressions (live binding to M2Studio)
/// and the "follow" relations the stage resolves.
/// </summary>
public sealed class RenderItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>"sprite" | "box" | "dir" — drives which placeholder/colour to draw.</summary>
    public ItemKind Kind { get; set; } = ItemKind.Sprite;

    public double X { get; set; }
    public double Y { get; set; }
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0 when no scale value is assigned.
    /// </summary>
    public double Scale { get; set; } = 1;
    public double XOrigin { get; set; }
    public double YOrigin { get; set; }
    public double XFactor { get; set; }
    public double YFactor { get; set; }

    public string? Bg { get; set; }
    public string? Sprite { get; set; }
    public string? TextArt { get; set; }
    /// <summary>box w/h as intrinsic fallback (the editor re-resolves boxW/boxH via Lua at runtime).</summary>
    public double BoxW { get; set; }
    public double BoxH { get; set; }

    public string? SourceModule { get; set; }
    public string? FollowParentId { get; set; }
    public string? Nav { get; set; }
    public bool IsButton { get; set; }
    public string? Group { get; set; }
    public bool Hidden { get; set; }
    public bool Unpositioned { get; set; }
    public bool StretchToBox { get; set; }

    public List<ChildArt> Children { get; } = new();

    // ---- edit/provenance (live binding fields) ----
    public bool Locked { get; set; }
    public string? Note { get; set; }
    /// <summary>Original C# source fragment (for "show C# source").</summary>
    public string? Source { get; set; }

    /// <summary>X/Y/W/H expression mirrors of the field's raw value text (parsed once at load).</summary>
    public LuaExpr? XExpr { get; set; }
    public ValueSpan? XSpan { get; set; }
    public LuaExpr? YExpr { get; set; }
    public ValueSpan? YSpan { get; set; }
    /// <summary>Raw "btnpos" string (Lua table) — read-only (no WYSIWYG).</summary>
    public string? Btnpos { get; set; }
    /// <summary>Value RawField span for x/y/btnpos/w/h/scale[1] — the export writer's exact targets.</summary>
    public ValueSpan? BtnposSpan { get; set; }
    public ValueSpan? WSpan { get; set; }
    public ValueSpan? HSpan { get; set; }
    public LuaExpr? WExpr { get; set; }
    public LuaExpr? HExpr { get; set; }
    public ValueSpan? ScaleSpan { get; set; }

    // edit-capable = field exists AND not an AST-hole expression
    public bool CanEditX => XExpr != null && !XSpan!.Raw.Contains("<AST>");
    public bool CanEditY => YExpr != null && !YSpan!.Raw.Contains("<AST>");
    /// <summary>
    /// Btnpos and scale are gated on their span alone; no parsed expression is required for them.
    /// </summary>
    public bool CanEditBtnpos => BtnposSpan != null;
    public bool CanEditW => WExpr != null && !WSpan!.Raw.Contains("<AST>");
    public bool CanEditH => HExpr != null && !HSpan!.Raw.Contains("<AST>");
    public bool CanEditScale => ScaleSpan != null;
    /// <summary>
    /// True when either axis can be edited, so an item whose only editable coordinate is Y still
    /// counts.
    /// </summary>
    public bool Editable => CanEditX || CanEditY;
}
