using System.Globalization;
using System.Text.RegularExpressions;
using M2UI.Core.Scene;

namespace M2UI.Core.Lua;

/// <summary>WidgetDef.lua 的一个 <c>field = value</c> 半行。arr 索引式无名字段 <see cref="Name"/> = ""。
/// <see cref="ValRaw"/> 只帮助手工定位 span（至值 expr end，不含其后注释/分隔符）。</summary>
public sealed partial class RawField
{
    public required string Name { get; init; }
    public required int ValStart { get; init; }
    public required int ValLen { get; init; }
    public required string ValRaw { get; init; }

    /// <summary>是否 arr 索引式项（<c>{expr, ...}</c> 形式，无显式 key）。作 plan 碰撞集隔离索引：
    /// 两条 arr 项的 Name 都是 ""，相等会让 plan 把两条不同 arr 项算成"同一 span"冲突。
    /// 条件 = <see cref="Name"/> 为空（构造上唯一的 arr 索引形态，bracket 形式恒有名）。</summary>
    public bool IsArrayItem => Name.Length == 0;
}

/// <summary>WidgetDef.lua 里一条表项 entry（如 <c>{ key="Foo", class=..., id=3 }</c>）。parse 覆盖
/// <c>name = value</c> 与 <c>[expr] = value</c> 两种显式命名字段 + 无名索引项（<see cref="RawField.Name"/> = ""）。</summary>
public sealed partial class RawEntry
{
    /// <summary>entry 源范围（半开，{ 到 }）。insert 类 EditOp 的插入点。</summary>
    public required int Start { get; init; }
    public required int End { get; init; }
    public List<RawField> Fields { get; } = new();

    /// <summary>取指定命名字段；缺失返回 null。</summary>
    public RawField? Field(string name)
        => Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));
}

/// <summary>WidgetDef.lua 配置表的一条专用视图。key 是原始字符串（global 与 per-map override 通过文件行序
/// 取 first-match 区分）；无 key 字段的 entry 不生成视图。</summary>
public sealed partial class ControlDef
{
    public required string Key { get; init; }
    public string? Class { get; init; }
    public string? BtnType { get; init; }
    public string? BtnId { get; init; }
    public string? Name { get; init; }
    public string? Desc { get; init; }
    public int? Id { get; init; }
    public bool BanRemove { get; init; }
    public required RawEntry Raw { get; init; }

    public ValueSpan? FixedXSpan => Raw.Field("fixedX")?.Span;
    public ValueSpan? FixedYSpan => Raw.Field("fixedY")?.Span;
    public LuaExpr? FixedX => Raw.Field("fixedX") is null ? null : LuaExpr.Parse(Raw.Field("fixedX")!.ValRaw);
    public LuaExpr? FixedY => Raw.Field("fixedY") is null ? null : LuaExpr.Parse(Raw.Field("fixedY")!.ValRaw);
}

/// <summary>WidgetDef.lua default / default_pc 表的一个 entry。<see cref="Key"/> = entry 含
/// <c>key = "Foo"</c> 字段时值的字符串（如 "Foo"）；arr 索引式 entry（无 key 字段）key = null + <c>Raw.Fields[0].Name = ""</c>。
/// 两种 default 表形态必须在此类型判别（<see cref="RawField.IsArrayItem"/>），否则 EditOp span 碰撞规则会把两个 arr 项误判同一。</summary>
public sealed partial class LayoutEntry
{
    /// <summary>显式命名 entry 的 key 字符串（<c>"Foo"</c>）；expr-key<c>{ key = "xxx_" .. k, ... }</c> 时 null+<see cref="KeyIsStatic"/>=false。</summary>
    public string? Key { get; init; }

    /// <summary>entry 的 <c>key</c> 值是字符串字面量（<c>key = "Foo"</c>）时为 true；expr 时为 false。</summary>
    public bool KeyIsStatic { get; init; }

    public required RawEntry Raw { get; init; }

