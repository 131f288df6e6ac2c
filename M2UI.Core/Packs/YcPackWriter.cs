/*
 * Replaces one entry of a pack on disk. The pack is opened
 * to find the entry, and a one-time backup of the whole pack is written. The change is made on a
 * copy that finally replaces the pack. The open pack must be disposed before the copy is taken and
 * the file replaced, because it holds the file open. If a step fails before the swap, the original
 * is untouched and the copy is deleted.
 */
using System.Buffers.Binary;

namespace M2UI.Core.Packs;

/// <summary>
/// .pack 寫入器：依 engine 路徑把一個 entry 換成新資料，<b>不整包重壓</b>。
///
/// 策略：因索引存「絕對位移＋大小」而非連續假設，若新區塊不大於原 <c>StoredSize</c>，
/// 可 <b>原地覆寫</b>（檔案大小不變）；否則在 <c>.pack</c> 末尾 <b>追加</b> 新區塊並改 entry 的 offset/size
/// （舊區塊留著無妨）。
/// </summary>
public static partial class YcPackWriter
{
    /// <summary>把 pack 內某條 entry 換成 newData（原樣寫入）。
    /// 自動備份為 &lt;backupDir&gt;/&lt;檔名&gt;.before-&lt;hash&gt;（若未備份）。</summary>
    public static PackReplaceResult ReplaceEntry(string packPath, string backupDir, string enginePath, byte[] newData)
    {
        // Measured before anything is written so the result can report growth. It stays equal to
        // NewLength when the block fits in place.
        var oldLen = new FileInfo(packPath).Length;
        var target = YcFormat.HashHex(enginePath);

        using var pack = YcPack.Open(packPath);
        if (!pack.Entries.TryGetValue(enginePath, out var entry))
            throw new FileNotFoundException($"target {enginePath} ({target}) not found in pack");

        // ---- 自動備份（原子寫，避免 crash 後 .before 是半截檔 → 使用者以為有備份實則無）----
        Directory.CreateDirectory(backupDir);
        var backup = CombinePathWithinDir(backupDir, Path.GetFileName(packPath) + ".before-" + target);
        // The backup is made only when missing, so repeated replacements of the same entry keep
        // the pack as it was before the first one.
        if (!File.Exists(backup))
        {
            var tmp = backup + ".tmp";
            // Copies to a .tmp file, then moves it without overwrite. If another writer created
            // the backup first, the move fails and the tmp is deleted, but the existence check
            // below still passes.
            try { File.Copy(packPath, tmp, overwrite: true); File.Move(tmp, backup, overwrite: false); }
            catch (IOException) { TryDelete(tmp); }
            if (!File.Exists(backup))
                throw new IOException("failed to write pack backup: " + backup);
        }

        // ---- 本地工作副本：先在暫存副本把新 data 接好，再原子覆寫主檔案 ----
        var dir = Path.GetDirectoryName(Path.GetFullPath(packPath))!;
        // Kept in the pack's own directory so File.Replace works between files on the same volume.
        var patch = Path.Combine(dir, "." + Path.GetFileName(packPath) + "." + target + ".patch");
        // Captured while the TOC is known: after count:u32, each record is name_length:u32 + name +
        // a 17-byte tail whose file_size sits at +0 and offset at +4; entryPos ends on the tail.
        long entryPos = pack.TocOffset + 4;
        foreach (var e in pack.Ordered) { entryPos += 4 + e.RawNameBytes!.Length; if (e == entry) break; entryPos += YcPack.EntryTailLength; }
        pack.Dispose();                                       // 釋放讀取 handle，之後才能覆寫主檔
        File.Copy(packPath, patch, overwrite: true);          // ① 建暫存副本
        try
        {
            using (var fs = new FileStream(patch, FileMode.Open, FileAccess.ReadWrite))
            {
                // ② 新區塊不大於原 StoredSize → 原地覆寫；否則追加至檔尾
                bool inPlace = newData.Length <= entry.StoredSize;
                // A block that fits reuses the old offset and leaves the file length unchanged; a
                // larger one goes to the current end of the copy.
                long dataOff = inPlace ? entry.Offset : fs.Length;
                fs.Position = dataOff;
                fs.Write(newData);

                // ③ 改 entry 的 offset / size
                var field = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(field, (uint)dataOff);
                fs.Position = entryPos + 4;
                fs.Write(field);
                BinaryPrimitives.WriteInt32LittleEndian(field, newData.Length);
                fs.Position = entryPos;
                fs.Write(field);
            }
            // No backup argument is passed, since the backup was already made above.
            File.Replace(patch, packPath, null);              // ④ 原子覆寫主檔案
        }
        catch
        {
            TryDelete(patch);
            throw;
        }

        // Ordered is still readable after Dispose. NewLength is read back from the replaced file,
        // so it equals OldLength for an in-place write and OldLength plus the new data's size for
        // an append.
        return new PackReplaceResult(packPath, backup, pack.Ordered.Count, oldLen, new FileInfo(packPath).Length);
    }

    static string CombinePathWithinDir(string baseDir, string fileName)
    {
        // Both paths are resolved and the result must lie under baseDir plus a separator, which
        // rejects names containing ..: baseDir C:\b with ..\x gives C:\x, which does not start
        // with C:\b\ and so throws.
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        var prefix = Path.GetFullPath(baseDir);
        if (!prefix.EndsWith(Path.DirectorySeparatorChar) &&
            !prefix.EndsWith(Path.AltDirectorySeparatorChar))
        {
            prefix += Path.DirectorySeparatorChar;
        }

        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("unsafe backup path rejected: " + fileName);

        return full;
    }

    /// <summary>
    /// Best-effort cleanup: only IO and access errors are swallowed.
    /// </summary>
    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
