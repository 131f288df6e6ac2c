/*
 * Builds a preview scene of the auto-skill entries set up for one job. It takes the source spans
 * of that job's branches from JobGuards and reads the autoSkills table found inside each span.
 * Every table-valued entry becomes a locked box on a three-column grid near the bottom of the
 * canvas.
 */
using System.Text.RegularExpressions;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Render;

namespace M2UI.Core.Scene;

/// <summary>
/// 职业·自动技能(mir2.settingConfig)的验证场景。技能表取自当前职业分支里的
/// autoSkills 表(每项 {name,magicId,btn,...}),逐项排成示意框。
/// 这份配置按职业分支运行时拼出来,Note 里明示这一点。
/// </summary>
public static class JobSkillsScene
{
    public const string Module = "mir2.settingConfig";

    public static RenderScene Build(string src, int job, ScreenMetrics m)
    {
        // Out-of-range jobs are pinned to 0..2, which keeps the JobNames lookup below in bounds;
        // for example, 5 becomes 2.
        job = Math.Clamp(job, 0, 2);
        var scene = new RenderScene
        {
            Title = "职业·自动技能(" + JobGuards.JobNames[job] + ")",
            ModuleName = Module,
            Metrics = m,
            SourceText = src,
            IsPanelLocal = false,
            CanvasW = ScreenMetrics.Width,
            CanvasH = m.Height,
        };

        // autoSkills 表只在 jobType == job 的那个 if 块里,别的职业猜的就是错数据
        var branches = JobGuards.Branches(src);
        // n counts across every matching branch, so a second matching branch continues the same
        // grid instead of overlapping the first one.
        int n = 0;
        foreach (var (from, to, branchJob) in branches)
        {
            if (branchJob != job) continue;
            var tm = Regex.Match(src[from..to], @"autoSkills\s*=\s*\{");
            if (!tm.Success) continue;
            // The match index is relative to the branch slice and the match ends on the brace, so
            // this gives the absolute offset of the table's opening brace.
            int tableOpen = from + tm.Index + tm.Length - 1;
            RawEntry? table = WidgetDefDocument.ReadEntryAt(src, tableOpen);
            if (table is null) continue;

            foreach (var f in table.Fields)
            {
                // Only entries whose value is itself a table count as skills; plain values inside
                // autoSkills are skipped.
                if (!f.ValRaw.TrimStart().StartsWith('{')) continue;
                int open = f.ValStart + f.ValRaw.IndexOf('{');
                RawEntry? one = WidgetDefDocument.ReadEntryAt(src, open);
                if (one is null) continue;

                string? name = Unquote(one.Field("name")?.ValRaw) ?? f.Name;
                string btn = Unquote(one.Field("btn")?.ValRaw) ?? "";
                string magic = one.Field("magicId")?.ValRaw.Trim() ?? "?";
                // Cell n sits in column n%3 and row n/3, and rows stack upward; for example, n=4
                // gives X=430 and Y=Height-216.
                scene.Items.Add(new RenderItem
                {
                    Id = "jobskill:" + f.Name,
                    Name = name ?? "",
                    Kind = ItemKind.Box,
                    Source = "cfg",
                    Group = "自动技能",
                    BoxW = 190, BoxH = 48, AnchorX = 0.5, AnchorY = 0.5,
                    X = 200 + n % 3 * 230,
                    Y = m.Height - 140 - n / 3 * 76,
                    Locked = true,
                    Note = $"magicId={magic},开关按钮 {btn}(widget._def config);" +
                           "这份配置在 mir2.settingConfig 的职业分支里,布局由运行时生成,改名称/技能号直接改该文件",
                });
                n++;
            }
        }
        return scene;
    }

    /// <summary>
    /// Trims the text, then strips a matching pair of single or double quotes. Null, or anything
    /// shorter than two characters, gives null, and unquoted text comes back trimmed.
    /// </summary>
    private static string? Unquote(string? raw)
    {
        raw = raw?.Trim();
        return raw is null || raw.Length < 2 ? null
            : raw[0] is '"' or '\'' && raw[^1] == raw[0] ? raw[1..^1] : raw;
    }
}
