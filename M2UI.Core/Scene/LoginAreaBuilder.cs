/*
 * Builds the server-select preview from the loginArea table. Each listed sub-block that has a
 * picture and posx/posy fields becomes an image item, and the text positions become placeholder
 * boxes of fixed size. Positions are Lua expressions evaluated against the screen metrics, with a
 * midline fallback when they cannot be resolved. Navigation targets are attached afterwards by
 * matching item Ids, which are built as "cfg:" plus the title, so titles and the switch must stay
 * in step.
 */
using System.Text.RegularExpressions;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 选区(登录选服)的验证场景。数据来自 mir2.bzUIConfig 里的 loginArea。
/// </summary>
public static class LoginAreaBuilder
{
    public const string Module = "mir2.bzUIConfig";
    public const string BaseDir = "pic/bzmir/newui/login/";

    public static RenderScene Build(string source, ScreenMetrics m)
    {
        var scene = new RenderScene
        {
            Title = "选区(登录选服)",
            ModuleName = Module,
            Metrics = m,
            SourceText = source,
            IsPanelLocal = false,
            CanvasW = ScreenMetrics.Width,
            CanvasH = m.Height,
            Background = BaseDir + "bg.png",
        };

        var area = FindBlock(source, "loginArea");
        // Without a loginArea block, the scene is returned with only its background.
        if (area is null) return scene;

        // 顶部按钮行
        AddSimple(scene, source, area, "btnReturn", "返回按钮", "pic", "posx", "posy", m);
        AddSimple(scene, source, area, "changeAccount", "切换账号", "pic", "posx", "posy", m);
        AddSimple(scene, source, area, "notice", "公告按钮", "pic", "posx", "posy", m);
        AddSimple(scene, source, area, "mainlogo", "主 LOGO", "pic", "posx", "posy", m);

        // 中部 mainAeea:推荐区服 / 更多区服 / 进入游戏
        if (Sub(source, area, "mainAeea") is RawEntry main)
        {
            AddItem(scene, source, main, "推荐区服按钮", "suggestBtnPic", "suggestServerPosx", "suggestServerPosy", m);
            AddItem(scene, source, main, "更多区服按钮", "moreZoneBtnPic", "moreZonePosx", "moreZonePosy", m);
            AddItem(scene, source, main, "进入游戏按钮", "loginPic", "loginPicPosx", "loginPicPosy", m);
            // The current-zone text has no picture, so it becomes a 220x26 placeholder box placed
            // from its own posx/posy fields.
            AddText(scene, source, main, "当前区服文字", "currentZoneFontPosx", "currentZoneFontPosy", 220, 26, m);
        }

        // 健康公告文字块
        if (Sub(source, area, "info") is RawEntry info)
            AddText(scene, source, info, "健康公告文字", "posx", "posy", 620, 44, m);

        // Nav 只有 flow::返回/切换账号 → 登录流程,选区三个按钮 → 选服
        foreach (var it in scene.Items)
        {
            // A title changed above without changing these cases silently loses its navigation.
            it.Nav = it.Id switch
            {
                "cfg:返回按钮" or "cfg:切换账号" => "flow:login",
                "cfg:推荐区服按钮" or "cfg:更多区服按钮" or "cfg:进入游戏按钮" => "flow:select",
                _ => null,
            };
            // Only items with a navigation target are treated as buttons; the logo, notice and
            // text boxes stay plain.
            it.IsButton = it.Nav is not null;
        }
        return scene;
    }

    /// <summary>顶层表里 name = { ... } 的整块读回来。</summary>
    private static RawEntry? FindBlock(string src, string name)
    {
        // Takes the first textual match anywhere in the source and passes the brace position,
        // which is the last character of the match, to the entry reader.
        var m = Regex.Match(src, Regex.Escape(name) + @"\s*=\s*\{");
        return m.Success ? WidgetDefDocument.ReadEntryAt(src, m.Index + m.Length - 1) : null;
    }

