/*
 * Opens the client's resources (asset catalog, Lua module index and store, image cache) plus an
 * optional patch layer, reads the client's factory version and HUD switches, and seeds the preview
 * values from them and the tool config. It builds the list of mountable scenes, maps sidebar
 * navigation keys onto it, and turns a chosen scene into a render scene by dispatching on its
 * module key, then sizes the canvas and evaluates position expressions. It also writes the version
 * and switches back through the module store and swaps an image inside the pack. Writing the pack
 * requires releasing the catalog and then reopening both the catalog and the image cache.
 */
using System.IO;
using System.Windows.Media.Imaging;
using M2UI.App.Rendering;
using M2UI.Core.Client;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Packs;
using M2UI.Core.Render;
using M2UI.Core.Scene;

namespace M2UI.App.Services;

/// <summary>
/// 工作区:客户端资源、补丁层与工具的预览取值。
///
/// 可挂载的场景分两类:
///  - 面板(背包、人物装备…):以背景图为画布;
///  - 流程界面与 HUD(登录、选区 / mir2.bzUIConfig、主界面):画布宽 960,高随窗口。
/// </summary>
public sealed partial class Workspace : IDisposable
{
    /// <summary>主界面 HUD 的模块名。</summary>
    public const string HudModule = "mir2.scenes.main.console.widget._def";

    public ClientPaths Paths { get; }
    /// <summary>
    /// Replaced by ReplaceAsset after a pack write; a reference taken before that call points at a
    /// disposed catalog.
    /// </summary>
    public AssetCatalog Assets { get; private set; }
    public LuaModuleIndex Index { get; }
    public LuaModuleStore Store { get; }
    /// <summary>
    /// Rebuilt alongside Assets in ReplaceAsset, which discards every previously decoded bitmap.
    /// </summary>
    public AssetImageCache Images { get; private set; }

    public string BaseDir { get; }
    public ToolConfig Config { get; }
    public PatchLayer? Patch { get; }
    public string? ClientVersion { get; private set; }
    public ClientTunables.HudSwitches ClientSwitches { get; private set; }

    /// <summary>
    /// 工具的预览取值。版本取配置里的已知版本,否则随客户端;开关起始与客户端相同。
    /// </summary>
    public string PreviewVersion { get; set; }
    public ClientTunables.HudSwitches PreviewSwitches { get; set; }
    /// <summary>当前挑的职业:预览用;0 战 / 1 法 / 2 道。</summary>
    public int PreviewJob { get; set; }
    public MainSetting? Main { get; }

    /// <summary>场景构建用的上下文:查贴图尺寸(先看封包条目,再解图),并附带 bzUIConfig 明文。</summary>
    public CompositeArtContext ArtContext
        => _artCtx ??= new CompositeArtContext
        {
            TexSize = p => Assets.Entries.TryGetValue(p, out var e) && e.Width > 0 && e.Height > 0
                         ? (e.Width, e.Height)
                         : Images.Get(p) is { } img
                             ? (img.PixelWidth, img.PixelHeight)
                             : null,
            BzUIConfigText = ReadModuleText("mir2.bzUIConfig"),
        };
    /// <summary>
    /// Built on first access to ArtContext. TexSize reads Assets and Images through the properties
    /// on each call, so it follows the reopen in ReplaceAsset. It prefers a pack entry with
    /// positive width and height and otherwise decodes the image, so an entry listed as 0×0 still
    /// gets a size if it decodes. BzUIConfigText, by contrast, is the text read at that first
    /// access and is not refreshed afterwards.
    /// </summary>
    private CompositeArtContext? _artCtx;

