/*
 * Runs a layout audit on a document snapshot while screen redraw is suspended, timing three stages
 * in turn: gathering cell lists, auditing paragraphs and matching page texts. Cell lists come from
 * an order lookup when it is enabled and finds them, otherwise from visiting every list. The stage
 * timings are appended to the report's own timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        private sealed partial class AuditRun
        {
            internal LayoutAuditReport Run()
            {
                // Redraw stays suspended for the whole audit and is released in the finally block,
                // even if a stage throws.
                HancomRedraw redraw = HancomRedraw.Suspend(snapshot.audit.doc.FileName);
                try
                {
                    LapClock lap = default;
                    lap.step = Stopwatch.StartNew();
                    var cellCom = CellListsByOrder.Enabled ? CellListsByOrder.Find(snapshot.hwp.hwp.hwp, snapshot.model) : null;
                    // True only when the order lookup is enabled but found nothing, which
                    // separates a fallback to the full visit from a disabled lookup.
                    orderMiss = CellListsByOrder.Enabled && cellCom == null;
                    dynamic cellLists = cellCom?.Lists ?? LayoutCom.Step<Dictionary<(int, int), int>>("단계:칸 list 모두 방문", snapshot.visitCellLists);
                    long listsMs = TakeLap(ref lap);
                    LayoutAuditReport report = DocumentLayoutAudit.Run(snapshot.hwp.hwp.hwp, snapshot.audit.doc.FileName, snapshot.model, null, snapshot.snapshotMs, verify: false, cellLists: cellLists, outline: false);
                    long paragraphsMs = TakeLap(ref lap);
                    var enriched = DocumentLayoutAudit.WithPageTexts(report, snapshot.model, snapshot.pageTexts, !DocumentLayoutAudit.ExactPages);
                    long pageTextsMs = TakeLap(ref lap);
                    var stamp = $"칸 리스트 {listsMs} ms ({(cellCom != null ? $"순서로 {cellCom.Probes}회 확인" : "모두 방문")}) · 문단 {paragraphsMs} ms · 쪽 글 대조 {pageTextsMs} ms{snapshot.laidOut}{snapshot.snapshotNote}";
                    if (!DocumentLayoutAudit.ExactPages) return enriched with { Timings = enriched.Timings + " · " + stamp };
                    // Keeps the estimated items before WithExactPages replaces them. On the early
                    // return above, this field is not set.
                    estimated = enriched.Items;
                    enriched = DocumentLayoutAudit.WithExactPages(enriched, snapshot.model, snapshot.hwp.hwp.hwp, snapshot.pageTexts.Count);
                    return enriched with { Timings = enriched.Timings + " · " + stamp };
                }
                finally
                {
                    redraw?.Dispose();
                }
            }
        }

        private sealed partial class LayoutLineMove { public HwpDocumentInfo doc; public LayoutNavigationTarget target; public string note; }
    }
}
