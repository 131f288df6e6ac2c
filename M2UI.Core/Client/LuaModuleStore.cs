/*
 * Reads module bytes or UTF-8 text from the client's layers and writes new content back through
 * the mirror file of the winning pack. Save resolves the module in the index, refuses modules
 * without a mirror file, makes a backup next to that file and then asks MirrorPackIndex to patch
 * the entry atomically. A refusal from that step becomes a SaveRejectedException carrying the
 * reason and advice for the operator.
 */
using System.IO.Compression;
using System.Text;

namespace M2UI.Core.Client;

/// <summary>Resultado de um save bem-sucedido.</summary>
public sealed record SaveResult(
    string Pack,
    string PackPath,
    string MirrorPath,
    string BackupPath,
    int EntryCount,
    int ByteCount);

/// <summary>
/// Leitura e gravação dos módulos: backup por módulo (<c>.luaedit.bak</c>) e
/// patch in-place no arquivo do pack vencedor.
/// </summary>
public sealed partial class LuaModuleStore(LuaModuleIndex index)
{
    /// <summary>
    /// Shared with the caller, so discovery or invalidation done on it changes what Save can
    /// resolve.
    /// </summary>
    public LuaModuleIndex Index { get; } = index;

    /// <summary>Detecta o cabeçalho <c>LuaJ</c> + 0x04, 5+ bytes.</summary>
    public static bool IsCompiled(ReadOnlySpan<byte> b)
        => b.Length >= 5 && b[0] == 0x4c && b[1] == 0x75 && b[2] == 0x61 && b[3] == 0x4a && b[4] == 0x04;

    /// <summary>
    /// Conteúdo do módulo: <see cref="ReadText"/> é o mesmo lado em texto.
    /// <paramref name="layer"/> nulo resolve como o cliente (o vencedor entre TODAS
    /// as camadas).
    /// </summary>
    public byte[] ReadBytes(string moduleName, string? layer = null) => Resolve(moduleName, layer).Bytes;

    /// <summary>
    /// Decodes whatever bytes the layer holds as UTF-8, with no check for compiled content.
    /// </summary>
    public string ReadText(string moduleName, string? layer = null)
        => Encoding.UTF8.GetString(ReadBytes(moduleName, layer));

    /// <summary>Grava <c>&lt;Name&gt;.txt</c> no mirror (backup + patch in-place do pack vencedor).</summary>
    public SaveResult SaveText(string moduleName, string text)
        => Save(moduleName, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Works on raw bytes, and SaveText only encodes its text as UTF-8 before calling it; an
    /// unknown module throws FileNotFoundException and a module with no mirror file throws
    /// InvalidOperationException.
    /// </summary>
    public SaveResult Save(string moduleName, byte[] content)
    {
        // Resolve goes through All, so an undiscovered index throws before the missing-module
        // check is reached.
        var info = Index.Resolve(moduleName)
            ?? throw new FileNotFoundException(
                $"módulo '{moduleName}' não existe no conjunto de packs do cliente.");

        if (info.MirrorPath is null)
        {
            throw new InvalidOperationException(
                $"Save recusado: módulo '{info.Name}' existe hoje só em "
                + $"{info.WinningPack ?? "(camada ausente)"}, não há <Name>.txt no mirror. "
                + "Criar arquivo novo ou trocar o tipo do módulo (luac ⇔ texto) é decisão do "
                + "operador — grave primeiro o PAR irmão que o cliente escolhe hoje: o outro "
                + "lado do tipo (<Name>.lua em texto bate _Client.dat; <Name>.luac cru "
                + "compilado bate <Name>.txt) menos o padrão simétrico TrueLogicV2/prod "
                + "(<Name>.lua em texto, opção dy do instalador).");
        }

        var dir = Path.GetDirectoryName(info.MirrorPath)!;
        // The backup is made before the pack is touched, so it already exists on disk when the
        // patch is refused.
        var bak = EnsureLuaEditBackup(info.MirrorPath);

        // A new MirrorPackIndex is built over the mirror file's directory on every save.
        var index = new MirrorPackIndex(dir);
        // The entry is addressed by the mirror file's name alone, and the counts it reports go
        // straight into the result.
        var ok = index.TryPatchAtomic(Path.GetFileName(info.MirrorPath), content, out var entryCount, out var byteCount, out var whyNot);
        if (!ok)
        {
            // Cada recusa do MirrorPort vira diagnóstico com o gate do operador nomeado.
            var advice = whyNot is not null && whyNot.Contains("entry name changed", StringComparison.Ordinal)
                ? $"{whyNot}: destino NTFS case-insensitive do mirror — o manifesto LEGACY do "
                  + "cliente .Net lê o nome real do entry e não recebe o payload; o gate "
                  + "IterateToFool do Mir200 é ativado no probe ao vivo (entrada admin.txt, "
                  + "Mir200 DEV 5.8.0, prod-exporter §7.5) antes de qualquer toggle. "
                  + "Recuse a recusa: o irmão casing-stable no convívio é client.exe "
                  + "renomeado (ClientLegacy3, Imagem prod, ledger M4.14 B22); "
                  + "CHARADA/MAPINFO/ICON (ledger B20) ficam de fora deste gate por decisão."
                : "n/d";

            throw new SaveRejectedException(
                "recusa do MirrorPort na gravação do módulo",
                "recuse o save: MirrorPort não vira a entrada do pack -- " + whyNot,
                advice);
        }

        // PackPath and MirrorPath both hold the mirror file path.
        return new SaveResult(
            Pack: info.WinningPack,
            PackPath: info.MirrorPath,
            MirrorPath: info.MirrorPath,
            BackupPath: bak,
            EntryCount: entryCount,
            ByteCount: byteCount);
    }

    private readonly ClientPaths? paths;

    public LuaModuleStore(ClientPaths paths, LuaModuleIndex index) : this(index) => this.paths = paths;

    /// <summary>
    /// Bytes do módulo: sem <paramref name="layer"/>, o mirror do pack vencedor quando existe, senão
    /// o entry do pack vencedor; com <paramref name="layer"/>, o entry daquele pack.
    /// </summary>
    private (byte[] Bytes, string Layer) Resolve(string moduleName, string? layer)
    {
        var info = Index.Resolve(moduleName)
            ?? throw new FileNotFoundException($"módulo '{moduleName}' não existe no conjunto de packs do cliente.");
        if (layer is null && info.MirrorPath is not null)
            return (File.ReadAllBytes(info.MirrorPath), info.WinningPack);
        var pack = layer ?? info.WinningPack;
        if (paths is null || !info.Packs.Contains(pack))
            throw new FileNotFoundException($"módulo '{moduleName}' não está em {pack}.");
        using var zip = ZipFile.OpenRead(paths.PackPath(pack));
        using var entry = zip.GetEntry(moduleName)!.Open();
        using var ms = new MemoryStream();
        entry.CopyTo(ms);
        return (ms.ToArray(), pack);
    }

    /// <summary>Backup <c>&lt;arquivo&gt;.luaedit.bak</c>: feito uma vez, guarda o original anterior à primeira edição.</summary>
    private static string EnsureLuaEditBackup(string path)
    {
        var bak = path + ".luaedit.bak";
        if (!File.Exists(bak)) File.Copy(path, bak);
        return bak;
    }
}
