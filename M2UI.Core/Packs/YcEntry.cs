/*
 * One row of the pack's table of contents: the entry's lookup name, where its payload lies in the
 * file and how many bytes it has, plus a source rectangle and a storage code.
 */
namespace M2UI.Core.Packs;

/// <summary>One TOC row of a Yc.pack.</summary>
public sealed partial class YcEntry
{
}
