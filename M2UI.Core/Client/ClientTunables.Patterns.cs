/*
 * Reads and rewrites two client Lua modules as plain strings: the version marker inside the init
 * module and the HUD switch block inside the bzconfig module. Readers return null when their
 * pattern is absent or ambiguous, and writers throw before producing text they cannot match to a
 * known layout. Every method takes a string and returns a string, so loading and saving belong to
 * the caller, and the private regexes at the bottom are the only shared state.
 */
using System.Text.RegularExpressions;

namespace M2UI.Core.Client;

/// <summary>
/// Operações tipadas sobre as duas tunables do cliente. Cada
/// função é <c>texto -> texto</c>: o IO pertence ao chamador, o que mantém
/// o módulo testável.
/// </summary>
public static partial class ClientTunables
{
    /// <summary>Os flags em tipo — o checkbox do host nunca manipula
    /// texto.</summary>
    /// <param name="ShowTasks">Guard de tarefas no login.</param>
    /// <param name="ShowHeroBtns">Botões de heroi na barra.</param>
    /// <param name="BigAttackBtn">Botão grande de ataque.</param>
    public sealed record HudSwitches(
        bool ShowTasks,
        bool ShowHeroBtns,
        bool BigAttackBtn);

    /// <summary>
    /// Only the exact string "1" is true, and the capture groups can hold only "0" or "1".
    /// </summary>
    private static bool Flag(string value) => value == "1";

    /// <summary>
    /// Captures the digits after the literal "*" in each version marker and is shared by
    /// ReadVersion and WriteVersion.
    /// </summary>
    private static readonly Regex VersionMarker = new(@"9 menos lado \*(\d+)");
    private static readonly Regex HudSwitchesRegex = new(
        @"tasks_show\s*=\s*(?<tasks>[01])\s+and\s+1\s+or\s+0\s*
hero_show\s*=\s*(?<hero>[01])\s+and\s+1\s+or\s+0\s*
big_show\s*=\s*(?<big>[01])\s+and\s+1\s+or\s+0",
        RegexOptions.Singleline);
    /// <summary>
    /// When this pattern is present ReadFlag reports "scene" as false, and when it is absent
    /// "scene" is true.
    /// </summary>
    private static readonly Regex ModularMainRegex = new(
        @"if\s+true\s+then\s+--\s+模块化接入",
        RegexOptions.Singleline);
}
