/*
 * Finds a client's root and res folders from an explicit root, an explicit res folder, a path that
 * may be either, or an upward search, then maps pack file names to paths on disk. The constructor
 * is private, so every instance comes from At, FromRes or Discover; ResolveFlexible delegates to
 * the first two. The only mutable state is the override map. ApplyPackOverrides replaces it, and
 * PackPath, PackFile and HasPack read it, while MirrorDir and BackupDir stay under Res.
 */
namespace M2UI.Core.Client;

using M2UI.Core.Packs;

/// <summary>从客户端 res 目录定位各个关键文件。</summary>
public sealed class ClientPaths
{
    /// <summary>客户端根目录名。标准布局:客户端/res/*.zip。</summary>
    public const string ClientDirName = "客户端";

    /// <summary>客户端根,比如 ...\客户端。</summary>
    public string Root { get; }

    /// <summary>res 目录:里面才是 rs.zip / mir2.zip。</summary>
    public string Res { get; }

    /// <summary>资源资产包(rs.zip)的实际路径。</summary>
    public string PackFile => PackPath("rs.zip");

    /// <summary>回滚备份目录(res/_backup)。</summary>
    public string BackupDir => Path.Combine(Res, "_backup");

    /// <summary>包文件名 → 实际路径的运行时覆盖。</summary>
    public IReadOnlyDictionary<string, string> PackOverrides => _packOverrides;
    /// <summary>
    /// Case-insensitive keys, so an override stored as "RS.ZIP" is found by PackPath("rs.zip").
    /// </summary>
    private readonly Dictionary<string, string> _packOverrides = new(StringComparer.OrdinalIgnoreCase);

    private ClientPaths(string root, string res)
    {
        Root = root;
        Res  = res;
    }

    /// <summary>从客户端根目录(下面有 res)定位。</summary>
    public static ClientPaths At(string clientRoot)
    {
        // Made absolute so Root and Res do not depend on the current working directory.
        var full = Path.GetFullPath(clientRoot);
        var res  = Path.Combine(full, "res");
        if (!Directory.Exists(res))
            throw new DirectoryNotFoundException($"找不到 res 目录: {res}");
        return new ClientPaths(full, res);
    }

    /// <summary>直接给 res 目录定位(里面有 rs.zip/mir2.zip)。</summary>
    public static ClientPaths FromRes(string resDir)
    {
        var res = Path.GetFullPath(resDir);
        if (!Directory.Exists(res)) throw new DirectoryNotFoundException($"资源目录不存在: {res}");
        // 拿 rs.zip 或者 mir2.zip 任意一个当存在性检查即可
        if (!File.Exists(Path.Combine(res, "rs.zip")) && !File.Exists(Path.Combine(res, "mir2.zip")))
            throw new DirectoryNotFoundException($"目录里没有 rs.zip / mir2.zip,看起来不是客户端 res 目录: {res}");
        // GetDirectoryName returns null when res is a drive root; root then falls back to res
        // itself.
        var root = Path.GetDirectoryName(res) ?? res;   // res 的父目录当客户端根
        return new ClientPaths(root, res);
    }

    /// <summary>
    /// 给一个路径,自动判断它是「客户端根」还是「res 目录」:下面有 <c>res</c> → 客户端根;否则当作 res 目录本身。
    /// </summary>
    public static ClientPaths ResolveFlexible(string path)
    {
        var p = Path.GetFullPath(path);
        // A path with a res subfolder is taken as a client root even if it also holds rs.zip, and
        // At checks only that res exists, not its contents.
        if (Directory.Exists(Path.Combine(p, "res"))) return At(p);          // 就是客户端根
        return FromRes(p);                                                    // 就是 res 本身(FromRes 自己会校验 rs.zip/mir2.zip 存在)
    }

    /// <summary>从当前进程目录一路往上找(最多 8 层)。</summary>
    public static ClientPaths? Discover(string? startDir = null)
    {
        var dir = new DirectoryInfo(startDir ?? AppContext.BaseDirectory);
        // Checks the start directory and up to seven parents, eight in all, and stops early when
        // Parent is null at the filesystem root.
        for (var i = 0; dir != null && i < 8; i++, dir = dir.Parent)
        {
            // 先看:当前目录下有 res 且 res 里有 rs.zip
            var resDir = Path.Combine(dir.FullName, "res");
            // This check requires rs.zip specifically, while FromRes also accepts a folder with
            // only mir2.zip.
            if (Directory.Exists(resDir) && File.Exists(Path.Combine(resDir, "rs.zip")))
                return new ClientPaths(dir.FullName, resDir);
            // 然后看:当前目录下有「客户端/res」
            var client = Path.Combine(dir.FullName, ClientDirName);
            // The nearest directory that matches wins. At then rebuilds the paths from the client
            // folder.
            if (Directory.Exists(Path.Combine(client, "res")))
                return At(client);
        }
        return null;
    }

    /// <summary>
    /// 设置「包文件名 → 实际路径」的覆盖。先清空,只收录实际存在的文件。
    /// </summary>
    public void ApplyPackOverrides(IReadOnlyDictionary<string, string> overrides)
    {
        // Clearing happens before the null check, so passing null removes every existing override.
        _packOverrides.Clear();
        if (overrides == null) return;
        // Files missing at call time are dropped silently, and kept paths are not re-checked
        // later.
        foreach (var (pack, path) in overrides)
            if (File.Exists(path)) _packOverrides[pack] = path;
    }

    /// <summary>包文件(如 <c>rs.zip</c>)的实际路径:有覆盖就用覆盖,否则落到 res 里的同名文件。读包用这个,别自己拼 <c>Path.Combine(Res,...)</c>。</summary>
    public string PackPath(string packFileName)
        => _packOverrides.TryGetValue(packFileName, out var v) ? v : Path.Combine(Res, packFileName);

    /// <summary>某个包的明文镜像目录(res 下去掉 <c>.zip</c> 的同名目录)。</summary>
    public string MirrorDir(string packFileName)
        => Path.Combine(Res, packFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? packFileName[..^4] : packFileName);

    /// <summary>某个包(按覆盖后的实际路径)在不在。</summary>
    public bool HasPack(string packFileName) => File.Exists(PackPath(packFileName));

    public override string ToString() => Res;

    /// <summary>读取包的优先顺序,靠前者优先。</summary>
    public static readonly string[] PackOrder = { "hookcore.zip", "hookcore64.zip", "core.zip", "core64.zip", "bzconfig.zip", "bzconfig64.zip", "mir2.zip" };
}
