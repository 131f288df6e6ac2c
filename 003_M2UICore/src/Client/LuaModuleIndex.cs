/*
 * Keeps a name-keyed inventory of the Lua modules found in the client's packs, recording for each
 * the winning pack, every pack holding it and an optional mirror file. Lookups go through All,
 * which throws until the inventory has been populated.
 */
namespace M2UI.Core.Client;

/// <summary>
/// Um módulo dentro do conjunto de packs carregado pelo cliente.
/// <see cref="MirrorPath"/> só tem valor quando há um <c>&lt;Name&gt;.txt</c>
/// no mirror.
/// </summary>
public sealed record LuaModuleInfo(
    string Name,
    string WinningPack,
    IReadOnlyList<string> Packs,
    // null quando o módulo vive só no pack
    string? MirrorPath)
{
    public bool HasMirror => MirrorPath is not null;
}

/// <summary>
/// Índice dos módulos <c>.lua</c> dos packs, por nome normalizado: compilado e
/// fonte resolvem igual.
/// </summary>
public sealed partial class LuaModuleIndex
{
    /// <summary>
    /// Null means not yet discovered or invalidated, and All throws InvalidOperationException while
    /// it is null.
    /// </summary>
    private IReadOnlyDictionary<string, LuaModuleInfo>? _all;

    /// <summary>Inventário por nome normalizado.</summary>
    public IReadOnlyDictionary<string, LuaModuleInfo> All
        => _all ?? throw new InvalidOperationException("modules not discovered");

    /// <summary>Invalida o índice para que o próximo acesso redescubra os módulos.</summary>
    public void Invalidate()
    {
        // After this, All and Resolve throw until _all is assigned again.
        _all = null;
    }

    /// <summary>Resolve um nome (com ou sem sufixo) para o registro, se o módulo existe.</summary>
    public LuaModuleInfo? Resolve(string moduleName)
        => All.GetValueOrDefault(Canonical(moduleName));

}
