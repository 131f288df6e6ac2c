/*
 * Keeps a name-keyed inventory of the Lua modules found in the client's packs, recording for each
 * the winning pack, every pack holding it and an optional mirror file.
 */
namespace M2UI.Core.Client;

/// <summary>
/// Índice dos módulos <c>.lua</c> dos packs, por nome normalizado: compilado e
/// fonte resolvem igual.
/// </summary>
public sealed partial class LuaModuleIndex
{
}
