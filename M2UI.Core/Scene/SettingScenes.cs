/*
 * Lists the setting panel's pages and builds one of them. A page is a Lua function holding at
 * least one extracted node, and building a page runs SceneSceneBuilder as a panel filtered to that
 * function.
 */
using M2UI.Core.Layout;
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 设置面板(mir2.scenes.main.panel.setting)的页签:每个建节点的函数是一页。
/// </summary>
public static class SettingScenes
{
    public const string Module = "mir2.scenes.main.panel.setting";

    /// <summary>(页名 = 函数名, 该函数里的节点数),按文件顺序;没有节点的函数不算一页。</summary>
    public static List<(string Name, int Count)> Pages(string src)
    {
        var fns = LuaFunctions.Ranges(src);
        var pages = new List<(string Name, int Count)>();
        foreach (var s in PosSiteExtractor.Extract(src))
        {
            // Nodes outside any function belong to no page.
            if (LuaFunctions.NameAt(fns, s.Position) is not { } name) continue;
            var i = pages.FindIndex(p => p.Name == name);
            // Counts by name, so two functions with the same name merge into one page at the first
            // one's position.
            if (i < 0) pages.Add((name, 1)); else pages[i] = (name, pages[i].Count + 1);
        }
        return pages;
    }

    public static RenderScene BuildPage(string src, string page, ScreenMetrics m, int job) =>
        SceneSceneBuilder.Build(src, Module, "设置·" + page, true, m, page, job);
}
