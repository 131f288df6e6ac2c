using System.Globalization;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 任意场景文件(.lua)的通用场景:PosSiteExtractor 抠出的每个节点一项,
/// 只留当前职业可见的节点(JobGuards),可只取一个函数里的节点(LuaFunctions)。
/// </summary>
public static class SceneSceneBuilder
{
    public static RenderScene Build(string src, string module, string title, bool isPanel, ScreenMetrics m,
        string? function, int job)
    {
        var scene = new RenderScene
        {
            Title = title, ModuleName = module, Metrics = m, SourceText = src,
            IsPanelLocal = isPanel, CanvasW = ScreenMetrics.Width, CanvasH = m.Height,
        };
        var branches = JobGuards.Branches(src);
        // Function ranges are only needed to filter by function.
        var fns = function is null ? null : LuaFunctions.Ranges(src);
        ValueSpan Span(int start, int length) => new(start, length, src.Substring(start, length));
        foreach (var s in PosSiteExtractor.Extract(src))
        {
            // A node inside another job's branch, or outside the requested function, is not built.
            if (JobGuards.JobAt(branches, s.Position) is int j && j != job) continue;
            if (fns is not null && LuaFunctions.NameAt(fns, s.Position) != function) continue;
            var it = new RenderItem
            {
                Id = "site:" + s.Index,
                Name = s.LabelText ?? s.BtnLabel ?? s.SetName ?? s.BgPath ?? "node" + s.Index,
                Kind = s.IsButton ? ItemKind.Button : s.BgPath is null ? ItemKind.Box : ItemKind.Image,
                Bg = s.BgPath, Sprite = s.SpritePath, Scale = s.Scale, IsButton = s.IsButton,
                SourceModule = module, Source = "scene",
            };
            // A panel's canvas is the picture it adds to itself first; its other nodes are added to
            // that node.
            if (isPanel && scene.Background is null && s.AddTarget == "self" && s.BgPath is not null) scene.Background = s.BgPath;
            if (s.HasAnchor) { it.AnchorX = s.AnchorX; it.AnchorY = s.AnchorY; }
            if (s.WVal > 0) { it.BoxW = s.WVal; it.WSpan = Span(s.WStart, s.WLen); }
            if (s.HVal > 0) { it.BoxH = s.HVal; it.HSpan = Span(s.HStart, s.HLen); }
            if (s.ScaleLen > 0) it.ScaleSpan = Span(s.ScaleStart, s.ScaleLen);
            if (s.HasPos && s.XRaw is not null && s.YRaw is not null)
            {
                it.XExpr = LuaExpr.Parse(s.XRaw); it.YExpr = LuaExpr.Parse(s.YRaw);
                it.XSpan = Span(s.XStart, s.XLen); it.YSpan = Span(s.YStart, s.YLen);
                double x = it.XExpr.Value.Eval(m), y = it.YExpr.Value.Eval(m);
                // An expression that needs runtime values leaves the node at the origin, marked. A node's
                // number is its position, so XOrigin/YOrigin stay 0 and a move writes the new place.
                it.Unpositioned = double.IsNaN(x) || double.IsNaN(y);
                it.X = it.Unpositioned ? 0 : x;
                it.Y = it.Unpositioned ? 0 : y;
            }
            else it.Unpositioned = true;
            scene.Items.Add(it);
        }
        return scene;
    }
}
