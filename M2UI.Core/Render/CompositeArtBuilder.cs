/*
 * Builds the layered child art for composite HUD widgets, chosen by class name in Apply. Picture
 * names and offsets come from tables in the bzui.lua text: Block finds a named table with a regex,
 * and Sub, Num and Str read its fields through RawEntry. Textures are checked with ctx.TexSize
 * before they are used. Each builder sets the item's box size and anchors, then appends ChildArt
 * layers in drawing order. A builder returns false when a required config table or texture is
 * missing, so the caller can fall back to a skeleton.
 */
using System.Globalization;
using M2UI.Core.Layout;
using M2UI.Core.Lua;

namespace M2UI.Core.Render;

/// <summary>
/// 组合装扮子件构建器(hp/rocker/infobar/bottom/lock/menu/attackBtns/chat/tasks)。
/// 每个控件:bzui.lua 存在 → 子件经 RawEntry 取数,贴图以
/// 真实 TexSize 校验 → 能建即 true;否则返回 false 交骨架兜底。
/// </summary>
public static class CompositeArtBuilder
{
    /// <summary>
    /// 布局宿主分派:externalSubs=true → hp 只产外壳容器,bottom 只产外壳(不建子件)。
    /// </summary>
    public static bool Apply(RenderItem item, string cls, CompositeArtContext ctx,
                             ScreenMetrics m, bool externalSubs = false) =>
        cls switch
        {
            "hp" => externalSubs ? HpFrameOnly(item, ctx) : Hp(item, ctx),
            "rocker" => Rocker(item, ctx),
            "infoBar" => InfoBar(item, ctx, m),
            "bottom" => Bottom(item, ctx, externalSubs),
            "lock" => Lock(item, ctx),
            "moremenu" => MoreMenu(item, ctx),
            "attackBtns" => AttackBtns(item, ctx),
            "chat" => Chat(item, ctx),
            "tasks" => Tasks(item, ctx),
            _ => false
        };

    /// <summary>
    /// hp 外壳容器:只产外壳尺寸与半透明底,不建子件。
    /// </summary>
    private static bool HpFrameOnly(RenderItem item, CompositeArtContext ctx)
    {
        // The shell needs the hpCfg table, so with no bzui.lua text nothing is built.
        var cfg = Block(ctx, "hpCfg");
        if (cfg is null) return false;
        // A missing or non-numeric hpWidth or hpHeight falls back to 180×120.
        double w = Num(cfg, "hpWidth") ?? 180, h = Num(cfg, "hpHeight") ?? 120;
        item.BoxW = w; item.BoxH = h; item.AnchorX = 0.5; item.AnchorY = 0.5;
        // A colour-only child with a null texture covers the whole box and gives the shell its
        // fill.
        item.Children.Add(new ChildArt(null, 0, 0, 0, 0, w, h, 1, 0x14FFFFFFu));
        item.Note = "拖这里移整个血球(子件跟随);子件单独选单独改";
        return true;
    }

