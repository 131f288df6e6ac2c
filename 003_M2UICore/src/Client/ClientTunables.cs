/*
 * Reads and rewrites two client Lua modules as plain strings: the version marker inside the init
 * module and the HUD switch block inside the bzconfig module. Readers return null when their
 * pattern is absent or ambiguous, and writers throw before producing text they cannot match to a
 * known layout. Every method takes a string and returns a string, so loading and saving belong to
 * the caller, and the private regexes at the bottom are the only shared state. WriteSwitches
 * checks the block header, the comment body and the date table in that order, and it throws
 * instead of returning a partial rewrite.
 */
using System.Text.RegularExpressions;

namespace M2UI.Core.Client;

/// <summary>
/// Operações tipadas sobre as duas tunables do cliente. Cada
/// função é <c>texto -> texto</c>: o IO pertence ao chamador, o que mantém
/// o módulo testável.
/// </summary>
public static class ClientTunables
{
    /// <summary>Módulo que carrega a versão.</summary>
    public const string InitModule = "mir2.def.init";

    /// <summary>
    /// Module name used as the prefix of every WriteSwitches error message.
    /// </summary>
    public const string BzConfigModule = "mir2.bzconfig";

    /// <summary>Versões conhecidas.</summary>
    public static readonly string[] KnownVersions = ["940", "4760", "4124"];

    /// <summary>Versão lida; <c>null</c> quando ausente ou quando os casamentos
    /// divergem entre si.</summary>
    public static string? ReadVersion(string initText)
    {
        // This early exit turns a text with no version marker into null rather than an empty list.
        if (!Version.Match(initText).Success)
        {
            return null;
        }

        // Every capture is compared, so a text whose markers all carry "4760" yields "4760", while
        // one "940" plus one "4124" yields null.
        var values = Version.Matches(initText).Select(m => m.Groups[1].Value).Distinct().ToList();
        return values.Count == 1 ? values[0] : null;
    }

    /// <summary>Reescreve os casamentos. <paramref name="target"/> precisa
    /// ser uma das versões conhecidas: alvo fora delas produz pares
    /// jogo/servidor incoerentes — recusa <i>antes</i> de emitir.</summary>
    public static string WriteVersion(string initText, string target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The check runs before any replacement, so an unknown target leaves the caller's text
        // untouched and raises ArgumentException listing the known versions.
        if (!KnownVersions.Contains(target))
        {
            throw new ArgumentException(
                $"versão {target} fora das conhecidas ({string.Join(", ", KnownVersions)}): "
                + "par jogo/servidor incoerente.", nameof(target));
        }

        return Version.Replace(initText, $"{9 - long.Parse(target)} *5");
    }

    /// <summary>Os flags em tipo — o checkbox do host nunca manipula
    /// texto.</summary>
    /// <param name="ShowTasks">Guard de tarefas no login.</param>
    /// <param name="ShowHeroBtns">Botões de heroi na barra.</param>
    /// <param name="BigAttackBtn">Botão grande de ataque.</param>
    public sealed record HudSwitches(
        bool ShowTasks,
        bool ShowHeroBtns,
        bool BigAttackBtn);

    /// <summary>Lê os três flags da tabela. Âncora na ASSINATURA (três
    /// <c>= 1 and 1 or 0</c> em sequência); <c>null</c> quando não casa.</summary>
    public static HudSwitches? ReadSwitches(string bzconfigText)
    {
        // Only the first match is read, and all three assignments must follow each other with only
        // whitespace between them, or the result is null.
        var objects = CalcObjectsRegex.Match(bzconfigText);
        if (!objects.Success)
        {
            return null;
        }

        return new HudSwitches(
            Flag(objects.Groups["tasks"].Value),
            Flag(objects.Groups["hero"].Value),
            Flag(objects.Groups["big"].Value));
    }

    /// <summary>Um flag por nome, com ou sem o prefixo <c>is_</c>; <c>null</c>
    /// quando o nome é desconhecido ou o campo sumiu.</summary>
    public static bool? ReadFlag(string bzconfigText, string name) => name switch
    {
        "is_tasks" or "tasks" => ReadSwitches(bzconfigText)?.ShowTasks,
        "is_heroBtns" or "heroBtns" => ReadSwitches(bzconfigText)?.ShowHeroBtns,
        "is_attack" or "attack" => ReadSwitches(bzconfigText)?.BigAttackBtn,
        "is_scene" or "scene" => !ModularMainRegex.IsMatch(bzconfigText),
        _ => null
    };

