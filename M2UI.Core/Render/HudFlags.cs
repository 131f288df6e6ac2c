/*
 * Bundles the HUD version string with three switches, which the Of factory copies from
 * ClientTunables.HudSwitches.
 */
using M2UI.Core.Client;

namespace M2UI.Core.Render;

/// <summary>完整版 hudSwitches 开关 + Version。</summary>
public sealed record HudFlags(string Version, bool ShowTasks, bool ShowHeroBtns, bool BigAttackBtn)
{
    public static HudFlags Of(string version, ClientTunables.HudSwitches sw) =>
        new(version, sw.ShowTasks, sw.ShowHeroBtns, sw.BigAttackBtn);
}
