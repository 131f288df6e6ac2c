/*
 * Models a parsed Lua literal; Kind decides which of Bool, Number, Text, Fields or Items holds the
 * value.
 */
using System.Globalization;

namespace M2UI.Core.Lua;

/// <summary>Lua 字面量的最小模型：nil/布尔/数字/字符串/表。以及不可求值的表达式访问（ScreenArea.UL 等）当作 Expr 透传。</summary>
public sealed partial class LuaValue
{
    public LuaKind Kind { get; private init; }
    public bool Bool { get; private init; }
    public double Number { get; private init; }
    public string Text { get; private init; } = string.Empty;
    public List<KeyValuePair<string, LuaValue>> Fields { get; private init; } = new();
    public List<LuaValue> Items { get; private init; } = new();
    /// <summary>
    /// A string counts as true only when it is "true" or "1"; nil, tables and expressions give
    /// null. AsExpr rounds numbers to one decimal, so 12.34 becomes 12.3.
    /// </summary>
    public bool? AsBool() => Kind switch { LuaKind.Bool => Bool, LuaKind.String => Text is "true" or "1", LuaKind.Number => Number != 0, _ => null };

    /// <summary>把该值当作（可能含变量引用的）算术表达式解释；非数字/字符串/表达式时返回空表达式。</summary>
    public LuaExpr AsExpr() => Kind switch
    {
        LuaKind.Number => LuaExpr.FromParts(null, Number),
        LuaKind.String or LuaKind.Expr => LuaExpr.Parse(Text),
        _ => new LuaExpr(string.Empty, null, 0, false),
    };
}
