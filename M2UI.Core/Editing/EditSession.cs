/*
 * Records visual edits to a rendered scene as text replacements over each module's original
 * source, keyed by module name and by the start offset of the replaced span, and produces patched
 * text on demand through BytePatcher.Apply. Each public edit first pushes a snapshot of the
 * current edit set plus the scalar fields of the item and its direct followers. It then updates
 * the item's in-memory fields, writes the replacement through Put, and shifts followers by the
 * resulting delta. Undo and Redo move snapshots between two stacks, each time capturing the
 * present state of the same items so the step can be reversed.
 */
using static M2UI.Core.Editing.BytePatcher;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Editing;

/// <summary>
/// 可视化编辑会话。每次编辑都转成「原文本上的区间替换」，由 BytePatcher 套回原文本。
/// 源代码若有多个文件，保留来源文件名，避免一个文件的旧偏移污染另一个文件。
/// </summary>
public sealed partial class EditSession
{
    /// <summary>
    /// The session changes the scene's items in place, so the scene always shows the edited state
    /// while the source text stays untouched until export.
    /// </summary>
    public RenderScene Scene { get; }

    // 每个被编辑模块的原始文本
    private readonly Dictionary<string, string> _sources = new(StringComparer.Ordinal);

    // 每个模块独立的区间替换集（本会话）
    private readonly Dictionary<string, Dictionary<int, Edit>> _edits =
        new(StringComparer.Ordinal);

    // 撤销/重做：保存【编辑集】与【当时各项的值】。不能只存编辑集——Undo 要把
    // 各项的位置/缩放/格名一并恢复成上一状态。
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();

    /// <summary>
    /// The main module is registered first; an extra source with the same name would overwrite its
    /// text.
    /// </summary>
    public EditSession(RenderScene scene)
    {
        Scene = scene;
        _sources[scene.ModuleName] = scene.SourceText;
        foreach (var pair in scene.ExtraSources)
            _sources[pair.Key] = pair.Value;
    }

    /// <summary>
    /// EditCount sums the entries across all modules, so Dirty becomes false again after undoing
    /// back to an empty set.
    /// </summary>
    public bool Dirty => EditCount > 0;
    public int EditCount => _edits.Values.Sum(d => d.Count);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    // ------------------------------------------------------------ 撤销/重做

    private string ModuleOf(RenderItem it) => it.SourceModule ?? Scene.ModuleName;

    /// <summary>
    /// Each module's dictionary is copied, so later Put calls do not alter a snapshot already on a
    /// stack.
    /// </summary>
    private Dictionary<string, Dictionary<int, Edit>> CopyEdits() =>
        _edits.ToDictionary(kv => kv.Key, kv => new Dictionary<int, Edit>(kv.Value),
            StringComparer.Ordinal);

    // 跟随父级的项会被一起移动——撤销必须还原它们，而不只是 it 自己。
    // 只抓「会被本次编辑改动」的字段的标量快照。
    private List<ItemState> CaptureStates(RenderItem it)
    {
        // Only direct followers (FollowParentId equal to the item's Id) are captured, matching the
        // items that ShiftFollowers moves.
        var list = new List<ItemState> { StateOf(it) };
        foreach (var f in Scene.Items.Where(x => x.FollowParentId == it.Id))
            list.Add(StateOf(f));
        return list;
    }

    private static ItemState StateOf(RenderItem i) => new(i,
        i.X, i.Y, i.XOrigin, i.YOrigin, i.BoxW, i.BoxH,
        i.Scale, i.XExpr, i.YExpr, i.Btnpos);

    /// <summary>
    /// Must run before any field is changed so the snapshot holds the prior state; any new edit
    /// invalidates the redo history.
    /// </summary>
    private void Push(RenderItem it)
    {
        _undo.Push(new Snapshot(CopyEdits(), CaptureStates(it)));
        _redo.Clear();
    }

    private void Restore(Snapshot s)
    {
        // The edit set is replaced wholesale, not merged, so edits made after the snapshot
        // disappear.
        _edits.Clear();
        foreach (var kv in s.Edits) _edits[kv.Key] = new Dictionary<int, Edit>(kv.Value);
        foreach (var (item, x, y, xo, yo, bw, bh, sc, xe, ye, bp) in s.Items)
        {
            item.X = x; item.Y = y; item.XOrigin = xo; item.YOrigin = yo;
            item.BoxW = bw; item.BoxH = bh; item.Scale = sc;
            item.XExpr = xe; item.YExpr = ye; item.Btnpos = bp;
        }
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var s = _undo.Pop();
        // The current values of exactly the items in the popped snapshot go onto the redo stack,
        // so Redo returns to this point.
        _redo.Push(new Snapshot(CopyEdits(), s.Items.Select(x => StateOf(x.Item)).ToList()));
        Restore(s);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var s = _redo.Pop();
        // Mirrors Undo: the current state goes back onto the undo stack before the redo snapshot
        // is applied.
        _undo.Push(new Snapshot(CopyEdits(), s.Items.Select(x => StateOf(x.Item)).ToList()));
        Restore(s);
    }

