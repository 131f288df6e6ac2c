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

    /// <summary><see cref="AppendGuard"/> for each append of the title-case layout, in the order of <see cref="ParseAppends"/>.</summary>
    private static List<AppendGuard> ClassifyBlockAppends(string src, IReadOnlyList<RawEntry> appends)
    {
        // The capacity matches the append count because the method adds exactly one guard per
        // append.
        var guards = new List<AppendGuard>(appends.Count);
        // Index of the next append still to classify; the walk relies on appends being sorted by
        // Start, as ParseAppends returns them.
        int appendIdx = 0;

        // Open blocks, outermost first.
        var stack = new List<Frame>();

        // Keywords match as whole words in source order; an if match captures the text up to then
        // on the same line as its condition, and elseif matches on its own because else is
        // followed by a word character there.
        foreach (Match m in Regex.Matches(src, @"\bif\b([^\n]*?)then\b|\belse\b|\belseif\b|\bend\b|\bfor\b"))
        {
            // Appends before this keyword are classified by the blocks open at this point.
            while (appendIdx < appends.Count && appends[appendIdx].Start < m.Index)
            {
                // FindEnclosing returns -1 when no open block holds the append, which leads to
                // GuardKind.None.
                int fi = FindEnclosing(stack, appends[appendIdx].Start);
                Frame? fr = fi >= 0 ? stack[fi] : null;

                // Checks run in this order: no block gives None, a block marked NeedsDo gives
                // Opaque even if it has a condition, a block without a condition (a loop) gives
                // Unconditional, and only then is the if condition read by AppendBranch.
                var guard = fr == null              ? new AppendGuard(GuardKind.None)
                            : fr.NeedsDo            ? new AppendGuard(GuardKind.Opaque)
                            : fr.Cond == null       ? new AppendGuard(GuardKind.Unconditional)
                            : AppendBranch(fr);

                guards.Add(guard);
                appendIdx++;
            }

            // Both "if ... then" (group 1 matched) and "elseif" become "if"; "else", "end" and
            // "for" keep their own text.
            string kw = m.Groups[1].Success || m.Value == "elseif" ? "if" : m.Value;

            switch (kw)
            {
                case "if":
                {
                    // An elseif ends the branch before it and shares its end, so it replaces that
                    // block rather than opening one inside it.
                    if (m.Value == "elseif" && stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    // For an elseif, group 1 takes no part in the match, so cond is an empty
                    // string and condStart is 0.
                    var cond = m.Groups[1].Value.Trim();
                    int condStart = m.Groups[1].Index;
                    for (int g = 0; g < stack.Count; g++)
                    {
                        var fr = stack[g];
                        char gk = fr.Cond == null ? '?' : !fr.InElse                ? '+' : '-';
                        if (gk != fr.Kind)
                            fr.NeedsDo = true;
                    }
                    // Kind stores the first letter of kw, 'i' here, and CondStart lets
                    // FindEnclosing pass over this frame for positions before its condition.
                    stack.Add(new Frame { Kind = kw[0], Cond = cond, CondStart = condStart });
                    break;
                }
                case "else":
                    // else only moves the innermost open block to its else branch; with no open
                    // block it is ignored.
                    if (stack.Count > 0) stack[^1].InElse = true;
                    break;
                case "end":
                    // end closes the innermost open block of either kind; an end with an empty
                    // stack is ignored.
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    break;
                default: // for
                    // Inside a loop the `#tbl` index of an append is not known, so every enclosing block
                    // becomes opaque.
                    for (int g = 0; g < stack.Count; g++)
                        stack[g].NeedsDo = true;
                    stack.Add(new Frame { Kind = 'f' }); // closed by its `end`
                    break;
            }
        }
        // Appends after the last keyword are never reached inside the loop and get GuardKind.None,
        // which keeps the count at one guard per append.
        while (appendIdx < appends.Count)
        {
            guards.Add(new AppendGuard(GuardKind.None));
            appendIdx++;
        }
        return guards;
    }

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
}
