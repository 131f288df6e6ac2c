/*
 * Sets Nav targets on the items of a built scene, keyed by its module name, so a preview can walk
 * login → area select → character select → main HUD; Flow lists those steps in order with their
 * labels.
 */
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 主流程 Nav:把仓库里本来就有的切换按钮连起来(登录 → 选区 → 选角色 → 主界面)。
///
/// 关闭类按钮(pic 含 close/Close,或写作「关闭」)走 back;其余按钮按场景各自的主流程动作标注。
/// </summary>
public static class GameFlow
{
    public const string LoginModule = "mir2.scenes.login.login";
    public const string SelectModule = "mir2.scenes.select.scene";

    /// <summary>
    /// 标注可点击项:
    /// - login:关闭按钮 → back,其余按钮 → 选区
    /// - select:关闭按钮 → 选区,「进入」/「开始」/图集测试按钮 → 主界面
    /// - 其它 panel 模块:关闭按钮 → back
    /// </summary>
    public static void Annotate(RenderScene scene)
    {
        // Every item is checked, not only buttons; close detection does not depend on IsButton.
        foreach (var it in scene.Items)
        {
            // An item counts as a close control when its image path contains "close" in any case
            // or its name contains the close label.
            var close = (it.Bg?.Contains("close", StringComparison.OrdinalIgnoreCase) ?? false)
                        || it.Name.Contains("关闭", StringComparison.Ordinal);
            switch (scene.ModuleName)
            {
            // On login, close goes back and every other button goes to area select.
            case LoginModule:
                if (close) it.Nav = "back";
                else if (it.IsButton) it.Nav = "flow:areas";      // 其余按钮进入选区
                break;
            // On character select, close returns to area select rather than back.
            case SelectModule:
                if (close)
                    it.Nav = "flow:areas";      // 回选区
                else if (it.IsButton && (it.Name.Contains("进入", StringComparison.Ordinal) || it.Name.Contains("开始", StringComparison.Ordinal)
                                        || it.Name.Contains("图集1-62", StringComparison.Ordinal)))        // 图集测试按钮也是进入测试
                    it.Nav = "flow:hud";
                // Buttons on select without one of the three name markers are left with no Nav.
                break;
            default:
                // 面板子界面:关闭按钮一律走 back。
                if (scene.ModuleName.Contains(".panel.", StringComparison.Ordinal) && close) it.Nav = "back";
                break;
            }
        }
    }

    /// <summary>主流程串联的各步。</summary>
    public static readonly (string Nav, string Label)[] Flow =
    [
        ("flow:login", "登录"),
        ("flow:areas", "选区"),
        ("flow:select", "选角色"),
        ("flow:hud", "主界面"),
    ];
}