    private static bool Hp(RenderItem item, CompositeArtContext ctx)
    {
        var cfg = Block(ctx, "hpCfg");
        if (cfg is null) return false;
        // The box size uses the same defaults as HpFrameOnly, so the shell and the full build
        // share one footprint.
        double W = Num(cfg, "hpWidth") ?? 180, H = Num(cfg, "hpHeight") ?? 120;
        item.BoxW = W; item.BoxH = H; item.AnchorX = 0.5; item.AnchorY = 0.5;
        var bg = Sub(ctx, cfg, "hpbg");
        // hpbg is the only required sub-table. Every later layer is positioned from its real
        // texture size.
        if (bg is null) return false;
        string? file = "pic/bzmir/newui/hp/" + (Str(bg, "pic") ?? "bg") + ".png";
        var size = ctx.TexSize(file);
        if (size is null) return false;
        double dw = size.Value.Width, dh = size.Value.Height;
        // hpbg is anchored bottom-centre at (0.5, 1). For example, W=180, H=120, offsetX 0 and
        // offsetY -10 give centerX 90 and pivotY 110.
        double centerX = W / 2 + (Num(bg, "offsetX") ?? 0), pivotY = H + (Num(bg, "offsetY") ?? 0);
        item.Children.Add(new ChildArt(file, centerX, pivotY, 0.5, 1, 0, 0, 1));
        // This is the top-left corner of the drawn background. With a 100×80 texture and the
        // numbers above, dLeft=40 and dTop=30, so dLeft + dw/2 is just centerX.
        double dLeft = centerX - dw / 2, dTop = pivotY - dh;
        var bg2 = Sub(ctx, cfg, "hpbg2");
        // hpbg2 is added only when its pic is a quoted string, and its texture is not
        // size-checked.
        if (bg2 is not null && Str(bg2, "pic") is string f2)
            item.Children.Add(new ChildArt("pic/bzmir/newui/hp/" + f2 + ".png",
                W / 2 + (Num(bg2, "offsetX") ?? 0), H + (Num(bg2, "offsetY") ?? 0), 0.5, 1, 0, 0, 1));
        // The frame number is picStart (default 1), cut to an int. The top-right anchor puts this
        // layer left of the centre line.
        var ani = Sub(ctx, cfg, "hpAni");
        if (ani is not null)
            item.Children.Add(new ChildArt(
                "pic/bzmir/newui/hp/hp3/" + ((int)(Num(ani, "picStart") ?? 1)) + ".png",
                dLeft + dw / 2 + (Num(ani, "offsetX") ?? 0), dTop + (Num(ani, "offsetY") ?? 0), 1, 0, 0, 0, 1));
        // The top-left anchor puts the mp frame right of the centre line, mirroring hpAni.
        var mp = Sub(ctx, cfg, "mpAni");
        if (mp is not null)
            item.Children.Add(new ChildArt(
                "pic/bzmir/newui/hp/hp4/" + ((int)(Num(mp, "picStart") ?? 1)) + ".png",
                dLeft + dw / 2 + (Num(mp, "offsetX") ?? 0), dTop + (Num(mp, "offsetY") ?? 0), 0, 0, 0, 0, 1));
        var vb = Sub(ctx, cfg, "valueBg");
        if (vb is not null)
            item.Children.Add(new ChildArt("pic/bzmir/newui/hp/hpValueBg.png",
                dLeft + dw / 2 + (Num(vb, "offsetX") ?? 0), dTop + (Num(vb, "offsetY") ?? 0), 0.5, 0.5, 0, 0, 1));
        // Each table-valued field of btns becomes one centred button layer. Its scale comes from
        // the entry and defaults to 1.
        var btns = Sub(ctx, cfg, "btns");
        if (btns is not null)
            foreach (var f in btns.Fields)
            {
                // Scalar fields are skipped, since only table literals can be read as entries.
                if (!f.ValRaw.TrimStart().StartsWith('{')) continue;
                // ValStart plus the brace's index inside ValRaw gives the absolute offset of '{'
                // in the whole bzui.lua text.
                var c = WidgetDefDocument.ReadEntryAt(SrcOf(ctx), f.ValStart + f.ValRaw.IndexOf('{'));
                if (Str(c, "pic") is not string cp) continue;
                item.Children.Add(new ChildArt("pic/bzmir/newui/hp/" + cp + ".png",
                    dLeft + dw / 2 + (Num(c, "offsetX") ?? 0), dTop + (Num(c, "offsetY") ?? 0), 0.5, 0.5, 0, 0, Num(c, "scale") ?? 1));
            }
        // All optional layers may be absent, and the build still counts as done once hpbg was
        // placed.
        return true;
    }

    private static bool Rocker(RenderItem item, CompositeArtContext ctx)
    {
        const string bg = "pic/console/rockBg.png";
        // Only the background texture is required. The box size is the item's existing BoxW and
        // BoxH and is not set here.
        if (ctx.TexSize(bg) is null) return false;
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        item.Children.Add(new ChildArt(bg, item.BoxW / 2, item.BoxH / 2, 0.5, 0.5, 0, 0, 1));
        return true;
    }

