using System.Text;
using System.Text.Json;

namespace M2UI.Core.Client;

/// <summary>
/// Reads the main setting JSON (<c>{ "world": { "startPos_x", "startPos_y", "space_x",
/// "hiddenablePanels": [{ "type" }], "hiddenBtnSet": [...] } }</c>) into <see cref="Item"/>s that
/// name the required fields they lack.
/// </summary>
public static class MainSettingJson
{
    /// <summary>The root (with <see cref="World"/>) or the world block (with the layout fields).</summary>
    public sealed class Item
    {
        public Item? World { get; init; }
        public double StartPosX { get; init; }
        public double StartPosY { get; init; }
        public double SpaceX { get; init; }
        public IReadOnlyList<PanelSetEntry> PanelSet { get; init; } = [];
        public IReadOnlyList<string> HiddenBtnSet { get; init; } = [];
        /// <summary>Required fields that are missing, in the order they are checked.</summary>
        public string[] Incomplete { get; init; } = [];
    }

    public static Item ParseRoot(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        using var doc = JsonDocument.Parse(bytes);
        if (!doc.RootElement.TryGetProperty("world", out var w) || w.ValueKind != JsonValueKind.Object)
            return new Item { Incomplete = ["world"] };
        var missing = new List<string>();
        double Num(string name)
        {
            if (w.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            missing.Add(name);
            return 0;
        }
        var world = new Item
        {
            StartPosX = Num("startPos_x"),
            StartPosY = Num("startPos_y"),
            SpaceX = Num("space_x"),
            PanelSet = Panels(w, PanelLines(bytes)),
            HiddenBtnSet = w.TryGetProperty("hiddenBtnSet", out var h) && h.ValueKind == JsonValueKind.Array
                ? h.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : [],
            Incomplete = missing.ToArray(),
        };
        return new Item { World = world };
    }

    static List<PanelSetEntry> Panels(JsonElement world, List<int> lines)
    {
        var list = new List<PanelSetEntry>();
        if (!world.TryGetProperty("hiddenablePanels", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var p in arr.EnumerateArray())
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("type", out var t) && t.GetString() is { } key)
                list.Add(new PanelSetEntry(key, list.Count < lines.Count ? lines[list.Count] : 0));
        return list;
    }

    /// <summary>1-based line of each object in world.hiddenablePanels, in order.</summary>
    static List<int> PanelLines(byte[] bytes)
    {
        var lines = new List<int>();
        var reader = new Utf8JsonReader(bytes);
        string? inWorld = null, prop = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.CurrentDepth == 1) inWorld = reader.GetString();
                else if (reader.CurrentDepth == 2) prop = reader.GetString();
            }
            else if (reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 3
                     && inWorld == "world" && prop == "hiddenablePanels")
                lines.Add(bytes.AsSpan(0, (int)reader.TokenStartIndex).Count((byte)'\n') + 1);
        }
        return lines;
    }
}

/// <summary>Rounds the captured layout scalars to whole design pixels.</summary>
public static class MainSettingCaptureNormalization
{
    public static double NormalizeToRoundedScalar(double value) => Math.Round(value, MidpointRounding.AwayFromZero);
}
