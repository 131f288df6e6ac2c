/*
 * Describes one control entry: its identifying properties plus the raw entry it was read from. The
 * x and y value spans are looked up by field name on that entry each time they are read. Nothing
 * is cached, so a change to the entry's field list shows up in the next lookup.
 */
using M2UI.Core.Layout;

namespace M2UI.Core.Lua;

/// <summary>
/// A Lua <c>datas</c> entry: control identity + source span.
/// Every <see cref="RawField"/> carries the exact value
/// span and raw source text; edit pipelines recompile only the target span
/// (single-field surgery), never the whole entry.
/// </summary>
public sealed partial class ControlDef
{
}
