namespace M2UI.Core.Packs;

/// <summary>
/// In-place single-entity replacement writer for Yc.pack. DEPLOY ONLY: never import
/// content back into the editor's graph.json.
/// </summary>
public static partial class YcPackWriter
{
}
