namespace M2UI.Core.Lua;

/// <summary>
/// How an append to a layout table is guarded: its kind, the branch it sits in and the condition text.
/// </summary>
public sealed record AppendGuard(GuardKind Kind, bool ThenBranch = false, string? Condition = null);
