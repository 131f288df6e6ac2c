/*
 * Builds the main HUD's RenderScene from a parsed widget definition document. Default entries are
 * added first, then conditional appends filtered by HudFlags guards, then panel-set items from
 * mainSetting, then config-driven sub-layers under the hp and bottom items. A final pass marks
 * panel-entry buttons for navigation. Each entry goes through BuildItem for its position and then
 * ApplyArt for its icon or placeholder box. The order matters: the sub-layer step looks up items
 * that were already added, and the navigation pass sees every item, including panel-set and
 * sub-layer items.
 */
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Client;
using M2UI.Core.Scene;

namespace M2UI.Core.Render;

public static class HudSceneBuilder
{
    /// <summary>
    /// A null flags means preview mode: every append is shown locked, and both the panel-set and
    /// config sub-layer steps are skipped.
    /// </summary>
    public static RenderScene Build(WidgetDefDocument doc, ScreenMetrics m, HudFlags? flags = null, MainSetting? mainSetting = null, CompositeArtContext? artCtx = null)
    {
        // Canvas width is the fixed design width, while height follows the given metrics.
        var scene = new RenderScene
        {
            Title = "主界面 HUD",
            ModuleName = "mir2.scenes.main.console.widget._def",
            Metrics = m,
            SourceText = doc.Source,
            CanvasW = ScreenMetrics.Width,
            CanvasH = m.Height,
        };

        // 无条件布局
        foreach (var e in doc.Default)
        {
            // BuildItem returns null for entries without a Key, so those entries are dropped.
            var it = BuildItem(doc, e, m, "default", false, artCtx);
            if (it != null) scene.Items.Add(it);
        }

        // 条件追加。flags 缺省时全部展示并锁定,标为条件追加
        foreach (var e in doc.ConditionalAppends)
        {
            if (flags is null)
            {
                // Note uses ??=, so a note BuildItem already set for an unpositioned item is kept.
                var it = BuildItem(doc, e, m, "append", locked: true, artCtx);
                if (it != null) { it.Note ??= "条件追加:仅在特定开关/版本下生效"; scene.Items.Add(it); }
                continue;
            }
            // An entry without a guard is treated as Unknown, so it falls through to the locked
            // read-only display below.
            var guard = e.Guard ?? new AppendGuard(GuardKind.Unknown, true, "");
            // This is tri-state: null means the guard cannot be decided here. For example, a Tasks
            // guard with ThenBranch false is active when ShowTasks is false, which is the else
            // branch.
            bool? active = guard.Kind switch
            {
                GuardKind.Tasks => flags.ShowTasks == guard.ThenBranch,
                GuardKind.Hero => flags.ShowHeroBtns == guard.ThenBranch,
                GuardKind.BigAttack => flags.BigAttackBtn == guard.ThenBranch,
                GuardKind.None => true,
                // Engine layout: a simple const == value guard runs its then branch, a guard that
                // is always false runs only its else branch.
                GuardKind.Active => guard.ThenBranch,
                GuardKind.Suppressed => !guard.ThenBranch,
                // Title-case layout: an append in a loop with no condition of its own always runs.
                GuardKind.Unconditional => true,
                _ => null,
            };
            if (active == false) continue;            // 没走这条 if 分支,不存在于本次构建
            if (active == true)
            {
                // The condition note replaces Note only on unlocked items, so an unpositioned item
                // keeps BuildItem's explanation.
                var it = BuildItem(doc, e, m, "append", locked: false, artCtx);
                // Unknown guards cannot reach this branch with active true, so in practice the
                // note is always set here, unless BuildItem locked the item and noted why.
                if (it != null) { if (!it.Locked) it.Note = guard.Kind is not GuardKind.Unknown ? $"if {guard.Condition} 的{(guard.ThenBranch ? "" : " else ")}分支(当前生效)。坐标可改;增删条目请改源码" : null; scene.Items.Add(it); }
                continue;
            }
            if (guard.Kind == GuardKind.Dynamic) continue;   // 动态开关条件:运行时才决定,不展示
            // Undecidable guards other than Dynamic, such as Unknown, are still shown locked with
            // their condition text.
            var unknown = BuildItem(doc, e, m, "append", locked: true, artCtx);
            if (unknown != null) { unknown.Note = $"未识别的条件 if {guard.Condition},只读展示"; scene.Items.Add(unknown); }
        }

        // 补丁 mainsetting.json 也可能把伸缩组件收纳到面板:按 hiddenablePanels 逐个摆
        if (flags is not null && mainSetting is { HasPanels: true })
            AddPanelSetItems(doc, scene, m, mainSetting);

        // 配置文本进快照(ExtraSources),血条/底部条按它补子图层
        string? cfg = flags is not null ? artCtx?.BzUIConfigText : null;
        // Config text is used only when flags are given and the art context carries it.
        if (cfg is not null)
        {
            // The key here matches the source tag given to every sub-item below, which links each
            // sub-item to this snapshot text.
            scene.ExtraSources["mir2.bzUIConfig"] = cfg;
            // 血条子图层,以血条中心为基准
            if (scene.Items.FirstOrDefault(i => i.Id == "default:hp") is { } hp)
            {
                // HpSize gives the config's box size. The hp centre minus half that size is the
                // top-left origin. For example, centre (640, 360) and size 200×100 give (540,
                // 310).
                var (w, h) = ConfigScenes.HpSize(cfg);
                // artCtx cannot be null here, because cfg was read from it.
                scene.Items.AddRange(ConfigScenes.HpSubItems(cfg, p => artCtx.TexSize(p), hp.X - w / 2, hp.Y - h / 2, "hudcfg:", hp.Id, "mir2.bzUIConfig"));
            }
            // 底部条子图层
            if (scene.Items.FirstOrDefault(i => i.Id == "default:bottom") is { } bottom)
                scene.Items.AddRange(ConfigScenes.BottomSubItems(cfg, p => artCtx.TexSize(p), "hudcfg:", bottom.Id, "mir2.bzUIConfig"));
        }

        // btnType=="panel" 的按钮是进入系统面板的入口:点击导航到对应面板
        foreach (var it in scene.Items)
        {
            // The key is the text after the first colon, so "append:tupo" becomes "tupo". An Id
            // with no colon is used whole.
            int colon = it.Id.IndexOf(':');
            var key = colon >= 0 ? it.Id[(colon + 1)..] : it.Id;
            // Only controls whose config has btnType "panel" and a non-null BtnId become navigable
            // buttons.
            if (doc.ConfigByKey.TryGetValue(key, out var c) && c?.BtnType == "panel" && c.BtnId != null)
            {
                it.Nav = $"panel:{c.BtnId}";
                it.IsButton = true;
            }
        }

        return scene;
    }