    /// <summary>X 欄範圍</summary>
    public ValueSpan? XSpan => (Raw.Field("x") ?? Raw.Field("X"))?.Span;
    public ValueSpan? YSpan => (Raw.Field("y") ?? Raw.Field("Y"))?.Span;
    public ValueSpan? BtnposSpan => (Raw.Field("btnpos") ?? Raw.Field("BTNPOS"))?.Span;

    /// <summary>跨半行多行值（如 x = -1027 + bit.rshift(BtnSize, 1) + \n 14）原地反解出完整值字段。null = 无该字段。</summary>
    public LuaExpr? X => XSpan is { } f ? LuaExpr.Parse(f.Raw) : null;
    public LuaExpr? Y => YSpan is { } f ? LuaExpr.Parse(f.Raw) : null;
    public string? Btnpos => BtnposSpan?.Raw.Trim().Trim('"', '\'');

    /// <summary>appends 内条件挂接（<see cref="WidgetDefDocument.ClassifyAppends"/> 计算）。default 表为 null。</summary>
    public AppendGuard? Guard { get; set; }
}

/// <summary>single file 解析结果（结构索引；源一字不改，增改走 <see cref="Editing.EditSession"/>）。
/// 解析器只声明符号存在；parse 只覆盖解析目标需要的顶层形态：<c>local name = { entry, entry }</c> 表达式，
/// <c>default[#default + 1] = { entry }</c> 赋值；entry 内 <c>name = value</c> 与 <c>[expr] = value</c> 显式命名项 + 无名索引项，
/// 多行 / 跨行 value（<c>-1027 + bit.rshift(...) +\n 14</c>）按 lua table 风格多行续接。
/// 函数体 / if-then 分支内条件挂接（<c>if showTasks then default[#default+1] = {...}</c>）也由 parse 处理：
/// 扫 keyword + do/end/then/function 深度栈判定外层 if 的 cond。</summary>
public sealed partial class WidgetDefDocument
{

    private WidgetDefDocument(string src, List<ControlDef> config,
        List<LayoutEntry> def, List<LayoutEntry> defPc, List<LayoutEntry> appends)
    {
        Source = src;
        Config = config;
        // ConfigByKey keeps the first entry per key in file order, so a later duplicate key stays
        // in Config but is never returned by lookup.
        ConfigByKey = config.GroupBy(c => c.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        Default = def; DefaultPc = defPc; ConditionalAppends = appends;
    }

    public static WidgetDefDocument Parse(string source)
    {
        var config = ParseNamedTable(source, "config").Select(ToControlDef).Where(c => c is not null).Select(c => c!).ToList();
        // The engine layout: WIDGET_CONFIG, DEFAULT_CONFIG and PC_CONFIG with upper-case fields.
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
                Id = k.Field("ID") is { } id && int.TryParse(id.ValRaw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null,
                BanRemove = k.Field("BANREMOVE") is { } br && string.Equals(br.ValRaw.Trim(), "true", StringComparison.OrdinalIgnoreCase),
            };
            config.Add(cdef);
        }
        // The title-case layout: Config, Default and DefaultPc with the same fields.
        config.AddRange(ParseNamedTable(source, "Config").Select(ToControlDef).OfType<ControlDef>());
        var def = ParseNamedTable(source, "default").Select(ToLayout).ToList();
        def.AddRange(ParseNamedTable(source, "Default").Select(ToLayout));
        def.AddRange(ParseNamedTable(source, "DEFAULT_CONFIG").ConvertAll(r => ToEngineLayout(r)));
        var defPc = ParseNamedTable(source, "default_pc").Select(ToLayout).ToList();
        defPc.AddRange(ParseNamedTable(source, "PC_CONFIG").ConvertAll(r => ToEngineLayout(r)));
        defPc.AddRange(ParseNamedTable(source, "DefaultPc").Select(ToLayout));
        var appendEntries = ParseAppends(source);
        var guards = ClassifyAppends(source, appendEntries);
        var appends = new List<LayoutEntry>(appendEntries.Count);
        // Guards are matched by index, which holds because ClassifyAppends returns exactly one
        // guard per append entry, in the same source order as ParseAppends produced them.
        var engine = Engine(source);
        for (var i = 0; i < appendEntries.Count; i++) { var e = engine ? ToEngineLayout(appendEntries[i]) : ToLayout(appendEntries[i]); e.Guard = guards[i]; appends.Add(e); }
        return new WidgetDefDocument(source, config, def, defPc, appends);
    }

