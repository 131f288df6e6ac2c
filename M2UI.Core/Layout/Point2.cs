namespace M2UI.Core.Layout;

/// <summary>A point.</summary>
public readonly record struct Point2(double X, double Y);
