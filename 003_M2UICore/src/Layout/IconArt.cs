namespace M2UI.Core.Layout;

/// <summary>
/// Artwork of a button: background, icon sprite, selection image and text image.
/// </summary>
public sealed record IconArt (string? Bg, string? Sprite, string? Select, string? Text)
{
    /// <summary>At least one part is set.</summary>
    public bool HasAny => Bg is not null || Sprite is not null || Select is not null || Text is not null;
}
