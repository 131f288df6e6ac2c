/*
 * Classifies the shape of a Lua value, from literals through table constants to computed
 * expressions, with Nil as the default value.
 */
namespace M2UI.Core.Lua;

/// <summary>
/// A forma de um valor Lua.
/// </summary>
public enum LuaKind
{
    Nil,
    Bool,
    Number,
    String,

    /// <summary>Constante de TABELA (<c>{900, 0, -1}</c>).</summary>
    Table,

    /// <summary>Escrita computada — aritmética, concatenação, chamada, índice.</summary>
    Expr,
}
