/*
 * Models one coordinate expression as a known base symbol plus a signed constant, or as a plain
 * number, and keeps the source text when it fits neither. Parse splits text into that form. Eval
 * and BaseValue turn it into pixels for a given screen height and control size, and WithPixel
 * rewrites the constant for a target pixel while keeping the base. ToLua writes parsed expressions
 * back in normalized form and unparsed ones verbatim.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using M2UI.Core.Layout;

namespace M2UI.Core.Lua;

/// <summary>Lua 座標運算式：`基準符號 ± 常數`（如 `ScreenW/2 - 40`）或純數字。
/// <see cref="Static"/> 為 true 表示已拆成 <see cref="Base"/> + <see cref="Offset"/>，可直接換算像素。</summary>
public readonly record struct LuaExpr(string Raw, string Base, double Offset, bool Static)
{
    /// <summary>可辨識的基準符號（Engine 綁定，GameConfig.lua 螢幕換算後）。</summary>
    public static readonly string[] KnownBases = ["ScreenW", "ScreenH", "ScreenW/2", "ScreenH/2", "selfW", "selfH", "selfW/2", "selfH/2"];

    static readonly Regex BaseRe = new(@"^\s*(?<base>[A-Za-z_]\w*(?:\s*/\s*2)?)", RegexOptions.CultureInvariant);
    static readonly Regex TermRe = new(@"(?<op>[+-])\s*(?<num>\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
    static readonly Regex PureNumRe = new(@"^\s*-?\d+(?:\.\d+)?\s*$", RegexOptions.CultureInvariant);
    static readonly Regex OnlyTermsRe = new(@"^(?:\s*[+-]\s*\d+(?:\.\d+)?)*\s*$", RegexOptions.CultureInvariant);

    public static LuaExpr Parse(string raw)
    {
        raw ??= "";
        // Plain numbers are tried first and get an empty base. Otherwise the leading identifier,
        // with an optional /2, must be one of KnownBases, and everything after it must be only +
        // or - number terms. Example: ScreenW/2 - 40 gives base ScreenW/2 and offset -40.
        if (PureNumRe.IsMatch(raw))
            return new(raw, "", double.Parse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), true);

        var mb = BaseRe.Match(raw);
        if (mb.Success)
        {
            // Whitespace is dropped so that ScreenW / 2 matches the KnownBases entry ScreenW/2.
            var bas = Regex.Replace(mb.Groups["base"].Value, @"\s+", "");
            var rest = raw[mb.Length..];
            if (Array.IndexOf(KnownBases, bas) >= 0 && OnlyTermsRe.IsMatch(rest))
            {
                double offset = 0;
                // Terms are summed, so ScreenW - 10 + 5 gives offset -5.
                foreach (Match t in TermRe.Matches(rest))
                {
                    double v = double.Parse(t.Groups["num"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    offset += t.Groups["op"].Value == "-" ? -v : v;
                }
                return new(raw, bas, offset, true);
            }
        }
        // Anything else, such as ScreenW * 2, stays non-static; Eval then returns 0 and ToLua
        // returns the raw text.
        return new(raw, "", 0, false);
    }

    public static LuaExpr FromParts(string bas, double offset)
    {
        bas ??= "";
        return new(Compose(bas, offset), bas, offset, true);
    }

    public double Eval(ScreenMetrics m, double selfW = 0, double selfH = 0)
        => Static ? BaseValue(m, selfW, selfH) + Offset : 0;

    /// <summary>
    /// An empty or unknown base evaluates to 0, so a plain number evaluates to its offset.
    /// WithPixel subtracts this value from the target: ScreenW/2 - 40 moved to 500 px on the
    /// 540-high design screen gives offset 20, written as ScreenW/2 + 20.
    /// </summary>
    public double BaseValue(ScreenMetrics m, double selfW = 0, double selfH = 0) => Base switch
    {
        "ScreenW" => ScreenMetrics.Width,
        "ScreenH" => m.Height,
        "ScreenW/2" => m.Cx,
        "ScreenH/2" => m.Cy,
        "selfW" => selfW,
        "selfH" => selfH,
        "selfW/2" => selfW / 2,
        "selfH/2" => selfH / 2,
        _ => 0,
    };

    /// <summary>保留基準符號，改寫常數使求值結果為 <paramref name="px"/>。</summary>
    public LuaExpr WithPixel(double px, ScreenMetrics m, double selfW = 0, double selfH = 0)
        => FromParts(Static ? Base : "", px - (Static ? BaseValue(m, selfW, selfH) : 0));

    public string ToLua() => Static ? Compose(Base ?? "", Offset) : (Raw ?? "");

    public override string ToString() => ToLua();

    static string Compose(string bas, double offset)
    {
        // Up to six decimals are kept. A zero offset with a base prints just the base, and a
        // negative offset prints as base - magnitude.
        if (bas.Length == 0) return offset.ToString("0.######", CultureInfo.InvariantCulture);
        if (offset == 0) return bas;
        string num = Math.Abs(offset).ToString("0.######", CultureInfo.InvariantCulture);
        return offset < 0 ? $"{bas} - {num}" : $"{bas} + {num}";
    }
}