    // 写入一段替换：按项的来源模块记录，同一起点的替换以最后一次为准。
    private void Put(RenderItem it, ValueSpan span, string text)
    {
        string module = ModuleOf(it);
        if (!_sources.ContainsKey(module))
            throw new InvalidOperationException("场景没有携带模块 " + module + " 的源文本");
        if (!_edits.TryGetValue(module, out var edits))
            _edits[module] = edits = new();
        // Keyed by span start, so dragging the same anchor twice leaves only the last text, while
        // edits at different offsets accumulate.
        edits[span.Start] = new Edit(span.Start, span.Length, text);
    }

    private double Cw => Scene.CanvasW;
    private double Ch => Scene.CanvasH;

    /// <summary>轴向的新锚点：带基准量的保留其基准重解，否则按因子换算成相对原点的偏移。</summary>
    private LuaExpr AxisExpr(RenderItem it, bool xAxis, double target)
    {
        ScreenMetrics m = Scene.Metrics;
        // Callers only reach here for an editable axis, where the expression is assumed to be
        // present.
        LuaExpr cur = xAxis ? it.XExpr!.Value : it.YExpr!.Value;
        // An expression with a base quantity is re-solved against the screen metrics and canvas
        // size, keeping that base in the written Lua.
        if (cur.Base is not null)
            return cur.WithPixel(target, m, Cw, Ch);
        double f = xAxis ? it.XFactor : it.YFactor;
        // A zero factor is treated as 1 so the offset division below cannot divide by zero.
        if (f == 0) f = 1;
        // Offset is (target − origin) / factor; for example, origin 100, factor 2 and target 160
        // give an offset of 30.
        return LuaExpr.FromParts(null, (target - (xAxis ? it.XOrigin : it.YOrigin)) / f);
    }

    /// <summary>一个锚点在当前坐标系下的像素值。</summary>
    private double AxisValue(RenderItem it, bool xAxis, LuaExpr e) =>
        e.Base is not null
            ? e.Eval(Scene.Metrics, Cw, Ch)
            : (xAxis ? it.XOrigin : it.YOrigin) + e.Offset *
              (xAxis ? it.XFactor : it.YFactor);

    /// <summary>容器移动时，跟随它的子项一起挪动，相对位移保持不变。</summary>
    private void ShiftFollowers(RenderItem parent, double dx, double dy)
    {
        // No movement means no follower is touched.
        if (dx == 0 && dy == 0) return;
        foreach (var f in Scene.Items.Where(x => x.FollowParentId == parent.Id))
        {
            // Position and origin move together, so a follower's own offset-based anchor still
            // evaluates to its new place.
            f.X += dx; f.Y += dy;
            f.XOrigin += dx; f.YOrigin += dy;
        }
    }

    // ----------------------------------------------------------------- 操作

    /// <summary>把一项拖到新位置（像素坐标）。
    /// 圆形图标改写 btnpos 格名，其余按可编辑的轴改写锚点。</summary>
    public void MoveTo(RenderItem it, double ex, double ey)
    {
        // Locked items are ignored entirely and no undo step is recorded.
        if (it.Locked) return;
        Push(it);
        // Followers shift by the actual change in position, which can differ from the drag
        // distance because of grid snapping or expression re-solving.
        double oldX = it.X, oldY = it.Y;
        ValueSpan? gs = it.BtnposSpan;
        if (gs is not null)
        {
            // The engine flag is chosen from whether the current cell name contains an underscore,
            // so the snapped name keeps the same naming style.
            string? key = BtnGrid.FromPixel(ex, ey, engine: it.Btnpos?.Contains('_') == true);
            if (key is not null && BtnGrid.ToPixel(key) is { } p)
            {
                it.Btnpos = key;
                it.X = p.X;
                it.Y = p.Y;
                // The new cell name is written as a quoted string over the old literal's span.
                Put(it, gs, "\"" + key + "\"");
                ShiftFollowers(it, it.X - oldX, it.Y - oldY);
            }
            // Items placed by cell name never get their axis anchors rewritten.
            return;
        }
        if (it.CanEditX)
        {
            LuaExpr e = AxisExpr(it, true, ex);
            it.XExpr = e;
            // X is re-evaluated from the new expression rather than set to ex, so the display
            // matches what the written Lua yields.
            it.X = AxisValue(it, true, e);
            Put(it, it.XSpan!, e.ToLua());
        }
        if (it.CanEditY)
        {
            LuaExpr e = AxisExpr(it, false, ey);
            it.YExpr = e;
            it.Y = AxisValue(it, false, e);
            Put(it, it.YSpan!, e.ToLua());
        }
        ShiftFollowers(it, it.X - oldX, it.Y - oldY);
    }

