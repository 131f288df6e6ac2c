using System.Windows;

namespace M2UI.App.Views;

/// <summary>Canvas：复用 SceneRenderer 画布，并补交互（悬停 / 选中 / 拖动 / 滚轮缩放 / 打开窗体）。</summary>
public sealed partial class CanvasView : FrameworkElement
{
}
