namespace M2UI.Core.Client;

/// <summary>一个 Lua 板块(mir2.* 模块)的位置摘要。原名字面量 —— 中文名解析用 StringComparison.Ordinal,别 ToLower 匹配。</summary>
public sealed record LuaModuleInfo(
    string Name,
    string WinningPack,
    IReadOnlyList<string> Packs,
    string? MirrorPath)
{
    /// <summary>优先包是否有明文镜像文件。</summary>
    public bool HasMirror => MirrorPath is not null;
}
