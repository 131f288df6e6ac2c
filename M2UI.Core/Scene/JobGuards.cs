/*
 * Finds Lua regions guarded by `if ... g_data.player.job == N then` and records which job each
 * covers; JobAt then maps a source position to its innermost guard.
 */
using System.Text.RegularExpressions;

namespace M2UI.Core.Scene;

public static class JobGuards
{
    /// <summary>
    /// Matches a single-digit job and needs the condition and `then` on one line.
    /// </summary>
    static readonly Regex CondRe = new(@"\b(?:if|elseif)\b[^\r\n]*?g_data\.player\.job\s*==\s*(\d)[^\r\n]*?\bthen\b", RegexOptions.Compiled);
    /// <summary>
    /// Block openers raise the depth and `end` lowers it; `elseif`/`else` matter only at depth 0.
    /// </summary>
    private static readonly Regex TokRe = new(@"\b(if|for|while|function|end|elseif|else)\b", RegexOptions.Compiled);

    /// <summary>返回 (区间起,区间止,门禁职业):门禁式段是 `if cond then <区间> end`。区间起止用 Lua 里的 if/for 压栈匹配。</summary>
    public static List<(int From, int To, int Job)> Branches(string src)
    {
        // mask[i] marks code positions, so keywords inside comments or strings are ignored.
        var mask = PosSiteExtractor.BuildCodeMask(src);   // 防注释/字符串里的 if/end
        var res = new List<(int From, int To, int Job)>();
        foreach (Match m in CondRe.Matches(src))
        {
            if (!mask[m.Index]) continue;
            // Converts the matched digit to an int, e.g. '2' gives 2.
            var job = m.Groups[1].Value[0] - '0';
            // The region starts just after `then`.
            var from = m.Index + m.Length;
            var depth = 0;
            // With no closing token found, the region runs to the end of the source.
            var to = src.Length;
            foreach (Match tok in TokRe.Matches(src, from))
            {
                if (!mask[tok.Index]) continue;
                var t = tok.Value;
                if (t is "if" or "for" or "while" or "function") { depth++; continue; }
                if (t is "end")
                {
                    // An `end` at depth 0 belongs to this if and closes the region before it.
                    if (depth == 0) { to = tok.Index; break; }   // 这个 if 自己的 end
                    depth--; continue;
                }
                // A sibling `elseif` or `else` at depth 0 ends this branch; one inside a nested
                // block is ignored.
                if (depth == 0 && t is "elseif" or "else") { to = tok.Index; break; }   // 同层的 elseif/else 结束本分支
            }
            res.Add((from, to, job));
        }
        return res;
    }

    /// <summary>取最内门禁区间(嵌套保险)。 </summary>
    public static int? JobAt(List<(int From, int To, int Job)> branches, int pos)
    {
        // The narrowest range containing pos wins, so nested guards override outer ones; equal
        // widths keep the earlier one.
        int? job = null; var inner = int.MaxValue;
        foreach (var (from, to, j) in branches)
            if (pos >= from && pos < to && to - from < inner) { job = j; inner = to - from; }
        return job;
    }

    /// <summary>预览里的职业名:战士/法师/道士。</summary>
    public static readonly string[] JobNames = ["战士", "法师", "道士"];
}
