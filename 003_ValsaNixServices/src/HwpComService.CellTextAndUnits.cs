/*
 * Static helpers for HWPX layout data: joining a table cell's paragraph text, converting HWP units
 * (7200 per inch) to and from millimetres, building whitespace-free keys, reading integer
 * attributes from raw tag text and measuring row heights. The body-paragraph lookups share a
 * BodyParagraphCache passed by ref, so nearby list indices reuse earlier results. The nested types
 * carry cell bindings, header and style maps, error types and page ranges.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Joins, with newlines, the text of paragraphs whose table and cell indices both match, in
    /// model order, removing U+FEFF characters; no match gives an empty string.
    /// </summary>
    internal static string LayoutCellText(HwpxLayoutModel m, int t, int cell)
        => string.Join("\n", m.Paragraphs.Where(p => p.TableIndex == t && p.CellIndex == cell)
                                        .Select(p => p.Text.Replace("\uFEFF", "")));
    /// <summary>
    /// Rounded to one decimal: 1000 units gives 1000 * 25.4 / 7200 = 3.53, shown as 3.5.
    /// </summary>
    internal static double HwpunitToMm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    /// <summary>
    /// Inverse conversion, rounded to the nearest unit: 10 mm gives 72000 / 25.4 = 2834.6, so 2835.
    /// </summary>
    internal static int MmToHwpunit(double mm) => (int)Math.Round(mm * 7200.0 / 25.4);
    internal static string CellText(HwpxLayoutModel m, int t, int cell)
        => string.Join("\n", m.Paragraphs.Where(p => p.TableIndex == t && p.CellIndex == cell)
                                        .Select(p => p.Text.Replace("\uFEFF", "")));
    /// <summary>
    /// Removes all whitespace, then lowercases invariantly: " Ab c" becomes "abc".
    /// </summary>
    internal static string CompactKey(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
    internal static double UnitsToMm(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    internal static string NormalizeCellText(string s) => OriginalFormJob.Normalize(s).Replace("|", "");
    internal static int ReadIntAttribute(string tag, string name)
    {
        // The name must follow whitespace and have a double-quoted, optionally negative integer:
        // name rowSpan in <cell rowSpan="2"> yields 2.
        var m = Regex.Match(tag, @"\s" + name + @"=""(-?\d+)""");
        // int.MinValue marks a missing or non-matching attribute.
        return m.Success ? int.Parse(m.Groups[1].Value) : int.MinValue;
    }
    internal static string JoinCellText(HwpxLayoutModel m, int t, int cell)
        => string.Join("\n", m.Paragraphs.Where(p => p.TableIndex == t && p.CellIndex == cell)
                                        .Select(p => p.Text.Replace("\uFEFF", "")));
    internal static double ToMillimeters(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    /// <summary>
    /// Tallest cell starting in row r, skipping cells that span rows; a row with no such cell gives
    /// 0.
    /// </summary>
    internal static int RowHeight(HwpxTable t, int r) => t.Cells.Where(c => c.Row == r && c.RowSpan <= 1).Select(c => c.Height)
                                  .DefaultIfEmpty(0).Max();
    internal static double MmFromHwpunit(int hwpunit) => Math.Round(hwpunit * 25.4 / 7200.0, 1);
    /// <summary>
    /// Strings longer than 60 characters keep their first 60 and gain an ellipsis.
    /// </summary>
    internal static string? Shorten(string? s) => s is null ? null : (s.Length <= 60 ? s : s[..60] + "…");

    private static int? CachedBodyParagraph(int list, ref BodyParagraphCache a)
    {
        // On a miss, the computed result is stored before it is returned, so later calls skip
        // BodyParagraphOf.
        if (!a.cache.TryGetValue(list, out var b)) return a.cache[list] = BodyParagraphOf(a.h, list);
        return b;
    }
    private static (int Ref, int List)? NearestBodyParagraph(int list, ref BodyParagraphCache a)
    {
        // Probes from list (at least 1) up to list + ListGap - 1 and returns the first index with
        // a body paragraph, paired with that paragraph.
        for (var x = Math.Max(1, list); x < list + ListGap; x++) { var l = CachedBodyParagraph(x, ref a); if (l is { } v) return (x, v); }
        return null;
    }
    /// <summary>
    /// Also true when no body paragraph lies within the gap.
    /// </summary>
    private static bool IsAtOrAfterStart(int list, ref BodyParagraphCache a) { var s = NearestBodyParagraph(list, ref a); return s is null || s.Value.List >= a.from; }

    private sealed class CellBinding
    {
        public required OriginalFormSnapshot Snapshot;
        public required Dictionary<(int Table, int Cell), OriginalFormComRunner.Position> Positions;
        public required Dictionary<int, (int Anchor, int Blank, int Width)> Anchors;
        public bool Partial;
        public bool Has(int table) => Anchors.ContainsKey(table);
    }
    private record HwpxHeader(Dictionary<int, string> FontMap, Dictionary<int, (int Height, int Color)> CharPrMap,
                              Dictionary<int, string> ParaPrAlignMap, Dictionary<int, (string Font, int Height, int Color)> StyleMap);
    internal sealed class LayoutPlaceMismatchException : InvalidOperationException
    {
        public LayoutPlaceMismatchException(string message) : base(message)
        {
        }
    }
    private record HwpStyleLayout(int NormalId, int BodyId, int[] OutlineIds, int PlainId = 0, int TableId = -1,
                                  MarkdownStyles? Names = null);
    public sealed record MarkdownStyles(string Plain, string Table, string[] Headings);
    private sealed class SnapshotSaveFailed : IOException
    {
        public SnapshotSaveFailed(string format) : base(format + " 사본 저장에 실패했습니다.")
        {
        }
    }
    private sealed record ParaPages(int Paragraph, int StartPage, int EndPage, bool Blank, bool Heading, string Text);
    internal sealed partial record ScanPlan(IReadOnlyList<int> Lists, Dictionary<int, SortedSet<int>> Paragraphs);
}
