/*
 * Builds layout-audit findings from a LayoutAuditReport outline and tracks the documents this
 * session has opened. SummaryPages, PageTopBlanks and UnneededPageBreaks apply the caller's shown
 * predicate to choose pages and return anonymous objects ready for JSON. The rule-based ones are
 * tagged BL033 and BL019. The opened-document list _opened is read and written only under a lock
 * on itself. RememberOpened keeps one entry per document Key, and CloseReferencesAtSessionEnd
 * empties the list before it closes reference documents outside the lock.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    private static object SummaryPages(LayoutAuditReport r, Func<int, bool> shown)
    {
        // 쪽별 쓴 공간·남은 공간, 블록 수, 첫/끝 블록 요약.
        return r.Outline.Where(p => shown(p.Page)).Select(p =>
        {
            var body = Body(p).ToList();
            // When the body is empty, first is BlockSummary(null). When the body has one block,
            // last is null, so that block is not summarised twice.
            return new
            {
                page = p.Page, usedPt = p.Used, remainPt = p.Remaining,
                blockCount = body.Count,
                first = BlockSummary(body.FirstOrDefault()),
                last = body.Count > 1 ? BlockSummary(body[^1]) : null
            };
        }).ToList();
    }

    internal static List<object> PageTopBlanks(LayoutAuditReport r, Func<int, bool> shown) =>
        r.Outline
            .Where(p => shown(p.Page))
            .Select(p =>
            {
                // A page with no body yields no entry. Only non-null
                // entries are kept.
                var top = Body(p).FirstOrDefault();
                // A null entry here is dropped by the OfType<object>() filter at the end, so pages
                // without body blocks leave no gap in the result.
                if (top == null) return (object?)null;
                return new
                {
                    rule = "BL033",
                    page = p.Page,
                    afterBlank = Blank(top),
                    pageTopBlank = Math.Round(p.Remaining, 1),
                    headParaGap = Math.Round(top.LineBoxes.FirstOrDefault()?.ParagraphBefore ?? 0, 1),
                    blockKind = top.Kind,
                    editHint = "get_page_layout — 해당 블록의 list/para"
                };
            })
            .OfType<object>().ToList();

    // 쪽 나눔으로 시작한 쪽의 첫 내용이 앞쪽 남은 공간에 들어맞으면 불필요한 쪽 나눔으로 적는다.
    internal static List<object> UnneededPageBreaks(LayoutAuditReport r, Func<int, bool> shown)
    {
        var breaks = new List<object>();
        // The pages are sorted by number so the loop can compare each page with its predecessor.
        // The history built next records each heading key, and onTop is true only when that
        // heading is the first non-blank block on a page that starts by a break.
        var ordered = r.Outline.OrderBy(p => p.Page).ToList();
        // 제목 문단별 쪽머리 이력 — 장마다 새 쪽이 관례인지 읽는 데 쓴다.
        var history = ordered.SelectMany(p => Body(p)
            .Where(b => HeadingKey(b) != null)
            .Select(b => (key: HeadingKey(b)!,
                onTop: StartsByBreak(r, p) && ReferenceEquals(b, Body(p).FirstOrDefault(x => !Blank(x))))))
            .ToList();
        // A page counts as a divider only when it starts by a break, has at least one non-blank
        // block, and every one of those blocks has heading text.
        static bool IsDivider(LayoutAuditReport x, PageOutline page,
            List<OutlineBlock> content)
        {
            // 새 장으로 시작했는데 본문이 제목뿐인 쪽 = 장 구분 디바이더.
            return content.Count > 0 && StartsByBreak(x, page) &&
                content.All(b => HeadingText(b) != null);
        }
        // For a plain paragraph with no pictures, the bottom is taken from at most its first two
        // line boxes, so only that much has to fit on the previous page. A table that continues
        // past this page returns infinity, so it can never fit.
        static double ShareBottom(OutlineBlock b, PageOutline page)
        {
            if (b.Kind == "문단" && b.Pictures.Count == 0 && b.LineBoxes.Count > 0)
                return b.LineBoxes.Take(2).Max(z => z.Top + z.Height);
            var t = b.TablePlacement;
            if (t != null && t.LastPage > page.Page) return double.PositiveInfinity;
            return b.Top + b.Height;
        }
        for (var i = 1; i < ordered.Count; i++)
        {
            var prev = ordered[i - 1];
            var page = ordered[i];
            // Pages are skipped when hidden, not directly after the previous page number, in a
            // different section, not started by a break, or when the previous page is page 1.
            if (!shown(page.Page) || prev.Page != page.Page - 1 ||
                page.Section != prev.Section || !StartsByBreak(r, page) || prev.Page == 1)
                continue;
            var prevContent = Body(prev).Where(b => !Blank(b)).ToList();
            if (prevContent.Count == 0 || IsDivider(r, prev, prevContent)) continue;
            var pageContent = Body(page).Where(b => !Blank(b)).ToList();
            if (pageContent.Count == 0 || IsDivider(r, page, pageContent)) continue;
            var first = pageContent[0];
            var isHeading = HeadingText(first) != null;
            if (isHeading)
            {
                // A heading whose key usually opens a new page, judged by IsConvention at 0.8 over
                // its history, is taken as deliberate and is not reported.
                var key = HeadingKey(first);
                if (key != null && UnneededBreakRule.IsConvention(
                        history.Where(h => h.key == key).Select(h => h.onTop), 0.8))
                    continue;
            }
            // A heading is measured together with the block that follows it, so it is never
            // counted as fitting while leaving its content behind. A lone heading uses only its
            // own bottom.
            var bottom = isHeading
                ? (pageContent.Count > 1 ? ShareBottom(pageContent[1], page) : first.Top + first.Height)
                : ShareBottom(first, page);
            var fit = UnneededBreakRule.Fits(
                first.LineBoxes.FirstOrDefault()?.ParagraphBefore ?? 0,
                first.Top, bottom, prev.Remaining);
            // Fits returns null when the content does not fit. Otherwise its value is the space
            // needed, which is reported as needed.
            if (fit is not { } need) continue;
            var (list, para) = BlockPlace(first);
            // This reads the first body block, blanks included, because the break sits there. It
            // cannot throw, since pageContent was already found non-empty.
            var (nextList, nextPara) = BlockPlace(Body(page).First());
            var title = HeadingText(first) ?? first.Text.Trim();
            breaks.Add(new
            {
                rule = "BL019",
                page = page.Page, pagePrev = prev.Page, blockKind = first.Kind,
                list, para, table = first.TablePlacement?.TableIndex,
                title = title.Length > 40 ? title[..40] + "…" : title,
                remaining = Math.Round(prev.Remaining, 1), needed = Math.Round(need, 1),
                editHint = nextPara is { } np
                    ? $"insert_page_break {{list:{nextList ?? 0}, paragraph:{np}, remove:true}} — 쪽 나눔 빼기 (사용자 확인 뒤, 장마다 새 쪽이 관례면 두기)"
                    : "쪽 나눔 빼기: get_page_layout 블록의 para로 insert_page_break {remove:true} (사용자 확인 뒤)"
            });
        }
        return breaks;
    }

    private static string Role(JsonNode? args)
    {
        // A missing role defaults to "edit". Any value other than "edit" or "reference" throws,
        // with the raw value in the message.
        var raw = (string?)args?["role"];
        var role = raw switch
        {
            null or "edit" => "edit",
            "reference" => "reference",
            _ => throw new ArgumentException("role은 \"edit\"(기본) 또는 \"reference\"입니다: " + raw)
        };
        return role;
    }

    private void RememberOpened(HwpDocumentInfo doc, string role, bool owned)
    {
        lock (_opened)
        {
            // Removing by Key first means a reopened document replaces its old entry, so its role,
            // time and owned flag are refreshed.
            _opened.RemoveAll(o => o.Doc.Key == doc.Key);
            _opened.Add(new OpenedDocument(doc, role, DateTime.UtcNow, owned));
        }
    }

    private void ForgetOpened(HwpDocumentInfo doc)
    {
        lock (_opened) _opened.RemoveAll(o => o.Doc.Key == doc.Key);
    }

    private OpenedDocument? OpenedBySession(HwpDocumentInfo doc)
    {
        lock (_opened) return _opened.FirstOrDefault(o => o.Doc.Key == doc.Key);
    }

    /// <summary>ReferenceReminderAfter보다 오래 열려 있고 아직 알리지 않은 참조 문서.</summary>
    private List<OpenedDocument> StaleReferences()
    {
        lock (_opened)
            return _opened.Where(o => o.Role == "reference" && !o.Reminded && DateTime.UtcNow - o.At >= ReferenceReminderAfter).ToList();
    }

    // 세션 종료 때 참조 문서만 되닫는다(저장 없음, 수정본이면 남김).
    internal IReadOnlyList<string> CloseReferencesAtSessionEnd()
    {
        List<OpenedDocument> refs;
        lock (_opened)
        {
            // Only references this session owns are closed. The whole list is cleared under the
            // lock, so entries are forgotten even when closing later fails, and the service calls
            // then run without holding the lock.
            refs = _opened.Where(o => o.Role == "reference" && o.Owned).ToList();
            _opened.Clear();
        }
        var closedNames = new List<string>();
        if (refs.Count == 0) return closedNames;
        var open = _hwpService.GetOpenDocuments();
        foreach (var r in refs)
        {
            var live = open.FirstOrDefault(d => d.Key == r.Doc.Key);
            // Key가 같아도 FullName까지 맞을 때만 닫는다.
            if (live == null || !string.Equals(live.FullName, r.Doc.FullName, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // A modified reference stays open with only a warning. An exception for one
                // document is logged, and the loop goes on to the rest.
                if (_hwpService.IsDocumentModified(live))
                {
                    ComLog.Warn("참조 문서가 고쳐져 있어 닫지 않았습니다: " + live.FileName);
                    continue;
                }
                _hwpService.CloseDocument(live, save: false);
                closedNames.Add(live.FileName);
            }
            catch (Exception ex) { ComLog.Warn("참조 문서를 닫지 못했습니다(" + live.FileName + "): " + ex.Message); }
        }
        return closedNames;
    }

    private static HashSet<string> BlackColorSet(JsonArray colors)
    {
        return colors.Select(c =>
        {
            var color = ((string?)c ?? "").Trim();
            // The parsed value is not used. The set stores each entry trimmed and upper-cased,
            // with null becoming an empty string, so lookups must use the same form.
            HwpComService.ParseColor(color);
            return color.ToUpperInvariant();
        }).ToHashSet();
    }
}
