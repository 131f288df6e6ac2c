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

/// <summary>欄位範圍 (0-based, closed-open [Start, Start+Length))</summary>
public sealed record ValueSpan(int Start, int Length, string Raw)
{
    /// <summary>
    /// One past the last character: Start 10 with Length 3 ends at 13.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>單欄原始身份：欄名 / 值起迄 / 值原文。由 <see cref="WidgetDefDocument.ReadEntryAt"/> 產出。</summary>
public sealed class RawField
{
    public required string Name { get; init; }
    public required int ValStart { get; init; }
    public required int ValLen { get; init; }
    public required string ValRaw { get; init; }
    /// <summary>陣列項欄（無 key）— name 為 synthetic `#` 而非真實欄名。</summary>
    public bool IsArrayItem => Name == "#";
    /// <summary>Span view of the value.</summary>
    public ValueSpan Span => new(ValStart, ValLen, ValRaw);
}

/// <summary>一條結構化讀出的 entry：`{ ... }` 區塊的起迄 + 欄位清單。</summary>
public sealed class RawEntry
{
    public required int Start { get; init; }
    public required int End { get; init; } // inclusive
    public List<RawField> Fields { get; } = [];
    /// <summary>
    /// Returns the first field with that name, compared case-sensitively, unlike LuaValue.Field.
    /// </summary>
    public RawField? Field(string name) => Fields.Find(f => f.Name == name);
}

/// <summary>WIDGET_CONFIG 中的一個控制項定義。</summary>
public sealed class ControlDef
{
    public required string Key { get; init; }
    public string? Class { get; init; }
    public string? BtnType { get; init; }
    public string? BtnId { get; init; }
    public string? Name { get; init; }
    public string? Desc { get; init; }
    public int? Id { get; init; }
    public bool BanRemove { get; init; }
    /// <summary>原始 entry（欄位位置與原文）。</summary>
    public required RawEntry Raw { get; init; }

    /// <summary>X 欄的原始值範圍（若存在）。</summary>
    public ValueSpan? FixedXSpan => Raw.Field("X")?.Span;
    public ValueSpan? FixedYSpan => Raw.Field("Y")?.Span;

    /// <summary>可讀的 X 表示式（來自 Lua DSL）— 回傳 <see cref="LuaExpr"/>；若欄位不存在回 null。</summary>
    public LuaExpr? FixedX => Raw.Field("X") is { } f ? LuaExpr.Parse(f.ValRaw) : null;
    /// <summary>
    /// Parsed afresh on each access; null only when the entry has no Y field.
    /// </summary>
    public LuaExpr? FixedY => Raw.Field("Y") is { } f ? LuaExpr.Parse(f.ValRaw) : null;
}

/// <summary>對 append 守衛條件的分類</summary>
public enum GuardKind
{
    /// <summary>無守衛，或為簡單的 const == value 比較 → 視為 Default</summary>
    Active,
    /// <summary>條件恒假（如 `x == nil`）→ 整段 append 不會跑</summary>
    Suppressed,
    /// <summary>包含 ios_is10_plus() / is_voice / has_* 等執行期 API 條件</summary>
    ApiCondition,
    /// <summary>使用遊戲 Lua 端會 assert 的比較（~= / &lt;= / &gt;=）</summary>
    AssertViolating,
    /// <summary>以 and / or / not 組合的複合條件</summary>
    ActiveWeak,
    /// <summary>無法判定 — UI 顯示以備人工確認</summary>
    Unparsed,
}

/// <summary>一段守衛（`if cond then ... [else ...] end`）的分類結果</summary>
/// <param name="Kind">條件分類。</param>
/// <param name="ThenBranch">此 append 位於 then 分支（false = else 分支）。</param>
/// <param name="Condition">條件表示式原文（去掉 if / then）— UI 提示顯示用。</param>
public sealed record AppendGuard(GuardKind Kind, bool ThenBranch, string Condition);

/// <summary>一條按鍵配置 entry：整表內的項目，或 `X[#X+1] = {...}` append（可能帶守衛）。</summary>
public sealed class LayoutEntry
{
    public string? Key { get; init; }
    public bool KeyIsStatic { get; init; }
    public required RawEntry Raw { get; init; }
    /// <summary>若此 entry 為 append，記下守衛分類與所在分支</summary>
    public AppendGuard? Guard { get; set; }
    /// <summary>X 欄範圍</summary>
    public ValueSpan? XSpan => Raw.Field("X")?.Span;
    public ValueSpan? YSpan => Raw.Field("Y")?.Span;
    public ValueSpan? BtnposSpan => Raw.Field("BTNPOS")?.Span;
    /// <summary>可讀的 X/Y 表示式（直值或 Lua DSL）。</summary>
    public LuaExpr? X => Raw.Field("X") is { } f ? LuaExpr.Parse(f.ValRaw) : null;
    public LuaExpr? Y => Raw.Field("Y") is { } f ? LuaExpr.Parse(f.ValRaw) : null;
    /// <summary>BTNPOS 字串（去引號）；不存在時為空字串。</summary>
    public string Btnpos => Raw.Field("BTNPOS")?.ValRaw.Trim('"', '\'', ' ', '\t') ?? "";
}

/// <summary>讀取 engine DLC 的 <c>lua/file/widget_def.lua</c>。
/// <list type="number">
///   <item><c>local WIDGET_CONFIG = { ... }</c> — 控制項類型宣告</item>
///   <item><c>local DEFAULT_CONFIG = { ... }</c> — 預設按鍵配置（所有平台共用）</item>
///   <item><c>local PC_CONFIG = { ... }</c> — PC 平台額外註冊的按鍵</item>
///   <item><c>X[#X+1] = { ... }</c> — append，可能包在 <c>if cond then ... [else ...] end</c> 守衛內，
///   依 cond 分類（<see cref="GuardKind"/>）</item>
/// </list></summary>
public sealed class WidgetDefDocument
{
    public string Source { get; private init; } = "";
    public IReadOnlyList<ControlDef> Config { get; private init; } = [];
    public IReadOnlyDictionary<string, ControlDef> ConfigByKey { get; private init; } = new Dictionary<string, ControlDef>();
    /// <summary>DEFAULT_CONFIG 中的所有 entry（依檔中順序）。</summary>
    public IReadOnlyList<LayoutEntry> Default { get; private init; } = [];
    /// <summary>PC_CONFIG 中的所有 entry</summary>
    public IReadOnlyList<LayoutEntry> DefaultPc { get; private init; } = [];
    /// <summary>所有 append（含守衛分類）</summary>
    public IReadOnlyList<LayoutEntry> ConditionalAppends { get; private init; } = [];

