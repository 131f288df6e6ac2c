namespace M2UI.Core.Client;

/// <summary>
/// Os arquivos de um diretório de mirror, por nome. Um patch troca o conteúdo de um arquivo que já
/// existe, por arquivo temporário e troca atômica.
/// </summary>
public sealed class MirrorPackIndex(string dir)
{
    public bool TryPatchAtomic(string fileName, byte[] content,
        out int entryCount, out int byteCount, out string? whyNot)
    {
        var names = Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
        entryCount = names.Count;
        byteCount = 0;
        var real = names.Find(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase));
        whyNot = real is null ? $"entry {fileName} not found"
            : real != fileName ? $"{fileName}: entry name changed ({real})"
            : null;
        if (whyNot is not null) return false;

        var target = Path.Combine(dir, fileName);
        var tmp = target + ".tmp";
        File.WriteAllBytes(tmp, content);
        File.Move(tmp, target, overwrite: true);
        byteCount = content.Length;
        return true;
    }
}
