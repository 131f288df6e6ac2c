using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Editing;

/// <summary>
/// Editing of a rendered scene. Changes are kept as text edits of the source files,
/// with undo and redo over saved states.
/// </summary>
public sealed partial class EditSession
{
    /// <summary>State of one element, as saved for undo.</summary>
    private sealed record ItemState(
        RenderItem Item,
        double X,
        double Y,
        double XOrigin,
        double YOrigin,
        double BoxW,
        double BoxH,
        double ScaleV,
        LuaExpr? XExpr,
        LuaExpr? YExpr,
        string? Btnpos);

    /// <summary>Saved state: the edits per file and offset, and the element states.</summary>
    private sealed record Snapshot(
        Dictionary<string, Dictionary<int, BytePatcher.Edit>> Edits,
        List<ItemState> Items);
}