    /// <summary>
    /// 补丁 mainsetting.json → hiddenablePanels:被收纳的伸缩组件面板。
    /// 按 startPos_x/y + space_x 算出坐标,平铺进主界面画布,标记来自补丁并锁定。
    /// </summary>
    private static void AddPanelSetItems(WidgetDefDocument doc, RenderScene scene, ScreenMetrics m, MainSetting ms)
    {
        // Positions are computed against the design width and the current height.
        foreach (var (key, x, y) in ms.Positions(new MainSetting.ScreenSize(ScreenMetrics.Width, m.Height)))
        {
            // Without a config, c stays null. The name falls back to the key, and ApplyArt uses
            // the default placeholder box.
            doc.ConfigByKey.TryGetValue(key, out var c);
            var item = new RenderItem
            {
                Id = $"panelset:{key}",
                Name = (c?.Name is { Length: > 0 } ? c.Name : key) + "(伸缩)",
                Source = "panelset",
                X = x,
                Y = y,
                Locked = true,
                Note = "由补丁 mainsetting.json 的 hiddenablePanels 计算(伸缩组件收纳)。调整请改 startPos_x / startPos_y / space_x",
            };
            // With no layout entry and no art context, no w/h override applies and
            // CompositeArtBuilder is not called.
            ApplyArt(item, c, null, null, m);
            scene.Items.Add(item);
        }
    }

    // ---- 单个控件 -> 渲染项 ----
    private static RenderItem? BuildItem(WidgetDefDocument doc, LayoutEntry e, ScreenMetrics m, string source, bool locked, CompositeArtContext? artCtx = null)
    {
        if (e.Key == null) return null;
        doc.ConfigByKey.TryGetValue(e.Key, out var cfg);

        var item = new RenderItem
        {
            Id = $"{source}:{e.Key}",
            Name = cfg?.Name is { Length: > 0 } ? cfg.Name : e.Key,
            Source = source,
            Locked = locked,
        };

        // 5 列格按钮:按网格换算坐标
        if (e.Btnpos is { } bp && BtnGrid.ToPixel(bp) is { } px)
        {
            // A resolvable grid position takes precedence over x/y, and the item is
            // centre-anchored on the grid cell.
            item.X = px.X; item.Y = px.Y; item.AnchorX = item.AnchorY = 0.5;
            item.Btnpos = bp;
            item.BtnposSpan = e.BtnposSpan;
        }
        else
        {
            // 数值字段:层叠里的 x/y 优先;没有再退到控件定义里的 fixedX/fixedY
            if (e.XSpan is { } xs)
            {
                item.XExpr = e.X; item.XSpan = xs;
                // The expression is evaluated against the screen metrics. XExpr and XSpan are
                // recorded so the editor can write the value back.
                item.X = e.X!.Value.Eval(m, 0, 0);
            }
            else if (cfg?.FixedXSpan is { } fxs)
            {
                item.XExpr = cfg.FixedX; item.XSpan = fxs;
                item.X = cfg.FixedX!.Value.Eval(m, 0, 0);
            }
            else item.X = double.NaN;
            if (e.YSpan is { } ys)
            {
                item.YExpr = e.Y; item.YSpan = ys;
                item.Y = e.Y!.Value.Eval(m, 0, 0);
            }
            else if (cfg?.FixedYSpan is { } fys)
            {
                item.YExpr = cfg.FixedY; item.YSpan = fys;
                item.Y = cfg.FixedY!.Value.Eval(m, 0, 0);
            }
            else item.Y = double.NaN;
        }
        // NaN marks a coordinate given neither in the layout nor in fixedX/fixedY. Such an item
        // falls back to the canvas centre and is locked. For example, a height of 720 gives Y =
        // 360.
        if (double.IsNaN(item.X) || double.IsNaN(item.Y))
        {
            if (double.IsNaN(item.X)) item.X = ScreenMetrics.Width / 2.0;
            if (double.IsNaN(item.Y)) item.Y = m.Height / 2.0;
            item.Locked = true; item.Note = "位置由控件自身决定,未在布局表中静态给出";
        }

        ApplyArt(item, cfg, e, artCtx, m);
        return item;
    }