    private static ControlDef? ToControlDef(RawEntry e)
    {
        var key = Unquote(e.Field("key")?.ValRaw);
        if (key is null) return null;
        return new ControlDef
        {
            Key = key,
            Class = Unquote(e.Field("class")?.ValRaw),
            BtnType = Unquote(e.Field("btntype")?.ValRaw),
            BtnId = Unquote(e.Field("btnid")?.ValRaw),
            Name = Unquote(e.Field("name")?.ValRaw),
            Desc = Unquote(e.Field("desc")?.ValRaw),
            Id = int.TryParse(e.Field("id")?.ValRaw, out var idv) ? idv : null,
            BanRemove = e.Field("banRemove")?.ValRaw.Trim() == "true",
            Raw = e,
        };
    }

    private static LayoutEntry ToLayout(RawEntry e)
    {
        var keyField = e.Field("key");
        var key = Unquote(keyField?.ValRaw);
        var isStatic = keyField is not null && IsQuoted(keyField.ValRaw);
        return new LayoutEntry { Key = isStatic ? key : null, KeyIsStatic = isStatic, Raw = e };
    }

    private static readonly Regex KeywordRe = new(@"\b(if|then|elseif|else|end|function|for|while|repeat|until|do)\b", RegexOptions.Compiled);

    /// <summary>对每个 <c>default[#default + 1] = { entry }</c> 追加站点，扫源区间内所有
    /// <c>if</c>/<c>then</c>/<c>do</c>/<c>end</c>/<c>function</c>/<c>for</c>/<c>while</c>/<c>elseif</c>/<c>else</c>
    /// keyword，过滤掉字符串 / 注释 / 长括注释内的（<see cref="PosSiteExtractor.BuildCodeMask"/> 同口径）后用栈判定：
    /// <c>if X then</c> 压 Frame('i', Cond=X)；<c>function</c>/<c>do</c>/<c>for</c>/<c>while</c> 压对应 Frame；
    /// <c>elseif X then</c> 改栈顶 Frame.Cond=X；<c>else</c> 标 Frame.InElse=true；<c>repeat</c> 压 Frame('r')，
    /// <c>until</c> 弹出最近的 'r' Frame；<c>end</c> 弹栈。
    /// 对当前 append guard 检索栈，由内到外第一个 'i' Frame 的 Cond 决定 GuardKind；
    /// 栈内有 'f'/'l' Frame 时恒归 Dynamic（function / 循环体内的追加是动态挂接）。
    ///
    /// Cond 分类 = 不含 <c>showHeroBtns</c> / <c>showTasks</c> / <c>BIGAttackBtn</c> 子串 → Dynamic
    /// （含未展开 <c>PcGrow:Register</c> 动态挂接 / cfg.XXX 多入口分发 / cond 局部变量如 <c>float_bar</c> / <c>buttons_only</c>）。
    /// 该 'i' Frame 的 InElse=true（追加位于 else 分支）→ ThenBranch=false。
    /// </summary>
    public static List<AppendGuard> ClassifyAppends(string src, IReadOnlyList<RawEntry> appends)
    {
        if (TitleCase(src)) return ClassifyBlockAppends(src, appends);
        // The engine layout's appends are judged by their condition's form.
        if (Engine(src)) return appends.Select(raw => EvaluateAppend(src, raw)).ToList();
        var mask = PosSiteExtractor.BuildCodeMask(src);
        var arr = src.ToCharArray();
        // Characters outside code become spaces rather than being removed, so every match index in
        // the masked text equals the same index in src and cond slices can be cut from the
        // original.
        for (var i = 0; i < arr.Length; i++) if (!mask[i]) arr[i] = ' ';
        var masked = new string(arr);

        // masked 里非代码字符（字符串 / 注释）已替成 ' '，keyword 只在代码区命中；cond 文本从 src 原文截取。
        var events = KeywordRe.Matches(masked);
        var stack = new List<Frame>();
        var result = new AppendGuard?[appends.Count];
        var ai = 0;

        // Appends are assumed to be in ascending Start order; each one is classified with the
        // stack as it stands just before the first keyword at or after its opening brace.
        void Advance(int uptoPos)
        {
            while (ai < appends.Count && appends[ai].Start < uptoPos)
            {
                result[ai] = Classify(stack, src);
                ai++;
            }
        }

        foreach (Match m in events)
        {
            // Flushing before the switch means a keyword is applied only after every append that
            // starts earlier has been classified against the older stack.
            Advance(m.Index);
            switch (m.Groups[1].Value)
            {
                case "if":
                    // The condition starts right after "if" and is not known until "then" is seen,
                    // so only its start offset is stored here.
                    stack.Add(new Frame { Kind = 'i', CondStart = m.Index + m.Length });
                    break;
                case "then":
                {
                    var f = Top(stack);
                    // Only the first "then" fills Cond; a nested "then" inside the condition text
                    // cannot overwrite it, and elseif resets Cond to null so its own "then" can
                    // fill it again.
                    if (f is { Kind: 'i', Cond: null })
                        f.Cond = src[f.CondStart..m.Index].Trim();
                    break;
                }
                case "elseif":
                {
                    var f = Top(stack);
                    // An elseif reuses the same frame because its branch closes with the same
                    // "end"; InElse goes back to false so appends under elseif count as a then
                    // branch of the new condition.
                    if (f is { Kind: 'i' }) { f.Cond = null; f.CondStart = m.Index + m.Length; f.InElse = false; }
                    break;
                }
                case "else":
                {
                    var f = Top(stack);
                    if (f is { Kind: 'i' }) f.InElse = true;
                    break;
                }
                case "function":
                    stack.Add(new Frame { Kind = 'f' });
                    break;
                case "for" or "while":
                    stack.Add(new Frame { Kind = 'l', NeedsDo = true });
                    break;
                case "do":
                {
                    // for ... do / while ... do 的 do 复用前一 Frame (Kind='l')；独立 do 块（无 enclosing for/while）开新 'd' Frame
                    var f = Top(stack);
                    // The "do" that follows for/while only clears NeedsDo and pushes nothing, so
                    // that loop is popped by a single "end", not two.
                    if (f is { Kind: 'l', NeedsDo: true }) f.NeedsDo = false;
                    else stack.Add(new Frame { Kind = 'd' });
                    break;
                }
                case "repeat":
                    stack.Add(new Frame { Kind = 'r' });
                    break;
                case "until":
                    // "until" closes a repeat without "end", so it removes the nearest repeat
                    // frame even when unmatched frames sit above it.
                    PopKind(stack, 'r');
                    break;
                case "end":
                    // A stray "end" on an empty stack is ignored, so unbalanced source does not
                    // throw.
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    break;
            }
        }
        // Appends after the last keyword are still classified, against whatever stack remains at
        // end of text.
        Advance(int.MaxValue);
        // Every slot is filled by the final Advance, so the null-forgiving cast is valid here.
        return result.Select(g => g!).ToList();
    }

