/*
 * Summarises a pack check; Healthy holds exactly when OutOfBounds is zero.
 */
namespace M2UI.Core.Packs;

public readonly record struct PackAudit(int Count, int OutOfBounds, long DataEnd, long GapToToc)
{
    public bool Healthy => OutOfBounds == 0;
}