    /// <summary>
    /// 按控件种类挂上美术:按钮取图标,其余按合成构件给占位尺寸与锚点。
    /// </summary>
    private static void ApplyArt(RenderItem item, ControlDef? cfg, LayoutEntry? e,
        CompositeArtContext? artCtx, ScreenMetrics m)
    {
        // btnMove takes its background, sprite and text art from IconResolver, and its scale from
        // btnType.
        if (cfg?.Class is "btnMove")
        {
            var art = IconResolver.Resolve(cfg.Class, cfg.BtnType, cfg.BtnId, cfg.Key)!;
            item.Kind = ItemKind.Button;
            item.AnchorX = item.AnchorY = 0.5;
            item.Scale = IconResolver.ScaleFor(cfg.BtnType);
            item.Bg = art.Bg; item.Sprite = art.Sprite;
            item.TextArt = art.Text;
        }
        else if (cfg?.Class is "btnFixed")
        {
            // btnFixed resolves its art by key alone. Scale keeps its default of 1 and TextArt
            // stays unset.
            var art = IconResolver.ResolveBtnFixed(cfg.Key);
            item.Kind = ItemKind.Button;
            item.AnchorX = item.AnchorY = 0.5;
            item.Bg = art.Bg; item.Sprite = art.Sprite;
        }
        else
        {
            // 合成构件(血条/底部条/聊天/摇杆/...):按种类给占位尺寸与锚点
            item.Kind = ItemKind.Box;
            (item.BoxW, item.BoxH, item.AnchorX, item.AnchorY) = CompositeBox(cfg?.Class);

            // 层叠里写了 w/h 就用它
            if (e?.Raw.Field("w") is { } rawW && double.TryParse(rawW.ValRaw.Trim(),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var wv))
            {
                // The value is parsed culture-invariantly. Text that does not parse leaves the
                // class placeholder size and no span, so W is not editable.
                item.BoxW = wv; item.WSpan = rawW.Span;
            }
            if (e?.Raw.Field("h") is { } rawH && double.TryParse(rawH.ValRaw.Trim(),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var hv))
            {
                item.BoxH = hv; item.HSpan = rawH.Span;
            }

            if (artCtx != null)
            {
                // 有配置文本时,血条/底部条按配置绑定
                bool binding = artCtx.BzUIConfigText != null && cfg?.Class is "hp" or "bottom";
                // Binding is true only when config text exists and the class is "hp" or "bottom".
                // Without an art context, the item stays a plain placeholder box.
                CompositeArtBuilder.Apply(item, cfg?.Class, artCtx, m, binding);
            }
        }
    }

    // 合成构件的占位尺寸与锚点
    private static (double w, double h, double ax, double ay) CompositeBox(string? cls) => cls switch
    {
        "infoBar" => (360, 30, 0.5, 0.5),
        "bottom" => (960, 28, 0.5, 0.5),
        "hp" => (180, 120, 0.5, 0.5),
        "chat" => (300, 110, 0.5, 0.5),
        "rocker" => (170, 170, 0.5, 0.5),
        "lock" => (60, 180, 0.5, 0.5),
        "moremenu" => (60, 240, 0.5, 0.5),
        "attackBtns" => (170, 170, 0.5, 0.5),
        "tasks" => (200, 120, 0, 0),          // 任务卡片:左上角锚
        _ => (96, 44, 0.5, 0.5),
    };
}
