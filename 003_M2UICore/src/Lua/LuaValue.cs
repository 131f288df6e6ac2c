/*
 * Parses Lua literal text into a tree of values and renders it back. Parsing is recursive descent
 * over a string and a shared position. ParseValue dispatches on the first character to tables,
 * quoted strings, booleans, numbers, or a bare expression kept as raw text. ParseTable decides
 * from its first entry whether the table holds named fields or positional items. Fields and items
 * keep source order and ToLua writes them in that order, so parsing and re-rendering keeps keys in
 * their source order. Key lookups are linear and case-sensitive.
 */
using System.Text;

namespace M2UI.Core.Lua;

/// <summary>
/// Dynamic Lua value: the editor mirror of the M2Studio_decompiled.cs `dataTemplate`
/// Lua table (924 atlasJson/label entries). Keys and array items are kept in
/// source order; the export in hero-v2 re-renders atlasJson via tableToString(),
/// so parse order must be deterministic.
/// </summary>
public sealed partial class LuaValue
{
    internal static LuaValue ParseValue(string src, ref int pos)
    {
        // Leading whitespace and line comments are skipped; the end of input yields the shared
        // Nil.
        Skip(src, ref pos);
        if (pos >= src.Length) return Nil;
        char ch = src[pos];
        if (ch == '{') return ParseTable(src, ref pos);
        if (ch == '"' || ch == '\'')
        {
            pos++;
            var sb = new StringBuilder();
            while (src[pos] != ch)
            {
                // A backslash keeps only the next character, so an escaped quote or backslash
                // lands as itself and a sequence such as \n becomes the plain letter n.
                if (src[pos] == '\\') { pos++; sb.Append(src[pos]); }
                else sb.Append(src[pos]);
                pos++;
            }
            pos++;
            return FromString(sb.ToString());
        }
        // Keywords are matched as prefixes, and these checks run before the bare-expression scan.
        if (src.AsSpan(pos).StartsWith("true")) { pos += 4; return FromBool(true); }
        if (src.AsSpan(pos).StartsWith("false")) { pos += 5; return FromBool(false); }
        // A leading digit, minus sign or dot is tried as a number first; anything that is not a
        // complete number falls through to the bare scan.
        if ((char.IsDigit(ch) || ch == '-' || ch == '.') && PeekNumberOrExpr(src, pos, out var n))
        {
            pos = n.End;
            return n.Kind == LuaKind.Expr ? FromExpr(n.Raw!) : FromNumber(n.Num);
        }
        // bare expression until , or closing } (or a key's '=')
        int start = pos, depth = 0;
        bool inStr = false;
        char q = default;
        // Nesting of braces and parentheses is tracked, so commas inside a call or a nested table
        // do not end the value, and an unmatched closing brace or parenthesis ends it at the
        // table's edge. A single '=' at depth 0 also ends it unless it is part of ==, <=, >= or
        // ~=. So "x >= 3" stays one expression, while "name = 1" stops before the '=' and
        // ParseTable reads name as a key.
        while (pos < src.Length)
        {
            char c = src[pos];
            if (inStr)
            {
                if (c == '\\') { pos += 2; continue; }
                if (c == q) inStr = false;
                pos++; continue;
            }
            if (c == '"' || c == '\'') { inStr = true; q = c; pos++; continue; }
            if (c == '{' || c == '(') depth++;
            else if (c == '}' || c == ')')
            {
                if (depth == 0) break;
                depth--;
            }
            else if ((c == ',') && depth == 0) break;
            else if (c == '=' && depth == 0 && pos > start && "=<>~".IndexOf(src[pos - 1]) < 0
                     && (pos + 1 >= src.Length || src[pos + 1] != '=')) break;
            pos++;
        }
        // Whitespace is trimmed, so a key handed back to ParseTable has no trailing spaces before
        // its '='.
        return FromExpr(Trim(src.AsSpan(start, pos - start)));
    }

    static readonly System.Text.RegularExpressions.Regex NumRe =
        new(@"-?\d+(?:\.\d+)?", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Accepts a number only when the match starts exactly at pos and is followed, after optional
    /// whitespace, by ',', ';', '}', ')' or the end of the text. For example, "12," is a number,
    /// but "12 + x" and "12 = ..." are left for the bare scan.
    /// </summary>
    static bool PeekNumberOrExpr(string src, int pos, out Numn n)
    {
        var m = NumRe.Match(src, pos);
        if (!m.Success || m.Index != pos)
        {
            n = new Numn(LuaKind.Expr, 0);
            return false;
        }
        pos = m.Index + m.Value.Length;
        int end = pos;
        while (end < src.Length && char.IsWhiteSpace(src[end]))
            end++;
        if (end < src.Length && src[end] is not (',' or ';' or '}' or ')'))
        {
            n = new Numn(LuaKind.Expr, 0);
            return false; // not a plain number: scanned as a bare expression
        }
        // The value is rounded to 10 decimal places. End points just past the digits, before any
        // whitespace.
        n = new Numn(LuaKind.Number, Math.Round(double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture), 10), End: pos);
        return true;
    }

