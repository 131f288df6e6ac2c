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
public readonly partial record struct LuaExpr
{
}
