namespace M2UI.Core.Client;

/// <summary>Caminhos configurados: relativos ao diretório do tool, ou absolutos.</summary>
public static class ModuleSource
{
    /// <summary><c>null</c> para caminho vazio; senão o caminho completo contra <paramref name="baseDir"/>.</summary>
    public static string? ResolvePath(string? path, string baseDir) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(Path.Combine(baseDir, path));
}
