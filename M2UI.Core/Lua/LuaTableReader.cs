/*
 * Reads Lua table literals out of source text by scanning it by hand rather than running Lua.
 * StripComments removes comments while copying quoted strings verbatim. A reader instance holds
 * the source and a cursor that ReadTable and ReadValue advance in step, each calling the other for
 * nested tables. Values that are not tables, strings, booleans, nil or plain numbers are kept as
 * raw expression text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>在 Lua 源码里读取“局部数据表”的轻量解析器：<c>local name = {...}</c> 与 <c>name[#name+1] = {...}</c>。</summary>
public sealed partial class LuaTableReader
{
    private readonly string _s;
    private int _i;

    private LuaTableReader(string src, int start) { _s = src; _i = start; }

    /// <summary>剥离 Lua 注释（字符串里的 <c>--</c> 保留）。</summary>
    public static string StripComments(string src)
    {
        var sb = new StringBuilder(src.Length);
        int i = 0;
        while (i < src.Length)
        {
            char c = src[i];
            if (c == '"' || c == '\'')
            {
                char q = c;
                sb.Append(c);
                i++;
                while (i < src.Length)
                {
                    // Escape pairs are copied together so that an escaped quote does not end the
                    // string.
                    if (src[i] == '\\' && i + 1 < src.Length)
                    {
                        sb.Append(src[i]).Append(src[i + 1]);
                        i += 2;
                        continue;
                    }
                    sb.Append(src[i]);
                    if (src[i] == q) { i++; break; }
                    i++;
                }
                continue;
            }
            // A block comment runs to the first "]]"; if none follows, the rest of the source is
            // dropped.
            if (i + 3 < src.Length && src[i] == '-' && src[i + 1] == '-' && src[i + 2] == '[' && src[i + 3] == '[')
            {
                int end = src.IndexOf("]]", i, StringComparison.Ordinal);
                i = end < 0 ? src.Length : end + 2;
                continue;
            }
            if (i + 1 < src.Length && src[i] == '-' && src[i + 1] == '-')
            {
                int nl = src.IndexOf('\n', i);
                // Stops before the newline, so the line structure survives.
                i = nl < 0 ? src.Length : nl;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    void SkipWs() { while (_i < _s.Length && _s[_i] is '\t' or '\n' or '\r' or ' ') _i++; }

    LuaValue ReadTable()
    {
        SkipWs();
        if (_i >= _s.Length || _s[_i] != '{') throw new FormatException($"位置 {_i} 处期望 '{{'");
        _i++;
        var t = LuaValue.NewTable();
        while (true)
        {
            SkipWs();
            // Input that ends before the '}' closes the table without an error.
            if (_i >= _s.Length) break;
            if (_s[_i] == '}') { _i++; break; }
            // Separators are skipped one at a time, so repeated or trailing ones are accepted.
            if (_s[_i] is ',' or ';') { _i++; continue; }

            // Named keys are matched on a window of at most 128 characters, and the lookahead
            // rejects "==" so that a comparison is not read as a field.
            var nm = Regex.Match(_s[_i..Math.Min(_s.Length, _i + 128)], @"^([A-Za-z_]\w*)\s*=(?!=)");
            if (nm.Success)
            {
                var key = nm.Groups[1].Value;
                _i += nm.Length;
                t.SetField(key, ReadValue());
                continue;
            }
            if (_s[_i] == '[')
            {
                int close = _s.IndexOf(']', _i);
                if (close < 0) throw new FormatException($"位置 {_i} 处 '[' 未闭合");
                // Only the first ']' closes the key, and surrounding quotes are dropped, so [1]
                // and ["1"] both give the key "1"; the '=' after it is optional.
                var key = _s[(_i + 1)..close].Trim().Trim('"', '\'');
                _i = close + 1;
                SkipWs();
                if (_i < _s.Length && _s[_i] == '=') _i++;
                t.SetField(key, ReadValue());
                continue;
            }
            // Anything else is a positional entry, kept in order in Items.
            t.Items.Add(ReadValue());
        }
        return t;
    }

    LuaValue ReadValue()
    {
        SkipWs();
        if (_i >= _s.Length) return LuaValue.Nil;
        char c = _s[_i];
        if (c == '{') return ReadTable();
        if (c == '"' || c == '\'')
        {
            char q = c;
            _i++;
            var sb = new StringBuilder();
            while (_i < _s.Length && _s[_i] != q)
            {
                // Escapes are kept as backslash plus character, not decoded.
                if (_s[_i] == '\\' && _i + 1 < _s.Length)
                {
                    sb.Append(_s[_i]).Append(_s[_i + 1]);
                    _i += 2;
                    continue;
                }
                sb.Append(_s[_i]);
                _i++;
            }
            _i++;
            return LuaValue.FromString(sb.ToString());
        }

        // Anything that is not a table or a string is scanned as raw text until a comma, semicolon
        // or "}" outside parentheses or brackets, so calls like f(a, b) stay whole.
        int depth = 0;
        int start = _i;
        while (_i < _s.Length)
        {
            char ch = _s[_i];
            // A '}', ',' or ';' ends the token only at depth zero or below; braces are not counted
            // toward the depth.
            if (ch is '(' or '[') depth++;
            else if (ch is ')' or ']') depth--;
            else if (ch is ',' or ';' or '}' && depth <= 0) break;
            _i++;
        }
        var tok = _s[start.._i].Trim();
        // Numbers must be plain decimal with an optional minus, so forms such as 1e3 or 0x10
        // become Expr, as do names like ScreenArea.UL.
        return tok switch
        {
            "true" => LuaValue.FromBool(true),
            "false" => LuaValue.FromBool(false),
            "nil" => LuaValue.Nil,
            _ when Regex.IsMatch(tok, @"^-?\d+(?:\.\d+)?$") => LuaValue.FromNumber(double.Parse(tok, CultureInfo.InvariantCulture)),
            _ => LuaValue.FromExpr(tok),
        };
    }
}
