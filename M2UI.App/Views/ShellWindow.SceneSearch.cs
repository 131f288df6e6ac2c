/*
 * Picks a scene in the scene combo box by the first entry whose title contains a given text.
 * SelectByKey does this without reporting a result, while SelectSceneByTitle returns whether any
 * entry matched.
 */
using System.Windows;
using M2UI.App.Services;

namespace M2UI.App.Views;

/// <summary>
/// 最小壳：顶栏 / 场景列表 / Canvas / 右侧栏。
/// 画布是真实窗体绘制（SceneRenderer），打开/求值/渲染全离线。
/// </summary>
public partial class ShellWindow : Window
{
    public void SelectByKey(string key)
    {
        for (var i = 0; i < SceneCombo.Items.Count; i++)
            if (((SceneRef)SceneCombo.Items[i]!).ToString()!.Contains(key)) { SceneCombo.SelectedIndex = i; return; }
    }

    /// <summary>打开「标题里含该文本」的场景（切地图等不经快捷键的入口）。</summary>
    public bool SelectSceneByTitle(string titlePart)
    {
        for (var i = 0; i < SceneCombo.Items.Count; i++)
            if (((SceneRef)SceneCombo.Items[i]!).ToString()!.Contains(titlePart, StringComparison.Ordinal))
            { SceneCombo.SelectedIndex = i; return true; }
        return false;
    }
}
