/*
 * Lists the image formats recognized in packs, and Unknown is the default value, so an unset field
 * reads as Unknown.
 */
namespace M2UI.Core.Packs;

/// <summary>Formatos de imagem reconhecidos nos packs.</summary>
public enum ImageFormat
{
    Unknown,
    Png,
    WebP,
    Jpeg,
    Gif,
    Bmp,
    TgaV2,
}
