using M2UI.Core.Packs;

namespace M2UI.Core.Client;

/// <summary>Path, image size, format and byte size of an asset.</summary>
public sealed record AssetInfo(string Path, int Width, int Height, ImageFormat Format, uint Size);