    private Workspace(ClientPaths paths, string baseDir, ToolConfig cfg, PatchLayer? patch)
    {
        Paths = paths;
        BaseDir = baseDir;
        Config = cfg;
        Patch = patch;

        // Pack overrides from the patch are applied to paths before the catalog, index and store
        // are created from it.
        Paths.ApplyPackOverrides(patch?.PackOverrides);
        Assets = AssetCatalog.Open(paths);
        Index = new LuaModuleIndex(paths);
        Store = new LuaModuleStore(paths, Index);
        Images = new AssetImageCache(Assets);

        // 客户端的出厂读数;读不出明文时版本为空、开关全关。
        var initText = ReadModuleText("mir2.def.init");
        ClientVersion = initText is null ? null : ClientTunables.ReadVersion(initText);
        var bzText = ReadModuleText("mir2.bzconfig");
        ClientSwitches = bzText is null
            ? new ClientTunables.HudSwitches(false, false, false)
            : ClientTunables.ReadSwitches(bzText);
        // Config version if it is a known one, else the client's, else "176"; for example an
        // unknown config version with an unreadable mir2.def.init gives "176".
        PreviewVersion  = ClientTunables.KnownVersions.Contains(cfg.Version) ? cfg.Version : ClientVersion ?? "176";
        PreviewSwitches = ClientSwitches;
        // Out-of-range config values are pulled into the job range: 5 becomes 2 and -1 becomes 0.
        PreviewJob = Math.Clamp(cfg.Job, 0, 2);
        Main = LoadMainSetting();
    }

    /// <summary>
    /// The only way to build a Workspace, since the constructor is private. An explicit client
    /// argument wins over the config's resPath, which is resolved against the program directory;
    /// with neither, discovery runs and throws DirectoryNotFoundException if nothing is found.
    /// </summary>
    public static Workspace Open(string? explicitClient = null)
    {
        var baseDir = AppContext.BaseDirectory;
        var cfg = ToolConfig.Load(baseDir);

        var resolved = explicitClient ?? ToolConfig.Resolve(cfg.ResPath, baseDir);
        var paths = resolved is null
            ? ClientPaths.Discover()
                ?? throw new DirectoryNotFoundException(
                    "未找到客户端资源。请把 res\\ 放在程序旁边,或在 m2ui.config.json 的 resPath 里指定(相对程序目录或绝对路径,也可指向含 res\\ 的客户端根目录)。")
            : ClientPaths.ResolveFlexible(resolved);
        // Stored in memory only; SaveConfig writes it to disk.
        cfg.ResPath = paths.Root;

        PatchLayer? patch = null;
        // The value "none", in any letter case, disables the patch layer. Otherwise the configured
        // path is used, then a 补丁包 folder beside the program, then one inside the client root. If
        // none exists, dir is still null when handed to PatchLayer.Open.
        if (!string.Equals(cfg.PatchPath, "none", StringComparison.OrdinalIgnoreCase))
        {
            var dir = ToolConfig.Resolve(cfg.PatchPath, baseDir);
            if (dir is null)
            {
                var alongSide = Path.Combine(baseDir, "补丁包");
                var inRes     = Path.Combine(paths.Root, "补丁包");
                if (Directory.Exists(alongSide)) dir = alongSide;
                else if (Directory.Exists(inRes)) dir = inRes;
            }
            patch = PatchLayer.Open(dir);
        }
        return new Workspace(paths, baseDir, cfg, patch);
    }

    /// <summary>把工具配置写回程序目录。</summary>
    public void SaveConfig() => Config.Save(BaseDir);

    /// <summary>
    /// Builds the one-line source summary: res path, patch, preview version and job. The client's
    /// default version is appended only when it is known and differs from the preview.
    /// </summary>
    public string DescribeSources()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("res: ").Append(Paths.Res);
        sb.Append("  |  补丁: ").Append(Patch is null ? "(无)" : Patch!.Describe);
        sb.Append("  |  版本: ").Append(PreviewVersion);
        // PreviewJob has a public setter, so it is clamped again here before indexing JobNames.
        sb.Append("  |  职业: ").Append(JobGuards.JobNames[Math.Clamp(PreviewJob, 0, 2)]);
        if (ClientVersion is not null && ClientVersion != PreviewVersion) sb.Append("(客户端默认 ").Append(ClientVersion).Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// The patch's copy is tried before the pack asset. Any exception while reading or parsing, or
    /// the absence of both copies, yields null.
    /// </summary>
    private MainSetting? LoadMainSetting()
    {
        try
        {
            if (Patch is not null && Patch.TryRead(MainSetting.File, out var b)) return MainSetting.Parse(b);
            if (Assets.TryRead(MainSetting.EnginePath, out var b2, out _)) return MainSetting.Parse(b2);
        }
        catch { }
        return null;
    }

