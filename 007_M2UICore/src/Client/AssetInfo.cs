namespace M2UI.Core.Client;

using M2UI.Core.Packs;

/// <summary>一个资源的摘要:路径、尺寸、格式、包内存储大小。</summary>
public sealed record AssetInfo(string Path, int Width, int Height, ImageFormat Format, uint Size);
