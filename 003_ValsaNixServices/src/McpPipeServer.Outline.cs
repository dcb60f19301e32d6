using ValsaNix.Models;

namespace ValsaNix.Services;

// 쪽 윤곽 판정(BL001 외톨이 제목·넘침 원래 상태)이 쓰는 작은 조건들.
public sealed partial class McpPipeServer
{
    /// <summary>문단 자리(list·paragraph)를 가진 줄.</summary>
    private static bool PlaceLine(OutlineLine l) => l.List is not null && l.Paragraph is not null;

    /// <summary>요청한 쪽 범위에 드는 쪽.</summary>
    private static bool ShownPage(PageOutline p, Func<int, bool> shown) => shown(p.Page);

    /// <summary>쪽의 마지막 내용이 될 수 있는 블록(빈 문단이 아닌 것).</summary>
    private static bool EndsPage(OutlineBlock b) => !Blank(b);

    /// <summary>page 바로 다음 쪽.</summary>
    private static bool FollowingPage(PageOutline p, PageOutline page) => p.Page == page.Page + 1;

    /// <summary>쪽의 첫 내용이 될 수 있는 블록(빈 문단이 아닌 것).</summary>
    private static bool LeadsPage(OutlineBlock b) => !Blank(b);

    /// <summary>넘침 경고에 기준 쪽 윤곽의 같은 표 넘침(원래 상태)을 붙인다. 기준에 없던 넘침이면 origin "new".</summary>
    private static object WithOrigin(object warning, Dictionary<int, TableOverflowInfo> was)
    {
        if (warning is not OverflowWarningView view) return warning;
        return was.TryGetValue(view.TableIndex, out var before)
            ? view with { Origin = "baseline", BaselineIntoMarginMm = before.IntoMarginMm, BaselineBeyondPaperMm = before.BeyondPaperMm }
            : view with { Origin = "new" };
    }

    /// <summary>쪽윤곽이 문단 자리(list·paragraph)를 가진 줄을 하나라도 담았는지 — 없으면 그 위에 번호·자르기를 놓을 수 없다.</summary>
    private static bool HasAnchors(PageOutline page)
        => page.Blocks.Any(b => b.LineBoxes.Any(PlaceLine) || b.Cells.Any(c => c.LineBoxes.Any(PlaceLine)));

    /// <summary>outline_plan saveTo .csv의 한 줄(머리 줄과 같은 차례).</summary>
    private static string OutlinePlanCsvLine(ValsaNix.Services.Outline.OutlinePlanRow r) => string.Join(",", new object?[]
    {
        r.Id, r.Paragraph, r.MarkerLabel, r.LevelBefore, r.LevelAfter, r.Rule,
        r.Confidence?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        string.Join(" ", r.Flags),
        r.StyleBefore?.StyleName, r.StyleBefore?.SizePt, r.StyleBefore?.Bold, r.LeadingSpacesBefore,
        r.StyleAfter?.StyleName, r.StyleAfter?.SizePt, r.StyleAfter?.Bold,
        r.Numbering, string.Join(" ", r.Changes), r.Review, r.Text,
    }.Select(CsvField));

    /// <summary>상자(왼쪽 위·너비·높이)가 영역(왼·위·오른·아래)과 겹치는지 — 그림에 보이는 문단에만 번호를 단다.</summary>
    private static bool Overlaps(double x, double y, double width, double height, double left, double top, double right, double bottom)
        => x < right && x + width > left && y < bottom && y + height > top;
}
