/*
 * Checks laid-out tables against each page's body area and paper edges, and reports per-side
 * overflow, clipped cells and reason codes. The list overload picks table blocks, optionally one
 * table by index or by location text, and runs the single-block check on each. Any reason flags
 * the finding for user confirmation.
 */
namespace ValsaNix.Services;

public static class TableLayoutDiagnostics
{
    /// <summary>
    /// Overflow fields are distances past each edge. They are never negative and are rounded to two
    /// decimals, and zero means that side fits.
    /// </summary>
    public sealed record Finding(
        int Page,
        string Location,
        TablePlacementInfo? Placement,
        double BodyOverflowLeftMm,
        double BodyOverflowTopMm,
        double BodyOverflowRightMm,
        double BodyOverflowBottomMm,
        double PaperOverflowLeftMm,
        double PaperOverflowTopMm,
        double PaperOverflowRightMm,
        double PaperOverflowBottomMm,
        int ClippedCells,
        bool RequiresUserConfirmation,
        string[] Reasons);

    public static IReadOnlyList<Finding> Inspect(
        IReadOnlyList<PageOutline> pages,
        int? tableIndex = null)
    {
        return [.. pages.SelectMany(p => p.Blocks
            .Where(b => b.Kind == "표" && (tableIndex is null
                || b.TablePlacement?.TableIndex == tableIndex
                || b.Location == $"표 {tableIndex}"))
            .Select(b => Inspect(p, b)))];
    }

    public static Finding Inspect(PageOutline page, OutlineBlock block)
    {
        // The extent is the union of the block box and every cell box, so a cell that pokes out of
        // its block still counts.
        var minLeft = Math.Min(
            block.Left,
            block.Cells.Select(c => c.Left).DefaultIfEmpty(block.Left).Min());
        var minTop = Math.Min(
            block.Top,
            block.Cells.Select(c => c.Top).DefaultIfEmpty(block.Top).Min());
        var maxRight = Math.Max(
            block.Left + block.Width,
            block.Cells.Select(c => c.Left + c.Width).DefaultIfEmpty(0).Max());
        var maxBottom = Math.Max(
            block.Top + block.Height,
            block.Cells.Select(c => c.Top + c.Height).DefaultIfEmpty(0).Max());

        // Clamps inward distances to zero. With body left 20 and table left 15, bodyLeft is
        // Over(5) = 5, while a table left of 25 would give 0.
        double Over(double v) => Math.Round(Math.Max(0, v), 2);

        var bodyLeft = Over(page.BodyLeft - minLeft);
        var bodyTop = Over(page.BodyTop - minTop);
        var bodyRight = Over(maxRight - page.BodyLeft - page.BodyWidth);
        var bodyBottom = Over(maxBottom - page.BodyTop - page.BodyHeight);
        // Counts cells laid out with no height that still carry line boxes.
        var clipped = block.Cells.Count(c => c.Height <= 0 && c.LineBoxes.Count > 0);
        var reasons = new List<string>();
        // The 0.1 tolerances keep rounding noise from raising a reason. Paper edges are checked on
        // raw, unrounded values.
        if (bodyLeft + bodyTop + bodyRight + bodyBottom > 0.1) reasons.Add("body_overflow");
        if (minLeft < -0.1 || minTop < -0.1
            || maxRight > page.Width + 0.1 || maxBottom > page.Height + 0.1)
            reasons.Add("paper_overflow");
        if (clipped > 0) reasons.Add("zero_height_cells_with_lines");
        // This check must run last. An inline (treat-as-char) table is flagged when its saved
        // height exceeds the body height or when any earlier reason was added.
        if (block.TablePlacement is { TreatAsChar: true } placement
            && (placement.SavedHeightMm > page.BodyHeight + 0.1
                || reasons.Count > 0))
            reasons.Add("inline_table_does_not_fit");

        return new Finding(
            page.Page,
            block.Location,
            block.TablePlacement,
            bodyLeft,
            bodyTop,
            bodyRight,
            bodyBottom,
            Over(-minLeft),
            Over(-minTop),
            Over(maxRight - page.Width),
            Over(maxBottom - page.Height),
            clipped,
            reasons.Count > 0,
            [.. reasons]);
    }

    /// <summary>
    /// Two fixed repair choices, both non-destructive. Their notices require presenting the
    /// proposed changes and getting user confirmation before applying them.
    /// </summary>
    public static readonly object[] RepairOptions =
    [
        new {
            Key = "fit_one_page",
            Title = "한 쪽에 맞추기",
            Destructive = false,
            Notice = "여백·행 높이·문단 간격·글자 크기 중 바꿀 항목과 수치를 먼저 제시하고 사용자 확인을 받으세요. 내용 삭제·글자 축소를 자동 적용하지 마세요."
        },
        new {
            Key = "allow_page_split",
            Title = "글자 취급 해제 후 쪽 나눔 허용",
            Destructive = false,
            Notice = "글자 취급 해제, 기준 위치·배치 방식과 행 사이/셀 내부 나눔 범위를 제시하고 사용자 확인을 받으세요."
        }
    ];
}
