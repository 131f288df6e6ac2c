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
    /// <summary>無守衛，或為簡單的 const == value 比較 → 視為 Default</summary>
    Active,
    /// <summary>條件恒假（如 `x == nil`）→ 整段 append 不會跑</summary>
    Suppressed,
    /// <summary>包含 ios_is10_plus() / is_voice / has_* 等執行期 API 條件</summary>
    ApiCondition,
    /// <summary>使用遊戲 Lua 端會 assert 的比較（~= / &lt;= / &gt;=）</summary>
    AssertViolating,
    /// <summary>以 and / or / not 組合的複合條件</summary>
    ActiveWeak,
    /// <summary>無法判定 — UI 顯示以備人工確認</summary>
    Unparsed,
    /// <summary>Title-case layout: <c>not ...</c> or <c>a.b ==/~= n</c>, with the branch it enables.</summary>
    Simple,
    /// <summary>Title-case layout: a condition or loop that cannot be judged.</summary>
    Opaque,
    /// <summary>Title-case layout: inside a loop with no condition of its own.</summary>
    Unconditional,
}
