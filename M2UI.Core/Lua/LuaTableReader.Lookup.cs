/*
 * Finds Lua table literals in source text by name and hands them to the value parser.
 * ReadLocalTable takes the first assignment to a name, and ReadAppends takes every NAME[#NAME+1] =
 * {...} in order. StripComments is a separate pass that removes comments while copying string
 * literals untouched.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>以 <see cref="LuaValue"/> 形式讀取結構化 table(`local NAME = {...}` 整表 / `X[#X+1] = {...}` 附則)。</summary>
public sealed partial class LuaTableReader
{
    /// <summary>讀取 `local name = {...}` 為 <see cref="LuaValue"/>(softmenu_data 風格)。</summary>
    /// <remarks>Reads the local const Lua string <c>const string Name = """ ... """;</c> of C# source too.</remarks>
    public static LuaValue ReadLocalTable(string source, string name)
    {
        // The lazy body match stops at the first closing triple quote that is followed by a
        // semicolon. Only the first value in the body is parsed; any text after it is ignored.
        var m = Regex.Match(source,
            $@"const\s+string\s+{Regex.Escape(name)}\s*=\s*""""""\s*(?<body>[\s\S]*?)""""""\s*;",
            RegexOptions.Compiled);
        if (m.Success) return ValueParser.ParseInit(m.Groups["body"].Value, 0).Value;
        var mi = Regex.Match(source,
            @"(?<!\w)" + Regex.Escape(name) + @"\s*=(?!=)\s*",
            RegexOptions.CultureInvariant);
        // A missing name, or no brace after it, gives Nil rather than an exception.
        if (!mi.Success) return LuaValue.Nil;
        int open = source.IndexOf('{', mi.Index);
        if (open < 0) return LuaValue.Nil;
        var v = ValueParser.ParseInit(source, open).Value;
        // If parsing at the first brace yields an expression rather than a table, and the next
        // non-blank character is another brace, parsing restarts at that inner brace.
        if (v.Kind == LuaKind.Expr)
        {
            int j = open + 1;
            while (j < source.Length && char.IsWhiteSpace(source[j])) j++;
            if (j < source.Length && source[j] == '{') v = ValueParser.ParseInit(source, j).Value;
        }
        return v;
    }

    /// <summary>讀取 `X[#X+1] = {...}` 附則區塊為 <see cref="LuaValue"/> 陣列(softmenu_data 風格)。</summary>
    public static List<LuaValue> ReadAppends(string source, string name)
    {
        var result = new List<LuaValue>();
        int pos = 0;
        // The name must appear on both sides, so T[#T+1] matches while T[#U+1] does not.
        var re = new Regex(Regex.Escape(name) + @"\s*\[\s*#\s*" + Regex.Escape(name)
            + @"\s*\+\s*1\s*\]\s*=\s*", RegexOptions.CultureInvariant);
        while (true)
        {
            var mi = re.Match(source, pos);
            if (!mi.Success) break;
            int open = source.IndexOf('{', mi.Index);
            if (open < 0) break;
            var (val, end) = ValueParser.ParseInit(source, open);
            if (val.Kind == LuaKind.Expr)
            {
                int j = open + 1;
                while (j < source.Length && char.IsWhiteSpace(source[j])) j++;
                if (j < source.Length && source[j] == '{') (val, end) = ValueParser.ParseInit(source, j);
            }
            // Non-table results are skipped, and the search resumes at the end position the parser
            // returned.
            if (val.Kind == LuaKind.Table) result.Add(val);
            pos = end;
        }
        return result;
    }

    /// <summary>Reads one value at <c>pos</c> with this reader and returns it with the index just past it.</summary>
    static class ValueParser
    {
        public static (LuaValue Value, int End) ParseInit(string src, int pos)
        {
            var r = new LuaTableReader(src, pos);
            return (r.ReadValue(), r._i);
        }
    }
}
