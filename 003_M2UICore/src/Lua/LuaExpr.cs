/*
 * Reduces an anchor expression, such as an edge or middle term plus numeric offsets, to a base
 * name and one summed offset, and renders it back to Lua text. A plain number parses to the fixed
 * base with Static set. Text with no recognised base also gets the fixed base, with offset 0 and
 * Static false. Evaluation re-renders the expression and hands it to ScreenMetrics.ExprToPixel, so
 * both Eval and its inverse, WithPixel, depend on that method. A dotted base such as direc.left is
 * stored as direc_left and turned back into direc.left on export.
 */
using M2UI.Core.Layout;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>
/// Minimal parse + evaluation of Lua constraint expressions from M2Studio_decompiled.cs:
/// <c>direc.middle + 172</c>, <c>direc.bottom - 222 - btn.h*7</c>,
/// <c>direc.left</c>. Bases and delta semantics come from the real mini-editor.
/// </summary>
public readonly record struct LuaExpr(string Raw, string Base, double Offset, bool Static)
{
    /// <summary>Constraint terms recognized by the engine.</summary>
    public static readonly string[] KnownBases =
        { "direc.left", "direc.middle", "direc.right", "direc.top", "direc.bottom", "comp.middle" };

    /// <summary>
    /// Only the first match in the text becomes the base.
    /// </summary>
    static readonly Regex BaseRe = new(@"(direc|comp)\.(left|middle|right|top|bottom)\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches a signed term: either a signed base, which the loop skips, or a signed run of
    /// digits, dots and '*'. Unsigned leading numbers and names such as btn.h are not picked up, so
    /// they add nothing to the offset.
    /// </summary>
    static readonly Regex TermRe = new(@"[+-]\s*(?:direc|comp)\.(?:left|middle|right|top|bottom)\b|[+-]\s*[0-9.*]+", RegexOptions.Compiled);
    static readonly Regex PureNumRe = new(@"^\s*-?[0-9]+(\.[0-9]+)?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches only when the whole text is a single term: a number, optionally multiplied by width
    /// or height, or one bare base. This is what Static reports for non-numeric expressions.
    /// </summary>
    static readonly Regex OnlyTermsRe =
        new(@"^\s*(?:[+-]?[0-9.]+(?:\*(?:width|height))?|(?:direc|comp)\.(?:left|middle|right|top|bottom))\s*$", RegexOptions.Compiled);

    /// <summary>Parses expr, prefixing bare alias refs (bg / head / mid / middle / button / arrow /
    /// larrow / rarrow / copy / glow … incl. trailing constraint exprs) with direc./comp. — '20006's
    /// scattered rel(100,xref="X",...) emit self-alias exprs with no direc. prefix; unprefixed they
    /// resolved to 0 under Eval => stage/property-panel parity break.</summary>
    public static LuaExpr Parse(string raw, string? selfAlias = null)
    {
        string r = LuaTableReader.StripComments(raw).Trim();
        // Alias refs -> direc. Do NOT touch a ref that is a field KEY (name then optional spaces then '=').
        if (selfAlias != null)
            r = Regex.Replace(r,
                           @"(?<![\w.])" + Regex.Escape(selfAlias) + @"(?!\w)(?!\s*=(?!=))",
                           m => "direc." + selfAlias, RegexOptions.None);
        // A plain number needs no metrics. For example, "-12.5" gives base fixed, offset -12.5 and
        // Static true.
        if (PureNumRe.IsMatch(r))
            return new LuaExpr(raw, "fixed", double.Parse(r.Trim(), System.Globalization.NumberStyles.Float,
                                                          System.Globalization.CultureInfo.InvariantCulture), true);

        var m = BaseRe.Match(r);
        if (!m.Success)
            return new LuaExpr(raw, "fixed", 0, false); // refined by runtime ref resolution

        // For example, "direc.middle + 172" gives base direc_middle.
        string bas = m.Value.Replace(".", "_");        // mirrors engine textToExpression(): "." -> "_"
        double off = 0;
        // Signed numbers are summed. "direc.bottom - 222 - btn.h*7" yields offset -222, because
        // the btn.h term matches neither alternative.
        foreach (Match tm in TermRe.Matches(r))
        {
            string t = tm.Value.Replace(" ", "");
            char sign = t[0];
            string body = t[1..];
            double n;
            if (BaseRe.IsMatch(body))
                continue; // the base itself
            if (body.Contains('*'))
            {
                var parts = body.Split('*');
                double first = double.Parse(parts[0], System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture);
                // A width or height multiplier ends parsing at once, storing the signed
                // coefficient as the offset.
                if (parts.Length == 2 && (parts[1] == "width" || parts[1] == "height"))
                {
                    // resolved later via SelfW/SelfH captured at parse time of the sprite
                    return new LuaExpr(raw, bas, sign == '-' ? -first : first, OnlyTermsRe.IsMatch(r));
                }
                n = first;
            }
            else
            {
                n = double.Parse(body, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture);
            }
            off += sign == '-' ? -n : n;
        }
        return new LuaExpr(raw, bas, off, OnlyTermsRe.IsMatch(r));
    }

    /// <summary>Rebuilds an expr from a Lua base string + pixel offset (export regeneration).</summary>
    public static LuaExpr FromParts(string bas, double offset)
    {
        // "lz_anchor_middle" -> "direc.middle"; "direc_left" -> "direc.left"
        string baseLua = bas.Replace("lz_anchor_", "direc.").Replace("_", ".");
        // A zero offset emits the bare base. A negative offset is written as its magnitude after "
        // - ", so (direc_bottom, -222) gives "direc.bottom - 222".
        string raw = offset switch
        {
            0 => baseLua,
            > 0 => $"{baseLua} + {offset.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            _ => $"{baseLua} - {(-offset).ToString(System.Globalization.CultureInfo.InvariantCulture)}",
        };
        // Reparsing the built text sets Base, Offset and Static from the text itself, so the
        // result matches what Parse would return.
        return Parse(raw);
    }

    /// <summary>Surfaces an AST hole as an explicit error instead of a silent 0-offset.</summary>
    public double Eval(ScreenMetrics m, double selfW = 0, double selfH = 0)
    {
        if (Base.Contains("self"))
            throw new InvalidOperationException("simplifyOneAst() holes not supported: " + Raw);
        double? btnW = null; double? btnH = null;
        // A self width of 0 or less passes no size at all; the height is passed only together with
        // a positive width.
        if (selfW > 0) { btnW = selfW; btnH = selfH; }
        // Evaluation sees the normalised base-plus-offset text from ToLua, not the raw source
        // text.
        return m.ExprToPixel(ToLua(), btnW, btnH);
    }

    /// <summary>Pixel base anchor from the pixel-exact ScreenMetrics (pixelXToExpress inverse anchors).</summary>
    public double BaseValue(ScreenMetrics m, double selfW = 0, double selfH = 0) => Eval(m, selfW, selfH) - Offset;

    /// <summary>Pixel -> expr numeric that evaluates back to px. For lz_anchor_* base refers to that
    /// anchor's left edge (textToExpression strips "_middle"); otherwise baseAlign.</summary>
    public LuaExpr WithPixel(double px, ScreenMetrics m, double selfW = 0, double selfH = 0)
    {
        // If direc_middle with offset 172 evaluates to 812, the base is 640; a target of 700 then
        // gives offset 60 and the text "direc.middle + 60".
        double baseRef = BaseValue(m, selfW, selfH);
        double d = px - baseRef;
        return FromParts(this.Base, d);
    }

    /// <summary>Lua expression string back for export.</summary>
    public string ToLua() =>
        Static && PureNumRe.IsMatch(Raw) ? Raw.Trim() : FromParts(Base, Offset).ToLuaCore();

    /// <summary>
    /// Called only on a fresh FromParts result, whose Raw is already the regenerated text.
    /// </summary>
    string ToLuaCore() => Raw; // static parse keeps original literal
}
