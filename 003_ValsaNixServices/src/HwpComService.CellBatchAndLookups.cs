/*
 * Holds the state objects that HwpComService's cell-batch, paragraph-lookup and row-height
 * operations pass to predicates and delegates. The batch classes carry a scope and a failure
 * context, and offer predicates for choosing touched items. TouchedRestoreCheck moves the caret
 * through each touched cell and compares its text with the saved before-text. ParagraphLookup
 * finds a paragraph again by its text print and its neighbours, searching outward from a
 * remembered index. RowHeightsRequest validates the mode and size options, then runs a
 * RowHeightsJob on the matching open document, and that job calls ApplyRowHeightsOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed class CellBatchScope
    {
        public ValsaNix.Models.HwpDocumentInfo doc;

        public bool dryRun;

        public IReadOnlyList<CellBatchItem> items;

        public HwpComService service;

        public bool answerStyle;

        public int? color;

        public CellBatchTiming timing;
    }

    private sealed class CellBatchFailure
    {
        public CellBatchItem failed;

        public dynamic h;

        public HwpComService.CellBatchScope scope;

        /// <summary>
        /// Matches a touched (item, position) pair whose item was written or is the item that
        /// failed, comparing by reference and not by value.
        /// </summary>
        internal bool IsWrittenOrFailed((CellBatchItem, int) x)
        {
            return x.Item1.Written || (object) x.Item1 == (object) failed;
        }
    }

    private sealed class StaleTableFilter
    {
        public HwpComService.CellBinding binding;

        public List<int> stale;

        /// <summary>
        /// True for a table index that the binding does not hold.
        /// </summary>
        internal bool IsUnbound(int t)
        {
            return !binding.Has(t);
        }

        /// <summary>
        /// Selects items in a stale table that carry no error of their own.
        /// </summary>
        internal bool IsStaleAndClean(CellBatchItem i)
        {
            return stale.Contains(i.Table) && i.Error == null;
        }
    }

    private sealed class TouchedItemMatch
    {
        public CellBatchItem item;

        internal bool IsItem((CellBatchItem, int) x)
        {
            return (object) x.Item1 == (object) item;
        }
    }

    private sealed class TouchedRestoreCheck
    {
        public List<(CellBatchItem, int)> touched;

        public CellBatchFailure failure;

        /// <summary>
        /// Moves the caret to each touched position in turn and compares the normalized cell text
        /// with the item's Before text. All stops at the first mismatch, so the caret is left on
        /// the last cell checked. An empty list yields true.
        /// </summary>
        internal bool AllRestored()
        {
            return touched.All<(CellBatchItem, int)>(x => {
                this.failure.h.SetPos(x.Item2, 0, 0);
                return OriginalFormJob.Normalize(HwpComService.CellText(this.failure.h)) == OriginalFormJob.Normalize(x.Item1.Before);
            });
        }
    }

    private sealed class ParagraphLookup
    {
        public HwpComService service;

        public ValsaNix.Models.HwpDocumentInfo doc;

        public int list;

        public string text;

        public string? previous;

        public string? next;

        public int paragraph;

        public int reach;

        /// <summary>
        /// Looks first at the remembered paragraph and returns verified on a match. Otherwise it
        /// probes outward, after and then before, at each distance up to reach. It returns moved
        /// with the old index as the fourth value, or stale if nothing matches. For paragraph 5 and
        /// reach 3 the probe order is 6, 4, 7, 3, 8, 2.
        /// </summary>
        internal ParagraphMatch Find()
        {
            return this.service.OnDocumentKeepingCaret<HwpComService.ParagraphMatch>(this.doc, h => {
              HwpComService.PrintCache cache;
              cache.h = h;
              cache.prints = new Dictionary<int, string?>();
              // Records whether the wanted print is the print of empty text, which makes MatchesAt
              // require both neighbours to agree.
              cache.emptyText = this.text == LayoutParagraphReference.TextPrint("");
              if (this.PrintAt(this.paragraph, ref cache) != null && this.MatchesAt(this.paragraph, ref cache))
              {
                return new HwpComService.ParagraphMatch("verified", this.list, this.paragraph, new int?());
              }
              for (int index1 = 1; index1 <= this.reach; ++index1)
              {
                // Set when any paragraph probed at this distance exists. If neither exists, the
                // search has run past both ends of the list and stops early.
                bool flag = false;
                int[] numArray = new int[2]
                {
                  this.paragraph + index1,
                  this.paragraph - index1
                };
                foreach (int p in numArray)
                {
                  if (p >= 0)
                  {
                    if (PrintAt(p, ref cache) != null)
                    {
                      flag = true;

                      if (MatchesAt(p, ref cache))
                        return new HwpComService.ParagraphMatch("moved", this.list, p, new int?(this.paragraph));
                    }
                  }
                }
                if (!flag)
                  break;
              }
              return new HwpComService.ParagraphMatch("stale", this.list, this.paragraph, new int?());
            });
        }

        /// <summary>
        /// Negative indices return null without caching. Any other result, including null, is
        /// cached per index. An ArgumentException from ParagraphText is taken to mean the paragraph
        /// does not exist.
        /// </summary>
        internal string? PrintAt(int p, ref HwpComService.PrintCache a)
        {
            if (p < 0)
                return (string) null;
            string str1;
            if (a.prints.TryGetValue(p, out str1))
                return str1;
            string str2;
            try
            {
                int start;
                int end;
                str2 = LayoutParagraphReference.TextPrint(HwpComService.ParagraphText(a.h, this.list, p, out start, out end));
            }
            catch (ArgumentException)
            {
                str2 = (string) null;
            }
            return a.prints[p] = str2;
        }

        internal bool MatchesAt(int p, ref HwpComService.PrintCache a)
        {
            if (PrintAt(p, ref a) != this.text)
                return false;
            // A null previous means the paragraph must be the first in the list. A null next
            // accepts any following paragraph.
            bool flag1 = this.previous == null ? p == 0 : PrintAt(p - 1, ref a) == this.previous;
            bool flag2 = this.next == null || PrintAt(p + 1, ref a) == this.next;
            // Non-empty text needs only one neighbour to agree. An empty print can match many
            // paragraphs, so both neighbours must agree.
            if (!a.emptyText)
                return flag1 | flag2;
            return flag1 & flag2;
        }
    }

    private sealed class RowHeightsRequest
    {
        public string? mode;

        public double? heightMm;

        public bool fitPage;

        public double? targetHeightMm;

        public ValsaNix.Models.HwpDocumentInfo doc;

        public HwpComService service;

        public int tableIndex;

        public IReadOnlyCollection<int> rows;

        /// <summary>
        /// Checks the options before touching the document. Mode must be equal or fixed, and a null
        /// mode falls to the default branch. Fixed needs a heightMm above zero and rejects fitPage
        /// and targetHeightMm. Equal rejects heightMm. FitPage and targetHeightMm exclude each
        /// other, and targetHeightMm must be positive. For example, mode equal with targetHeightMm
        /// 0 throws, while mode fixed with heightMm 12 passes.
        /// </summary>
        internal RowHeightsResult Apply()
        {
            HwpComService.RowHeightsJob job = new HwpComService.RowHeightsJob();
            job.request = this;
            switch (this.mode)
            {
                case "equal":
                case "fixed":
                    if (this.mode == "fixed")
                    {
                        double? heightMm = this.heightMm;
                        double num = 0.0;
                        // A null heightMm also fails this test, because HasValue is false.
                        if (!(heightMm.GetValueOrDefault() > num & heightMm.HasValue))
                            throw new ArgumentException("mode fixed에는 heightMm(0보다 큼)이 필요합니다.");
                    }
                    if (this.mode == "equal")
                    {
                        double? heightMm = this.heightMm;
                        if (heightMm.HasValue)
                            throw new ArgumentException("heightMm은 mode fixed에서만 씁니다. 같은 높이를 직접 정하려면 mode fixed를 쓰세요.");
                    }
                    if (this.mode == "fixed" && (this.fitPage || this.targetHeightMm.HasValue))
                        throw new ArgumentException("fitPage·targetHeightMm은 mode equal에서만 씁니다.");
                    if (this.fitPage)
                    {
                        double? targetHeightMm = this.targetHeightMm;
                        if (targetHeightMm.HasValue)
                            throw new ArgumentException("fitPage와 targetHeightMm 중 하나만 주세요.");
                    }
                    double? targetHeightMm1 = this.targetHeightMm;
                    double num1 = 0.0;
                    if (targetHeightMm1.GetValueOrDefault() <= num1 & targetHeightMm1.HasValue)
                        throw new ArgumentException("targetHeightMm은 0보다 커야 합니다.");
                    job.hwp = HwpComService.FindHwpForDocument(this.doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                    // ApplyHeights runs inside OnActiveDocument with the instance found above and
                    // the document's id.
                    return HwpComService.OnActiveDocument<RowHeightsResult>(job.hwp, this.doc.DocumentId, new Func<RowHeightsResult>(job.ApplyHeights));
                default:
                    throw new ArgumentException("mode는 equal 또는 fixed입니다.");
            }
        }
    }

    private sealed partial class RowHeightsJob
    {
        public JalveRa hwp;

        public HwpComService.RowHeightsRequest request;

        /// <summary>Sets the row heights on the document Apply has made active.</summary>
        internal RowHeightsResult ApplyHeights()
        {
            // Mode is non-null here because Apply only reaches this call for equal or fixed.
            return request.service.ApplyRowHeightsOn(hwp, request.doc, request.tableIndex, request.rows, request.mode!,
                request.heightMm, request.fitPage, request.targetHeightMm);
        }
    }
}
