/*
 * Pairs a device name with a screen height, listed as "Name (Height)".
 */
namespace M2UI.App.Views;

public sealed partial record DeviceOpt
{
    public override string ToString() => Label;
}
