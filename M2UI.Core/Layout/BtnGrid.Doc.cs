/*
 * Converts BTNPOS grid slots written as row_col to pixel positions and back. A slot sits at Begin
 * + n * Space LUA units scaled to pixels, with row 8 at the bottom.
 * The row-col form counts pixel cells from the top right of the 960-wide screen.
 */
namespace M2UI.Core.Layout;

/// <summary>BTNPOS 格線（"row_col"，1..8）。LUA 單位 ≠ 像素：GameConfig ×0.8533。</summary>
public static partial class BtnGrid
{
}
