namespace M2UI.Core.Render;

/// <summary>
/// 合成构件的一个子图层,坐标相对父项左下角(引擎 Y 向上),按锚点定位。
/// 有 Path 画贴图(W/H 为 0 时用像素尺寸×Scale);无 Path 时以 W×H 填 FillArgb 纯色。
/// </summary>
public sealed record ChildArt(string? Path, double X, double Y, double Ax, double Ay,
    double W, double H, double Scale, uint FillArgb = 0);