    /// <summary>读一个 Lua 模块的明文(先经模块库,再找各包镜像目录里的明文文件)。读不出明文时返回 null。</summary>
    public string? ReadModuleText(string moduleName)
    {
        // Only FileNotFoundException from the store is swallowed here; any other exception reaches
        // the caller.
        try
        {
            var text = Store.ReadText(moduleName);
            if (text is not null) return text;
        }
        catch (FileNotFoundException) { }

        // Mirror folders are searched in PackOrder. The first file that is not compiled bytecode
        // wins and is decoded as UTF-8; a compiled file is skipped and the search continues.
        foreach (var dir in ClientPaths.PackOrder)
        {
            var f = Path.Combine(Paths.MirrorDir(dir), moduleName);
            if (!File.Exists(f)) continue;
            var b = File.ReadAllBytes(f);
            if (!LuaModuleStore.IsCompiled(b)) return System.Text.Encoding.UTF8.GetString(b);
        }
        return null;
    }

    // -------------------------------------------------------------- 场景 --

    /// <summary>精挑的场景列表(模块名 + 是否面板)。只挑真正用得到的,不堆文件浏览。</summary>
    private static readonly SceneRef[] Curated =
    [
        new SceneRef("主界面 HUD",               "mir2.scenes.main.console.widget._def", false),
        new SceneRef("选区(登录选服)",          "mir2.bzUIConfig",                          false),
        new SceneRef("职业·自动技能(战/法/道)",  "cfg:jobskills",                            false),
        new SceneRef("血球配置(hpCfg)",          "cfg:hp",                                   false),
        new SceneRef("底栏配置(bottomCfg)",      "cfg:bottom",                               false),
        new SceneRef("装备槽位与页签",           "cfg:equip",                                true ),
        new SceneRef("背包(普通版 bag8)",        "mir2.scenes.main.panel.bag8",              true ),
        new SceneRef("背包(大背包 bag9)",        "mir2.scenes.main.panel.bag9",              true ),
        new SceneRef("背包(bag10)",              "mir2.scenes.main.panel.bag10",             true ),
        new SceneRef("人物装备",                "mir2.scenes.main.panel.equip",             true ),
        new SceneRef("英雄装备",                "mir2.scenes.main.panel.heroEquip",         true ),
        new SceneRef("英雄背包",                "mir2.scenes.main.panel.heroBag",           true ),
        new SceneRef("登录/注册框",             "mir2.scenes.login.login",                  false),
        new SceneRef("选择角色",                "mir2.scenes.select.scene",                 false),
        new SceneRef("选择角色·角色卡",         "mir2.scenes.select.role",                  false),
        new SceneRef("设置面板",               "mir2.scenes.main.panel.setting",           true ),
        new SceneRef("交易",                   "mir2.scenes.main.panel.deal",              true ),
        new SceneRef("邮件",                   "mir2.scenes.main.panel.mail",              true ),
        new SceneRef("组队",                   "mir2.scenes.main.panel.group",             true ),
        new SceneRef("行会",                   "mir2.scenes.main.panel.guild",             true ),
        new SceneRef("好友",                   "mir2.scenes.main.panel.relation",          true ),
        new SceneRef("商城/充值",              "mir2.scenes.main.panel.chargeNew",         true ),
        new SceneRef("聊天面板",               "mir2.scenes.main.panel.chatNew",           true ),
    ];

