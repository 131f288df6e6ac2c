/*
 * A named device preset whose label shows its height, such as "Phone (720)".
 */
namespace M2UI.App.Views;

/// <summary>A device preset: display name and viewport height.</summary>
public sealed partial record DeviceOpt(string Name, int Height)
{
    public string Label => $"{Name} ({Height})";
}
