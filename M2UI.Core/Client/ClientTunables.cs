namespace M2UI.Core.Client;

using System.Text.RegularExpressions;
using M2UI.Core.Editing;
using Edit = M2UI.Core.Editing.BytePatcher.Edit;

/// <summary>
/// 客户端版本与 HUD 开关。改的是 <c>mir2.def.init</c> 与 <c>mir2.bzconfig</c> 的文本。
/// </summary>
public static partial class ClientTunables
{
    /// <summary>版本的「改动口」单元名。</summary>
    public const string InitModule = "mir2.def.init";

    /// <summary>HUD 开关所在单元名。</summary>
    public const string BzConfigModule = "mir2.bzconfig";

    /// <summary>支持的版本号(<c>def.gameVersionType</c>)。176 / 180 / 185。</summary>
    /// <remarks>Versões conhecidas dos marcadores <c>9 menos lado *N</c>: 940 / 4760 / 4124.</remarks>
    public static readonly string[] KnownVersions = { "176", "180", "185", "940", "4760", "4124" };

    /// <summary>
    /// Only the first match is read or rewritten; any later gameVersionType lines are left as they
    /// are.
    /// </summary>
    private static readonly Regex VersionRe = new("def\\.gameVersionType\\s*=\\s*\"(\\d+)\"", RegexOptions.Compiled);
    /// <summary>
    /// A new compiled Regex is built on every call, once per flag name per read or write.
    /// </summary>
    private static Regex FlagRe(string name) => new("def\\." + Regex.Escape(name) + "\\s*=\\s*(true|false)", RegexOptions.Compiled);

    /// <summary>Versão lida; <c>null</c> quando ausente ou quando os casamentos
    /// divergem entre si.</summary>
    public static string? ReadVersion(string initText)
    {
        var m = VersionRe.Match(initText);
        if (m.Success) return m.Groups[1].Value;
        // This early exit turns a text with no version marker into null rather than an empty list.
        if (!VersionMarker.Match(initText).Success)
        {
            return null;
        }

        // Every capture is compared, so a text whose markers all carry "4760" yields "4760", while
        // one "940" plus one "4124" yields null.
        var values = VersionMarker.Matches(initText).Select(m => m.Groups[1].Value).Distinct().ToList();
        return values.Count == 1 ? values[0] : null;
    }

    /// <summary>改版本号 —— 原地替换引号里的值,行的其余部分不动。</summary>
    /// <remarks>Sem a linha <c>def.gameVersionType</c>, reescreve os casamentos
    /// <c>9 menos lado *N</c>.</remarks>
    public static string WriteVersion(string initText, string target)
    {
        // The target is checked before the text is searched, so an unknown version throws
        // ArgumentException even when the line is missing.
        if (!KnownVersions.Contains(target)) throw new ArgumentException($"未知版本 {target},支持: {string.Join("/", KnownVersions)}");
        var m = VersionRe.Match(initText);
        if (!m.Success && VersionMarker.Match(initText).Success) return VersionMarker.Replace(initText, $"9 menos lado *{target}");
        if (!m.Success) throw new InvalidDataException("mir2.def.init 里找不到 def.gameVersionType = \"...\" 行");
        var g = m.Groups[1];   // "176" / "180" / "185"
        // Only the digits inside the quotes are replaced, so spacing and the rest of the line stay
        // byte-for-byte. For example, "176" becomes "185" at the same index.
        return BytePatcher.Apply(initText, [new Edit(g.Index, g.Length, target)]);
    }

    /// <summary>
    /// A missing line reads as false here, but WriteSwitches throws for the same missing line.
    /// Without a <c>def.showTasks</c> line the three <c>= 1 and 1 or 0</c> assignments are read.
    /// </summary>
    public static HudSwitches ReadSwitches(string bzconfigText)
    {
        if (AndOrSwitches(bzconfigText) is { } andOr)
        {
            return new HudSwitches(
                Flag(andOr.Groups["tasks"].Value),
                Flag(andOr.Groups["hero"].Value),
                Flag(andOr.Groups["big"].Value));
        }

        return new(ReadFlag(bzconfigText, "showTasks") ?? false,
               ReadFlag(bzconfigText, "showHeroBtns") ?? false,
               ReadFlag(bzconfigText, "BIGAttackBtn") ?? false);
    }

    /// <summary>
    /// The three <c>= 1 and 1 or 0</c> assignments when the text has no <c>def.showTasks</c> line,
    /// else null. Only the first match is read, and all three assignments must follow each other
    /// with only whitespace between them.
    /// </summary>
    private static Match? AndOrSwitches(string bzconfigText)
        => ReadFlag(bzconfigText, "showTasks") is null && HudSwitchesRegex.Match(bzconfigText) is { Success: true } m ? m : null;

    /// <summary>读 <paramref name="name"/> 对应那行字面量 <c>true</c>/<c>false</c>;没有这行就是 <see langword="null"/>。</summary>
    /// <remarks>Um flag por nome, com ou sem o prefixo <c>is_</c>, quando não há linha <c>def.NAME</c>.</remarks>
    public static bool? ReadFlag(string bzconfigText, string name)
    {
        var m = FlagRe(name).Match(bzconfigText);
        if (m.Success) return m.Groups[1].Value == "true";
        return name switch
        {
            "is_tasks" or "tasks" => ReadSwitches(bzconfigText).ShowTasks,
            "is_heroBtns" or "heroBtns" => ReadSwitches(bzconfigText).ShowHeroBtns,
            "is_attack" or "attack" => ReadSwitches(bzconfigText).BigAttackBtn,
            "is_scene" or "scene" => !ModularMainRegex.IsMatch(bzconfigText),
            _ => null
        };
    }

    /// <summary>批量改开关 —— 一次应用全部改动,返回新文本与改动数。只动字面量位置。</summary>
    public static (string Text, int Changed) WriteSwitches(string bzconfigText, HudSwitches target)
    {
        var edits = new List<Edit>();
        if (AndOrSwitches(bzconfigText) is { } andOr)
        {
            // Without def lines, each flag is the digit before "and 1 or 0", rewritten in place.
            foreach (var (group, want) in new[] { ("tasks", target.ShowTasks), ("hero", target.ShowHeroBtns), ("big", target.BigAttackBtn) })
                if (Flag(andOr.Groups[group].Value) != want) edits.Add(new Edit(andOr.Groups[group].Index, 1, want ? "1" : "0"));
            return (BytePatcher.Apply(bzconfigText, edits), edits.Count);
        }
        void Want(string name, bool want)
        {
            // Every match uses the original text, so the edit indexes all refer to one unchanged
            // string and are applied together in a single Apply call.
            var m = FlagRe(name).Match(bzconfigText);
            if (!m.Success) throw new InvalidDataException($"mir2.bzconfig 里找不到 def.{name} = true/false 行");
            var g = m.Groups[1];
            var cur = g.Value;
            var next = want ? "true" : "false";
            if (cur != next) edits.Add(new Edit(g.Index, g.Length, next));   // 只在现值与目标不同才产生改动
        }
        Want("showTasks", target.ShowTasks);
        Want("showHeroBtns", target.ShowHeroBtns);
        Want("BIGAttackBtn", target.BigAttackBtn);
        // When every flag already matches, the edit list is empty and Changed is 0.
        return (BytePatcher.Apply(bzconfigText, edits), edits.Count);
    }
}
