/*
 * Represents a parsed Lua value as a tagged object whose Kind says which property holds the data,
 * and writes it back as Lua source. Table values keep keyed fields and positional items in two
 * ordered lists. Field lookup, update and removal compare keys case-insensitively. The As*
 * accessors convert between kinds where the code allows it and return null otherwise.
 */
using System.Globalization;
using System.Text;

namespace M2UI.Core.Lua;

/// <summary>Lua 值(結構化 table 表示,給「整表輸出」重組用):string / number / bool / nil / 運算式 / table。</summary>
public sealed partial class LuaValue
{
    LuaValue(LuaKind kind) => Kind = kind;

    /// <summary>
    /// A single shared instance with no table lists, so the field methods ignore it.
    /// </summary>
    public static readonly LuaValue Nil = new(LuaKind.Nil);
    public static LuaValue FromBool(bool b) => new(LuaKind.Bool) { Bool = b };
    public static LuaValue FromNumber(double d) => new(LuaKind.Number) { Number = d };
    public static LuaValue FromString(string s) => new(LuaKind.String) { Text = s };
    public static LuaValue FromExpr(string raw) => new(LuaKind.Expr) { Text = raw };
    /// <summary>
    /// Only tables get Fields and Items; on any other kind the field methods do nothing or return
    /// null.
    /// </summary>
    public static LuaValue NewTable() => new(LuaKind.Table) { Fields = [], Items = [] };

    public LuaValue? Field(string key)
    {
        if (Kind is not LuaKind.Table || Fields is null) return null;
        foreach (var f in Fields) if (string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)) return f.Value;
        return null;
    }
    public void SetField(string key, LuaValue v)
    {
        if (Kind is not LuaKind.Table || Fields is null) return;
        for (int i = 0; i < Fields.Count; i++)
            if (string.Equals(Fields[i].Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // Replacing in place keeps the field's position, and the stored key takes the
                // casing of the new key.
                Fields[i] = new(key, v);
                return;
            }
        Fields.Add(new(key, v));
    }
    public void RemoveField(string key)
    {
        if (Kind is not LuaKind.Table || Fields is null) return;
        Fields.RemoveAll(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Numbers format with up to six decimals, so 1.23456789 reads as 1.234568. Other kinds give
    /// null.
    /// </summary>
    public string? AsString() => Kind == LuaKind.String ? Text : (Kind == LuaKind.Number ? Number.ToString("0.######", CultureInfo.InvariantCulture) : null);
    /// <summary>
    /// An expression counts as a number only when its trimmed text is a plain number: 12.5
    /// converts, while ScreenW - 4 gives null.
    /// </summary>
    public double? AsNumber() => Kind == LuaKind.Number ? Number : (Kind == LuaKind.Expr && TryEvalExpr(Text!) is { } v ? v : null);

    /// <summary>輸出為 Lua source(table→`{...}`、String→`'…'`、Expr→raw、Number→快速格式、Bool→`true`/`false`、Nil→`nil`)。</summary>
    public string ToLua()
    {
        var sb = new StringBuilder();
        Write(sb);
        return sb.ToString();
    }

    void Write(StringBuilder sb, int depth = 0)
    {
        switch (Kind)
        {
            case LuaKind.Nil: sb.Append("nil"); break;
            case LuaKind.Bool: sb.Append(Bool ? "true" : "false"); break;
            case LuaKind.Number: sb.Append(Number.ToString("0.######", CultureInfo.InvariantCulture)); break;
            case LuaKind.String: sb.Append(LuaStr.Quote(Text!)); break;
            case LuaKind.Expr: sb.Append((Text ?? "0").Trim()); break;
            case LuaKind.Table:
                // Multiline only when fields plus items exceed 6. If either list is null the sum
                // is null, and the table stays on one line.
                bool multiline = (Fields?.Count + Items?.Count) > 6;
                sb.Append(multiline ? "{\n" : "{ ");
                var pad = multiline ? new string('\t', depth + 1) : "";
                bool first = true;
                // Writes a separator before every element except the first, then the indent. On
                // one line pad is empty, giving { a, b }.
                void Sep(StringBuilder b) { if (!first) b.Append(multiline ? ",\n" : ", "); first = false; b.Append(pad); }
                // Positional items are written before keyed fields, whatever order they had in the
                // source.
                if (Items is { Count: > 0 })
                    foreach (var item in Items) { Sep(sb); item.Write(sb, depth + 1); }
                if (Fields is { Count: > 0 })
                    foreach (var f in Fields)
                    {
                        Sep(sb);
                        // Keys that are valid identifiers are written bare; others, such as
                        // numeric keys, are bracketed and quoted.
                        if (LuaStr.IsIdent(f.Key)) sb.Append(f.Key); else sb.Append('[').Append(LuaStr.Quote(f.Key)).Append(']');
                        sb.Append(" = ");
                        f.Value.Write(sb, depth + 1);
                    }
                // The closing brace is indented one level less than the contents, matching depth.
                sb.Append(multiline ? "\n" + new string('\t', depth) + "}" : " }");
                break;
        }
    }

    static double? TryEvalExpr(string raw)
    {
        // 目前只支援純數字運算式
        return double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public override string ToString() => ToLua();
}