    /// <summary>The source declares the engine layout's <c>WIDGET_CONFIG</c> table.</summary>
    private static bool Engine(string src) => Regex.IsMatch(src, @"local\s+WIDGET_CONFIG\s*=");

    /// <summary>The source declares the title-case layout's <c>Config</c> or <c>Default</c> table.</summary>
    private static bool TitleCase(string src) => Regex.IsMatch(src, @"(?<![\w.])(Config|Default)\s*=\s*\{");

    private static Frame? Top(List<Frame> s) => s.Count > 0 ? s[^1] : null;

    /// <summary>从 stack 顶向底弹出最近一个 kind 匹配的 Frame（用于 until；若栈内无匹配则不动）。</summary>
    private static void PopKind(List<Frame> s, char kind)
    {
        // When no frame of this kind exists, the stack is left unchanged.
        for (var i = s.Count - 1; i >= 0; i--) if (s[i].Kind == kind) { s.RemoveAt(i); return; }
    }

    private static AppendGuard Classify(List<Frame> stack, string src)
    {
        Frame? innermostIf = null;
        for (var i = stack.Count - 1; i >= 0; i--)
        {
            var f = stack[i];
            // The scan goes from the innermost frame outward; any function or loop frame settles
            // the result as Dynamic, even when an if frame sits inside it.
            if (f.Kind is 'f' or 'l')
            {
                // function/for/while 体内的追加归 Dynamic，优先级高于 if
                var cond = innermostIf?.Cond ?? "";
                // ThenBranch in this case comes only from the innermost if seen before the
                // function/loop frame; with no such if it is true and the condition is "".
                return new AppendGuard(GuardKind.Dynamic, innermostIf is null || !innermostIf.InElse, cond);
            }
            if (f.Kind == 'i' && innermostIf is null) innermostIf = f;
        }
        // An append not inside any if or function/loop has GuardKind.None and an empty condition.
        if (innermostIf is null) return new AppendGuard(GuardKind.None, true, "");
        var cond2 = innermostIf.Cond ?? "";
        // The substring tests run in this order, so a condition naming both showHeroBtns and
        // showTasks is classified Hero.
        GuardKind kind = cond2.Contains("showHeroBtns", StringComparison.Ordinal) ? GuardKind.Hero :
                         cond2.Contains("showTasks", StringComparison.Ordinal) ? GuardKind.Tasks :
                         cond2.Contains("BIGAttackBtn", StringComparison.Ordinal) ? GuardKind.BigAttack :
                         GuardKind.Dynamic;
        return new AppendGuard(kind, !innermostIf.InElse, cond2);
    }

