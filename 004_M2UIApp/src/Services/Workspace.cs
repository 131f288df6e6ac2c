/*
 * Loads everything the editor needs for one client in Open and holds it for the session: paths,
 * tool config, patch layer, asset catalog, image cache, module index and store, client version and
 * switch sets. Scene listing and scene loading read module source through the index and evaluate
 * it with flags rebuilt from the current preview version, job and switches. Version and asset
 * writes go through a protected write on a temporary file that is committed only after the content
 * step succeeds. Switch writes go through the client tunables and then rebuild the chain. All
 * three report backup paths in their result messages.
 */
using System.IO;
using System.Security.Cryptography;
using M2UI.Core.Client;
using M2UI.Core.Layout;
using M2UI.Core.Render;
using M2UI.Core.Writer;

namespace M2UI.App.Services;

/// <summary>
/// 工作区：客户端定位 + 目录索引 + 脚本仓库 + 只读资源读取环 + 配置，一次加载。
/// </summary>
public sealed partial class Workspace : IDisposable
{
    /// <summary>
    /// Module of the HUD scene, used by LoadHud and to pick the initial preview switches.
    /// </summary>
    public const string HudModule = "mir2.scenes.main.console.widget._def";
    public ClientPaths Paths { get; }
    public AssetCatalog Assets { get; }
    public LuaModuleIndex Index { get; }
    public LuaModuleStore Store { get; }
    public M2UI.App.Rendering.AssetImageCache Images { get; }
    /// <summary>底包外面的换包层目录（配置里的 patchDir，缺省 &lt;Client&gt;/_m2ui_patch）。保存 = 写这里 + 改客户端层版本。</summary>
    public string BaseDir { get; }
    public ToolConfig Config { get; }
    public PatchLayer Patch { get; }
    /// <summary>连接信息文件 <c>_setting/config.ini[option] id=OTHER</c> 的高字段 <c>ver</c>（客户端层的资源版本号）。</summary>
    public string ClientVersion { get; }
    /// <summary>客户端代码树静态开关候选集（开关 = 路径文件的存在性）；没有代码树时按扫描补出的 <c>_UI</c> 给默认集。</summary>
    public ClientTunables.HudSwitches ClientSwitches { get; }
    /// <summary>预览用的版本号（只影响预览，默认等于当前）。</summary>
    public string PreviewVersion { get; set; }
    /// <summary>预览用的高字段候选（按版本过滤后）。</summary>
    public ClientTunables.HudSwitches PreviewSwitches { get; set; }
    /// <summary>预览职业（3=战士,4=法师,5=道士）。字典按职业分家族。</summary>
    public int PreviewJob { get; set; } = 3;
    public MainSetting Main { get; }
    public CompositeArtContext ArtContext { get; }

    public static Workspace Open(string? explicitClient = null)
    {
        // The patch layer is opened before the catalog that takes it. The reader and the image
        // cache wrap that same catalog, so all of them share one view of base and patch files.
        var paths = ClientPaths.Locate(explicitClient);
        var cfg = ToolConfig.Load();
        // An explicit patchDir from config wins; otherwise the default directory under the client
        // root is used. Both are normalized.
        var baseDir = cfg.PatchDir is { } pd ? PatchLayer.Normalize(pd) : PatchLayer.Normalize(Path.Combine(paths.ClientRoot, PatchLayer.DefaultDirName));
        var patch = PatchLayer.Open(baseDir);
        // A missing field gives an empty version string, not null.
        var clientVersion = ProtectedIni.ReadField(paths.ConnConfig, "option", "id", "ver") ?? "";   // 兼容连接信息文件的非合规注释
        // Switches come from the client code tree when its roots are found, otherwise they are
        // guessed from the UI folder.
        var switches = ClientTunables.CommonRoots(paths.ClientRoot) is { } roots
            ? ClientTunables.ReadHudSwitches(roots.DefinesPath, roots.ToolTipKeyPath, roots.MacroParms)
            : ClientTunables.GuessHudSwitches(paths.UiRoot);
        var assets = new AssetCatalog(paths.UiRoot, patch);
        var reader = new M2UI.Core.Reader.AssetReader(assets);
        // The last three arguments are the patch layer's version (or the client version when it
        // has none), the switches present in the HUD module, and job 3.
        return new Workspace(paths, assets, new M2UI.Core.Client.LuaModuleIndex(paths, assets),
                             new M2UI.Core.Client.LuaModuleStore(patch), new M2UI.App.Rendering.AssetImageCache(assets, reader), baseDir, cfg, patch, clientVersion, switches, patch.Version ?? clientVersion, switches.InMainFile(Workspace.HudModule), 3);
    }

