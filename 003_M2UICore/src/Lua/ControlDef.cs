/*
 * Describes one control entry: its identifying properties plus the raw entry it was read from. The
 * x and y value spans are looked up by field name on that entry each time they are read. Nothing
 * is cached, so a change to the entry's field list shows up in the next lookup.
 */
using M2UI.Core.Layout;

namespace M2UI.Core.Lua;

/// <summary>
/// A Lua <c>datas</c> entry: control identity + source span mirroring hero-v2
/// readLocalControls(). Every <see cref="RawField"/> carries the exact value
/// span and raw source text; edit pipelines recompile only the target span
/// (hero-v2-style single-field surgery), never the whole entry.
/// </summary>
public sealed class ControlDef
{
    public required string Key { get; init; }
    public string? Class { get; init; }
    public string? BtnType { get; init; }
    public string? BtnId { get; init; }
    public string? Name { get; init; }
    public string? Desc { get; init; }
    public int? Id { get; init; }
    public bool BanRemove { get; init; }
    
    
    public required RawEntry Raw { get; init; }

    /// <summary>Fixed global-coord x/y value spans (no metrics dependency).</summary>
    public ValueSpan? FixedXSpan => this.Raw.Field("x")?.Span;
    public ValueSpan? FixedYSpan => this.Raw.Field("y")?.Span;
    /// <summary>Exprs via findShowRelation mirror; null ⇒ span unresolved/unparseable.</summary>
    public LuaExpr? FixedX { get; }
    public LuaExpr? FixedY { get; }
}
