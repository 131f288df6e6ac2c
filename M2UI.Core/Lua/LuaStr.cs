/*
 * Writes Lua literals. Quote produces a single-quoted string, and IsIdent decides whether a name
 * can be written as a bare key, using WidgetDefDocument's identifier-character tests plus a
 * keyword list.
 */
namespace M2UI.Core.Lua;

/// <summary>Lua 字面量的輸出:單引號字串與裸識別字判斷。</summary>
public static class LuaStr
{
    /// <summary>
    /// Lua's reserved words; a name in this set must be quoted even when its characters would make
    /// a valid identifier.
    /// </summary>
    static readonly HashSet<string> Keywords =
    [
        "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "goto", "if", "in",
        "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while",
    ];

    /// <summary>單引號 Lua 字串,跳脫反斜線、引號與控制字元。</summary>
    public static string Quote(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 2).Append('\'');
        foreach (var c in s)
            sb.Append(c switch { '\\' => "\\\\", '\'' => "\\'", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c.ToString() });
        return sb.Append('\'').ToString();
    }

    /// <summary>可作為裸 key 寫出的識別字(非關鍵字)。</summary>
    public static bool IsIdent(string s) =>
        s.Length > 0 && WidgetDefDocument.IsIdentStart(s[0]) && s.All(WidgetDefDocument.IsIdentChar) && !Keywords.Contains(s);
}
