/*
 * Finds every node-creating call in a Lua source (button, label, sprite and texture constructors)
 * and reads its constructor arguments. It then follows the chained :method(...) calls after the
 * constructor and fills one SceneSite per kept call. A code mask is built once, and every scanner
 * here (root matches, parenthesis balancing, argument splitting and gap skipping) consults it, so
 * strings and comments do not disturb counting. Positions stored on a site are absolute offsets
 * into the source, so the original text can be located and rewritten. Calls with no usable picture
 * or label text are dropped before they get an Index.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace M2UI.Core.Scene;

/// <summary>
/// 场景文件 = 生产方那个 .lua 文件。提取坐标出处之外的那一层:
/// 哪些节点就在面板/界面里、它们的矩形和图从哪来。
///
/// 方法:找 an.newBtn / an.newLabel / res.get2 / display.newSprite,
/// 收集紧跟的 :anchor(x,y) / :pos(x,y) / :scale(v) / :add2(x,y,z) 等链式调用,
/// 在 BuildCodeMask 掩码下做括号配平,逐字段抠出 SceneSite。
/// </summary>
public static class PosSiteExtractor
{
    private static readonly Regex RootRe = new(
        @"(an\.newBtn|an\.newLabel|res\.get2|_get2|display\.newSprite|display\.newScale9Sprite)\s*\(",
        RegexOptions.Compiled);

    // 构造参数里的 pic/public 路径字面量
    private static readonly Regex PathLitRe =
        new("[\"']((?:pic|public)/[^\"']+?\\.(?:png|jpg|jpeg))[\"']", RegexOptions.Compiled);
    private static readonly Regex SpriteOptRe =
        new(@"sprite\s*=\s*res\.gettex2\(\s*[""']((?:pic|public)/[^""']+?)[""']", RegexOptions.Compiled);
    private static readonly Regex IdentRe =
        new(@"^[A-Za-z_]\w*", RegexOptions.Compiled);
    // an.newBtn{ ..., sprite = res.getuitex(m,f), label={str=...} } 的一手素材字段
    private static readonly Regex UiTexRe =
        new(@"res\.getuitex\(\s*(\d+)\s*,\s*(\d+)", RegexOptions.Compiled);
    private static readonly Regex BtnLabelRe =
        new(@"label\s*=\s*\{\s*[""']([^""']+)", RegexOptions.Compiled);

    // cc.size(w,h) 且字面量是数字才算
    private static readonly Regex CcSizeRe =
        new(@"cc\.size\(\s*(\d+(?:\.\d+)?)\s*,\s*(\d+(?:\.\d+)?)\s*\)", RegexOptions.Compiled);
    // newLabel{ "文本", font } —— 首个 Lua 字符串 = 标签文本
    private static readonly Regex FirstStrRe =
        new(@"^\s*[""']([^""']*)[""']", RegexOptions.Compiled);

    /// <summary>扫出所有节点构造点及其链式调用,Index 从 0 起按出现顺序编号。</summary>
    public static List<SceneSite> Extract(string src)
    {
        bool[] mask = BuildCodeMask(src);
        int[] lines = BuildLineStarts(src);
        var sites = new List<SceneSite>();
        int nextIndex = 0;

        foreach (Match rm in RootRe.Matches(src))
        {
            // A constructor name inside a string or comment is ignored.
            if (!mask[rm.Index]) continue;
            // open is the '(' at the end of the match; if it has no balanced ')', the call is
            // skipped.
            int open = rm.Index + rm.Length - 1;
            int close = FindBalanced(src, mask, open);
            if (close < 0) continue;

            string root = rm.Groups[1].Value;
            string ctorArg = src[(open + 1)..close];

            // Index comes from nextIndex, which only advances for kept sites, so dropped calls
            // leave no gaps in the numbering.
            var site = new SceneSite { Index = nextIndex, Position = rm.Index, Line = LineOf(lines, rm.Index) };

            if (root == "an.newLabel")
            {
                var sm = FirstStrRe.Match(ctorArg);
                // A label whose first argument is not a string literal, or whose text is blank, is
                // dropped.
                if (!sm.Success || sm.Groups[1].Value.Trim().Length == 0) continue;
                site.IsLabel = true;
                site.LabelText = sm.Groups[1].Value;
                // newLabel{ text, font }: 第二个 span 是 font size
                var args = SplitTop(src, mask, open + 1, close);
                // The font size is set only when the second top-level argument parses as a number;
                // an expression there leaves FontSize unchanged.
                if (args.Count >= 2 && double.TryParse(
                        src[args[1].Start..args[1].End], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out double f))
                    site.FontSize = f;
            }
            else
            {
                // 构造函数第一个字符串字面量 = pic 路径(res.get2("pic/...").png / display.newSprite("pic/...").png)
                string? pic = null, spriteOpt = null;
                // Only the first pic/ or public/ path literal ending in png, jpg or jpeg is used.
                var pm = PathLitRe.Match(ctorArg);
                if (pm.Success) pic = pm.Groups[1].Value;
                if (root == "an.newBtn")
                {
                    var sm = SpriteOptRe.Match(ctorArg);
                    if (sm.Success) spriteOpt = sm.Groups[1].Value;
                }
                if (root == "an.newBtn")
                {
                    site.IsButton = true;
                    var lm = BtnLabelRe.Match(ctorArg);
                    if (lm.Success) site.BtnLabel = lm.Groups[1].Value;
                    // 图从 res.getuitex(m,f) 读的(更多金銮装备按钮这类),没有 pic 路径时记下这两个编号,
                    // 下游解码后才知道显示的是哪张图
                    var uim = UiTexRe.Match(ctorArg);
                    // The getuitex pair is recorded only when no path literal was found, so a
                    // literal path takes precedence.
                    if (pic is null && uim.Success)
                    { site.UiTexA = int.Parse(uim.Groups[1].Value); site.UiTexB = int.Parse(uim.Groups[2].Value); }
                }
                // A non-label site is kept in two cases: it has UiTexA >= 0 and no path, or it has
                // a path containing neither "/effect/" nor "%d". Everything else is skipped.
                if (!(site.UiTexA >= 0 && pic is null) &&
                    (pic is null || pic.Contains("/effect/") || pic.Contains("%d"))) continue;
                site.BgPath = pic;
                site.SpritePath = spriteOpt;
                site.IsScale9 = root == "display.newScale9Sprite";
                // display.newScale9Sprite("pic/common/sx/x.png", 0, 0, cc.size(336, 490)):
                // cc.size 字面量就在构造参数里
                var szm = CcSizeRe.Match(ctorArg);
                if (szm.Success)
                {
                    site.WVal = double.Parse(szm.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Group indexes are relative to ctorArg, which begins at open + 1, so adding
                    // that offset maps them back to source positions.
                    site.WStart = open + 1 + szm.Groups[1].Index;
                    site.WLen = szm.Groups[1].Length;
                    site.HVal = double.Parse(szm.Groups[2].Value, CultureInfo.InvariantCulture);
                    site.HStart = open + 1 + szm.Groups[2].Index;
                    site.HLen = szm.Groups[2].Length;
                }
            }

            // 链式调用:紧随其后跳过空白/注释,再吃一个 :IDENT( ... );吃不到就退出
            int p = close + 1;
            while (true)
            {
                int save = p;
                SkipGap(src, mask, ref p);
                if (p >= src.Length || src[p] != ':') { p = save; break; }
                p++; // ':'
                // The identifier is matched within a window of at most 32 characters after the
                // colon.
                var im = IdentRe.Match(src[p..Math.Min(src.Length, p + 32)]);
                if (!im.Success) break;
                string method = im.Value;
                p += method.Length;
                SkipGap(src, mask, ref p);
                if (p >= src.Length || src[p] != '(') break;
                int close2 = FindBalanced(src, mask, p);
                if (close2 < 0) break;
                // Chain calls are applied in order after the constructor, so a :size(...) in the
                // chain replaces a cc.size size found in the constructor.
                HandleMethod(src, mask, site, method, p + 1, close2);
                p = close2 + 1;
            }

            nextIndex++;
            sites.Add(site);
        }
        return sites;
    }

    /// <summary>
    /// Records what each recognised chain call says about the node and ignores unknown method
    /// names. from and to are the source offsets just inside the call's parentheses.
    /// </summary>
    private static void HandleMethod(string src, bool[] mask, SceneSite site, string name, int from, int to)
    {
        switch (name)
        {
            case "anchor":
            {
                var args = SplitTop(src, mask, from, to);
                // The anchor is recorded only when there are exactly two arguments and both parse
                // as numbers.
                if (args.Count == 2 &&
                    TryNum(src, args[0], out double ax) && TryNum(src, args[1], out double ay))
                {
                    site.HasAnchor = true; site.AnchorX = ax; site.AnchorY = ay;
                }
                break;
            }
            case "pos":
            {
                var args = SplitTop(src, mask, from, to);
                if (args.Count == 2)
                {
                    // Unlike anchor and scale, pos accepts any two expressions. It keeps their raw
                    // text and source spans, so computed positions survive for later evaluation or
                    // editing.
                    site.HasPos = true;
                    site.XStart = args[0].Start; site.XLen = args[0].End - args[0].Start;
                    site.XRaw = src[args[0].Start..args[0].End];
                    site.YStart = args[1].Start; site.YLen = args[1].End - args[1].Start;
                    site.YRaw = src[args[1].Start..args[1].End];
                }
                break;
            }
            case "scale":
            {
                var args = SplitTop(src, mask, from, to);
                // Scale needs exactly one numeric argument; a two-argument scale is ignored.
                if (args.Count==1 && TryNum(src, args[0], out double sc))
                { site.Scale = sc; site.ScaleStart = args[0].Start; site.ScaleLen = args[0].End - args[0].Start; }
                break;
            }
            case "size":
            {
                // node:size(w,h) —— 两个都是数字字面量才记
                var args = SplitTop(src, mask, from, to);
                if (args.Count == 2 && TryNum(src, args[0], out double w) && TryNum(src, args[1], out double h))
                {
                    site.WVal = w;
                    site.WStart = args[0].Start; site.WLen = args[0].End - args[0].Start;
                    site.HVal = h;
                    site.HStart = args[1].Start; site.HLen = args[1].End - args[1].Start;
                }
                break;
            }
            case "addTo" or "addto" or "add2":
            {
                var args = SplitTop(src, mask, from, to);
                // The first argument's raw text is kept as the parent expression; for example,
                // :add2(self.bg, 1) gives "self.bg".
                if (args.Count >= 1) site.AddTarget = src[args[0].Start..args[0].End];
                break;
            }
            case "setName":
            {
                // Takes the first quoted string anywhere in the arguments.
                var m = Regex.Match(src[from..to], @"[""']([^""']+)[""']");
                if (m.Success) site.SetName = m.Groups[1].Value;
                break;
            }
        }
    }

    /// <summary>
    /// Parsing uses the invariant culture, so '.' works as the decimal point on any machine locale.
    /// </summary>
    private static bool TryNum(string src, (int Start, int End) span, out double v)
        => double.TryParse(src[span.Start..span.End], NumberStyles.Any,
                           CultureInfo.InvariantCulture, out v);

    /// <summary>顶层逗号分割(忽略 ()[]{} 内的逗号),span 是去首尾空白后的区间。</summary>
    private static List<(int Start, int End)> SplitTop(string src, bool[] mask, int from, int to)
    {
        // For the text 1, f(2,3), {4} this gives three spans, because the inner commas sit at
        // depth 1. An empty range gives no spans, a trailing comma adds no empty span, and
        // all-blank text gives one empty span.
        var list = new List<(int, int)>();
        int depth = 0;
        int segStart = from;
        for (int i = from; i < to; i++)
        {
            // Brackets and commas inside strings or comments are masked out, so they never change
            // depth or split arguments.
            if (!mask[i]) continue;
            char c = src[i];
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 0)
            {
                list.Add(Trim(src, segStart, i));
                segStart = i + 1;
            }
        }
        if (segStart < to) list.Add(Trim(src, segStart, to));
        return list;
    }

    private static (int, int) Trim(string src, int s, int e)
    {
        while (s < e && char.IsWhiteSpace(src[s])) s++;
        while (e > s && char.IsWhiteSpace(src[e - 1])) e--;
        return (s, e);
    }

    /// <summary>
    /// Counts only unmasked parentheses from open, which must hold '(' so that depth reaches 1
    /// first. Returns the index of the ')' that brings depth back to 0, or -1 if the source ends
    /// first.
    /// </summary>
    private static int FindBalanced(string src, bool[] mask, int open)
    {
        int depth = 0;
        for (int i = open; i < src.Length; i++)
        {
            if (!mask[i]) continue;
            if (src[i] == '(') depth++;
            else if (src[i] == ')')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>跳过空白及注释/字符串。</summary>
    private static void SkipGap(string src, bool[] mask, ref int i)
    {
        while (i < src.Length && (char.IsWhiteSpace(src[i]) || !mask[i])) i++;
    }

    // ── 掩码扫描 ──

    public static bool[] BuildCodeMask(string src)
    {
        // true marks a code character. Quoted strings (quotes included), line comments and --[[ ]]
        // comments all stay false.
        var mask = new bool[src.Length];
        int i = 0;
        while (i < src.Length)
        {
            char c = src[i];
            if (c is '"' or '\'')
            {
                char q = c; i++;
                while (i < src.Length)
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string; a string with no closing quote masks the rest of the source.
                    if (src[i] == '\\' && i + 1 < src.Length) { i += 2; continue; }
                    if (src[i] == q) { i++; break; }
                    i++;
                }
                continue;
            }
            if (c == '-' && i + 1 < src.Length && src[i + 1] == '-')
            {
                if (i + 3 < src.Length && src[i + 2] == '[' && src[i + 3] == '[')
                {
                    int e2 = src.IndexOf("]]", i + 4, StringComparison.Ordinal);
                    // A long comment with no closing ]] masks everything to the end of the source.
                    i = e2 < 0 ? src.Length : e2 + 2;
                }
                else
                {
                    int e2 = src.IndexOf('\n', i);
                    // The scan stops at the newline itself, so the newline stays marked as code.
                    i = e2 < 0 ? src.Length : e2;
                }
                continue;
            }
            mask[i] = true;
            i++;
        }
        return mask;
    }

    private static int[] BuildLineStarts(string src)
    {
        // Each entry is the offset where a line begins: the first is 0, and each newline adds the
        // offset just after it.
        var list = new List<int> { 0 };
        for (int i = 0; i < src.Length; i++) if (src[i] == '\n') list.Add(i + 1);
        return [.. list];
    }

    private static int LineOf(int[] starts, int pos)
    {
        int lo = 0, hi = starts.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (starts[mid] <= pos) lo = mid; else hi = mid - 1;
        }
        return lo + 1;
    }
}
