using System.Windows.Media;

namespace M2UI.App.Rendering;

/// <summary>
/// Canvas 的可切换显示项。
/// <para>
/// 注意：组件的 x/y/anchor/pivot 是用户编辑数据，任何开关都不能改它们；关闭基线/参考轮廓后这些值必须字节不变。
/// </para>
/// </summary>
public sealed partial class RenderOptions
{
    /// <summary>画布像素 / DIP。真实客户端走高 DPI 时可提高，让预览逼近真机清晰度。</summary>
    public double PixelsPerDip { get; init; } = 1;
    /// <summary>画基线 / 参考轮廓（点击命中面积）/ 右键菜单 anchor 小圈。关掉后验收图应接近真实 UI。</summary>
    public bool ShowGuides { get; init; } = true;
    /// <summary>画按钮 / 目标控件的虚线参考轮廓；关掉后它们对最终客户端视觉无影响。</summary>
    public bool ShowBtnGrid { get; init; } = true;
    /// <summary>画被字典过滤掉的占位（当前职业/性别/图层开关下本来就不渲染的家族）。预览会浮出被隐藏的孤儿组件。</summary>
    public bool ShowLockedFaint { get; init; } = false;
}
