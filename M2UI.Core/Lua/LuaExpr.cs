using System.Globalization;
using System.Text.RegularExpressions;
using M2UI.Core.Layout;

namespace M2UI.Core.Lua;

/// <summary>聚合器引擎使用的受限算术表达式：<c>display.width/2 + 0.5</c>、<c>self:getw()/2</c> 等。</summary>
public readonly partial record struct LuaExpr(string Raw, string? Base, double Offset, bool Static)
{
    /// <summary>
    /// Only these base spellings are recognised; any other display or self access leaves the
    /// expression without a base.
    /// </summary>
    /// <remarks>可辨識的基準符號（Engine 綁定，GameConfig.lua 螢幕換算後）: ScreenW, ScreenH, selfW, selfH and their halves.</remarks>
    public static readonly string[] KnownBases = { "display.width", "display.height", "display.cx", "display.cy", "self:getw()", "self:geth()",
        "ScreenW", "ScreenH", "ScreenW/2", "ScreenH/2", "selfW", "selfH", "selfW/2", "selfH/2" };

    /// <summary>
    /// Whitespace inside a match such as "self:getw ( )" is stripped before comparing against the
    /// known bases; it is dropped so that ScreenW / 2 matches the KnownBases entry ScreenW/2.
    /// </summary>
    static readonly Regex BaseRe = new(@"\(?\s*(display\.\w+|self:get[wh]\s*\(\s*\)|(?:Screen|self)[WH]\b(?:\s*/\s*2)?)", RegexOptions.Compiled);
    static readonly Regex TermRe = new(@"([+-])\s*(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    static readonly Regex PureNumRe = new(@"^-?\d+(?:\.\d+)?$", RegexOptions.Compiled);
    static readonly Regex OnlyTermsRe = new(@"^(?:\s*[+-]\s*\d+(?:\.\d+)?)+$", RegexOptions.Compiled);

    /// <summary>解析原始表达式；非受限算术（函数调用、乘除）时只保留 Raw。</summary>
    public static LuaExpr Parse(string raw)
    {
        raw = (raw ?? string.Empty).Trim();
        if (raw.Length == 0) return new LuaExpr(raw, null, 0, false);

        var m = BaseRe.Match(raw);
        string? bas = null;
        var rest = raw;
        if (m.Success)
        {
            var basRaw = Regex.Replace(m.Groups[1].Value, @"\s+", "");
            if (KnownBases.Contains(basRaw))
            {
                bas = basRaw;
                // The text before and after the base is kept as the offset text: a leading "(" is
                // dropped with the other parentheses, and any other leading text makes it non-static.
                rest = raw[..m.Groups[1].Index] + raw[(m.Groups[1].Index + m.Groups[1].Length)..];
            }
        }

        if (bas is null)
        {
            // 纯数字（含负数/小数）→ 可静态求值
            return PureNumRe.IsMatch(raw)
                ? new LuaExpr(raw, null, double.Parse(raw, CultureInfo.InvariantCulture), true)
                : new LuaExpr(raw, null, 0, false);
        }

        // Parentheses are dropped, so "(display.width/2) + 3" yields an offset of 3 but fails the
        // terms-only check below and stays non-static.
        var offStr = rest.Replace("(", "").Replace(")", "").Trim();
        double off = 0;
        bool isStatic = true;
        if (offStr.Length > 0)
        {
            foreach (Match t in TermRe.Matches(offStr))
            {
                double n = double.Parse(t.Groups[2].Value, CultureInfo.InvariantCulture);
                off += t.Groups[1].Value == "-" ? -n : n;
            }
            // The offset is summed even when extra text remains, but the expression is then marked
            // non-static so Eval returns NaN.
            if (!OnlyTermsRe.IsMatch(offStr)) isStatic = false;
        }
        return new LuaExpr(raw, bas, off, isStatic);
    }

    /// <summary>用 base + 偏移部分构造表达式（<c>display.width - 80.5</c>）。</summary>
    public static LuaExpr FromParts(string? bas, double offset)
    {
        // Offsets are rounded to one decimal, so 80.54 is written as "display.width + 80.5".
        var off = Math.Round(offset, 1);
        var raw = bas is null ? Num(off)
            : off == 0 ? bas
            : off < 0 ? bas + " - " + Num(Math.Abs(off))
            : bas + " + " + Num(off);
        return new LuaExpr(raw, bas, off, true);
    }

    /// <summary>静态求值；selfW/selfH 为 self:getw()/geth() 的实值（无文件 span 时 0）。非静态返回 NaN。</summary>
    public double Eval(ScreenMetrics m, double selfW = 0, double selfH = 0)
        => !Static ? double.NaN : BaseValue(m, selfW, selfH) + Offset;

    /// <summary>
    /// display.width maps to the fixed 960 rather than to the metrics, making width-based
    /// expressions resolution independent.
    /// </summary>
    public double BaseValue(ScreenMetrics m, double selfW = 0, double selfH = 0) => Base switch
    {
        "display.width" => ScreenMetrics.Width,
        "display.height" => m.Height,
        "display.cx" => m.Cx,
        "display.cy" => m.Cy,
        "self:getw()" => selfW,
        "self:geth()" => selfH,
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

    /// <summary>把目标像素反求为保留原 base 的表达式（base 取分辨率无关 960 换算，Static）。</summary>
    public LuaExpr WithPixel(double px, ScreenMetrics m, double selfW = 0, double selfH = 0)
        => FromParts(Base, px - BaseValue(m, selfW, selfH));

    public string ToLua() => Raw;
    /// <summary>
    /// Whole numbers are written without a decimal point, e.g. 12.0 becomes "12" and 12.25 becomes
    /// "12.25".
    /// </summary>
    static string Num(double v) => v == Math.Floor(v)
        ? ((long)v).ToString(CultureInfo.InvariantCulture)
        : v.ToString("0.###", CultureInfo.InvariantCulture);

    public override string ToString() => Raw;
}