    /// <summary>保存工具配置。</summary>
    public void SaveConfig() => Config.Save();

    public string DescribeSources() => $"底包 _UI：{Paths.UiRoot}\n换包层：{Patch.Root}";

    /// <summary>按模块名读源码：换包层覆盖优先，否则读底包 _UI；都没有返回 null。</summary>
    public string? ReadModuleText(string moduleName)
    {
        var p = Index.ResolveFile(moduleName);
        // A module the index cannot resolve gives null; the file bytes are decoded by the shared
        // UTF-8 helper.
        return p is null ? null : ProtectedFileIo.DecodeUtf8Bytes(File.ReadAllBytes(p));
    }

    /// <summary>
    /// A new flags object per load, so changes to preview version, job or switches take effect on
    /// the next LoadHud or LoadScene.
    /// </summary>
    public HudFlags MakeFlags() => new HudFlags
    {
        Version = PreviewVersion,
        Job = PreviewJob,
        Switches = PreviewSwitches
    };

    /// <summary>Hud.fullscreen —— 全屏主场景窗的屏幕外壳，与 Hud.main 在同一总控里。</summary>
    public RenderScene? LoadHud(ScreenMetrics m)
        => SceneInstance.LoadEnvelope(ReadModuleText(HudModule) ?? string.Empty, m, MakeFlags(), ArtContext);

    public RenderScene LoadScene(SceneRef r, ScreenMetrics m)
        => SceneInstance.Load(ReadModuleText(r.Module) ?? string.Empty, m, MakeFlags(), ArtContext);

    /// <summary>
    /// Field modules come first, one entry per stage, titled "title·stage" when a stage is named.
    /// Panel modules follow, with a leading "UIBar." cut off, so "UIBar.Main" lists as "Main".
    /// Titles that are empty, "None" or "NONE" are skipped. Each call reads every module's source
    /// again.
    /// </summary>
    public List<SceneRef> Scenes()
    {
        var list = new List<SceneRef>();
        foreach (var mod in SceneInstance.EnumerateFieldModules(ClientSwitches))
        {
            var title = SceneInstance.PeekWindowTitle(ReadModuleText(mod) ?? string.Empty, LuaHelpers.BaseName(mod));
            if (title is "" or "None" or "NONE") continue;
            foreach (var stage in SceneInstance.StagesOf(mod))
                list.Add(new SceneRef(stage.Stage == null ? title : $"{title}·{stage.Stage}", stage.Module, false));
        }
        foreach (var mod in SceneInstance.EnumeratePanelModules(ClientSwitches))
        {
            var title = SceneInstance.PeekWindowTitle(ReadModuleText(mod) ?? string.Empty, LuaHelpers.BaseName(mod));
            if (title is "" or "None" or "NONE") continue;
            list.Add(new SceneRef(title.StartsWith("UIBar.", StringComparison.Ordinal) ? title[6..] : title, mod, true));
        }
        return list;
    }

    /// <summary>
    /// 快捷键 / F1–F11 绑定的脚本名（"Window_Char"、"UIBar.Main" 等）→ 场景。真实客户端会调用 mir2.frame.window 的
    /// CreateWindowByScene 打开它们 —— 它们是游戏内窗口，不是附带文件。场景面板（addon=FALSE）去掉 UIBar 前缀。
    /// </summary>
    public SceneRef? ResolveNav(string nav)
    {
        // Rebuilds the full scene list on each call. Panels match by module base name, fields by
        // the module's second segment, and the first match in list order wins.
        foreach (var s in Scenes())
        {
            if (s.IsPanel) { if (LuaHelpers.BaseName(s.Module) == nav) return s; }
            else if (SceneInstance.SecondSegment(s.Module) == nav) return s;
        }
        return null;
    }

