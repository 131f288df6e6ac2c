/*
 * Pairs a device name with a screen height, listed as "Name (Height)".
 */
namespace M2UI.App.Views;

public sealed record DeviceOpt(string Name, int Height)
{
    public string Label => $"{Name} ({Height})";
    public override string ToString() => Label;
}
