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
public sealed class LuaTableReader
{
    /// <summary>Reads the local const Lua string <c>const string Name = """ ... """;</c>.</summary>
    public static LuaValue ReadLocalTable(string source, string name)
    {
        // The lazy body match stops at the first closing triple quote that is followed by a
        // semicolon. A missing constant throws instead of returning Nil.
        var m = Regex.Match(source,
            $@"const\s+string\s+{Regex.Escape(name)}\s*=\s*""""""\s*(?<body>[\s\S]*?)""""""\s*;",
            RegexOptions.Compiled);
        if (!m.Success) throw new InvalidOperationException($"Local table {name} not found");
        string body = m.Groups["body"].Value;
        int pos = 0;
        // Only the first value in the body is parsed; any text after it is ignored.
        var v = LuaValue.ParseValue(body, ref pos);
        return v;
    }

    /// <summary>Reads every statement matching <c>name[§...]["field"] = {...}</c> in source order,
    /// parsed as <see cref="LuaValue"/>(s) — the atlasJson appends.</summary>
    public static List<LuaValue> ReadAppends(string source, string name)
    {
        // Each match ends at the '=' of an assignment, so parsing starts right at the value.
        var stmtRe = new Regex($@"{Regex.Escape(name)}""(?:\s*\[[^\]]*\]\s*)*\s*=", RegexOptions.Compiled);
        var list = new List<LuaValue>();
        int pos = 0;
        while (true)
        {
            var m = stmtRe.Match(source, pos);
            if (!m.Success) break;
            int idx = m.Index + m.Length;
            list.Add(LuaValue.ParseValue(source, ref idx));
            // advance past the statement's table value (integer or {...}) so the nested
            // {...} isn't re-matched as the start of another statement
            char c = source[m.Index + m.Length];
            int close = c == '{' ? CloseBrace(source, m.Index + m.Length)
                      : -1; // integer: skip to EOL
            // When the brace is unbalanced, CloseBrace returns -1 and the scan falls back to the
            // next line. At the end of input, pos becomes the length and the next match fails,
            // which ends the loop.
            if (close >= 0) pos = close + 1;
            else
            {
                int eol = source.IndexOf('\n', m.Index + m.Length);
                pos = eol < 0 ? source.Length : eol + 1;
            }
        }
        return list;
    }

    public static string StripComments(string src)
    {
        var sb = new StringBuilder(src.Length);
        bool inStr = false; char q = default;
        // Quoted text, including escaped characters, is copied verbatim, so a "--" inside a string
        // survives.
        for (int i = 0; i < src.Length; i++)
        {
            char c = src[i];
            if (inStr)
            {
                sb.Append(c);
                if (c == '\\') { sb.Append(src[++i]); continue; }
                if (c == q) inStr = false;
                continue;
            }
            if (c is '"' or '\'') { inStr = true; q = c; sb.Append(c); continue; }
            // A "--" outside strings drops the rest of the line. Because the for loop then steps
            // past the newline, the newline is dropped too, so "a -- x\nb" becomes "a b".
            if (c == '-' && i + 1 < src.Length && src[i + 1] == '-')
            {
                int nl = src.IndexOf('\n', i);
                i = nl < 0 ? src.Length : nl;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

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