    /// <summary>
    /// 子域读回来。字段值去掉前导空白后必须以 "{" 开头,否则返回 null。
    /// </summary>
    private static RawEntry? Sub(string src, RawEntry parent, string field)
    {
        var f = parent.Field(field);
        if (f is null) return null;
        string rest = f.ValRaw.TrimStart();
        if (!rest.StartsWith('{')) return null;
        // Adding ValStart to the brace's offset inside ValRaw gives its absolute position in src,
        // which is what ReadEntryAt is given.
        int open = f.ValStart + f.ValRaw.IndexOf('{');
        return WidgetDefDocument.ReadEntryAt(src, open);
    }

    /// <summary>有 pic + posx/posy 的项:一个按钮或图块,pic 拼目录出图,posx/posy 是中心点坐标。
    /// posx/posy 是表达式(90+ math.floor(((halfX-max_width/2)/2)) 一类),求值求不出来就
    /// 按中线放并标 Note。</summary>
    private static void AddSimple(RenderScene scene, string src, RawEntry area, string block, string title, string picField, string xField, string yField, ScreenMetrics m)
    {
        if (Sub(src, area, block) is RawEntry e)
            AddItem(scene, src, e, title, picField, xField, yField, m);
    }

    private static void AddItem(RenderScene scene, string src, RawEntry e, string title, string picField, string xField, string yField, ScreenMetrics m)
    {
        string? pic = Unquote(e.Field(picField)?.ValRaw);
        var px = e.Field(xField);
        var py = e.Field(yField);
        // A block missing its picture or either coordinate adds nothing, rather than adding a
        // half-filled item.
        if (pic is null || px is null || py is null) return;

        // The picture name is joined with BaseDir and a .png suffix. The raw expressions and their
        // source spans are kept on the item next to the evaluated numbers set in Finish.
        var it = new RenderItem
        {
            Id = "cfg:" + title,
            Name = title,
            Kind = ItemKind.Image,
            Source = "config",
            Bg = BaseDir + pic + ".png",
            AnchorX = 0.5,
            AnchorY = 0.5,
            XExpr = LuaExpr.Parse(px.ValRaw), XSpan = px.Span,
            YExpr = LuaExpr.Parse(py.ValRaw), YSpan = py.Span,
        };
        Finish(scene, it, m);
    }

    /// <summary>文字块(no_pic):只取 posx/posy,这里画一个示意框,
    /// 至少把位置和挡住谁读出来,真实字号不烤。</summary>
    private static void AddText(RenderScene scene, string src, RawEntry e, string title, string xField, string yField, double w, double h, ScreenMetrics m)
    {
        var px = e.Field(xField);
        var py = e.Field(yField);
        if (px is null || py is null) return;

        var it = new RenderItem
        {
            Id = "cfg:" + title,
            Name = title,
            Kind = ItemKind.Box,
            Source = "config",
            BoxW = w,
            BoxH = h,
            AnchorX = 0.5,
            AnchorY = 0.5,
            XExpr = LuaExpr.Parse(px.ValRaw), XSpan = px.Span,
            YExpr = LuaExpr.Parse(py.ValRaw), YSpan = py.Span,
        };
        Finish(scene, it, m);
    }

    private static void Finish(RenderScene scene, RenderItem it, ScreenMetrics m)
    {
        // Both callers set XExpr and YExpr before reaching here. A NaN from Eval means the
        // expression could not be resolved to a number.
        double x = it.XExpr!.Value.Eval(m);
        double y = it.YExpr!.Value.Eval(m);
        // Cx is the horizontal centre of the 960-wide canvas; the vertical fallback is half the
        // screen height.
        it.X = double.IsNaN(x) ? m.Cx : x;
        it.Y = double.IsNaN(y) ? m.Height / 2 : y;
        // One unresolved axis is enough to add the note, even if the other axis evaluated.
        if (double.IsNaN(x) || double.IsNaN(y))
            it.Note = "坐标含运行时变量,按中线示意";
        scene.Items.Add(it);
    }

    private static string? Unquote(string? raw)
    {
        raw = raw?.Trim();
        if (raw is null || raw.Length < 2) return null;
        return raw[0] is '"' or '\'' && raw[^1] == raw[0] ? raw[1..^1] : raw;
    }
}