    private static bool InfoBar(RenderItem item, CompositeArtContext ctx, ScreenMetrics m)
    {
        var cfg = Block(ctx, "infoBarCfg");
        // The picture name defaults to "top" both when infoBarCfg is missing and when it has no
        // quoted topbg.
        string file = "pic/bzmir/newui/infobar/" + (cfg is not null ? Str(cfg, "topbg") ?? "top" : "top") + ".png";
        var size = ctx.TexSize(file);
        if (size is null) return false;
        item.Kind = ItemKind.Image; item.Bg = file;
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        // The bar's box takes the exact size of its texture.
        item.BoxW = size.Value.Width; item.BoxH = size.Value.Height;
        string map = "pic/bzmir/newui/infobar/" + (cfg is not null ? Str(cfg, "mapbg") ?? "mapbg" : "mapbg") + ".png";
        if (ctx.TexSize(map) is not null)
        {
            // Because the anchors are 0.5, item.X and item.Y are the bar's centre. These two lines
            // turn them into its top-left corner.
            double left = item.X - 0.5 * size.Value.Width;
            double top = item.Y - 0.5 * size.Value.Height;
            // ScreenMetrics.Width and m.Height are taken in box-local coordinates with a bottom-right anchor,
            // so the map is pinned to a screen point and not to the bar.
            item.Children.Add(new ChildArt(map, ScreenMetrics.Width - left, m.Height - top,
                1, 1, 0, 0, 1));
        }
        return true;
    }

