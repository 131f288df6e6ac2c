namespace M2UI.App.Rendering;

/// <summary>
/// 引擎呈现选项：字典渲染（素材编辑）带 UI 辅助线（安全区/MODAL 中线/版式描述盒/引导虚线），
/// 试穿器只画背景+所选部件（开关为 false）。语义对齐方案 §8.5。
/// </summary>
public sealed class RenderOptions
{
    /// <summary>
    /// Passed as the pixels-per-dip value to every FormattedText; 1.0 fits a 96 DPI target such as
    /// the PNG export.
    /// </summary>
    public double PixelsPerDip { get; init; } = 1.0;
    public bool ShowGuides { get; init; } = true;
    public bool ShowBtnGrid { get; init; } = false;
    public bool ShowLockedFaint { get; init; } = true;
}
