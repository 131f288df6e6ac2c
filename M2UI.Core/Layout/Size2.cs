namespace M2UI.Core.Layout;

/// <summary>A size.</summary>
public readonly record struct Size2(double Width, double Height);
