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

    public static WidgetDefDocument Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var config = ParseNamedTable(source, "Config"   ).Select(static e => ControlDef.FromEntry(e)).ToList();
        var def    = ParseNamedTable(source, "Default"  ).Select(static e => new LayoutEntry(e)).ToList();
        var defPc  = ParseNamedTable(source, "DefaultPc").Select(static e => new LayoutEntry(e)).ToList();

        // Appends outside the table constructors, e.g. `if config.x == 1 then Default[#Default + 1] = ... end`.
        var appends = ParseAppends(source);
        // ClassifyAppends yields exactly one guard per append, in the same order, which is what
        // lets the loop below pair them by the index i.
        var guards  = ClassifyAppends(source, appends);
        var cond    = new List<LayoutEntry>(appends.Count);
        for (int i = 0; i < appends.Count; i++)
            cond.Add(new LayoutEntry(appends[i]) { Guard = guards[i] });

        // For ConfigByKey, GroupBy keeps source order within each group, so First picks the
        // earliest entry with that key; keys compare ordinally, so "Close" and "close" stay
        // separate.
        return new WidgetDefDocument(source)
        {
            Config = config,
            ConfigByKey = config.GroupBy(static c => c.Key).ToDictionary(static g => g.Key, static g => g.First(), StringComparer.Ordinal),
            Default = def,
            DefaultPc = defPc,
            ConditionalAppends = cond
        };
    }

    /// <summary><see cref="AppendGuard"/> for each append, in the order of <see cref="ParseAppends"/>.</summary>
    public static List<AppendGuard> ClassifyAppends(string src, IReadOnlyList<RawEntry> appends)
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

    /// <summary>
    /// Entries of the table <c>NAME = { ... }</c> (<paramref name="name"/> is the table name,
    /// e.g. <c>Config</c> or <c>Default</c>).
    /// </summary>
    /// <param name="src">The source.</param>
    public static List<RawEntry> ParseNamedTable(string src, string name) =>
        WidgetDefDocument.ReadElements(src, src.IndexOf($"{name} = ", StringComparison.Ordinal));

    /// <summary>
    /// Appends of the form <c>NAME[#NAME + n] = { ... }</c> to <c>Config</c>, <c>Default</c> or <c>DefaultPc</c>.
    /// </summary>
    /// <param name="src">The source.</param>
    /// <returns>The appended entries in source order.</returns>
    public static List<RawEntry> ParseAppends(string src)
    {
        var list = new List<RawEntry>();
        // The backreference requires the same table name inside the brackets, so Default[#Default
        // + 1] matches but Default[#Config + 1] does not; m.Index + m.Length - 1 is the opening
        // brace the pattern ends on.
        foreach (Match m in Regex.Matches(src, @"\b(Config|Default|DefaultPc)\s*\[\s*#\s*\1\s*\+\s*\d+\s*\]\s*=\s*\{"))
        {
            RawEntry e = ReadEntryAt(src, m.Index + m.Length - 1);
            // Appends whose braces never balance come back null and are dropped.
            if (e is not null) list.Add(e);
        }
        return list;
    }

    // ---------- Reading a `{...}` entry ----------

    public static RawEntry ReadEntryAt(string src, int openBrace)
    {
        // depth counts nesting from the brace at openBrace, and end becomes the index of the brace
        // that brings depth back to zero; for "{a={1}}" depth goes 1, 2, 1, 0 and end is the last
        // brace.
        int depth = 0, end = -1;
        for (int i = openBrace; i < src.Length; i++)
        {
            if (src[i] == '{')
                depth++;
            else if (src[i] == '}' && --depth == 0)
            {
                end = i;
                break;
            }
        }
        if (end < 0) return null;
        // ParseEntry gets the span strictly between the two braces.
        return ParseEntry(src, openBrace + 1, end);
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

    private WidgetDefDocument(string source) => Source = source;

    private sealed class Frame
    {
        public string? Cond;           // null — for
        /// <summary>
        /// Index where the if condition text starts; it stays 0 for loop frames.
        /// </summary>
        public int CondStart;
        public bool InElse;
        /// <summary>
        /// Appends in this block cannot be classified by its own condition.
        /// </summary>
        public bool NeedsDo;
        /// <summary>
        /// 'i' for frames opened by if or elseif, 'f' for loops.
        /// </summary>
        public required char Kind { get; init; }
    }
}
