/*
 * Holds one node that PosSiteExtractor found in a scene file: the offset where the node is built,
 * plus the values and source ranges taken from its chained calls. SceneSceneBuilder turns each
 * site into a RenderItem, and the Start/Len pairs let an edit rewrite only the width, height,
 * position or scale text in place.
 */
namespace M2UI.Core.Scene;

/// <summary>
/// 场景文件里的一个节点:构造处的位置,以及 PosSiteExtractor 从链式调用里抠出的字段与源码区间。
/// </summary>
public sealed class SceneSite
{
    public int Index { get; init; }
    /// <summary>
    /// Character offset that JobGuards.JobAt and LuaFunctions.NameAt use to place the node in a job
    /// branch and a function.
    /// </summary>
    public int Position { get; init; }
    public int Line { get; init; }

    public bool IsLabel { get; set; }
    public string? LabelText { get; set; }
    public double FontSize { get; set; }
    public bool IsButton { get; set; }
    public string? BtnLabel { get; set; }
    public int UiTexA { get; set; } = -1;
    public int UiTexB { get; set; } = -1;
    public string? BgPath { get; set; }
    public string? SpritePath { get; set; }
    public bool IsScale9 { get; set; }

    /// <summary>
    /// A WVal or HVal of 0 means no size was found; the builder sets a box size and span only when
    /// the value is above 0.
    /// </summary>
    public double WVal { get; set; }
    public int WStart { get; set; }
    public int WLen { get; set; }
    public double HVal { get; set; }
    public int HStart { get; set; }
    public int HLen { get; set; }

    public bool HasAnchor { get; set; }
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }

    /// <summary>
    /// HasPos alone is not enough: the builder also needs both XRaw and YRaw, otherwise it marks
    /// the node unpositioned.
    /// </summary>
    public bool HasPos { get; set; }
    public int XStart { get; set; }
    public int XLen { get; set; }
    public string? XRaw { get; set; }
    public int YStart { get; set; }
    public int YLen { get; set; }
    public string? YRaw { get; set; }

    /// <summary>
    /// Defaults to 1 for nodes without a scale call; ScaleLen 0 then means no span to edit.
    /// </summary>
    public double Scale { get; set; } = 1;
    public int ScaleStart { get; set; }
    public int ScaleLen { get; set; }

    /// <summary>
    /// On a panel, the first node with AddTarget "self" and a BgPath becomes the scene background.
    /// </summary>
    public string? AddTarget { get; set; }
    public string? SetName { get; set; }
}
