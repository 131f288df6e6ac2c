using System.Globalization;

namespace M2UI.Core.Lua;

/// <summary>
/// Expr holds source text that is not evaluated and is written back unchanged.
/// </summary>
public enum LuaKind { Nil, Bool, Number, String, Table, Expr }

/// <summary>Lua 字面量的最小模型：nil/布尔/数字/字符串/表。以及不可求值的表达式访问（ScreenArea.UL 等）当作 Expr 透传。</summary>
public sealed class LuaValue
{
    public LuaKind Kind { get; private init; }
    public bool Bool { get; private init; }
    public double Number { get; private init; }
    public string Text { get; private init; } = string.Empty;
    /// <summary>
    /// Fields are kept as a list so that source order is preserved when the table is written back.
    /// </summary>
    public List<KeyValuePair<string, LuaValue>> Fields { get; private init; } = new();
    public List<LuaValue> Items { get; private init; } = new();

    public static readonly LuaValue Nil = new() { Kind = LuaKind.Nil };
    public static LuaValue FromBool(bool b) => new() { Kind = LuaKind.Bool, Bool = b };
    public static LuaValue FromNumber(double d) => new() { Kind = LuaKind.Number, Number = d };
    public static LuaValue FromString(string s) => new() { Kind = LuaKind.String, Text = s };
    public static LuaValue FromExpr(string raw) => new() { Kind = LuaKind.Expr, Text = raw }; // 表达式原样码
    public static LuaValue NewTable() => new() { Kind = LuaKind.Table };

    public LuaValue? Field(string key)
    {
        foreach (var kv in Fields)
            if (string.Equals(kv.Key, key, StringComparison.Ordinal)) return kv.Value;
        return null;
    }
    public void SetField(string key, LuaValue v)
    {
        for (int i = 0; i < Fields.Count; i++)
            if (string.Equals(Fields[i].Key, key, StringComparison.Ordinal)) { Fields[i] = new KeyValuePair<string, LuaValue>(key, v); return; }
        Fields.Add(new KeyValuePair<string, LuaValue>(key, v));
    }
    public void RemoveField(string key) => Fields.RemoveAll(kv => string.Equals(kv.Key, key, StringComparison.Ordinal));

    public string? AsString() => Kind == LuaKind.String ? Text : null;
    public double? AsNumber() => Kind switch
    {
        LuaKind.Number => Number,
        LuaKind.String when double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };
    /// <summary>
    /// A string counts as true only when it is "true" or "1"; every other string gives false, not
    /// null.
    /// </summary>
    public bool? AsBool() => Kind switch { LuaKind.Bool => Bool, LuaKind.String => Text is "true" or "1", LuaKind.Number => Number != 0, _ => null };

    /// <summary>把该值当作（可能含变量引用的）算术表达式解释；非数字/字符串/表达式时返回空表达式。</summary>
    public LuaExpr AsExpr() => Kind switch
    {
        LuaKind.Number => LuaExpr.FromParts(null, Number),
        LuaKind.String or LuaKind.Expr => LuaExpr.Parse(Text),
        _ => new LuaExpr(string.Empty, null, 0, false),
    };

    public string ToLua() => Kind switch
    {
        LuaKind.Nil => "nil",
        LuaKind.Bool => Bool ? "true" : "false",
        LuaKind.Number => Number == Math.Floor(Number) ? ((long)Number).ToString(CultureInfo.InvariantCulture) : Number.ToString("0.###", CultureInfo.InvariantCulture),
        LuaKind.String => "\"" + Text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        LuaKind.Expr => Text,
        LuaKind.Table => TableToLua(),
        _ => "nil",
    };

    /// <summary>
    /// Positional items are written before named fields, so a table that mixed them is reordered on
    /// output.
    /// </summary>
    string TableToLua()
    {
        var parts = new List<string>();
        foreach (var v in Items) parts.Add(v.ToLua());
        foreach (var kv in Fields) parts.Add(kv.Key + " = " + kv.Value.ToLua());
        return "{" + string.Join(", ", parts) + "}";
    }

    public override string ToString() => ToLua();
}