    // ============================================================ Parsing

    public static WidgetDefDocument Parse(string source)
    {
        var config = new List<ControlDef>();
        var configByKey = new Dictionary<string, ControlDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in ParseNamedTable(source, "WIDGET_CONFIG"))
        {
            var key = Str(k, "KEY");
            // Entries without KEY produce no control definition.
            if (key is null) continue;
            // ID becomes null unless it is a plain integer. BANREMOVE is true only for the literal
            // true, in any letter case.
            var cdef = new ControlDef
            {
                Key = key,
                Raw = k,
                Class = Str(k, "CLASS"),
                BtnType = Str(k, "BTNTYPE"),
                BtnId = Str(k, "BTNID"),
                Name = Str(k, "NAME"),
                Desc = Str(k, "DESC"),
                Id = k.Field("ID") is { } id && int.TryParse(id.ValRaw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (int?)null,
                BanRemove = k.Field("BANREMOVE") is { } br && string.Equals(br.ValRaw.Trim(), "true", StringComparison.OrdinalIgnoreCase),
            };
            config.Add(cdef);
            // TryAdd keeps the first definition of a duplicate key (case-insensitive); later ones
            // appear only in Config.
            configByKey.TryAdd(key, cdef);
        }

        var appends = ParseAppends(source);
        // Guards are computed in the same order as the appends, so guards[i] belongs to
        // appends[i].
        var guards = ClassifyAppends(source, appends);

        return new WidgetDefDocument {
            Source = source,
            Config = config,
            ConfigByKey = configByKey,
            Default = ParseNamedTable(source, "DEFAULT_CONFIG").ConvertAll(r => ToLayout(r)),
            DefaultPc = ParseNamedTable(source, "PC_CONFIG").ConvertAll(r => ToLayout(r)),
            ConditionalAppends = appends.Select((r, i) => ToLayout(r, guards[i])).ToList()
        };
    }

    /// <summary>依每條 append 外層守衛條件分級。</summary>
    public static List<AppendGuard> ClassifyAppends(string src, IReadOnlyList<RawEntry> appends)
    {
        var result = new List<AppendGuard>(appends.Count);
        foreach (var raw in appends)
        {
            result.Add(EvaluateAppend(src, raw));
        }
        return result;
    }

    /// <summary>讀取名為 NAME 的整表 constructor（WIDGET_CONFIG / DEFAULT_CONFIG / PC_CONFIG）內的每個子表。</summary>
    public static List<RawEntry> ParseNamedTable(string src, string name)
    {
        // The lookbehind rejects matches inside longer names or after a dot, so MY_PC_CONFIG and
        // cfg.PC_CONFIG are not taken. The match ends on the brace, hence Index + Length - 1.
        var mi = Regex.Match(src, @"(?<![\w.])" + Regex.Escape(name) + @"\s*=\s*\{", RegexOptions.CultureInvariant);
        if (!mi.Success) return [];
        var table = ReadEntryAt(src, mi.Index + mi.Length - 1);
        var result = new List<RawEntry>();
        foreach (var f in table.Fields)
            if (f.ValRaw.StartsWith('{')) result.Add(ReadEntryAt(src, f.ValStart));
        return result;
    }