    /// <summary>实际列出的场景。先是精挑的,其次是设置页签,最后是扫描出的其余模块。</summary>
    private List<SceneRef>? _sceneCache;
    /// <summary>
    /// Built once and kept for the life of the workspace, so later version or switch writes do not
    /// change the list.
    /// </summary>
    public List<SceneRef> Scenes() => _sceneCache ??= BuildScenes();

    private List<SceneRef> BuildScenes()
    {
        var list = new List<SceneRef>();

        // 精挑的(保留固定的次序)。HUD 直接列入;其余核实可读后才列。
        foreach (var c in Curated)
        {
            // The HUD is listed without a readability probe; LoadHud throws later if its text
            // cannot be read.
            if (c.Module == HudModule) { list.Add(c); continue; }
            // cfg:* 只是别名,核实对象就是它读的那个模块。
            var probe = c.Module switch
            {
                "cfg:hp" or "cfg:bottom" => "mir2.bzUIConfig",
                "cfg:jobskills" => "mir2.settingConfig",
                "cfg:equip" => "mir2.bzconfig",
                _ => c.Module,
            };
            // A probe that throws counts the same as unreadable, and the entry is left out.
            try { if (ReadModuleText(probe) is not null) list.Add(c); } catch { }
        }

        // 设置面板的页签一条一条列出来。
        try
        {
            // Each settings page becomes a scene keyed "setpage:" plus its name, with the count
            // from SettingScenes.Pages shown in the title.
            var setting = ReadModuleText("mir2.scenes.main.panel.setting");
            if (setting is not null)
                foreach (var (name, count) in SettingScenes.Pages(setting))
                    list.Add(new SceneRef($"设置·{name}（{count}）", "setpage:" + name, true));
        }
        catch { }

        // 其余模块从 mir2.scenes. 下找;整棵树大多是字节码,靠探头过滤。
        var seen = new HashSet<string>(Curated.Select(c => c.Module), StringComparer.Ordinal) { HudModule };
        var extras = new List<SceneRef>();
        // The seen set holds every curated module key plus the HUD, so a curated module is not
        // rescanned even when its probe dropped it. Names are sorted ordinally for a stable order.
        // A name is skipped when it is unreadable or PosSiteExtractor finds no sites. For example,
        // mir2.scenes.main.panel.shop would be titled with main.panel.shop and its site count, and
        // marked as a panel because it contains ".panel.".
        foreach (var name in Index.All.Keys.Where(n => n.StartsWith("mir2.scenes.", StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal))
        {
            if (seen.Contains(name)) continue;
            try
            {
                var text = ReadModuleText(name);
                if (text is null) continue;
                var count = PosSiteExtractor.Extract(text).Count;
                if (count == 0) continue;
                var isPanel = name.Contains(".panel.", StringComparison.Ordinal);
                extras.Add(new SceneRef($"扫描·{name["mir2.scenes.".Length..]}（{count}）", name, isPanel));
            }
            catch { }
        }
        list.AddRange(extras);
        return list;
    }

    /// <summary>把侧边栏的导航条目(如 "panel:bag8")解析成具体场景。</summary>
    public SceneRef? ResolveNav(string nav)
    {
        // 导航键用的是面板名本身;"bag" 按客户端的大背包开关取 bag8/bag9。
        if (nav.StartsWith("panel:", StringComparison.Ordinal))
        {
            // Strips "panel:". "setting" opens the 常用 page when that page was listed, and
            // otherwise the whole setting panel.
            var name = nav[6..];
            if (name == "setting") return Scenes().FirstOrDefault(x => x.Module == "setpage:常用")
                                          ?? Scenes().FirstOrDefault(x => x.Module == "mir2.scenes.main.panel.setting");
            // The bag variant comes from the client's own config text, not from PreviewSwitches.
            if (name == "bag") name = BagVariant();
            var module = "mir2.scenes.main.panel." + name;
            var found = Scenes().FirstOrDefault(x => x.Module == module);
            if (found is not null) return found;
            // A panel missing from the scene list still resolves to an ad hoc panel ref when its
            // text is readable.
            try { if (ReadModuleText(module) is not null) return new SceneRef(name, module, true); } catch { }
            return null;
        }
        if (nav.StartsWith("setpage:", StringComparison.Ordinal))
            return Scenes().FirstOrDefault(x => x.Module == nav);
        // 不带锚点的流程界面:登录框、选区、HUD。
        return nav switch
        {
            "flow:login"  => Scenes().FirstOrDefault(x => x.Module == "mir2.scenes.login.login"),
            "flow:areas"  => Scenes().FirstOrDefault(x => x.Module == "mir2.bzUIConfig"),
            "flow:select" => Scenes().FirstOrDefault(x => x.Module == "mir2.scenes.select.scene"),
            "flow:hud"    => Scenes().FirstOrDefault(x => x.Module == HudModule),
            _             => null,
        };
    }

    /// <summary>
    /// Checks the three modules in order and returns bag9 for the first whose text matches
    /// openBigBag = true; unreadable or throwing modules are passed over, and bag8 is the result
    /// when none match.
    /// </summary>
    private string BagVariant()
    {
        foreach (var m in new[] { "mir2.def.bzinit", "mir2.def.init", "mir2.bzconfig" })
        {
            try
            {
                var t = ReadModuleText(m);
                if (t is not null && System.Text.RegularExpressions.Regex.IsMatch(t, @"openBigBag\s*=\s*true"))
                    return "bag9";
            }
            catch { }
        }
        return "bag8";
    }

    /// <summary>
    /// Uses the preview version and switches, not the client's baseline values.
    /// </summary>
    public HudFlags MakeFlags() => HudFlags.Of(PreviewVersion, PreviewSwitches);

    /// <summary>按当前版本/开关,构建 HUD 的渲染场景。</summary>
    public RenderScene LoadHud(ScreenMetrics m)
    {
        var hud = ReadModuleText(HudModule) ?? throw new InvalidDataException($"{HudModule} 读不出明文(可能是字节码)。");
        var doc = WidgetDefDocument.Parse(hud);
        return HudSceneBuilder.Build(doc, m, MakeFlags(), Main, ArtContext);
    }

    /// <summary>
    /// 装载一个界面:HUD 走 <see cref="LoadHud"/>,其余按模块各自构建。
    /// </summary>
    public RenderScene LoadScene(SceneRef r, ScreenMetrics m)
    {
        // Dispatch order matters here: HUD, then the cfg aliases, then the area selector, then
        // settings pages, then ordinary modules.
        if (r.Module == HudModule) return LoadHud(m);

        if (r.Module.StartsWith("cfg:", StringComparison.Ordinal))
        {
            // 这几张不是界面本体,是按配置模块画的摆放示意。
            var texSize = ArtContext.TexSize;
            // The default arm covers cfg:equip and any other cfg: key. The equip layout is built
            // without the screen metrics.
            RenderScene s = r.Module switch
            {
                "cfg:hp" => ConfigScenes.BuildHp(
                    ReadModuleText("mir2.bzUIConfig") ?? throw new InvalidDataException("mir2.bzUIConfig 读不出明文。"),
                    texSize, m),
                "cfg:jobskills" => JobSkillsScene.Build(
                    ReadModuleText("mir2.settingConfig") ?? throw new InvalidDataException("mir2.settingConfig 读不出明文。"),
                    PreviewJob, m),
                "cfg:bottom" => ConfigScenes.BuildBottom(
                    ReadModuleText("mir2.bzUIConfig") ?? throw new InvalidDataException("mir2.bzUIConfig 读不出明文。"),
                    texSize, m),
                _ => ConfigScenes.BuildEquip(
                    ReadModuleText("mir2.bzconfig") ?? throw new InvalidDataException("mir2.bzconfig 读不出明文。"),
                    texSize),
            };
            // 背景图读不出就别挂。
            if (s.Background is not null && Images.Get(s.Background) is null) s.Background = null;
            // Returned early, so config scenes keep whatever canvas their builder set and skip the
            // expression pass below.
            return s;
        }

        if (r.Module == "mir2.bzUIConfig")
        {
            // 选区(登录选服)由 bzUIConfig 单独摆出来。
            var loginText = ReadModuleText("mir2.bzUIConfig") ?? throw new InvalidDataException("mir2.bzUIConfig 读不出明文。");
            var s = LoginAreaBuilder.Build(loginText, m);
            // A background that cannot be decoded is cleared rather than left as a broken
            // reference.
            if (Images.Get(s.Background) is null) s.Background = null;
            return s;
        }

        RenderScene scene;
        if (r.Module.StartsWith("setpage:", StringComparison.Ordinal))
        {
            // 设置页签按当前职业构建。
            var setting = ReadModuleText("mir2.scenes.main.panel.setting") ?? throw new InvalidDataException(
                "设置面板模块读不出明文(可能是字节码)。");
            // The page name is the part after "setpage:", and the page is built for PreviewJob.
            scene = SettingScenes.BuildPage(setting, r.Module["setpage:".Length..], m, PreviewJob);
        }
        else
        {
            var text = ReadModuleText(r.Module) ?? throw new InvalidDataException(
                $"{r.Module} 读不出明文(可能是字节码)。");
            scene = SceneSceneBuilder.Build(text, r.Module, r.Title, r.IsPanel, m, null, PreviewJob);
            // 登录、选角色与面板的按钮接上主流程。
            GameFlow.Annotate(scene);
        }

        // 登录:先用登录动画的第一帧作底,没有再用 bg.png。
        if (r.Module == "mir2.scenes.login.login")
            foreach (var bg in new[] { "pic/bzmir/newui/login/loginanimate/1.png", "pic/bzmir/newui/login/bg.png" })
                if (Images.Get(bg) is not null) { scene.Background = bg; break; }

        // Canvas size is set before expressions are evaluated, because Eval receives CanvasW and
        // CanvasH.
        if (r.IsPanel)
        {
            // 面板以背景图为画布;没有背景图时按 960×640。
            var img = Images.Get(scene.Background);
            if (img is not null)
            {
                scene.CanvasW = img.PixelWidth;
                scene.CanvasH = img.PixelHeight;
            }
            else
            {
                scene.CanvasW = ScreenMetrics.Width;
                scene.CanvasH = ScreenMetrics.Design.Height;
            }
        }
        else
        {
            // 其余:宽 960,高随窗口。
            scene.CanvasW = ScreenMetrics.Width;
            // Non-panel scenes take their height from the window metrics, so the same scene yields
            // different canvases at different window heights.
            scene.CanvasH = m.Height;
        }

        // x/y 是运行时式子的:能算的当场算出;算不出的按画布中线示意,并记一笔。
        foreach (var it in scene.Items)
        {
            // Eval returns NaN when an expression cannot be resolved at design time. The item is
            // then placed on the canvas midline (x 480 on a 960-wide canvas) and a note is added
            // or extended with ";", so an item with both axes unresolved carries both remarks.
            if (it.XExpr is { } xe)
            {
                var x = xe.Eval(m, scene.CanvasW, scene.CanvasH);
                if (double.IsNaN(x))
                {
                    it.X = scene.CanvasW / 2; // 水平中线示意
                    it.Note = it.Note is null ? "x 含运行时变量,水平位置按中线示意" : it.Note + ";x 含运行时变量";
                }
                else it.X = x;
            }
            if (it.YExpr is { } ye)
            {
                var y = ye.Eval(m, scene.CanvasW, scene.CanvasH);
                if (double.IsNaN(y))
                {
                    it.Y = scene.CanvasH / 2; // 垂直中线
                    it.Note = it.Note is null ? "y 含运行时变量,垂直位置按中线示意" : it.Note + ";y 含运行时变量";
                }
                else it.Y = y;
            }
        }
        return scene;
    }

    // ------------------------------------------------------ 写回控制项 --

    /// <summary>写回客户端版本号,并记为客户端基线与预览取值。返回磁盘落点。</summary>
    public SaveResult WriteVersion(string version)
    {
        // Client and preview version are updated only after SaveText returns; if reading, patching
        // or saving throws, both stay as they were.
        var hud = ReadModuleText("mir2.def.init")
                  ?? throw new InvalidDataException("mir2.def.init 读不出明文。");
        var patched = ClientTunables.WriteVersion(hud, version);
        var res = Store.SaveText("mir2.def.init", patched);
        ClientVersion = version;
        PreviewVersion = version;
        return res;
    }

    /// <summary>写 bzconfig 里的开关;没有改动时返回 null。</summary>
    public (SaveResult Result, int Changed)? WriteSwitches(ClientTunables.HudSwitches target)
    {
        var cfgSrc = ReadModuleText("mir2.bzconfig")
                     ?? throw new InvalidDataException("mir2.bzconfig 读不出明文。");
        var (patched, changed) = ClientTunables.WriteSwitches(cfgSrc, target);
        // With nothing changed, nothing is saved and the switch fields are left untouched.
        if (changed == 0) return null;
        var res = Store.SaveText("mir2.bzconfig", patched);
        ClientSwitches = target;
        PreviewSwitches = target;
        return (res, changed);
    }

    /// <summary>
    /// 换皮:把 <paramref name="filePath"/> 的图片写进封包里与原图同名的条目。
    /// 尺寸必须与原图一致。
    /// </summary>
    public PackReplaceResult ReplaceAsset(string enginePath, string filePath)
    {
        // The format is decided from the bytes alone, so a PNG named .jpg is accepted and a
        // non-image named .png is rejected.
        var data = File.ReadAllBytes(filePath);
        var fmt  = ImageSniffer.Detect(data);
        if (fmt is not (ImageFormat.Png or ImageFormat.WebP or ImageFormat.Jpeg))
            throw new InvalidDataException("替换文件必须是 PNG / WebP / JPEG(按魔数判定,扩展名不算数)。");

        // 尺寸与原图一致才可换,免得布局错位。
        if (!Assets.TryRead(enginePath, out var before, out _))
            throw new FileNotFoundException($"封包里没有 {enginePath}");
        // Both images are decoded just to compare pixel sizes; an undecodable file throws from the
        // decoder before anything is written.
        var (ow, oh)   = Dims(before);
        var (nw, nh)   = Dims(data);
        if (ow != nw || oh != nh)
            throw new InvalidDataException($"尺寸不一致:原图 {ow}×{oh},新图 {nw}×{nh}。请提供同尺寸图片,布局才不会错位。");

        // 写包前先放掉封包的读句柄。
        Assets.Dispose();
        try
        {
            return YcPackWriter.ReplaceEntry(Paths.PackFile, Paths.BackupDir, enginePath, data);
        }
        finally
        {
            // 无论成功失败都把封包读句柄接回来,别让工具之后整体无法读资源。
            Assets  = AssetCatalog.Open(Paths);
            Images = new AssetImageCache(Assets);
        }
    }

    /// <summary>
    /// Reads the pixel size of the first frame only.
    /// </summary>
    private static (int W, int H) Dims(byte[] data)
    {
        // 只读像素尺寸。
        using var ms = new MemoryStream(data, false);
        var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var f = dec.Frames[0];
        return (f.PixelWidth, f.PixelHeight);
    }

    /// <summary>
    /// Only the asset catalog is released; the other services are not disposed here.
    /// </summary>
    public void Dispose() => Assets.Dispose();

}
