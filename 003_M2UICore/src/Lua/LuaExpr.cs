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
public readonly partial record struct LuaExpr
{
    /// <summary>
    /// Called only on a fresh FromParts result, whose Raw is already the regenerated text.
    /// </summary>
    string ToLuaCore() => Raw; // static parse keeps original literal
}
