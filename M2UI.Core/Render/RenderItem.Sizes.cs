using M2UI.Core.Lua;

namespace M2UI.Core.Render;

/// <summary>
/// One drawable element resolved against a ScreenMetrics.
/// Holds the parsed Lua expressions
/// and the "follow" relations the stage resolves.
/// </summary>
public sealed partial class RenderItem
{
    public LuaExpr? WExpr { get; set; }
    public LuaExpr? HExpr { get; set; }
}
