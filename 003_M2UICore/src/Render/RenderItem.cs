using M2UI.Core.Lua;

namespace M2UI.Core.Render;

/// <summary>
/// One drawable element resolved against a ScreenMetrics (port of item()/box() in
/// tools/preview.ps1). Holds the parsed Lua expressions (live binding to M2Studio)
/// and the "follow" relations the stage resolves.
/// </summary>
public sealed partial class RenderItem
{
    public LuaExpr? WExpr { get; set; }
    public LuaExpr? HExpr { get; set; }
}
