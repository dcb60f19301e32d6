using System;
using System.Collections.Generic;
using System.Diagnostics;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        private sealed partial class aij
        {
            /// <summary>
            /// Runs the layout audit with editor redraw suspended, returning the report with
            /// per-step timings appended to its Timings text.
            /// </summary>
            internal LayoutAuditReport ota()
            {
                // Redraw stays suspended for every step below; the finally block resumes it even
                // if the audit throws.
                HancomRedraw redraw = HancomRedraw.Suspend(osz.osb.doc.FileName);
                try
                {
                    aik lap = default;
                    lap.step = Stopwatch.StartNew();
                    var cellCom = CellListsByOrder.Enabled ? CellListsByOrder.Find(osz.hwp.hwp.hwp, osz.model) : null;
                    // Set when ordered lookup was enabled but found nothing, so the fallback
                    // visits every cell list.
                    orderMiss = CellListsByOrder.Enabled && cellCom == null;
                    dynamic cellLists = cellCom?.Lists ?? LayoutCom.Step<Dictionary<(int, int), int>>("단계:칸 list 모두 방문", osz.osq);
                    long listsMs = hkc(ref lap);
                    LayoutAuditReport report = DocumentLayoutAudit.Run(osz.hwp.hwp.hwp, osz.osb.doc.FileName, osz.model, null, osz.snapshotMs, verify: false, cellLists: cellLists, outline: false);
                    long paragraphsMs = hkc(ref lap);
                    var enriched = DocumentLayoutAudit.WithPageTexts(report, osz.model, osz.pageTexts, !DocumentLayoutAudit.ExactPages);
                    long pageTextsMs = hkc(ref lap);
                    var stamp = $"칸 리스트 {listsMs} ms ({(cellCom != null ? $"순서로 {cellCom.Probes}회 확인" : "모두 방문")}) · 문단 {paragraphsMs} ms · 쪽 글 대조 {pageTextsMs} ms{osz.laidOut}{osz.snapshotNote}";
                    // Without exact pages, the page-text estimate is the final result.
                    if (!DocumentLayoutAudit.ExactPages) return enriched with { Timings = enriched.Timings + " · " + stamp };
                    // Keeps the estimated items before exact refinement replaces them.
                    estimated = enriched.Items;
                    enriched = DocumentLayoutAudit.WithExactPages(enriched, osz.model, osz.hwp.hwp.hwp, osz.pageTexts.Count);
                    return enriched with { Timings = enriched.Timings + " · " + stamp };
                }
                finally
                {
                    redraw?.Dispose();
                }
            }
        }

        private sealed partial class aio { public HwpDocumentInfo doc; public LayoutNavigationTarget target; public string note; }
    }
}