    private static bool Bottom(RenderItem item, CompositeArtContext ctx, bool externalSubs = false)
    {
        var b1 = ctx.TexSize("pic/bzmir/newui/bottom/bg1.png");
        var b2 = ctx.TexSize("pic/bzmir/newui/bottom/bg2.png");
        var b3 = ctx.TexSize("pic/bzmir/newui/bottom/bg3.png");
        // All three strip pieces must exist, or the bottom bar falls back.
        if (b1 is null || b2 is null || b3 is null) return false;
        const double S = ScreenMetrics.Width;
        const double H = 28;
        item.BoxW = S; item.BoxH = H; item.AnchorX = 0.5; item.AnchorY = 0.5;
        item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg1.png", 0, 0, 0, 0, 0, 0, 1));
        // bg2 is stretched to fill the gap between the end caps at bg2's own height. If bg1 is 40
        // wide and bg3 is 60, bg2 starts at x=40 with width S-100.
        item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg2.png", b1.Value.Width, 0, 0, 0,
            S - b1.Value.Width - b3.Value.Width, b2.Value.Height, 1));
        // bg3 右锚,保持右对齐
        item.Children.Add(new ChildArt("pic/bzmir/newui/bottom/bg3.png", S, 0, 1, 0, 0, 0, 1));
        if (externalSubs) return true;  // 外壳保留可拖可选中,子件不建
        var cfg = Block(ctx, "bottomCfg");
        // This is the vertical reference for the level badge: 28/2 - 2 = 12.
        double parentY = H / 2 - 2;
        if (cfg is not null && Sub(ctx, cfg, "lv") is var lv && lv is not null)
        {
            string lvbg = "pic/bzmir/newui/bottom/" + (Str(lv, "lvbg") ?? "lvbg") + ".png";
            // The badge is centred horizontally on the screen-wide box, shifted by the optional lv
            // offsets.
            double x = S / 2 + (Num(lv, "lvPosOffsetx") ?? 0), y = parentY + (Num(lv, "lvPosOffsety") ?? 0);
            if (ctx.TexSize(lvbg) is { } lvsz)
            {
                item.Children.Add(new ChildArt(lvbg, x, y, 0.5, 0.5, 0, 0, 1));
                string font = "pic/bzmir/newui/bottom/" + (Str(lv, "lvTextbg") ?? "lvFont") + ".png";
                if (ctx.TexSize(font) is not null)
                    item.Children.Add(new ChildArt(font, x - lvsz.Width - 4 + 13, y, 0.5, 0.5, 0, 0, 1));
            }
        }
        if (cfg is not null && Sub(ctx, cfg, "jingyan") is var jy && jy is not null)
        {
            // 经验条:底与前景锚左上,前景再叠 expPos 偏移
            double jyX = S / 2 + (Num(jy, "jyPosOffsetx") ?? 0);
            // Unlike the level badge, the bar's Y is taken directly from jyPosOffsety, defaulting
            // to -1, and is not added to parentY.
            double jyY = Num(jy, "jyPosOffsety") ?? -1;
            string expbg = "pic/bzmir/newui/bottom/" + (Str(jy, "expbg") ?? "expbg") + ".png";
            string expfg = "pic/bzmir/newui/bottom/" + (Str(jy, "expbar") ?? "exp2") + ".png";
            double gx = 0, gy = 0;
            // The expPos offset moves only the foreground bar relative to its background.
            if (Sub(ctx, jy, "expPos") is var ep && ep is not null) { gx = Num(ep, "x") ?? 0; gy = Num(ep, "y") ?? 0; }
            // Each experience layer is added only when its own texture exists.
            if (ctx.TexSize(expbg) is not null) item.Children.Add(new ChildArt(expbg, jyX, jyY, 0, 0, 0, 0, 1));
            if (ctx.TexSize(expfg) is not null) item.Children.Add(new ChildArt(expfg, jyX + gx, jyY + gy, 0, 0, 0, 0, 1));
        }
        return true;
    }

    private static bool Lock(RenderItem item, CompositeArtContext ctx)
    {
        var b = ctx.TexSize("pic/console/lock_bg.png");
        if (b is null) return false;
        // The box takes its size from lock_bg. lock.png is added without a texture check.
        item.BoxW = b.Value.Width; item.BoxH = b.Value.Height;
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        item.Children.Add(new ChildArt("pic/console/lock_bg.png", 0, 0, 0, 0, 0, 0, 1));
        item.Children.Add(new ChildArt("pic/console/lock.png", 63, 46, 0.5, 0.5, 0, 0, 1));
        return true;
    }

    private static bool MoreMenu(RenderItem item, CompositeArtContext ctx)
    {
        var b = ctx.TexSize("pic/console/menu.png");
        if (b is null) return false;
        // The menu texture becomes the item's own image, not a child. Only the optional highlight
        // is layered on top.
        item.Kind = ItemKind.Image; item.Bg = "pic/console/menu.png";
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        item.BoxW = b.Value.Width; item.BoxH = b.Value.Height;
        if (ctx.TexSize("pic/console/menu_on.png") is not null)
            item.Children.Add(new ChildArt("pic/console/menu_on.png", 38, 56, 0.5, 0.5, 0, 0, 1));
        return true;
    }

    private static bool AttackBtns(RenderItem item, CompositeArtContext ctx)
    {
        var bg = ctx.TexSize("pic/console/attack/attackBg.png");
        if (bg is null) return false;
        // The box is fixed at 170×170 whatever the texture size is. Both layers are drawn at 0.8
        // scale.
        item.BoxW = 170; item.BoxH = 170;
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        const double scale = 0.8;
        item.Children.Add(new ChildArt("pic/console/attack/attackBg.png", 0, 0, 0, 0, 0, 0, scale));
        if (ctx.TexSize("pic/console/attack/attack.png") is not null)
            item.Children.Add(new ChildArt("pic/console/attack/attack.png",
                bg.Value.Width * scale / 2, bg.Value.Height * scale / 2, 0.5, 0.5, 0, 0, scale));
        return true;
    }

    private static bool Chat(RenderItem item, CompositeArtContext ctx)
    {
        // 容器半透明黑底 + chat.png 背景铺满 + 输入框条
        item.AnchorX = 0.5; item.AnchorY = 0.5;
        // Chat never returns false. It uses the item's existing box size and needs no config.
        double w = item.BoxW, h = item.BoxH;
        item.Children.Add(new ChildArt(null, 0, 0, 0, 0, w, h, 1, 0x50000000u));  // 容器黑底
        if (ctx.TexSize("pic/console/chat.png") is not null)
            item.Children.Add(new ChildArt("pic/console/chat.png", 0, 0, 0, 0, w, h, 1));  // 背景锚左上铺满容器
        // The input strip is inset 4 on each side (width w-8) and is 18 high at the top of the
        // box.
        item.Children.Add(new ChildArt(null, 4, 4, 0, 0, w - 8, 18, 1, 0x80000000u));   // 输入框
        return true;
    }

    private static bool Tasks(RenderItem item, CompositeArtContext ctx)
    {
        // Only bg is required. taskon only adds width when present.
        var on = ctx.TexSize("pic/bzmir/newui/tasks/taskon.png");
        var bg = ctx.TexSize("pic/bzmir/newui/tasks/bg.png");
        if (bg is null) return false;
        double onW = on?.Width ?? 0;      // taskon 是可选子图:取不到按 0 宽处理
        // Both layers are anchored bottom-left at y=BoxH, so their bottoms line up. If taskon is
        // 30 wide and bg is 200×150, the box is 230×150 and bg starts at x=30.
        item.BoxW = onW + bg.Value.Width; item.BoxH = bg.Value.Height;
        item.AnchorX = 0; item.AnchorY = 0;
        if (on is not null)
            item.Children.Add(new ChildArt("pic/bzmir/newui/tasks/taskon.png", 0, item.BoxH, 0, 1, 0, 0, 1));
        item.Children.Add(new ChildArt("pic/bzmir/newui/tasks/bg.png", onW, item.BoxH, 0, 1, 0, 0, 1));
        return true;
    }

    // ---------- Lua 手书表取数 ----------

    /// <summary>bzui.lua 全文:来自 CompositeArtContext.BzUIConfigText,缺失时为空串(取数空)。</summary>
    private static string SrcOf(CompositeArtContext ctx) => ctx.BzUIConfigText ?? "";

    private static RawEntry? Block(CompositeArtContext ctx, string name)
    {
        string src = SrcOf(ctx);
        if (src.Length == 0) return null;
        // Regex.Escape makes the name match literally. Only the first "name = {" in the text is
        // used.
        var m = System.Text.RegularExpressions.Regex.Match(src, System.Text.RegularExpressions.Regex.Escape(name) + @"\s*=\s*\{");
        // The pattern ends with the brace, so m.Index + m.Length - 1 is the offset of '{' handed
        // to ReadEntryAt.
        return m.Success ? WidgetDefDocument.ReadEntryAt(src, m.Index + m.Length - 1) : null;
    }

    private static RawEntry? Sub(CompositeArtContext ctx, RawEntry parent, string field)
    {
        var f = parent.Field(field);
        if (f is null) return null;
        string vt = f.ValRaw.TrimStart();
        // Only a field whose value opens a table literal yields an entry. Scalar fields return
        // null, the same as a missing field.
        return vt.StartsWith('{') ? WidgetDefDocument.ReadEntryAt(SrcOf(ctx), f.ValStart + f.ValRaw.IndexOf('{')) : null;
    }

    private static double? Num(RawEntry e, string field)
    {
        var v = e.Field(field)?.ValRaw.Trim();
        // Parsing uses the invariant culture, so "1.5" reads the same on any locale. Quoted or
        // non-numeric values give null.
        return v is not null && double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static string? Str(RawEntry e, string field)
    {
        var v = e.Field(field)?.ValRaw.Trim();
        // Only a value wrapped in matching single or double quotes counts; the quotes are
        // stripped, so 'bg' gives bg. An unquoted value gives null.
        return v is { Length: >= 2 } && (v[0] == '"' || v[0] == '\'') && v[^1] == v[0] ? v[1..^1] : null;
    }
}
