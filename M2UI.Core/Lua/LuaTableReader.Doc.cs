/*
 * Pulls Lua table text out of C# source files without interpreting the surrounding C#.
 * ReadLocalTable finds a named const raw string literal and parses its body, and ReadAppends
 * collects every assignment to a named table in source order. The reader's ValueParser does the
 * value parsing. StripComments is a quote-aware scanner: it skips string contents, so dashes
 * inside strings are not treated as comments.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>
/// Source-level, span-preserving reader — it never touches the
/// C# expression-tree AST. Strategy:
/// capture the exact byte span + raw text of each field, recompile simple single-value
/// overrides by replacing only the value span, log complex changes for human review.
/// </summary>
public sealed partial class LuaTableReader
{
}