    /// <summary>解析 <c>local name = { entry, entry }</c> 顶层表；未找到返回空表。</summary>
    public static List<RawEntry> ParseNamedTable(string src, string name)
    {
        // The match ends at the opening brace, so open = Index + Length - 1 points at that "{". If
        // the name occurs more than once, only the first "local name = {" is used.
        var m = Regex.Match(src, @"local\s+" + Regex.Escape(name) + @"\s*=\s*\{");
        // Without local, the lookbehind rejects matches inside longer names or after a dot, so
        // MY_PC_CONFIG and cfg.PC_CONFIG are not taken.
        if (!m.Success) m = Regex.Match(src, @"(?<![\w.])" + Regex.Escape(name) + @"\s*=\s*\{", RegexOptions.CultureInvariant);
        if (!m.Success) return new List<RawEntry>();
        var open = m.Index + m.Length - 1;
        return ReadEntryList(src, open, out _);
    }

    /// <summary>按源序收集所有 <c>default[#default + 1] = { entry }</c> 追加站点的 entry。
    /// The engine layout appends to <c>DEFAULT_CONFIG</c> and <c>PC_CONFIG</c> the same way, and the
    /// title-case layout to <c>Config</c>, <c>Default</c> or <c>DefaultPc</c> with <c>+ n</c>.</summary>
    public static List<RawEntry> ParseAppends(string src)
    {
        var list = new List<RawEntry>();
        // Matches inside strings or comments are skipped by the code mask.
        var mask = PosSiteExtractor.BuildCodeMask(src);
        // The backreference requires the same name on both sides of the brackets.
        foreach (Match m in Regex.Matches(src, @"\b(?<name>default|DEFAULT_CONFIG|PC_CONFIG|Config|Default|DefaultPc)\s*\[\s*#\s*\k<name>\s*\+\s*\d+\s*\]\s*=\s*\{"))
        {
            if (!mask[m.Index]) continue;
            var open = m.Index + m.Length - 1;
            list.Add(ReadEntry(src, open));
        }
        return list;
    }

