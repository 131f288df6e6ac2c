namespace M2UI.Core.Packs;

/// <summary>
/// In-place single-entity replacement writer for Yc.pack.
/// </summary>
public static partial class YcPackWriter
{
}
