/*
 * Keeps a name-keyed inventory of the Lua modules found in the client's packs, recording for each
 * the winning pack, every pack holding it and an optional mirror file. Lookups go through All,
 * which throws until the inventory has been populated.
 */
namespace M2UI.Core.Client;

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
}
