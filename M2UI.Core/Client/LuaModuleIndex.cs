/*
 * Lazily builds a map from each entry name starting with "mir2." in the client's zip packs to the
 * packs that contain it and the plaintext mirror file of the winning pack. Build visits
 * ClientPaths.PackOrder in order and opens each pack through PackPath, so overrides apply. Each
 * module's pack list is therefore ordered by priority, and its first element wins. The result is
 * kept until Invalidate clears it, and the next access to All rebuilds it.
 */
namespace M2UI.Core.Client;

using System.IO.Compression;

/// <summary>
/// 客户端 Lua 板块的索引 —— 板块名 → (哪些包里有、优先包叫什么、明文镜像路径)。
/// <para>包优先顺序按 <see cref="ClientPaths.PackOrder"/>,靠前者赢。</para>
/// </summary>
public sealed partial class LuaModuleIndex
{
    private readonly ClientPaths _paths;
    /// <summary>
    /// Null means not built yet or invalidated. If Build throws, it stays null, so the next access
    /// retries.
    /// </summary>
    private Dictionary<string, LuaModuleInfo>? _index;

    public LuaModuleIndex(ClientPaths paths) => _paths = paths;

    /// <summary>全部板块(原名,大小写敏感 —— 中文名解析要 StringComparison.Ordinal)。</summary>
    public IReadOnlyDictionary<string, LuaModuleInfo> All => _index ??= Build();

    /// <summary>强制重扫。</summary>
    public void Invalidate() => _index = null;

    /// <summary>按板块名取(原名字面量,大小写须对,中文名更要对)。</summary>
    public LuaModuleInfo? Resolve(string moduleName)
        => All.TryGetValue(moduleName, out var info) ? info : null;

    private Dictionary<string, LuaModuleInfo> Build()
    {
        var packsByModule = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // 每个板块在各包镜像目录里的明文文件(镜像目录存在且文件存在才记)。
        var mirrorsByModule = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var pack in ClientPaths.PackOrder)
        {
            // Absent packs are skipped, but a pack that exists and cannot be opened aborts the
            // whole build with an IOException.
            if (!_paths.HasPack(pack)) continue;
            List<string> names;
            try
            {
                using var zip = ZipFile.OpenRead(_paths.PackPath(pack));
                names = zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("mir2.", StringComparison.Ordinal)).ToList();
            }
            catch (Exception ex) { throw new IOException($"无法读取包 {pack}:{ex.Message}", ex); }
            var mirror = _paths.MirrorDir(pack);
            // Checked once per pack; without the mirror folder, the pack still counts for its
            // modules but contributes no mirror path.
            var mirrorOn = Directory.Exists(mirror);
            foreach (var n in names)
            {
                // A module found in core.zip and mir2.zip gets the list ["core.zip", "mir2.zip"],
                // and core.zip becomes its winner.
                if (!packsByModule.TryGetValue(n, out var ps)) packsByModule[n] = ps = new List<string>();
                ps.Add(pack);
                if (!mirrorOn) continue;
                var f = Path.Combine(mirror, n);
                if (!File.Exists(f)) continue;
                if (!mirrorsByModule.TryGetValue(n, out var byPack)) mirrorsByModule[n] = byPack = new Dictionary<string, string>(StringComparer.Ordinal);
                byPack[pack] = f;
            }
        }

        var dict = new Dictionary<string, LuaModuleInfo>(packsByModule.Count, StringComparer.Ordinal);
        foreach (var (name, packList) in packsByModule)
        {
            var winner = packList[0];   // PackOrder 靠前者赢
            mirrorsByModule.TryGetValue(name, out var byPack);
            // Only the winning pack's mirror counts: a mirror that exists just for a
            // lower-priority pack leaves MirrorPath null.
            var mirrorWin = byPack is not null && byPack.TryGetValue(winner, out var m) ? m : null;
            dict[name] = new LuaModuleInfo(name, winner, packList, mirrorWin);
        }
        return dict;
    }
}
