/*
 * Reports a pack replacement: the pack and backup paths, the entry count, and the lengths.
 */
namespace M2UI.Core.Packs;

public sealed record PackReplaceResult(string PackPath, string BackupPath, int EntryCount, long OldLength, long NewLength);
