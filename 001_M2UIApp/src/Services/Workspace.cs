/*
 * Opens a client folder and wires together the services that read it: paths, asset catalog, module
 * index and store, patch layer, art context and image cache. Verify rebuilds all of these from one
 * folder. Open picks the folder from an argument, the tool config or a search, and throws if none
 * is found. Scenes are listed through Catalog and rendered through Widget, with flags that combine
 * the client's real switches and the preview values. WriteVersion and WriteSwitches edit the text
 * of config.lua, commit it through the patch layer with a read-back check, and update in-memory
 * state only when the save succeeds.
 */
using System.Text;
using M2UI.App.Rendering;
using M2UI.Core.Client;
using M2UI.Core.Layout;
using M2UI.Core.Packs;
using M2UI.Core.Render;

namespace M2UI.App.Services;

/// <summary>One module on disk, with the script's own title parsed cheaply.</summary>
public sealed record SceneRef(string Title, string Module, bool IsPanel);

/// <summary>
/// One open client: an overlay stack (game over files) plus its catalogs.
/// Every path is derived from the client folder, so switching clients is one reconfigure.
/// </summary>
public sealed class Workspace : IDisposable
{
    public const string HudModule = "mir2.scenes.main.console.widget._def";

    /// <summary>
    /// Verify assigns these, and Open always runs it before returning.
    /// </summary>
    public ClientPaths Paths { get; private set; } = null!;
    public AssetCatalog Assets { get; private set; } = null!;
    public LuaModuleIndex Index { get; private set; } = null!;
    public LuaModuleStore Store { get; private set; } = null!;
    public AssetImageCache Images { get; private set; } = null!;
    public string BaseDir { get; private set; } = "";
    public ToolConfig Config { get; private set; } = null!;
    public PatchLayer Patch { get; private set; } = null!;

    /// <summary>
    /// Read from config.lua. The Preview values below start as copies and feed MakeFlags; setting
    /// them changes no file.
    /// </summary>
    public string ClientVersion { get; private set; } = "";
    public ClientTunables.HudSwitches ClientSwitches { get; private set; }

    public string PreviewVersion { get; set; } = "";
    public ClientTunables.HudSwitches PreviewSwitches { get; set; }
    public int PreviewJob { get; set; }

    public MainSetting Main { get; private set; } = null!;
    public CompositeArtContext ArtContext { get; private set; } = null!;

    public static Workspace Open(string? explicitClient = null)
    {
        var w = new Workspace();
        // The config is looked up under the working directory, so settings depend on where the
        // tool is started.
        w.BaseDir = Directory.GetCurrentDirectory();
        w.Config = ToolConfig.Load(ToolConfig.DefaultPath(w.BaseDir), w.BaseDir);
        // Client folder order: explicit argument, then the configured path, then a search from the
        // base directory.
        var path = explicitClient ?? w.Config.ClientPath;
        if (string.IsNullOrEmpty(path)) path = ToolConfig.FindClient(w.BaseDir) ?? "";
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("No client folder given and none configured.");

        w.Verify(path);
        // Stored in memory only; SaveConfig writes it to disk.
        w.Config.ClientPath = w.Paths.Root;
        // Runs after Verify because Assets is only assigned there.
        ToolConfig.Render(w.Assets);
        return w;
    }

    public void SaveConfig() => Config.Save(ToolConfig.DefaultPath(BaseDir));

    /// <summary>Human-readable origin for the log.</summary>
    public string DescribeSources() => Store.Describe();

    public string? ReadModuleText(string moduleName) => Store.ReadText(moduleName);

    private void Verify(string clientDir)
    {
        // Release the previous tree before anything else.
        Index?.Dispose();

        // Order matters: the catalog and index use Paths, the store uses the index and the patch
        // layer, MainSetting uses the catalog, and ArtContext uses MainSetting's mode table.
        Paths = new ClientPaths(clientDir);
        Assets = new AssetCatalog(Paths.Interface, Paths.InterfaceDat);
        Index = new LuaModuleIndex(Paths.LuaModulesDat);

        // Thin layers: client-local files and committed runtime edits only.
        Patch = new PatchLayer(Paths.Patch, Config.StoreRoot(BaseDir), Paths.EnginePath.Replace('\\', '/'));
        // The dev script override applies only when configured, resolved against the base
        // directory.
        Store = new LuaModuleStore(Index, patchDir: Patch.Root,
            devOverride: string.IsNullOrEmpty(Config.DevScripts) ? null : ToolConfig.Resolve(Config.DevScripts, BaseDir));
        Main = new MainSetting(Assets);
        ArtContext = new CompositeArtContext(Assets, Main.ModeTable);

        // Client switch state from the real config.lua (never bytecode).
        var flags = ClientSwitches;
        // Without config.lua, the version and switches keep the values they held before.
        var cfg = Store.ConfigLuaText();
        if (cfg != null) { ClientVersion = Lua.ClientVersion(cfg); flags = ClientTunables.HudSwitches.Read(cfg); }
        ClientSwitches = flags;
        // The preview falls back to the widget default when the client states no version; the
        // preview job resets on every reconfigure.
        PreviewVersion = string.IsNullOrEmpty(ClientVersion) ? Widget.DefaultClientVersion : ClientVersion;
        PreviewSwitches = flags;
        PreviewJob = 0;

        // A new cache over the new catalog, so no images from a previous client stay cached.
        Images = new AssetImageCache(Assets);
    }

