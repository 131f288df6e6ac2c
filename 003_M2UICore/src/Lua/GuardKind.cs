/*
 * Classifies the guard that enables a UI button, from unconditional through three named guards to
 * dynamic or unresolved values, with None as the default value.
 */
namespace M2UI.Core.Lua;

/// <summary>
/// Guard que habilita um botão da UI.
/// </summary>
public enum GuardKind
{
    /// <summary>Truthy literal: o botão aparece incondicionalmente.</summary>
    None,

    Tasks,
    Hero,
    BigAttack,

    /// <summary>Valor não-literal do Lua.</summary>
    Dynamic,

    /// <summary>Variável local não resolvida no mesmo corpo.</summary>
    Unknown,
}
