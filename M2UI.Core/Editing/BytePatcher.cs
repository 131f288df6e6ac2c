/*
 * Replaces several half-open [Start, End) ranges of a string in one pass. Apply sorts the Edit
 * values by Start, checks each one against the text bounds and against the End of the edit before
 * it, then copies the untouched gaps and inserts each NewText. Offsets always refer to the
 * original text, so earlier replacements never shift later ones.
 */
namespace M2UI.Core.Editing;

/// <summary>
/// 文本区间替换:只替换各编辑所指的区间,其余文本原样保留。
/// </summary>
public static class BytePatcher
{
    /// <summary>按 Start 升序排序,检查越界与重叠后顺序拼接(单次线性)。</summary>
    public static string Apply(string original, IReadOnlyList<Edit> edits)
    {
        if (edits.Count == 0) return original;
        var sorted = edits.OrderBy(e => e.Start).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var e = sorted[i];
            if (e.Start < 0 || e.End > original.Length)
                throw new ArgumentOutOfRangeException(nameof(edits), $"区间 [{e.Start},{e.End}) 越界,文本长 {original.Length}");
            // Edits that only touch are allowed. [2,5) followed by [5,7) passes, because 5 is not
            // less than 5.
            if (i > 0 && e.Start < sorted[i - 1].End)
                throw new InvalidOperationException($"区间重叠:[{sorted[i - 1].Start},{sorted[i - 1].End}) 与 [{e.Start},{e.End})");
        }
        var sb = new System.Text.StringBuilder(original.Length + 32);
        int pos = 0;
        foreach (var e in sorted)
        {
            sb.Append(original, pos, e.Start - pos);
            sb.Append(e.NewText);
            pos = e.End;
        }
        sb.Append(original, pos, original.Length - pos);
        return sb.ToString();
    }

    public readonly record struct Edit(int Start, int Length, string NewText)
    {
        public int End => Start + Length;
    }
}