    /// <summary>Every scene the client ships: .lua and .luac side by side, panels marked.</summary>
    public List<SceneRef> Scenes()
    {
        // Names are compared without extension or case, so a scene shipped as both .lua and .luac
        // is listed once, as whichever entry the enumeration yields first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outList = new List<SceneRef>();
        foreach (var (name, _) in Catalog.EnumerateScenes(ClientPaths.Entries(Paths.LuaModulesDat), Paths.Scenes, Paths.ScenesDat, new[] { ".lua", ".luac" }))
        {
            if (!seen.Add(Path.GetFileNameWithoutExtension(name))) continue;
            // An unreadable module uses its module name as title; IsPanel receives the text even
            // when it is null.
            var text = Store.ReadText(name);
            outList.Add(new SceneRef(text == null ? name : Catalog.Title(text), name, Catalog.IsPanel(text)));
        }
        return outList;
    }

    /// <summary>A scene reference from request text alone (translation or friendly name).</summary>
    public SceneRef? ResolveNav(string nav)
    {
        // Null when the request text names no known scene.
        var name = Catalog.ResolveNav(nav);
        if (name == null) return null;
        var text = Store.ReadText(name);
        return new SceneRef(text == null ? name : Catalog.Title(text), name, Catalog.IsPanel(text));
    }

    public HudFlags MakeFlags() => new(ClientSwitches, PreviewVersion, PreviewSwitches, PreviewJob);

    /// <summary>The HUD as the game renders it: the widget runs for real over art and layout.</summary>
    public RenderScene LoadHud(ScreenMetrics m) => Widget.Render(m, MakeFlags(), this, HudModule);

    /// <summary>
    /// Any scene by name. Panels running this way contribute their chips, art, and text
    /// but not reparenting.
    /// </summary>
    public RenderScene LoadScene(SceneRef r, ScreenMetrics m) =>
        Widget.Render(m, MakeFlags(), this, r.Module, isPanelOverride: r.IsPanel, isMainOverride: false);

    /// <summary>Writes the preview version into config.lua and verifies it.</summary>
    public SaveResult WriteVersion(string version)
    {
        var cfg = Store.ConfigLuaText();
        // A missing config.lua gives a failed result here, while WriteSwitches returns null in
        // that case.
        if (cfg == null) return SaveResult.Fail("no config.lua");
        var updated = Lua.SetClientVersion(cfg, version);
        // The callback decodes the committed bytes and returns null when the version reads back,
        // or a reason string otherwise.
        var res = Patch.Save(Paths.ConfigLua, Encoding.UTF8.GetBytes(updated), verify: s =>
        {
            if (Lua.ClientVersion(Encoding.UTF8.GetString(s)) != version) return "read-back version mismatch";
            return null;
        });
        // State changes only after a successful save, so a failed write leaves the old version in
        // place.
        if (res.Ok) { ClientVersion = version; PreviewVersion = version; }
        return res;
    }

    public (SaveResult, int)? WriteSwitches(ClientTunables.HudSwitches target)
    {
        var cfg = Store.ConfigLuaText();
        if (cfg == null) return null;
        var (updated, changed) = ClientTunables.WriteSwitches(target, cfg);
        // Verification reads the bytes being committed (same object), so the check can never drift.
        var res = Patch.Save(Paths.ConfigLua, Encoding.UTF8.GetBytes(updated), verify: s =>
        {
            var back = ClientTunables.HudSwitches.Read(Encoding.UTF8.GetString(s));
            // Null accepts the save; otherwise the message names the read-back and wanted values.
            return back == target
                ? (back.F3 != target.F3 ? $"F3 reads back {back.F3}, wanted {target.F3}" : null)
                : $"{back} reads back, wanted {target}";
        });
        // Only a successful save updates both the client and preview switches.
        if (res.Ok) { ClientSwitches = target; PreviewSwitches = target; }
        return (res, changed);
    }

    /// <summary>Lifts a replaceable file out of the packs into client/Patch/, then stores the pick there.</summary>
    public PackReplaceResult ReplaceAsset(string enginePath, string filePath) =>
        Patch.Replace(enginePath, filePath,
            n => ClientPaths.Entries(Paths.InterfaceDat).Where(e => e.Name == n).Select(e => e.Data).FirstOrDefault() is { } b ? b : null);

    public void Dispose()
    {
        Index?.Dispose();
    }
}