    /// <summary>改一个轴向的锚点值。只动指定的那一轴。</summary>
    public void SetAxis(RenderItem it, bool xAxis, double value)
    {
        if (it.Locked) return;
        Push(it);
        double oldX = it.X, oldY = it.Y;
        if (xAxis && it.CanEditX)
        {
            LuaExpr e = AxisExpr(it, true, value);
            it.XExpr = e; it.X = AxisValue(it, true, e);
            Put(it, it.XSpan!, e.ToLua());
        }
        else if (!xAxis && it.CanEditY)
        {
            LuaExpr e = AxisExpr(it, false, value);
            it.YExpr = e; it.Y = AxisValue(it, false, e);
            Put(it, it.YSpan!, e.ToLua());
        }
        // An axis that was not edited leaves a zero delta, so followers stay put.
        ShiftFollowers(it, it.X - oldX, it.Y - oldY);
    }

    /// <summary>锚点基准量对应的像素值。</summary>
    private double BaseValue(string b, ScreenMetrics m) => b switch
    {
        "display.width" => ScreenMetrics.Width,
        "display.height" => m.Height,
        "display.cx" => m.Cx,
        "display.cy" => m.Cy,
        "self:getw()" => Cw,
        "self:geth()" => Ch,
        _ => 0
    };

    // ----------------------------------------------------------------- 属性编辑

    /// <summary>改圆形图标的格名，位置跟着格名走。</summary>
    public void SetBtnpos(RenderItem it, string btnpos)
    {
        ValueSpan? span = it.BtnposSpan;
        if (span is null) return;                              // 源码里不是直接的字符串字面量
        if (!BtnGrid.TryParse(btnpos, out int row, out int col)) return; // 非法不写
        // The snapshot is pushed only after validation, so rejected input leaves no undo entry.
        Push(it);
        double ox = it.X, oy = it.Y;

        Point2 p = BtnGrid.ToPixel(row, col);
        it.Btnpos = btnpos;
        it.X = p.X;
        it.Y = p.Y;
        Put(it, span, "\"" + btnpos + "\"");
        ShiftFollowers(it, it.X - ox, it.Y - oy);
    }

    public void SetSize(RenderItem it, bool widthAxis, double value)
    {
        // Zero or negative sizes are rejected before any snapshot is taken.
        if (value <= 0) return;
        ValueSpan? span = widthAxis ? it.WSpan : it.HSpan;
        if (span is null) return;
        Push(it);
        if (widthAxis) it.BoxW = value; else it.BoxH = value;
        Put(it, span, Num(value));
    }

    public void SetScale(RenderItem it, double value)
    {
        ValueSpan? span = it.ScaleSpan;
        if (span is null || value <= 0) return;
        Push(it);
        it.Scale = value;
        Put(it, span, Num(value));
    }

    /// <summary>
    /// Whole numbers print without a decimal point and others with up to three decimals, in
    /// invariant culture: 12.0 gives "12", 1.23456 gives "1.235".
    /// </summary>
    private static string Num(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // ----------------------------------------------------------------- 导出

    /// <summary>当前主模块文本。多文件导出请使用 Patched(module)。</summary>
    public string PatchedText() => Patched(Scene.ModuleName);

    public string Patched(string module)
    {
        // An unknown module name throws from the dictionary indexer.
        var source = _sources[module];
        // A module without edits returns its original text unchanged.
        return _edits.TryGetValue(module, out var edits) && edits.Count > 0
            ? BytePatcher.Apply(source, edits.Values.ToList())
            : source;
    }

    /// <summary>所有被本会话改写的模块文本。</summary>
    public IReadOnlyList<(string Module, string Text)> DirtyTexts() =>
        _edits.Where(kv => kv.Value.Count > 0)
              .Select(kv => (kv.Key, Patched(kv.Key))).ToList();

    /// <summary>
    /// Item fields keep their current values; only the pending replacements and history are
    /// dropped.
    /// </summary>
    public void Clear()
    {
        _edits.Clear();
        _undo.Clear(); _redo.Clear();
    }
}
