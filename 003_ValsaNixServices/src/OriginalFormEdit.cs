/*
 * Computes targeted text edits for a cell held as a list of paragraphs, without touching any
 * document object. Diff compares the paragraphs, joined with newlines, against a rewritten text
 * and returns per-paragraph replacement spans. It rejects changes that alter newlines or tabs,
 * cross paragraphs, or exceed the size and count limits. ReplaceFind and FillBlank instead build
 * the whole new text by replacing one located substring: a chosen occurrence of a search text, or
 * a numbered blank. Each rejection raised here is an InvalidDataException whose message tells the
 * caller what to change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValsaNix.Services;

/// <summary>
/// Paragraph indexes the list given to Diff, and Offset counts characters from that paragraph's
/// start. Length characters there are replaced by Replacement, so Length 0 is a pure insertion.
/// </summary>
public sealed record OriginalFormSpan(int Paragraph, int Offset, int Length, string Replacement);

// Pure, COM-free parts of the original-form targeted edit.
public static class OriginalFormEdit
{
    /// <summary>
    /// Group 1 is the space run inside parentheses, so filling keeps the brackets. Group 2 is a
    /// bare run of three or more ordinary or full-width spaces, which is replaced whole.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Blank =
        new System.Text.RegularExpressions.Regex(@"\(([ 　]+)\)|([ 　]{3,})",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Limits the LCS table to two million int cells, about 8 MB, measured as the product of both
    /// middle lengths plus one.
    /// </summary>
    private const int MaxDiffCells = 2000000;
    public const int MaxSpans = 50;

    // Per-cell span list for a full rewrite: common prefix/suffix is left untouched (so a
    // fill-the-blank edit touches only the blank), the middle is span-diffed, runs of
    // changes separated by only a short unchanged span are merged.
    public static List<OriginalFormSpan> Diff(IReadOnlyList<string> paragraphs, string text)
    {
        var expected = string.Join("\n", paragraphs);
        int prefix = 0;
        while (prefix < expected.Length && prefix < text.Length && expected[prefix] == text[prefix]) prefix++;
        int suffix = 0;
        // The suffix scan stops at the prefix end in both strings, so the slices below never
        // overlap. For example, "aa" against "aaa" gives prefix 2 and suffix 0.
        while (suffix < expected.Length - prefix && suffix < text.Length - prefix &&
               expected[expected.Length - 1 - suffix] == text[text.Length - 1 - suffix]) suffix++;
        string eDiff = expected[prefix..^suffix];
        string tDiff = text[prefix..^suffix];
        if ((long)(eDiff.Length + 1) * (tDiff.Length + 1) > MaxDiffCells)
            throw new System.IO.InvalidDataException("Changed region is too long to compare; edit a smaller part of the cell");
        // LCS length table, scanned backwards so the match preference at ties comes out
        // forwards: a deletion is recorded before the insertion that follows it, so a span
        // that both deletes and inserts reads as the usual "original then replacement".
        var lcs = new int[eDiff.Length + 1, tDiff.Length + 1];
        for (int i = eDiff.Length - 1; i >= 0; i--)
            for (int j = tDiff.Length - 1; j >= 0; j--)
                lcs[i, j] = eDiff[i] == tDiff[j] ? lcs[i + 1, j + 1] + 1 : System.Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        var raw = new List<(int pos, int del, string ins)>();
        int e = 0, n = 0;
        int start = -1, del = 0;
        var insert = new StringBuilder();
        void Flush()
        {
            // Adding prefix makes raw positions index the whole joined original text.
            if (start >= 0) raw.Add((prefix + start, del, insert.ToString()));
            start = -1; del = 0; insert.Clear();
        }
        while (e < eDiff.Length || n < tDiff.Length)
        {
            if (e < eDiff.Length && n < tDiff.Length && eDiff[e] == tDiff[n]) { Flush(); e++; n++; continue; }
            // Inserts only when skipping the new character keeps strictly more common length than
            // skipping the old one; otherwise the old character is deleted.
            if (n < tDiff.Length && (e == eDiff.Length || lcs[e, n + 1] > lcs[e + 1, n]))
            {
                if (start < 0) start = e;
                insert.Append(tDiff[n]); n++;
                continue;
            }
            if (start < 0) start = e;
            del++; e++;
        }
        Flush();
        // Merges neighbouring changes when the unchanged gap between them is no longer than the
        // smaller change size and holds no newline or tab. For example, (10, 2, "ab") and (13, 1,
        // "x") have a 1-character gap, within min(2, 1), so they become (10, 4, "ab" + gap + "x").
        // Stepping back rechecks the grown span against its predecessor.
        for (int i = 0; i + 1 < raw.Count;)
        {
            (int pos, int d, string ins) = raw[i];
            (int pos2, int d2, string ins2) = raw[i + 1];
            string gap = expected.Substring(pos + d, pos2 - pos - d);
            if (gap.Length <= System.Math.Min(System.Math.Max(d, ins.Length), System.Math.Max(d2, ins2.Length))
                && !gap.Contains('\n') && !gap.Contains('\t'))
            {
                raw[i] = (pos, pos2 + d2 - pos, ins + gap + ins2);
                raw.RemoveAt(i + 1);
                if (i > 0) i--;
            }
            else i++;
        }
        var starts = new int[paragraphs.Count];
        // starts[i] is paragraph i's offset in the joined text, with each separator newline
        // counting one character.
        for (int i = 1; i < paragraphs.Count; i++) starts[i] = starts[i - 1] + paragraphs[i - 1].Length + 1;
        var spans = new List<OriginalFormSpan>();
        foreach (var (pos, d, ins) in raw)
        {
            string original = expected.Substring(pos, d);
            if (original.Contains('\n') || original.Contains('\t') || ins.Contains('\n') || ins.Contains('\r'))
                throw new System.IO.InvalidDataException("Paragraphs, line breaks and tabs of the source must stay; change only text inside them");
            // A position on a separator newline maps to the earlier paragraph, as an edit at its
            // end.
            int paragraph = System.Array.FindLastIndex(starts, s => s <= pos);
            if (pos + d > starts[paragraph] + paragraphs[paragraph].Length)
                throw new System.IO.InvalidDataException("A change cannot cross paragraphs");
            spans.Add(new OriginalFormSpan(paragraph, pos - starts[paragraph], d, ins));
        }
        // The count is checked after merging, so close changes combined above count once.
        if (spans.Count > MaxSpans)
            throw new System.IO.InvalidDataException($"Too many separate changes in one cell (max {MaxSpans})");
        return spans;
    }

    public static string ReplaceFind(string expected, string find, int? occurrence, string replacement)
    {
        if (find.Length == 0) throw new System.IO.InvalidDataException("find must not be empty");
        var positions = new List<int>();
        // Restarting the search at at + 1 counts overlapping hits, so "aa" in "aaa" is found at 0
        // and 1.
        for (int at = expected.IndexOf(find, System.StringComparison.Ordinal); at >= 0;
             at = expected.IndexOf(find, at + 1, System.StringComparison.Ordinal)) positions.Add(at);
        if (positions.Count == 0) throw new System.IO.InvalidDataException("find text does not occur in the cell");
        // occurrence may be omitted only when the find text is unique.
        if (!occurrence.HasValue && positions.Count != 1)
            throw new System.IO.InvalidDataException($"find text occurs {positions.Count} times; give occurrence (1-based)");
        int which = occurrence ?? 1;
        if (which < 1 || which > positions.Count)
            throw new System.IO.InvalidDataException($"occurrence must be 1..{positions.Count}");
        int start = positions[which - 1];
        return expected.Substring(0, start) + replacement + expected.Substring(start + find.Length);
    }

    public static string FillBlank(string expected, int blank, string replacement)
    {
        // Matches run left to right without overlap, so blank numbers follow reading order.
        var blanks = Blank.Matches(expected)
            .Select(m => m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).ToList();
        if (blanks.Count == 0)
            throw new System.IO.InvalidDataException("The cell has no blank: '( … )' or 3+ spaces");
        if (blank < 1 || blank > blanks.Count)
            throw new System.IO.InvalidDataException($"blank must be 1..{blanks.Count}");
        var group = blanks[blank - 1];
        return expected.Substring(0, group.Index) + replacement + expected.Substring(group.Index + group.Length);
    }
}
