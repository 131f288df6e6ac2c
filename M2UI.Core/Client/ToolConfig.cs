/*
 * Persists per-install paths, version and job number as indented JSON in m2ui.config.json inside a
 * given base directory. Load requires the file to exist, and Save overwrites it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace M2UI.Core.Client;

/// <summary>
/// Caminhos persistidos por instalação (<c>m2ui.config.json</c> ao lado do
/// tool).
/// </summary>
public sealed class ToolConfig
{
    public const string FileName = "m2ui.config.json";

    [JsonPropertyName("resPath")]
    public string? ResPath { get; set; }

    [JsonPropertyName("patchPath")]
    public string? PatchPath { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// When the JSON has no "job" property, Job stays 0.
    /// </summary>
    [JsonPropertyName("job")]
    public int Job { get; set; }

    public static string PathFor(string baseDir)
    {
        return Path.Combine(baseDir, FileName);
    }

    public static ToolConfig Load(string baseDir)
    {
        var path = PathFor(baseDir);
        // A missing file throws FileNotFoundException instead of returning defaults.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{path}: nada configurado nesta instalação — rode Dump (Fase D)");
        }

        // A file containing the JSON literal null deserializes to null and yields a default
        // instance.
        return JsonSerializer.Deserialize<ToolConfig>(File.ReadAllText(path)) ?? new ToolConfig();
    }

    public void Save(string baseDir)
    {
        var path = PathFor(baseDir);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Resolve <paramref name="path"/> contra <paramref name="baseDir"/>.</summary>
    public static string Resolve(string path, string baseDir) =>
        ModuleSource.ResolvePath(path, baseDir);
}