    public SaveResult WriteVersion(string version)
    {
        // The write scope owns the temporary file and backup. Returning before Commit leaves the
        // scope uncommitted when it is disposed.
        using var t = Paths.ConnConfig.BeginProtectedWrite(".tmp");
        var r = ProtectedIni.Upsert(Paths.ConnConfig, "option", "id", "ver", version, t.Path);
        if (!r.Ok) return r;
        var back = t.Commit();
        // A failed commit gets the original copy's path appended, so the message shows where the
        // original content is kept.
        return !back.Ok ? back with { Message = $"{back.Message}  原始副本：{t.BackupPath}" } : back;
    }

    /// <summary>写链高字段。与 <see cref="WriteVersion"/> 同样走“原始副本 → 合规同目录 .tmp → 内容证明发布”；MD5 只是补充指纹。UI_GROUP 打包是另一层缓存，回退后须先重打包。</summary>
    public (SaveResult, int)? WriteSwitches(ClientTunables.HudSwitches target)
    {
        var roots = ClientTunables.CommonRoots(Paths.ClientRoot);
        // Without a client code tree there are no switch files, so null is returned and nothing is
        // written.
        if (roots is null) return null;
        var defineByJob = new Dictionary<int, string?>();
        // The define file for each of jobs 3, 4 and 5 is looked up from the current client
        // switches before writing.
        foreach (var job in new[] { 3, 4, 5 }) defineByJob[job] = ClientTunables.DefineFileByJob(job, ClientSwitches);
        var r = ClientTunables.WriteHudSwitches(roots.DefinesPath, roots.ToolTipKeyPath, roots.MacroParms, defineByJob, target);
        if (!r.Ok) return (r, 0);
        // The backup line is added only when the writer's message lacks one, so it is not listed
        // twice.
        var backup = r.Message.Contains("原始副本：", StringComparison.Ordinal) ? r.Message : $"{r.Message}\n原始副本：{r.BackupPath}";
        // The chain is rebuilt after every successful write. Success appends path, MD5, entry
        // count and size in KB (2,097,152 bytes show as 2,048 KB). Failure appends a warning with
        // the last error, but the write result itself is kept.
        var br = ClientTunables.BuildChain(Paths.UiRoot);
        if (br is not null) r = r with { Message = $"{backup}\n已同步印证产物：{br.WrittenPath}  MD5 {br.Md5}（{br.OuterEntries} 条 / {br.OuterBytes / 1024:N0} KB）" };
        else r = r with { Message = $"{backup}\n警告：链存在但重印证失败：{ClientTunables.LastError}" };
        // The second value comes from EnsureRuntimeDll only when the outcome is Written; otherwise
        // it is 0.
        return (r, r.Outcome == SaveOutcome.Written ? ClientTunables.EnsureRuntimeDll(roots.RootDir, roots.MacroHelper !) : 0);
    }

    /// <summary>替换一张素材：换包层里按名找旧包；没有就建新条目（新格式 MD5 + 用 _Main_pac.cfg 记的 hashlen 长度；同名加序号）。</summary>
    public M2UI.Core.Packs.PackReplaceResult ReplaceAsset(string enginePath, string filePath)
    {
        using var t = Patch.Root.BeginProtectedWrite(".tmp");
        // The pack writer puts its output at the temporary path. A failed write returns before
        // Commit, so the patch root is not replaced.
        var r = M2UI.Core.Packs.TetraPack.ReplaceAssetAdding(Patch.Root, enginePath, File.ReadAllBytes(filePath), t.Path);
        if (!r.Ok) return r;
        var back = t.Commit();
        // A failed commit adds the backup path and the rollback path, shown as "-" when there is
        // none, to the writer's own result.
        if (!back.Ok) return r with { Message = $"{back.Message}  原始副本：{t.BackupPath}  换包层回退：{back.RollbackPath ?? "-"}" };
        return r;   // 完成信息本来就带「换包层：根/原包.tamper.原始备份-时间戳」
    }

    public void Dispose()
    {
        // The art context is the only member disposed here.
        ArtContext.Dispose();
    }
}
