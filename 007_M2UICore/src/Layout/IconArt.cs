namespace M2UI.Core.Layout;

/// <summary>
/// 图标美术路径(由 IconResolver 推导)。纯路径,UI 无关。
/// </summary>
public sealed record IconArt(string? Bg, string? Sprite, string? Select, string? Text)
{
    /// <summary>Bg 与 Sprite 至少一条非空。</summary>
    public bool HasAny => Bg != null || Sprite != null;
}
