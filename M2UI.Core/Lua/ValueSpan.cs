/*
 * Records where a field's value text sits in the source, as a start offset, a length and the
 * verbatim text, so an editor can replace exactly that range. RawEntry groups the fields of one
 * table entry, and RawField exposes each field's value as a ValueSpan.
 */
namespace M2UI.Core.Lua;

/// <summary>
/// A source-level value span whose Raw is a verbatim copy of the field text the
/// writer matched; ReplaceEntry(Raw, v.ToLua()) is true single-field surgery.
/// </summary>
public sealed record ValueSpan(int Start, int Length, string Raw)
{
    /// <summary>
    /// End is exclusive: a span at 10 with length 3 covers offsets 10 to 12 and ends at 13.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// One `key = value` field inside a Lua entry table, with the exact source span of its
/// value expression (span-preserving; a simple single-value replacement is byte-exact).
/// </summary>
public sealed partial class RawField
{
    /// <summary>
    /// A new span is built on each access from the stored start, length and text.
    /// </summary>
    public ValueSpan Span => new(ValStart, ValLen, ValRaw);
}

/// <summary>
/// One top-level `{ ... }` entry inside a `datas` block, with its field list.
/// </summary>
public sealed partial class RawEntry
{
}
