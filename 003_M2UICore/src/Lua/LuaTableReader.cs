/*
 * Pulls Lua table text out of C# source files without interpreting the surrounding C#.
 * ReadLocalTable finds a named const raw string literal and parses its body, and ReadAppends
 * collects every assignment to a named table in source order. LuaValue does the value parsing
 * itself. StripComments and CloseBrace are quote-aware scanners: they skip string contents, so
 * braces and dashes inside strings are not treated as structure.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>
/// Source-level, span-preserving reader for M2Studio_decompiled.cs — it never touches the
/// C# expression-tree AST. Strategy mirrors hero-v2 writeCurrentSourceReplacementSync:
/// capture the exact byte span + raw text of each field, recompile simple single-value
/// overrides by replacing only the value span, log complex changes for human review.
/// </summary>
public sealed partial class LuaTableReader
{
    /// <summary>
    /// Returns the index of the '}' that matches the '{' at open, or -1 if the text ends first.
    /// Quotes are tracked, so braces inside strings and escaped quotes are not counted.
    /// </summary>
    static int CloseBrace(string src, int open)
    {
        int depth = 0; bool inStr = false; char q = default;
        for (int i = open; i < src.Length; i++)
        {
            char c = src[i];
            if (inStr)
            {
                if (c == '\\') { i++; continue; }
                if (c == q) inStr = false;
                continue;
            }
            if (c is '"' or '\'') { inStr = true; q = c; continue; }
            if (c == '{') depth++;
            else if (c == '}') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }
}
