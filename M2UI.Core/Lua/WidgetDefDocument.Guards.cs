/*
 * Reads a widget definition Lua file without running it. Brace scanning locates three named tables
 * and every NAME[#NAME+1] append, and ReadEntryAt splits each table literal into raw fields that
 * keep their offsets and text in Source. Parse builds control definitions from WIDGET_CONFIG, and
 * layout entries from the other two tables and from the appends. Each append is classified by the
 * innermost if that encloses it. GuardAt finds that if by walking the source from the start with a
 * keyword stack, skipping strings and comments.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace M2UI.Core.Lua;

/// <summary>讀取 engine DLC 的 <c>lua/file/widget_def.lua</c>。
/// <list type="number">
///   <item><c>local WIDGET_CONFIG = { ... }</c> — 控制項類型宣告</item>
///   <item><c>local DEFAULT_CONFIG = { ... }</c> — 預設按鍵配置（所有平台共用）</item>
///   <item><c>local PC_CONFIG = { ... }</c> — PC 平台額外註冊的按鍵</item>
///   <item><c>X[#X+1] = { ... }</c> — append，可能包在 <c>if cond then ... [else ...] end</c> 守衛內，
///   依 cond 分類（<see cref="GuardKind"/>）</item>
/// </list></summary>
public sealed partial class WidgetDefDocument
{
    // ============================================================ Parsing

    /// <summary>
    /// Trim removes every leading and trailing quote, space and tab, so both quote styles and any
    /// padding go.
    /// </summary>
    static string? Str(RawEntry e, string name) => e.Field(name)?.ValRaw.Trim('"', '\'', ' ', '\t');

    static LayoutEntry ToEngineLayout(RawEntry raw, AppendGuard? guard = null)
    {
        // KeyIsStatic is true only when the raw KEY value starts with a quote, meaning a string
        // literal rather than an expression.
        var key = raw.Field("KEY");
        return new LayoutEntry
        {
            Key = key?.ValRaw.Trim('"', '\'', ' ', '\t'),
            KeyIsStatic = key is not null && key.ValRaw.Length > 0 && key.ValRaw[0] is '"' or '\'',
            Raw = raw,
            Guard = guard,
        };
    }

    // ============================================================ Classification of guarded appends

    static AppendGuard EvaluateAppend(string src, RawEntry raw)
    {
        var (cond, inElse) = GuardAt(src, raw.Start); // raw.Start is the '{' of the append — look for the enclosing guard
        // ThenBranch is the negation of InElse. An append outside any if gets an empty condition
        // and is therefore Active.
        return new AppendGuard(Classify(cond), !inElse, cond.Trim());
    }

    /// <summary>
    /// Rules are tried in order and the first match wins: x == nil and y is Suppressed, is_voice
    /// and y is ApiCondition, a ~= 1 or b is ActiveWeak, a ~= 1 is AssertViolating, MODE == 'pc' or
    /// (LVL == 2) is Active, and a bare flag is Unparsed.
    /// </summary>
    static GuardKind Classify(string cond)
    {
        // 無守衛：整表 append
        if (cond.Length == 0) return GuardKind.Active;
        // `x == nil` 類條件
        if (Regex.IsMatch(cond, @"==\s*nil\b|\bnil\s*==", RegexOptions.IgnoreCase))
            return GuardKind.Suppressed;
        // has_\w+ matches any whole identifier starting with has_.
        if (Regex.IsMatch(cond, @"\b(?:ios_is10_plus|is_voice|has_\w+)\b")) return GuardKind.ApiCondition;
        if (Regex.IsMatch(cond, @"\b(?:and|or|not)\b")) return GuardKind.ActiveWeak;
        if (Regex.IsMatch(cond, @"~=|<=|>=")) return GuardKind.AssertViolating;
        // 簡單 const == value
        if (Regex.IsMatch(cond, @"^\(?\s*[A-Za-z_][\w.]*\s*==\s*(?:'[^']*'|""[^""]*""|-?\d+(?:\.\d+)?)\s*\)?$"))
            return GuardKind.Active;
        return GuardKind.Unparsed;
    }

    /// <summary>由檔頭掃到 append 位置，以區塊堆疊找出最內層的 if 守衛與其所在分支。</summary>
    static (string Cond, bool InElse) GuardAt(string src, int appendOpen)
    {
        // Frames are classes, so the TryPeek results below are the stacked objects themselves and
        // the field writes stick; value-type frames would change only copies.
        var stack = new Stack<Frame>();
        int i = 0;
        while (i < appendOpen)
        {
            char c = src[i];
            if (c == '-' && i + 1 < src.Length && src[i + 1] == '-') { i = SkipComment(src, i); continue; }
            if (c is '"' or '\'') { i = SkipString(src, i); continue; }
            if (!IsIdentStart(c)) { i++; continue; }

            int s = i;
            while (i < src.Length && IsIdentChar(src[i])) i++;
            if (s > 0 && src[s - 1] is '.' or ':') continue; // field access, not a keyword

            // A for or while expects a do that must not open its own frame. end and until pop
            // whatever frame is on top, and an unmatched end on an empty stack is ignored.
            switch (src[s..i])
            {
                case "if":
                    stack.Push(new Frame { Kind = 'i', CondStart = i });
                    break;
                case "elseif":
                    // elseif restarts condition capture and returns to the then branch, so an
                    // append after elseif B then reports B.
                    if (stack.TryPeek(out var fe) && fe.Kind == 'i') { fe.CondStart = i; fe.Cond = null; fe.InElse = false; }
                    break;
                case "then":
                    // Only the first then after the if or elseif is captured. The condition is the
                    // text between that keyword and then.
                    if (stack.TryPeek(out var ft) && ft.Kind == 'i' && ft.Cond is null) ft.Cond = src[ft.CondStart..s].Trim();
                    break;
                case "else":
                    if (stack.TryPeek(out var fl) && fl.Kind == 'i') fl.InElse = true;
                    break;
                case "for":
                case "while":
                    stack.Push(new Frame { Kind = 'l', NeedsDo = true });
                    break;
                case "do":
                    if (stack.TryPeek(out var fd) && fd.NeedsDo) fd.NeedsDo = false;
                    else stack.Push(new Frame { Kind = 'd' });
                    break;
                case "function":
                    stack.Push(new Frame { Kind = 'f' });
                    break;
                case "repeat":
                    stack.Push(new Frame { Kind = 'r' });
                    break;
                case "end":
                case "until":
                    if (stack.Count > 0) stack.Pop();
                    break;
            }
        }

        // Stack enumeration starts at the top, so the innermost if wins even when a loop or
        // function lies inside it. Example: if A then T[#T+1] = {...} else T[#T+1] = {...} end
        // gives (A, false) and then (A, true).
        foreach (var f in stack)
            if (f.Kind == 'i') return (f.Cond ?? "", f.InElse);
        return ("", false);
    }

    /// <summary>
    /// ASCII only, matching Lua identifiers.
    /// </summary>
    internal static bool IsIdentStart(char c) => c == '_' || char.IsAsciiLetter(c);
    internal static bool IsIdentChar(char c) => c == '_' || char.IsAsciiLetterOrDigit(c);

    static int SkipComment(string src, int i)
    {
        // Handles the same comment forms as StripComments, except that a line comment also
        // consumes its newline. An unclosed block comment runs to the end.
        if (i + 3 < src.Length && src[i + 2] == '[' && src[i + 3] == '[')
        {
            int close = src.IndexOf("]]", i + 4, StringComparison.Ordinal);
            return close < 0 ? src.Length : close + 2;
        }
        int nl = src.IndexOf('\n', i);
        return nl < 0 ? src.Length : nl + 1;
    }

    static int SkipString(string src, int i)
    {
        // Returns the index after the closing quote. An unterminated string ends after its
        // newline, and the clamp keeps a trailing backslash in range.
        char q = src[i++];
        while (i < src.Length && src[i] != q && src[i] != '\n')
            i += src[i] == '\\' ? 2 : 1;
        return Math.Min(i + 1, src.Length);
    }

    /// <summary>cond 扫描 Frame；<see cref="Kind"/>：'i' if ... then ... end；'f' function ... end；'l' for/while ... do ... end；
    /// 'd' do ... end（独立 do 块，非 for/while 携带）；'r' repeat ... until cond；'i' Frame 的 Cond 在 "then" 到达时填，
    /// <see cref="InElse"/>=true 表示位于 else 分支。</summary>
    sealed class Frame
    {
        public required char Kind { get; init; } // 'i' = if, 'l' = for/while, 'd' = do, 'f' = function, 'r' = repeat
        /// <summary>
        /// Null until the matching then is read; set once per if or elseif.
        /// </summary>
        public string? Cond;
        public int CondStart;
        public bool InElse;
        /// <summary>
        /// True for a for or while frame until its do is read.
        /// </summary>
        public bool NeedsDo;  // 'l' Frame 初始 true 直到 do 到达
    }
}