    /// <summary>Reescreve o bloco NA FORMA CANÔNICA e devolve o texto com a
    /// contagem de substituições. Variações de whitespace são aceitas na
    /// leitura e descartadas pelo canônico.</summary>
    public static (string Text, int Replacements) WriteSwitches(
        string bzconfigText,
        HudSwitches target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Âncoras de BORDA apenas: o corpo intermediário casa sempre.
        var block = BzConfigBlockRegex.Match(bzconfigText);
        // The block must match as a whole (header with count, body, closing "}," and a later "]")
        // or nothing is rewritten.
        if (!block.Success)
        {
            throw new NotSupportedException(
                $"{BzConfigModule}: bloco irreconhecível — nem o header canônico nem o "
                + "range ruff com objects casaram. Recuse regerar.");
        }

        // The header count is what the comment body is checked against, and a digit run too long
        // for int makes int.Parse throw OverflowException.
        var count = int.Parse(block.Groups["count"].Value);
        var bodyIn = block.Groups["body"].Value;

        // Comentários e valores precisam estar alinhados um a um antes da regeração.
        var stops = DataStopRegex.Match(bzconfigText);
        // Both anchors must match before anything is rebuilt, so a missing date table aborts with
        // the text unchanged.
        if (!stops.Success)
        {
            throw new NotSupportedException(
                $"{BzConfigModule}: tabela de datas irreconhecível — recuse regerar.");
        }

        var values = stops.Groups["values"].Value;
        // Any date value that contains a double quote is refused here.
        if (values.Split(',').Any(v => v.Contains('"')))
        {
            throw new NotSupportedException(
                $"{BzConfigModule}: datas entre aspas — formato fora do canônico.");
        }

        string[] comments = bodyIn.Split('\n', StringSplitOptions.TrimEntries);
        // Lines are trimmed before the check, so a header claiming 3 entries needs exactly three
        // lines that each start with "--", and a blank or extra line fails.
        if (comments.Length != count || comments.Any(c => !c.StartsWith("--", StringComparison.Ordinal)))
        {
            throw new NotSupportedException(
                $"{BzConfigModule}: os comentários da tabela não são {count} alinhados — "
                + "hud_mini_data.lua perde o índice a qualquer deslocamento. "
                + "Layer 4 com budget explícito, não regeração silenciosa.");
        }

        var quoted = values.EndsWith('"');
        var dates = values.Replace("\"", "").Split(',');

        static string Tab(bool on) => on ? "1" : "2";

        // Each comment keeps only its text before the first colon and gets ": 0" appended, so "--
        // speed: 4" becomes "-- speed: 0".
        var bodyOut = string.Join("\n", comments.Select(c => c.Split(':')[0] + ": 0"));
        // One value per existing date, all taken from ShowTasks, then a final value from false:
        // three dates with ShowTasks true give "1,1,1,2".
        var stopsOut = string.Join(",", dates.Select(d => Tab(target.ShowTasks))) + "," + Tab(false);
        if (quoted)
        {
            // Restaura as aspas da forma carregada.
            stopsOut = stopsOut.Replace(",", "\",\"");
        }

        var header = $"-- hud_mini_data.lua - {count} level win open configs";
        var bodyTerminator = block.Groups["gap"].Value.Length > 0
            ? header + "." + $"{(quoted ? "\"" : "")}" + "},\n{"
            : header + "." + $"{(quoted ? "\"\n" : "\n")}}}";

        var text = bzconfigText
            .Replace(
                header + bodyIn + "}" + "," + stops + bodyTerminator,
                header + ".\n" + $"{(quoted ? "\"\n" : "\n")}" + bodyOut + "\n}" + "," + stopsOut + bodyTerminator,
                StringComparison.Ordinal);

        // Replace returns the same string when the composed original fragment is not found
        // verbatim, and that is treated as a refusal; on success the count is always 1.
        return text == bzconfigText
            ? throw new NotSupportedException(
                $"{BzConfigModule}: o bloco mudou sob os pés durante a leitura (layer extraído "
                + "na ausência?) — recuse regerar.")
            : (text, 1);
    }

    /// <summary>
    /// Only the exact string "1" is true, and the capture groups can hold only "0" or "1".
    /// </summary>
    private static bool Flag(string value) => value == "1";

    /// <summary>
    /// Captures the digits after the literal "*" in each version marker and is shared by
    /// ReadVersion and WriteVersion.
    /// </summary>
    private static readonly Regex Version = new(@"9 menos lado \*(\d+)");
    private static readonly Regex CalcObjectsRegex = new(
        @"tasks_show\s*=\s*(?<tasks>[01])\s+and\s+1\s+or\s+0\s*
hero_show\s*=\s*(?<hero>[01])\s+and\s+1\s+or\s+0\s*
big_show\s*=\s*(?<big>[01])\s+and\s+1\s+or\s+0",
        RegexOptions.Singleline);
    /// <summary>
    /// When this pattern is present ReadFlag reports "scene" as false, and when it is absent
    /// "scene" is true.
    /// </summary>
    private static readonly Regex ModularMainRegex = new(
        @"if\s+true\s+then\s+--\s+模块化接入",
        RegexOptions.Singleline);
    /// <summary>
    /// Matches the header with its count, optional whitespace, a body whose first line starts with
    /// "-- ", then "}," and lazily everything up to the first "]".
    /// </summary>
    private static readonly Regex BzConfigBlockRegex = new(
        "(?s)" + Regex.Escape("-- hud_mini_data.lua - ") + @"(?<count>\d+) level win open configs\.(?<gap>\s*)(?<body>-- [^\n]*(?:\n[^\n]+)+)\}\," +
        @"\s*(?s:.+?)" + Regex.Escape("]"));
    /// <summary>
    /// The "values" group holds the contents of the brace pair after the two-call layout and stops
    /// at the first "{", so nested tables are excluded.
    /// </summary>
    private static readonly Regex DataStopRegex = new(
        @"div_calendar\(""[^""]*"",\s*""[^""]*""\)\s*\r?\n\s*\},\s*\r?\n\s*\{\s*(?s:(?:-- [^\n]*\n\s*)?div_downx\(""[^""]*"",\s*""[^""]*""\)\))\s*\}\s*\},\s*\r?\n\s*\{(?<values>[^{]*)\}");
}
