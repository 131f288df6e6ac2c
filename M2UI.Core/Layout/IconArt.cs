namespace M2UI.Core.Layout;

/// <summary>
/// Artwork of a button: background, icon sprite, selection image and text image.
/// 图标美术路径(由 IconResolver 推导)。纯路径,UI 无关。
/// </summary>
/// 按鍵樣式來自 engine 預設配置
public sealed record IconArt (string? Bg, string? Sprite, string? Select, string? Text)
{
    /// <summary>
    /// At least one part is set. False for the all-null art that Resolve returns for unknown types.
    /// </summary>
    public bool HasAny => Bg is not null || Sprite is not null || Select is not null || Text is not null;
}