    record struct Numn(LuaKind Kind, double Num, string? Raw = null, int End = 0)
    {
    }

    public static string? Trim(ReadOnlySpan<char> s)
    {
        int a = 0, b = s.Length;
        while (a < b && char.IsWhiteSpace(s[a])) a++;
        while (b > a && char.IsWhiteSpace(s[b - 1])) b--;
        return new string(s[a..b]);
    }

    /// <summary>
    /// Unlike StripComments, this skips past the comment's newline by moving pos beyond it.
    /// </summary>
    static void Skip(string src, ref int pos)
    {
        while (pos < src.Length)
        {
            char c = src[pos];
            if (char.IsWhiteSpace(c)) { pos++; continue; }
            if (c == '-' && pos + 1 < src.Length && src[pos + 1] == '-')
            {
                int nl = src.IndexOf('\n', pos);
                pos = nl < 0 ? src.Length : nl + 1;
                continue;
            }
            break;
        }
    }

    static LuaValue ParseTable(string src, ref int pos)
    {
        // pos must be on '{' on entry and is left just past the matching '}' on return. Running
        // out of text before the '}' throws an index exception.
        pos++; // '{'
        Skip(src, ref pos);
        if (src[pos] == '}') { pos++; return NewTable(); }
        var first = ParseValue(src, ref pos);
        Skip(src, ref pos);

        // The first entry decides the layout: a bare expression followed by '=' makes a keyed
        // table, and anything else an array table. For example, "{ x = 1, y = 2 }" fills Fields
        // and "{ 1, 2 }" fills Items.
        if (src[pos] == '=' && first.Kind == LuaKind.Expr)
        {
            bool bracket = first.Text is { } bt && bt.StartsWith('[') && bt.EndsWith(']');
            string key = first.Text!;
            // Bracketed keys lose their brackets and then their quotes, so ["a b"] = 1 stores the
            // key a b.
            if (bracket) key = Trim(key.AsSpan()[1..^1])!;
            if ((key.StartsWith('"') && key.EndsWith('"')) || (key.StartsWith('\'') && key.EndsWith('\'')))
                key = key[1..^1];
            pos++; // '='
            var v = ParseValue(src, ref pos);
            var t = NewTable();
            t.SetField(key, v);
            while (true)
            {
                Skip(src, ref pos);
                // Commas and semicolons are both accepted as separators, and repeated separators
                // are skipped.
                if (src[pos] == ',' || src[pos] == ';') { pos++; continue; }
                if (src[pos] == '}') { pos++; return t; }
                var fk = ParseValue(src, ref pos);
                // After the first pair, every entry must be key = value; a positional value here
                // throws FormatException.
                if (src[pos] != '=') throw new FormatException("expected = in table at " + pos);
                pos++;
                var fv = ParseValue(src, ref pos);
                // Later keys may be a bracketed expression, a plain name or a string; a boolean or
                // other kind throws.
                string fkey = fk.Kind == LuaKind.Expr && fk.Text is { } ft && ft.StartsWith('[')
                    ? Trim(ft.AsSpan()[1..^1])!
                    : fk.Kind is LuaKind.String or LuaKind.Expr ? fk.Text! : throw new FormatException("non-name table key at " + pos);
                if ((fkey.StartsWith('"') && fkey.EndsWith('"')) || (fkey.StartsWith('\'') && fkey.EndsWith('\'')))
                    fkey = fkey[1..^1];
                t.SetField(fkey, fv);
            }
        }
        // Array tables keep their items in source order, and nested tables are parsed recursively
        // through ParseValue.
        var arr = NewTable();
        arr.Items.Add(first);
        while (true)
        {
            Skip(src, ref pos);
            if (src[pos] == ',' || src[pos] == ';') { pos++; continue; }
            if (src[pos] == '}') { pos++; return arr; }
            arr.Items.Add(ParseValue(src, ref pos));
        }
    }

    // ---------- serialize (parity: writers' tableToString format) ----------
    static string KeyStr(string k) => System.Text.RegularExpressions.Regex.IsMatch(k, @"^[A-Za-z_\x80-\xff][A-Za-z0-9_\x80-\xff]*$") ? k : $"[\"{k}\"]";
}