    /// <summary>解析所有 `X[#X+1] = {...}` append。</summary>
    public static List<RawEntry> ParseAppends(string src)
    {
        var results = new List<RawEntry>();
        // The backreference requires the same name on both sides of the brackets.
        var appendRe = new Regex(@"(?<name>[A-Za-z_]\w*)\s*\[\s*#\s*\k<name>\s*\+\s*1\s*\]\s*=\s*\{", RegexOptions.CultureInvariant);
        int pos = 0;
        while (true)
        {
            var mi = appendRe.Match(src, pos);
            if (!mi.Success) break;
            int open = mi.Index + mi.Length - 1;
            results.Add(ReadEntryAt(src, open));
            // skip past the whole append entry so nested appends inside (none in practice) are not re-matched
            (_, pos) = LuaTableScan.Skip(src, open);
        }
        return results;
    }

    /// <summary>讀取左大括號起算的一個 entry：掃描其頂層的具名欄位（`name = v` / `["name"] = v` / `[n] = v`）
    /// 與陣列項（欄名 `#`），填入 <see cref="RawEntry"/>。巢狀 table 的值原文保留為 `{...}`。</summary>
    public static RawEntry ReadEntryAt(string src, int openBrace)
    {
        (_, int end) = LuaTableScan.Skip(src, openBrace);
        // Skip's second result is treated as one past the closing brace. End therefore holds the
        // brace itself, and close stops the field scan before it.
        var entry = new RawEntry { Start = openBrace, End = end - 1 }; // inclusive end 0-based
        int close = Math.Min(end - 1, src.Length);
        int i = openBrace + 1;

        while (true)
        {
            // 跳過空白、分隔符與註解
            while (i < close)
            {
                char ch = src[i];
                // Separators and whitespace between fields are passed over, and a comment here is
                // skipped whole.
                if (ch is ',' or ';' || char.IsWhiteSpace(ch)) i++;
                else if (ch == '-' && i + 1 < close && src[i + 1] == '-') i = SkipComment(src, i);
                else break;
            }
            if (i >= close) break;

            string name = "#";
            // Without a key = prefix, the value is an array item named #.
            int afterKey = KeyEnd(src, i, close, out var key);
            if (afterKey >= 0)
            {
                name = key;
                i = afterKey;
            }
            while (i < close && char.IsWhiteSpace(src[i])) i++;

            // 值：到頂層的 , 或 ; 為止
            int vs = i, ve = i, depth = 0;
            // Depth counts braces, parentheses and brackets, so commas inside nested tables or
            // calls stay in the value. Strings and comments are skipped whole, so their commas do
            // not count.
            while (i < close)
            {
                char ch = src[i];
                if (ch == '-' && i + 1 < close && src[i + 1] == '-') { i = SkipComment(src, i); continue; }
                if (ch is '"' or '\'') { i = SkipString(src, i); ve = i; continue; }
                if (depth == 0 && (ch is ',' or ';')) break;
                if (ch is '{' or '(' or '[') depth++;
                else if (ch is '}' or ')' or ']') depth--;
                // ve trails the last non-blank character, so trailing spaces and a trailing
                // comment are left out of the raw value. Example: { KEY = "A", X = ScreenW/2 - 40
                // -- note, then a newline, then , {1,2} } yields KEY raw "A", X raw ScreenW/2 - 40
                // and # raw {1,2}.
                if (!char.IsWhiteSpace(ch)) ve = i + 1;
                i++;
            }
            ve = Math.Min(ve, src.Length);
            entry.Fields.Add(new RawField { Name = name, ValStart = vs, ValLen = ve - vs, ValRaw = src[vs..ve] });
        }

        return entry;
    }

    static int KeyEnd(string src, int i, int close, out string key)
    {
        key = "";
        int keyStart, keyStop, j;
        if (src[i] == '[')
        {
            if (i + 1 < close && src[i + 1] == '[') return -1; // long string literal
            // The key text runs to the first ], so ["name"] gives name and [1] gives 1 once the
            // quotes are trimmed.
            int rb = src.IndexOf(']', i);
            if (rb < 0 || rb >= close) return -1;
            keyStart = i + 1; keyStop = rb; j = rb + 1;
        }
        else if (IsIdentStart(src[i]))
        {
            j = i;
            while (j < close && IsIdentChar(src[j])) j++;
            keyStart = i; keyStop = j;
        }
        else return -1;

        while (j < close && char.IsWhiteSpace(src[j])) j++;
        // An = followed by another = is a comparison, not a key, so x == 1 inside an array is read
        // as an item.
        if (j >= close || src[j] != '=' || (j + 1 < src.Length && src[j + 1] == '=')) return -1;
        key = src[keyStart..keyStop].Trim().Trim('"', '\'');
        return j + 1;
    }

    /// <summary>
    /// Trim removes every leading and trailing quote, space and tab, so both quote styles and any
    /// padding go.
    /// </summary>
    static string? Str(RawEntry e, string name) => e.Field(name)?.ValRaw.Trim('"', '\'', ' ', '\t');

    static LayoutEntry ToLayout(RawEntry raw, AppendGuard? guard = null)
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
        if (cond.Contains("nil", StringComparison.OrdinalIgnoreCase) && cond.Contains("==", StringComparison.Ordinal))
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
    static bool IsIdentStart(char c) => c == '_' || char.IsAsciiLetter(c);
    static bool IsIdentChar(char c) => c == '_' || char.IsAsciiLetterOrDigit(c);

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
        public bool NeedsDo;
    }
}
