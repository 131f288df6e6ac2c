/*
 * Turns the text of a widget definition script into its three layout tables and the appends made
 * to them outside their constructors. Parse reads each named table from the first "NAME = "
 * occurrence in the source, then finds appends by regex, matches their braces with ReadEntryAt and
 * gives each one a guard from ClassifyAppends. Guards come from a single forward scan over the if,
 * elseif, else, end and for keywords, which keeps a stack of open blocks. Each append is judged by
 * the stack as it stands at the first keyword after it. Guards and appends are paired by index, so
 * both lists must stay in source order.
 */
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>
/// Parsed widget definition file: the <c>Config</c>, <c>Default</c> and <c>DefaultPc</c> tables
/// and the appends to them that sit outside the table constructors.
/// </summary>
public sealed partial class WidgetDefDocument
{
    /// <summary>Original source text.</summary>
    public string Source { get; }

    /// <summary>Entries of the <c>Config</c> table.</summary>
    public IReadOnlyList<ControlDef> Config { get; private init; }
    /// <summary><see cref="Config"/> by key; for duplicate keys the first entry wins.</summary>
    public IReadOnlyDictionary<string, ControlDef> ConfigByKey { get; private init; }
    /// <summary>Entries of the <c>Default</c> table.</summary>
    public IReadOnlyList<LayoutEntry> Default { get; private init; }
    /// <summary>Entries of the <c>DefaultPc</c> table.</summary>
    public IReadOnlyList<LayoutEntry> DefaultPc { get; private init; }
    /// <summary>
    /// Entries appended with <c>NAME[#NAME + n] = { ... }</c>, each with its <see cref="AppendGuard"/>.
    /// </summary>
    public IReadOnlyList<LayoutEntry> ConditionalAppends { get; private init; }

    /// <summary>Innermost frame that contains <paramref name="pos"/> (for an <c>if</c>, from <see cref="Frame.CondStart"/> on).</summary>
    private static int FindEnclosing(List<Frame> stack, int pos)
    {
        // Scans from the innermost frame outward; loop frames always qualify, and if frames only
        // for positions at or after their condition.
        for (int g = stack.Count - 1; g >= 0; g--)
        {
            var f = stack[g];
            if (f.Cond == null || pos >= f.CondStart) return g;
        }
        return -1;
    }

    /// <summary>
    /// Guard for an append inside an <c>if</c>: <c>not ...</c> and <c>a.b == n</c> / <c>a.b ~= n</c>
    /// are simple, anything else is opaque.
    /// </summary>
    private static AppendGuard AppendBranch(Frame fr)
    {
        // For a not condition, ThenBranch is simply InElse and no Condition text is kept.
        if (Regex.IsMatch(fr.Cond, @"^not\b")) return new AppendGuard(GuardKind.Simple, ThenBranch: fr.InElse);

        // The pattern is unanchored, so the first a.b ==/~= n part anywhere in the condition is
        // taken, and only that part is stored as Condition.
        var m = Regex.Match(fr.Cond, @"(\w+)\.(\w+)\s*(==|~=)\s*(\d+)\b");
        if (m.Success)
        {
            bool eq   = m.Groups[3].Value == "==";
            // Example: "config.x ~= 1" in the else branch gives eq false, so then starts false and
            // InElse flips it to true.
            bool then = eq;                             // v == n  → then   ; v ~= n  → else
            if (fr.InElse) then = !then;
            return new AppendGuard(GuardKind.Simple, ThenBranch: then, Condition: m.Value);
        }

        return new AppendGuard(GuardKind.Opaque);
    }

    private WidgetDefDocument(string source) => Source = source;
}
