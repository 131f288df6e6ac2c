/*
 * Makes position and size edits of rendered items undoable. The public edit methods check the item
 * before passing it to MoveToCore, SetAxisC or SetSizeC. Undo and redo step through a list of
 * Snapshot values around the cursor index. A snapshot pairs the text edits, grouped by file and
 * then by offset, with the position, size, scale and script expressions of each item, so one saved
 * state covers both the source text and the scene items.
 */
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Editing;

/// <summary>
/// Editing of a rendered scene. Changes are kept as text edits of the source files,
/// with undo and redo over saved states.
/// </summary>
public sealed partial class EditSession
{
    /// <summary>
    /// CanUndo and CanRedo read this list relative to cursor: undo needs cursor at 0 or above, and
    /// redo needs an entry after cursor.
    /// </summary>
    private readonly List<Snapshot> history = [];

    public RenderScene Scene { get; }
    public bool CanUndo => this.cursor >= 0;
    public bool CanRedo => this.cursor + 1 < history.Count;


    public void Undo ()
    {
        if (!CanUndo)
            return;
        // Undo hands the state one before cursor to Apply; when undo is not possible it returns
        // without any change.
        int upper = this.cursor - 1;
        Apply(this.history[upper]);
    }

    public void Redo ()
    {
        if (!CanRedo)
            return;
        // Redo hands the state one after cursor to Apply.
        int swap = this.cursor + 1;
        Apply(this.history[swap]);
    }

    /// <summary>
    /// Moves the element to the engine coordinates <paramref name="ex"/>, <paramref name="ey"/>.
    /// </summary>
    public void MoveTo (RenderItem it, double ex, double ey)
    {
        if (it is null)
            throw new ArgumentNullException(nameof(it));

        // Moving needs both expressions because both coordinates change; a null item has already
        // thrown ArgumentNullException.
        if (it.XExpr is null || it.YExpr is null)
            throw new InvalidOperationException($"Element '{it.Id}' is not editable");

        this.MoveToCore(it, ex, ey);
    }

    /// <summary>Sets one coordinate of the element: X when <paramref name="xAxis"/> is set, else Y.</summary>
    public void SetAxis (RenderItem it, bool xAxis, double value)
    {
        if (it is null)
            throw new ArgumentNullException(nameof(it));

        // Only the expression of the chosen axis has to exist, so an item with just XExpr can
        // still have X set.
        bool isEditable = xAxis ? it.XExpr is not null : it.YExpr is not null;
        if (!isEditable)
            throw new InvalidOperationException($"Element '{it.Id}' is not editable");

        this.SetAxisC(it, xAxis, value);
    }

    /// <summary>
    /// Sets the width (when <paramref name="widthAxis"/> is set) or the height of the element.
    /// </summary>
    public void SetSize (RenderItem it, bool widthAxis, double value)
    {
        if (it is null)
            throw new ArgumentNullException(nameof(it));

        // Size edits are gated by FramedW or FramedH rather than by the position expressions.
        bool isEditable = widthAxis ? it.FramedW is not null : it.FramedH is not null;
        if (!isEditable)
            throw new InvalidOperationException($"Element '{it.Id}' is not editable");

        this.SetSizeC(it, widthAxis, value);
    }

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
