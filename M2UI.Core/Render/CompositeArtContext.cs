namespace M2UI.Core.Render;

/// <summary>
/// 合成构件取数的上下文:按引擎路径查贴图尺寸(缺图为 null),并附带 bzUIConfig 明文(缺失为 null)。
/// </summary>
public sealed class CompositeArtContext
{
    public required Func<string, (double Width, double Height)?> TexSize { get; init; }
    public string? BzUIConfigText { get; init; }
}
