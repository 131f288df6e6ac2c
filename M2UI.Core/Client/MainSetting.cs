/*
 * Turns the launcher's settings JSON into a read-only world layout: start offsets, horizontal
 * step, the ordered panel list and the hidden button names. Parse decodes UTF-8, passes the text
 * to MainSettingJson.ParseRoot, refuses a root or world item that reports incomplete fields, and then
 * rounds the three scalars through MainSettingCaptureNormalization. Positions lays the panels out
 * as a centered row for a given screen size. PatchLayer, also here, opens a patch directory or
 * pack and serves its members by exact file name.
 */
using System.Text;

namespace M2UI.Core.Client;

/// <summary>
/// <c>js/setting.json</c> do launcher — bloco "world": ponto de partida e passo
/// dos painéis e a lista de botões ocultos.
/// </summary>
public sealed class MainSetting
{
    public const double Line2Step = 62d;
    /// <summary>File name of the main setting in the patch layer.</summary>
    public const string File = "mainsetting.json";
    /// <summary>Path of the main setting in the engine's pack.</summary>
    public const string EnginePath = "js/setting.json";

    /// <summary>
    /// Private, so every instance comes from Parse after both field checks have passed.
    /// </summary>
    private MainSetting(
        double startPosX,
        double startPosY,
        double spaceX,
        IReadOnlyList<PanelSetEntry> panelEntries,
        IReadOnlyList<string> hiddenBtnSet)
    {
        StartPosX = startPosX;
        StartPosY = startPosY;
        SpaceX = spaceX;
        PanelEntries = panelEntries;
        HiddenBtnSet = hiddenBtnSet;
    }

    public double StartPosX { get; }

    public double StartPosY { get; }

    /// <summary>Passo horizontal entre painéis.</summary>
    public double SpaceX { get; }

    /// <summary>Os painéis, na ordem em que o jogo os entrega.</summary>
    public IReadOnlyList<PanelSetEntry> PanelEntries { get; }

    /// <summary>"LoginBackground", "BoyRole"... — vazio quando não há lista.</summary>
    public IReadOnlyList<string> HiddenBtnSet { get; }

    public bool HasPanels => PanelEntries.Count != 0;

    public static MainSetting Parse(byte[] json)
    {
        ArgumentNullException.ThrowIfNull(json);

        var root = MainSettingJson.ParseRoot(Encoding.UTF8.GetString(json));
        RequireFields(root, "MainSetting", "root");
        // The null-forgiving operator relies on the root check having passed.
        var world = root.World!;
        RequireFields(world, "MainSetting", "world");

        return new MainSetting(
            MainSettingCaptureNormalization.NormalizeToRoundedScalar(world.StartPosX),
            MainSettingCaptureNormalization.NormalizeToRoundedScalar(world.StartPosY),
            MainSettingCaptureNormalization.NormalizeToRoundedScalar(world.SpaceX),
            world.PanelSet,
            world.HiddenBtnSet);
    }

    /// <summary>
    /// Recusa o item quando falta algum campo exigido.
    /// </summary>
    private static void RequireFields(MainSettingJson.Item item, string model, string field)
    {
        // Only the first missing field is named in the exception.
        if (item.Incomplete.Length == 0)
        {
            return;
        }

        throw new NotSupportedException(
            $"{model}: surface congelada exige o campo '{field}.{item.Incomplete[0]}' "
            + "— fronteira refutada, sample futuro pode estar fora do contrato.");
    }

    /// <summary>Tamanho da área útil do game em pixels de <b>design</b> CSS.</summary>
    public readonly record struct ScreenSize(double Width, double Height);

    /// <summary>
    /// Posição lógica de cada painel: a fileira é centrada na largura de
    /// <paramref name="screen"/>, deslocada por <see cref="StartPosX"/> e
    /// <see cref="StartPosY"/>, e cresce em passo de <see cref="SpaceX"/>.
    /// </summary>
    public IEnumerable<(string TypeName, double X, double Y)> Positions(ScreenSize screen)
    {
        var panels = PanelEntries.Count;
        // The row spans only the gaps between panels, so three panels with SpaceX 100 span 200,
        // and Math.Max keeps zero panels at 0 rather than -SpaceX.
        var total = SpaceX * Math.Max(panels - 1, 0);

        // Example: width 800, StartPosX 10 and a span of 200 give X values 310, 410 and 510, and
        // height 600 with StartPosY -20 puts every panel at Y 280.
        var startX = ((screen.Width - total) / 2d) + StartPosX;
        var startY = (screen.Height / 2d) + StartPosY;

        // This is a lazy iterator, so nothing is computed until enumeration, and an empty panel
        // list yields nothing.
        for (var i = 0; i < panels; i++)
        {
            yield return (PanelEntries[i].Key, startX, startY);
            startX += SpaceX;
        }
    }
}

/// <summary>Um painel: o <c>type</c> do jogo e a linha de onde ele vem.</summary>
/// <param name="Key">O <c>type</c> do painel.</param>
/// <param name="Line">Linha (base 1) do <c>"panelSet"</c> — destino do splice.</param>
public sealed record PanelSetEntry(string Key, int Line);

/// <summary>
/// Camada de patch: um diretório cru ou um pack, com os membros pelo
/// <c>file_name</c> do manifesto.
/// </summary>
public sealed partial class PatchLayer
{
    /// <summary>
    /// Keys compare ordinally, so member lookup is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, byte[]> assets = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> PackOverrides { get; private init; } = new Dictionary<string, string>();

    public string SourcePath { get; private init; } = "";

    public bool IsDirectory { get; private init; }

    public int FileCount => assets.Count;

    public IEnumerable<string> FileNames => assets.Keys;

    public static PatchLayer Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);

        // A directory wins over a file at the same path, and a file also needs an extension
        // accepted by PatchPackPaths.HasZipExtension; anything else throws FileNotFoundException
        // with the full path.
        if (Directory.Exists(full))
        {
            return Open(full, true);
        }

        if (File.Exists(full) && PatchPackPaths.HasZipExtension(full))
        {
            return Open(full, false);
        }

        throw new FileNotFoundException(
            $"patch inexistente (nem diretório nem pack com extensão .pack/.Pack/.PAck): {full}",
            full);
    }

    /// <summary>Lê os membros: do diretório, cada arquivo pelo caminho relativo; do pack, cada entry.</summary>
    private static PatchLayer Open(string full, bool isDirectory)
    {
        var layer = new PatchLayer { SourcePath = full, IsDirectory = isDirectory };
        if (isDirectory)
        {
            foreach (var f in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                layer.assets[Path.GetRelativePath(full, f).Replace('\\', '/')] = File.ReadAllBytes(f);
            return layer;
        }
        using var zip = System.IO.Compression.ZipFile.OpenRead(full);
        foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
        {
            using var ms = new MemoryStream();
            using (var st = e.Open()) st.CopyTo(ms);
            layer.assets[e.FullName] = ms.ToArray();
        }
        return layer;
    }

    /// <summary>Bytes de um membro pelo <c>file_name</c> literal do manifesto.</summary>
    public bool TryRead(string fileName, out byte[] data)
        => assets.TryGetValue(fileName, out data!);

    public string Describe => IsDirectory
        ? $"{SourcePath}: patch/ cru, {FileCount} member(s)"
        : $"{SourcePath}: patch.pack, {FileCount} member(s)";
}

/// <summary>Extensões aceitas para um patch empacotado.</summary>
public static class PatchPackPaths
{
    public static bool HasZipExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".pack";
}
