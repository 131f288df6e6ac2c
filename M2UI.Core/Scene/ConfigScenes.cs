/*
 * Builds editable preview scenes from engine config tables written as Lua source, reading the
 * values that are currently in effect rather than merging widget defaults. Each builder finds a
 * named table with a regex, reads it into a RawEntry, and turns its fields into render items whose
 * position is an origin plus the field's numeric literal. Editable items carry that field's
 * ValueSpan and parsed LuaExpr so a drag can rewrite the literal in place. The hp and bottom
 * sub-item helpers can also be called with an id prefix, follow id and source module. Missing or
 * non-numeric values fall back to fixed defaults.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 不做控件插值的引擎配置场景:bzUIConfig / bzconfig.lua 里的常量定义,
/// 没有 widgetDef 默认表 + 删除行那套流程,统一读"当前实际生效的值"渲染,
/// 能编辑的项就是源码里的数字字面量。按场景模块名自动召回构造。
/// </summary>
public static partial class ConfigScenes
{
    /// <summary>
    /// HpModule and BottomModule share one module string because both tables live in bzUIConfig.
    /// </summary>
    public const string HpModule = "mir2.bzUIConfig";
    public const string BottomModule = "mir2.bzUIConfig";
    public const string EquipModule = "mir2.bzconfig";

    // ---------------------------------------------------------------- 血球 hp.lua

    /// <summary>hpCfg 当前区域宽高(改源码后重建场景自然跟上,没有配置文件可总表回改)</summary>
    public static (double w, double h) HpSize(string bzUi)
    {
        // With no `hpCfg = {` in the source the size falls back to 180×120; each field also falls
        // back on its own when it is an expression, since NumV only parses plain number literals.
        if (Block(bzUi, @"hpCfg") is not { } cfg) return (180, 120);
        return (NumV(cfg, "hpWidth") ?? 180, NumV(cfg, "hpHeight") ?? 120);
    }

    /// <summary>hpWidth/hpHeight 的抽象值区:可拖动手柄虚线改这两行的字面量</summary>
    public static (ValueSpan? w, ValueSpan? h) HpSizeSpans(string bzUi)
    {
        // A span is null when the table or field is absent, and then the size handles have no
        // literal to write back to.
        if (Block(bzUi, @"hpCfg") is not { } cfg) return (null, null);
        return (Span(cfg, "hpWidth"), Span(cfg, "hpHeight"));
    }

    /// <summary>
    /// 血球子件(底图/红球/蓝球/数值条/按钮)按 hp.lua 的锚点公式定位。(blx,bly) 是血球区域盒的角点。
    /// 底图宽高取精灵,拿不到就用默认 198×142 兜底。
    /// </summary>
    public static List<RenderItem> HpSubItems(string bzUi, Func<string, (double W, double H)?> texSize,
        double blx, double bly, string idPrefix, string? followId = null, string? sourceModule = null)
    {
        var items = new List<RenderItem>();
        if (Block(bzUi, @"hpCfg") is not { } cfg) return items;
        // Uses the same 180×120 fallback as HpSize, so the region box and its sub-items agree on
        // the size.
        var W = NumV(cfg, "hpWidth") ?? 180;
        var H = NumV(cfg, "hpHeight") ?? 120;

        // The local helper fixes the offset fields to offsetX/offsetY and prepends idPrefix to
        // every id it produces.
        RenderItem Piece(string id, string name, string path, RawEntry block,
            double xo, double yo, double ax, double ay) =>
            OffsetPiece(idPrefix + id, name, path, block, "offsetX", "offsetY", xo, yo, ax, ay, followId, sourceModule);

        // === hpbg 锚点公式(hp.lua:139) ===
        if (SubBlock(bzUi, cfg, "hpbg") is not { } bg) return items;
        // A missing pic string falls back to the name "bg".
        var bgPath = "pic/bzmir/newui/hp/" + (StrV(bg, "pic") ?? "bg") + ".png";
        // The sprite size is only used to derive the box below; the bg item itself is not given a
        // BoxW/BoxH here.
        var bgSize = texSize(bgPath);
        var bgW = bgSize?.W ?? 198;
        var bgH = bgSize?.H ?? 142;
        // The bg origin is the bottom-centre of the region, e.g. blx 390, bly 460, W 180, H 120
        // give origin (480, 580) before offsetX/offsetY are added.
        var bgItem = Piece("hpbg", "血球底图", bgPath, bg, blx + W / 2, bly + H, 0.5, 1);
        items.Add(bgItem);
        // === 底图盒(两块底图共用这个参照)===
        var boxX = bgItem.X - bgW / 2;
        var boxY = bgItem.Y - bgH;

        // === hpbg2 遮罩(hp.lua:143) ===
        if (SubBlock(bzUi, cfg, "hpbg2") is { } bg2 && StrV(bg2, "pic") is { } bg2Pic)
            items.Add(Piece("hpbg2", "血球底图2", $"pic/bzmir/newui/hp/{bg2Pic}.png", bg2, blx + W / 2, bly + H, 0.5, 1));

        // === 红球(hp.lua:149-178) === picStart 是静帧,和 hp.lua 的帧动画写法一致
        if (SubBlock(bzUi, cfg, "hpAni") is { } hp)
            items.Add(Piece("hpBall", "红球(HP)", $"pic/bzmir/newui/hp/hp3/{(int)(NumV(hp, "picStart") ?? 1)}.png", hp,
                boxX + bgW / 2, boxY, 1, 0));
        // Mirrors the red ball but reads from the hp4 folder and uses anchor x 0.
        if (SubBlock(bzUi, cfg, "mpAni") is { } mp)
            items.Add(Piece("mpBall", "蓝球(MP)", $"pic/bzmir/newui/hp/hp4/{(int)(NumV(mp, "picStart") ?? 1)}.png", mp,
                boxX + bgW / 2, boxY, 0, 0));

        // === 数值条(hp.lua:245-262):条在底图盒顶边中点上方,血/蓝数字在条内 ===
        if (SubBlock(bzUi, cfg, "valueBg") is { } valueBg)
        {
            // The value bar is centred on that same top-centre point.
            var item = Piece("hpValueBg", "血蓝数值条", "pic/bzmir/newui/hp/hpValueBg.png", valueBg,
                boxX + bgW / 2, boxY, 0.5, 0.5);
            // The note points to the in-bar text positions kept in the valueBg block; this item
            // has no handle for them.
            item.Note = "hpValuePosX / mpValuePosX(数字在条内的水平位)也在 valueBg 块里,改源码即可";
            items.Add(item);
        }

        // === 按钮:锚 btn 中心 ===
        if (SubBlock(bzUi, cfg, "btns") is { } btns)
            foreach (var f in btns.Fields)
            {
                // Only table-valued entries become buttons; ReadEntryAt is given the absolute
                // offset of the entry's first `{`.
                if (!f.ValRaw.TrimStart().StartsWith('{')) continue;
                var block = WidgetDefDocument.ReadEntryAt(bzUi, f.ValStart + f.ValRaw.IndexOf('{'));
                // Entries without a quoted pic are skipped.
                if (StrV(block, "pic") is not { } pic) continue;
                // Buttons are placed from the box's top-centre, like the balls, so they move with
                // hpbg's offset.
                var item = Piece("btn:" + f.Name, "按钮·" + f.Name, $"pic/bzmir/newui/hp/{pic}.png", block,
                    boxX + bgW / 2, boxY, 0.5, 0.5);
                // Scale defaults to 1 when absent or not a plain number.
                item.Scale = NumV(block, "scale") ?? 1;
                // With ScaleSpan set, scale is also draggable and written back like the offsets.
                item.ScaleSpan = Span(block, "scale");   // scale 也是可编辑抽象值,面板里可拖
                items.Add(item);
            }
        // The list is partial when a sub-table is missing; stopping early when hpbg is absent
        // leaves it empty.
        return items;
    }

    /// <summary>独立页:hpCfg 区域(可改)+ 各子件只读(由锚点公式决定)。预览画布用仓库约定的 960×H。</summary>
    public static RenderScene BuildHp(string src, Func<string, (double W, double H)?> texSize, ScreenMetrics m)
    {
        // Canvas width comes from ScreenMetrics.Width and height from the given metrics.
        var scene = new RenderScene { Title = "血球配置(hpCfg)", ModuleName = HpModule, Metrics = m, SourceText = src,
            CanvasW = ScreenMetrics.Width, CanvasH = m.Height };
        var (W, H) = HpSize(src);
        // The region is centred at (480, m.Height/2); for W 180 and H 120 on a 640-high canvas its
        // corner is (390, 260).
        var cx = 480.0;                 // 画布中线
        var cy = m.Height / 2.0;        // 画布纵向中线
        var blx = cx - W / 2;
        var bly = cy - H / 2;

        // The region box carries only width/height spans, so its size can be dragged but its
        // position cannot.
        var (wSpan, hSpan) = HpSizeSpans(src);
        scene.Items.Add(new RenderItem
        {
            Id = "cfg:hpArea", Name = "血球区域(宽高)", Kind = ItemKind.Box,
            X = cx, Y = cy, AnchorX = 0.5, AnchorY = 0.5, BoxW = W, BoxH = H,
            WSpan = wSpan, HSpan = hSpan,
            Note = "血球在主界面的位置由 主界面 HUD 里的「血量信息」条目决定;此处改的是区域宽高与各子件偏移",
        });
        // Sub-items get the "cfg:" prefix with no follow id or source module.
        scene.Items.AddRange(HpSubItems(src, texSize, blx, bly, "cfg:"));
        return scene;
    }

    // ---------------------------------------------------------------- 底栏 bottom.lua

    /// <summary>
    /// 底栏盒 = bg1/bg2/bg3 三段拼接:左块 → bg2 拉伸填到右块左缘 → 右块。
    /// 用一个含 3 张子贴图的容器矩形表达;换观感直接换贴图即可。
    /// </summary>
    public static RenderScene BuildBottom(string src, Func<string, (double W, double H)?> texSize, ScreenMetrics m)
    {
        // This page has one read-only strip plus the draggable sub-items.
        var scene = new RenderScene { Title = "底栏配置(bottomCfg)", ModuleName = BottomModule, Metrics = m, SourceText = src,
            CanvasW = ScreenMetrics.Width, CanvasH = m.Height };
        // The strip is fixed at 960×28, centred at (480, 14), and locked.
        var item = new RenderItem
        {
            Id = "cfg:bottomStrip", Name = "底栏背景(只读)", Kind = ItemKind.Box,
            X = 480, Y = 14, AnchorX = 0.5, AnchorY = 0.5, BoxW = 960, BoxH = 28,
            Locked = true, Note = "bg1/bg2/bg3 三段拼接,bg2 拉伸填满;换观感改贴图",
        };
        var b1 = texSize("pic/bzmir/newui/bottom/bg1.png");
        var b3 = texSize("pic/bzmir/newui/bottom/bg3.png");
        // The child art is only added when both end-piece sizes are known; otherwise the box has
        // no children.
        if (b1 is { } s1 && b3 is { } s3)
        {
            // bg2 is queried only inside this branch because its stretch width depends on both end
            // widths.
            var b2 = texSize("pic/bzmir/newui/bottom/bg2.png");
            item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg1.png", 0, 0, 0, 0, 0, 0, 1, 0u));
            if (b2 is { } s2)
                item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg2.png", s1.W, 0, 0, 0, 960 - s1.W - s3.W, s2.H, 1, 0u));
            // bg3 is placed at x 960 with anchor x 1, so it is right-aligned to the strip.
            item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg3.png", 960, 0, 1, 0, 0, 0, 1, 0u));
        }
        scene.Items.Add(item);
        // Sub-items here use the "cfg:" prefix with no follow id or source module.
        scene.Items.AddRange(BottomSubItems(src, texSize, "cfg:", null, null));
        return scene;
    }

    /// <summary>
    /// 底栏子件(等级底图、经验条底)按 bottom.lua 的锚点公式定位,相对底栏盒 960×28 的左下角;
    /// 偏移字段是源码里的字面量,可拖动改写。
    /// </summary>
    public static List<RenderItem> BottomSubItems(string bzUi, Func<string, (double W, double H)?> texSize,
        string idPrefix, string? followId, string? sourceModule)
    {
        var items = new List<RenderItem>();
        // Without a bottomCfg table no sub-items are produced.
        if (Block(bzUi, @"bottomCfg") is not { } cfg) return items;

        // Unlike the hp helper, this one takes the offset field names per piece and sizes the box
        // from the texture when its size is known.
        void Piece(string id, string name, string path, RawEntry block, string xField, string yField,
            double xo, double yo, double ax, double ay)
        {
            var item = OffsetPiece(idPrefix + id, name, path, block, xField, yField, xo, yo, ax, ay, followId, sourceModule);
            if (texSize(path) is { } size) { item.BoxW = size.W; item.BoxH = size.H; }
            items.Add(item);
        }

        // 等级底图:底栏中线,比半高低 2 像素
        if (SubBlock(bzUi, cfg, "lv") is { } lv)
            Piece("lv", "等级底图", "pic/bzmir/newui/bottom/" + (StrV(lv, "lvbg") ?? "lvbg") + ".png", lv,
                "lvPosOffsetx", "lvPosOffsety", 960 / 2.0, 28 / 2.0 - 2, 0.5, 0.5);
        // 经验条底:锚左下,从中线起
        if (SubBlock(bzUi, cfg, "jingyan") is { } jy)
            Piece("jingyan", "经验条", "pic/bzmir/newui/bottom/" + (StrV(jy, "expbg") ?? "expbg") + ".png", jy,
                "jyPosOffsetx", "jyPosOffsety", 960 / 2.0, 0, 0, 0);
        // Each sub-table is optional, so the list may hold zero, one or two items.
        return items;
    }

    /// <summary>A config image placed at (xo, yo) plus the literal offsets in xField / yField, which stay editable.</summary>
    private static RenderItem OffsetPiece(string id, string name, string path, RawEntry block, string xField, string yField,
        double xo, double yo, double ax, double ay, string? followId, string? sourceModule) => new()
    {
        Id = id, Name = name, Kind = ItemKind.Image,
        Bg = path, AnchorX = ax, AnchorY = ay, XOrigin = xo, YOrigin = yo,
        XSpan = Span(block, xField), XExpr = ExprOf(block, xField),
        YSpan = Span(block, yField), YExpr = ExprOf(block, yField),
        X = xo + (NumV(block, xField) ?? 0), Y = yo + (NumV(block, yField) ?? 0),
        Source = "cfg", FollowParentId = followId, SourceModule = sourceModule,
    };

    // ------------------------------------------------------------ 装备槽/页签 bzconfig

    /// <summary>
    /// 装备页的“真实面板”:底图 pic/panels/equip/sex0.png、槽位、左右页签。
    /// 所有数字字面量都是源码里的,可以拖动改写。因为已经有真实底图了,这一页不做
    /// 任何角色选择 UI / 背景容器层。
    /// </summary>
    public static RenderScene BuildEquip(string src, Func<string, (double W, double H)?> texSize)
    {
        // A missing panel texture falls back to 324×481, giving a 436-wide canvas once 56 is added
        // on each side for the tabs.
        var bg = texSize("pic/panels/equip/sex0.png");
        var scene = new RenderScene
        {
            Title = "装备槽位与页签",
            ModuleName = EquipModule,
            SourceText = src,
            // 这一页是面板本地坐标,不是满屏 reactive 场景
            IsPanelLocal = true,
            CanvasW = (bg?.W ?? 324) + 56 + 56,     // 含侧向伸出的页签余量,坐标系与槽位一致
            CanvasH = bg?.H ?? 481,
        };

        // —— 面板底图:面板左下角对齐槽位坐标系原点(x 偏移 56,y=0)
        scene.Items.Add(new RenderItem
        {
            Id = "cfg:equipBg", Name = "面板底图(只读)", Kind = ItemKind.Image, Bg = "pic/panels/equip/sex0.png",
            AnchorX = 0, AnchorY = 0, X = 56, Y = 0, Locked = true,
            Note = "equip 页真实底图 sex0.png(女角色 sex1.png);要换观感直接替换贴图",
        });

        // —— 槽位:anchor(0.5,0.5):Lua 的 setPos 设按钮几何中心;x 是槽位坐标 × 1.2(偏移 56 由画布坐标承担)。
        if (Block(src, @"def\.itemPosTable") is { } posDef)
        {
            // The counter advances only for entries whose key is not numeric.
            var auto = 0;
            foreach (var field in posDef.Fields)
            {
                if (!field.ValRaw.TrimStart().StartsWith('{')) continue;
                int idx;
                // An entry keyed by a number uses it directly as the slot index.
                if (field.Name.Length > 0 && int.TryParse(field.Name, out _)) idx = int.Parse(field.Name);
                else idx = ++auto;
                var block = WidgetDefDocument.ReadEntryAt(src, field.ValStart + field.ValRaw.IndexOf('{'));
                // The first two positional items are x and y; entries with fewer than two, or
                // whose first two are not plain numbers, are skipped.
                var parts = block.Fields.Where(f => f.IsArrayItem).ToList();
                if (parts.Count < 2) continue;
                if (!double.TryParse(parts[0].ValRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sx)
                    || !double.TryParse(parts[1].ValRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sy)) continue;
                // Text of a `--` comment on the same line after the block becomes part of the slot
                // name.
                var comment = TrailingComment(src, block.End);   // -- 戒指/手镯/衣服 等
                // A slot at (100, 200) displays at (56 + 120, 240) = (176, 240); XOrigin/XFactor
                // and YFactor let a drag be converted back by subtracting 56 and dividing by 1.2.
                scene.Items.Add(new RenderItem
                {
                    Id = $"cfg:slot:{idx}",
                    Name = $"槽{idx} {comment}".TrimEnd(),
                    Kind = ItemKind.Box,
                    X = 56 + sx * 1.2, Y = sy * 1.2,           // content setScale 1.2,拖动写回按 1.2 换算
                    XOrigin = 56, XFactor = 1.2, YOrigin = 0, YFactor = 1.2,
                    AnchorX = 0.5, AnchorY = 0.5, BoxW = 64.8, BoxH = 64.8,  // 真实按钮 54×54 ×1.2
                    XSpan = parts[0].Span, XExpr = LuaExpr.Parse(parts[0].ValRaw),
                    YSpan = parts[1].Span, YExpr = LuaExpr.Parse(parts[1].ValRaw),
                    Note = $"槽位挂 content(引擎 setScale 1.2):显示位 = 配置 ×1.2,拖动写回已自动换算;第 3 个数是渲染层级,后续是触摸区,改源码",
                });
            }
        }

        // —— 页签:pic/common/btn140|141.png;anchor(1,1),x 由 leftPosX/rightPosX 决定(含画布偏移 56),y 可拖写回。
        if (Block(src, @"def\.equipCusTabs") is { } tabsDef)
        {
            // The defaults are 7 and 370 for the tab x positions and "left" for the starting side.
            var leftX = NumV(tabsDef, "leftPosX") ?? 7;
            var rightX = NumV(tabsDef, "rightPosX") ?? 370;
            var initSide = StrV(tabsDef, "equipFrom") ?? "left";
            // The current-page tab gets no XSpan because its x is shared through
            // leftPosX/rightPosX; only startPosY is draggable.
            scene.Items.Add(new RenderItem
            {
                Id = "cfg:tab:equip", Name = "页签·装备(当前)", Kind = ItemKind.Image, Bg = "pic/common/btn141.png",
                AnchorX = 1, AnchorY = 1, X = 56 + (initSide == "right" ? rightX : leftX), XOrigin = 56, Y = NumV(tabsDef, "startPosY") ?? 410,
                YSpan = Span(tabsDef, "startPosY"), YExpr = ExprOf(tabsDef, "startPosY"),
                Note = $"y = startPosY(可拖);x 由 leftPosX/rightPosX 共用,anchor(1,1) 即页签右缘贴 x={(initSide == "right" ? "rightPosX" : "leftPosX")},伸出面板边是引擎原样",
            });
            // Each table-valued entry under tabs becomes one tab image.
            if (SubBlock(src, tabsDef, "tabs") is { } tabs)
                foreach (var field in tabs.Fields)
                {
                    if (!field.ValRaw.TrimStart().StartsWith('{')) continue;
                    var block = WidgetDefDocument.ReadEntryAt(src, field.ValStart + field.ValRaw.IndexOf('{'));
                    // Any ofSide other than "right" uses leftPosX.
                    var side = StrV(block, "ofSide") ?? "left";   // x 由 leftPosX/rightPosX 统一控制
                    // Both real newlines and literal backslash-n sequences are stripped from the
                    // display name.
                    var name = (StrV(block, "name") ?? field.Name).Replace("\n", "").Replace("\\n", "");
                    var item = new RenderItem
                    {
                        Id = $"cfg:tab:{field.Name}", Name = $"页签·{name}", Kind = ItemKind.Image, Bg = "pic/common/btn140.png",
                        AnchorX = 1, AnchorY = 1, X = 56 + (side == "right" ? rightX : leftX), XOrigin = 56,
                        YSpan = Span(block, "posy"), YExpr = ExprOf(block, "posy"),
                        Note = $"y = posy(可拖);x 由 {(side == "right" ? "rightPosX" : "leftPosX")} 统一控制(改源码);anchor(1,1),页签伸出面板边是引擎原样",
                    };
                    // 页签 y 的展示值按配置原值
                    item.Y = NumV(block, "posy") ?? 0;
                    // A missing or non-numeric posy places the tab at y 0.
                    scene.Items.Add(item);
                }
        }
        // The scene has only the background when neither def table is found.
        return scene;
    }

    // ------------------------------------------------------------------ 小工具

    private static RawEntry? Block(string src, string name)
    {
        // The name is a regex pattern, so callers escape dots; only the first match is read,
        // starting at its `{`.
        var m = Regex.Match(src, name + @"\s*=\s*\{");
        return m.Success ? WidgetDefDocument.ReadEntryAt(src, m.Index + m.Length - 1) : null;
    }

    private static RawEntry? SubBlock(string src, RawEntry parent, string field)
    {
        // SubBlock returns null when the field is missing or its value is not a table literal.
        var f = parent.Field(field);
        if (f == null) return null;
        var v = f.ValRaw.TrimStart();
        if (!v.StartsWith('{')) return null;
        // The `{` position is made absolute by adding the field's value start.
        return WidgetDefDocument.ReadEntryAt(src, f.ValStart + f.ValRaw.IndexOf('{'));
    }

    /// <summary>
    /// Returns null when the field is absent.
    /// </summary>
    private static ValueSpan? Span(RawEntry e, string field) => e.Field(field)?.Span;

    /// <summary>
    /// The raw value is parsed even when it is not a plain number, so expressions keep an editable
    /// form.
    /// </summary>
    private static LuaExpr? ExprOf(RawEntry e, string field) =>
        e.Field(field) is { } f ? LuaExpr.Parse(f.ValRaw) : null;

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any locale; an expression such as `a + 2`
    /// gives null.
    /// </summary>
    private static double? NumV(RawEntry e, string field) =>
        e.Field(field) is { } f && double.TryParse(f.ValRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    private static string? StrV(RawEntry e, string field)
    {
        var raw = e.Field(field)?.ValRaw.Trim();
        // Only values wrapped in the same quote on both ends count: `'bg'` gives bg, while
        // unquoted bg or a mixed `"bg'` gives null; escapes are not processed.
        if (raw == null || raw.Length < 2 || raw[0] != '"' && raw[0] != '\'' || raw[^1] != raw[0]) return null;
        return raw[1..^1];
    }

    private static string TrailingComment(string src, int fromPos)
    {
        // 同一行尾部的 `--` 注释(槽位说明用),取到行尾的文字
        var eol = src.IndexOf('\n', fromPos);
        // The search stops at the newline, so only the rest of the line after the block's end is
        // read.
        var line = eol < 0 ? src[fromPos..] : src[fromPos..eol];
        var c = line.IndexOf("--", StringComparison.Ordinal);
        if (c < 0) return "";
        // Extra leading dashes are removed, so `--- ring` yields "ring"; no comment yields an
        // empty string.
        return line[(c + 2)..].Trim().TrimStart('-').Trim();
    }
}
