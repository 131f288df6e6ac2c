namespace M2UI.Core.Packs;

/// <summary>Naming helpers for pack files.</summary>
public static class YcFormat
{
    /// <summary>16 hex digits (FNV-1a 64) of an engine path, used to name its backup and patch files.</summary>
    public static string HashHex(string enginePath)
    {
        ulong h = 14695981039346656037;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(enginePath)) h = (h ^ b) * 1099511628211;
        return h.ToString("X16");
    }
}