    /// <summary>跳过空白与 <c>--</c> 行注释 / <c>--[[ ]]</c> 长注释。</summary>
    private static void SkipTrivia(string s, ref int i)
    {
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch is ' ' or '\t' or '\r' or '\n') i++;
            else if (ch == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                // A long comment "--[[" skips ahead to the first "]]"; if there is none, the rest
                // of the text counts as trivia.
                if (i + 3 < s.Length && s[i + 2] == '[' && s[i + 3] == '[')
                {
                    var close = s.IndexOf("]]", i + 4, StringComparison.Ordinal);
                    i = close < 0 ? s.Length : close + 2;
                }
                else
                {
                    var nl = s.IndexOf('\n', i);
                    // A line comment stops at the newline but does not consume it, so the next
                    // loop pass skips the newline as whitespace.
                    i = nl < 0 ? s.Length : nl;
                }
            }
            else return;
        }
    }

    /// <summary>读 <c>{ {..}, {..} }</c> 外层表内的 entry 列表；非表项值跳过。<paramref name="endIndex"/> = 外层 } 之后。</summary>
    private static List<RawEntry> ReadEntryList(string s, int openBrace, out int endIndex)
    {
        var list = new List<RawEntry>();
        var i = openBrace + 1;
        while (i < s.Length)
        {
            SkipTrivia(s, ref i);
            if (i >= s.Length) break;
            var ch = s[i];
            // The outer "}" ends the list and endIndex is placed just after it; with no closing
            // brace the list runs to the end of the text.
            if (ch == '}') { i++; break; }
            if (ch is ',' or ';') i++;
            else if (ch == '{')
            {
                var entry = ReadEntry(s, i);
                list.Add(entry);
                i = entry.End;
            }
            else
            {
                ReadValueEnd(s, i, out var ve);
                // At least one character is always consumed, so an unexpected character such as a
                // stray ")" cannot stall the loop.
                i = ve > i ? ve : i + 1;
            }
        }
        endIndex = i;
        return list;
    }

    public static RawEntry ReadEntryAt(string src, int openBrace) => ReadEntry(src, openBrace);

    private static RawEntry ReadEntry(string s, int openBrace)
    {
        var i = openBrace + 1;
        var fields = new List<RawField>();
        // When no closing "}" exists, End stays at the end of the text, so the entry's span covers
        // the remainder of the source.
        var end = s.Length;
        while (i < s.Length)
        {
            SkipTrivia(s, ref i);
            if (i >= s.Length) break;
            var ch = s[i];
            if (ch == '}') { end = i + 1; break; }
            if (ch is ',' or ';') { i++; continue; }

            // The identifier is searched for only within the next 64 characters, which keeps the
            // regex input small; a longer name is cut there.
            var nm = Regex.Match(s[i..Math.Min(s.Length, i + 64)], @"^([A-Za-z_]\w*)");
            if (nm.Success)
            {
                var j = i + nm.Length;
                SkipTrivia(s, ref j);
                // "name =" counts as a field only when the next character is not a second "=", so
                // an item like "a == b" falls through to the unnamed-value path.
                if (j < s.Length && s[j] == '=' && (j + 1 >= s.Length || s[j + 1] != '='))
                {
                    var vs = j + 1;
                    SkipTrivia(s, ref vs);
                    ReadValueEnd(s, vs, out var ve);
                    fields.Add(new RawField { Name = nm.Groups[1].Value, ValStart = vs, ValLen = ve - vs, ValRaw = s[vs..ve] });
                    i = ve;
                    continue;
                }
            }

            if (ch == '[')
            {
                var close = s.IndexOf(']', i);
                if (close < 0) { i++; continue; }
                // Bracket keys keep their inner text with quotes stripped, so ["Foo"] and [Foo]
                // both get the name Foo, and ["a]"] is cut at the first "]".
                var name = s[(i + 1)..close].Trim().Trim('"', '\'');
                var vs = close + 1;
                SkipTrivia(s, ref vs);
                if (vs < s.Length && s[vs] == '=') vs++;
                SkipTrivia(s, ref vs);
                ReadValueEnd(s, vs, out var ve);
                fields.Add(new RawField { Name = name, ValStart = vs, ValLen = ve - vs, ValRaw = s[vs..ve] });
                i = ve;
            }
            else
            {
                ReadValueEnd(s, i, out var ve);
                // When no value can be read, for example at a stray ")", one character is skipped
                // so the loop still moves forward.
                if (ve <= i) { i++; continue; }
                fields.Add(new RawField { Name = "", ValStart = i, ValLen = ve - i, ValRaw = s[i..ve] });
                i = ve;
            }
        }
        var entry = new RawEntry { Start = openBrace, End = end };
        entry.Fields.AddRange(fields);
        return entry;
    }

    /// <summary>从 <paramref name="start"/> 读一个值 expr：跨字符串 / 括号嵌套，深度 0 遇 <c>,</c> / 闭括号 / <c>--</c> 注释止。
    /// <paramref name="end"/> = 最后一个非空白字符之后。</summary>
    private static void ReadValueEnd(string s, int start, out int end)
    {
        var i = start;
        var depth = 0;
        // last marks the end of the last non-whitespace character, so trailing spaces and newlines
        // before a comma or comment stay outside the span; for "12 ,", end is just after "2".
        var last = start;
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch is '"' or '\'')
            {
                var quote = ch;
                i++;
                while (i < s.Length)
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string. An unclosed string runs to the end of the text.
                    if (s[i] == '\\' && i + 1 < s.Length) { i += 2; continue; }
                    if (s[i] == quote) { i++; break; }
                    i++;
                }
                last = i;
            }
            else if (ch == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                // A comment at depth 0 ends the value. Inside brackets it is skipped, so a
                // multi-line value with comments between its lines stays one field.
                if (depth == 0) break;
                if (i + 3 < s.Length && s[i + 2] == '[' && s[i + 3] == '[')
                {
                    var close = s.IndexOf("]]", i + 4, StringComparison.Ordinal);
                    i = close < 0 ? s.Length : close + 2;
                }
                else
                {
                    var nl = s.IndexOf('\n', i);
                    i = nl < 0 ? s.Length : nl;
                }
            }
            else if (ch is '(' or '[' or '{') { depth++; i++; last = i; }
            else if (ch is ')' or ']' or '}')
            {
                // A closer at depth 0 belongs to the enclosing entry and ends the value without
                // being consumed.
                if (depth == 0) break;
                depth--; i++; last = i;
            }
            else
            {
                if (ch is ',' or ';' && depth == 0) break;
                if (ch is not (' ' or '\t' or '\r' or '\n')) last = i + 1;
                i++;
            }
        }
        end = last;
    }

    private static bool IsQuoted(string? raw)
    {
        raw = raw?.Trim();
        // Both ends must carry the same quote character and the text must be at least two
        // characters long, so a lone quote or a mix like "x' does not count as quoted.
        return raw is not null && raw.Length >= 2 && (raw[0] == '"' || raw[0] == '\'') && raw[^1] == raw[0];
    }

    private static string? Unquote(string? raw)
    {
        if (raw is null) return null;
        raw = raw.Trim();
        // Text without quotes is returned trimmed but otherwise unchanged, so an expression key
        // still gives non-null text, e.g. ControlDef gets a Key for it.
        return IsQuoted(raw) ? raw[1..^1] : raw;
    }
}
