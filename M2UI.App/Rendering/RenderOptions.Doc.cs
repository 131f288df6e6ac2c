namespace M2UI.App.Rendering;

/// <summary>
/// 引擎呈现选项：字典渲染（素材编辑）带 UI 辅助线（安全区/MODAL 中线/版式描述盒/引导虚线），
/// 试穿器只画背景+所选部件（开关为 false）。
/// </summary>
public sealed partial class RenderOptions
{
}
