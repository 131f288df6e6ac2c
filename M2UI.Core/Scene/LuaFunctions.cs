/*
 * Maps each named Lua function definition to the span from its definition to its matching end, and
 * finds which function encloses a given source position. Matching counts keyword tokens under
 * PosSiteExtractor's code mask, so keywords inside strings and comments are ignored.
 */
using System.Text.RegularExpressions;

namespace M2UI.Core.Scene;

/// <summary>
/// 函数层扫描。背包和角色窗口都是函数体里建的节点(background/lockEx/lockEquipment/
/// naked/gemBox...),要知道每个节点落在哪个函数里。
///
/// 函数边界用配对状态机扫:if/function/for/while 各自一个 end,按 token 数配平,
/// 不要依赖格式。
/// 字符串/注释里的 end/if 不是 token,用同一张 mask 挡掉。
/// </summary>
public static class LuaFunctions
{
    // 合法标识符里不可能有空格,[\w.:]+ 再贪也不会吞到定义名之外
    private static readonly Regex FnRe =
        new(@"\bfunction\b[ \t]+([\w.:]+)[ \t]*\(", RegexOptions.Compiled);
    private static readonly Regex TokRe =
        new(@"\b(if|for|while|function|end)\b", RegexOptions.Compiled);

    /// <summary>(方法名, 函数起点, 配对 end 的位置)。方法名去掉了 modName.widgetName: 前缀。</summary>
    public static List<(string Name, int Start, int End)> Ranges(string src)
    {
        bool[] mask = PosSiteExtractor.BuildCodeMask(src);
        var list = new List<(string, int, int)>();

        foreach (Match fm in FnRe.Matches(src))
        {
            if (!mask[fm.Index]) continue;
            string full = fm.Groups[1].Value;
            // Keeps only the part after the last ':' or '.', so "a.b:onOpen" yields "onOpen".
            int k = Math.Max(full.LastIndexOf(':'), full.LastIndexOf('.'));
            string name = k >= 0 ? full[(k + 1)..] : full;

            int depth = 0;
            int end = src.Length;
            // Scanning starts after the opening parenthesis, so the function's own keyword is not
            // counted. Each nested if, for, while or function token adds a level, and each end
            // removes one.
            foreach (Match tm in TokRe.Matches(src, fm.Index + fm.Length))
            {
                if (!mask[tm.Index]) continue;
                if (tm.Value == "end")
                {
                    // The first end reached at depth 0 closes this function, and the start index
                    // of that end token is stored as End.
                    if (depth == 0) { end = tm.Index; break; }
                    depth--;
                }
                else depth++;
            }
            // 没配平就到文件末
            list.Add((name, fm.Index, end));
        }
        return list;
    }

    /// <summary>pos 落在哪个函数体里(取包得最紧的那个,函数不会交叉,取最小长度就是直接外层)。</summary>
    public static string? NameAt(List<(string Name, int Start, int End)> ranges, int pos)
    {
        string? best = null;
        int bestLen = int.MaxValue;
        foreach (var (name, s, e) in ranges)
        {
            // Ranges are half-open, [Start, End). With ranges (0,500) and (100,200), position 150
            // picks the shorter inner one. The result is null when no range contains pos.
            if (pos >= s && pos < e && e - s < bestLen) { best = name; bestLen = e - s; }
        }
        return best;
    }
}
