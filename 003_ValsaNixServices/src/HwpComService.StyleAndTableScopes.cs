/*
 * Holds the per-call state used by HwpComService's style repair, table copy and row fitting. Each
 * piece is a small class whose public fields the caller fills and whose methods act as predicates
 * or steps in LINQ queries and COM calls. StyleRunScope applies a requested character shape to a
 * span of a paragraph in the live document and records each attempt as a StyleFix, and FixCheck
 * re-tests paragraphs and runs against such a fix. TableCopyScope and TableCellLookup work on HWPX
 * layout models of tables. RowFitScope validates a row-fit request and hands a RowFitSession to
 * the active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNix.Models;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        private sealed class CellTextCheck
        {
            public dynamic hwp;

            public int list;

            public string before;

            public HwpComService.CellCheckScope outer;

            /// <summary>
            /// Moves the caret to the start of cell list `list`, then compares the cell's current
            /// text with `before`, both passed through OriginalFormJob.Normalize, so differences
            /// Normalize removes do not count as a change.
            /// </summary>
            internal bool MatchesBefore()
            {
                hwp.SetPos(list, 0, 0);
                return OriginalFormJob.Normalize(CellText(hwp)) == OriginalFormJob.Normalize(before);
            }
        }
        private sealed class StyleRunScope
        {
            public List<StyledParagraph> now;

            /// <summary>
            /// Keyed by absolute paragraph, start and end, so a later request for the same span
            /// overwrites the earlier one.
            /// </summary>
            public Dictionary<ValueTuple<int, int, int>, ValueTuple<string, bool, bool?, double>> requested;

            /// <summary>
            /// Offset added to indexes into `now` to get document paragraph numbers, e.g. first 10
            /// and para 2 address paragraph 12.
            /// </summary>
            public int first;

            public dynamic h;

            public int list;

            public List<StyleFix> fixes;

            public object hwp;

            public HashSet<int> used;

            /// <summary>
            /// Empty or reversed spans are ignored. A null bold leaves bold unchanged and is not
            /// compared.
            /// </summary>
            internal void Apply(int para, int start, int end, string color, bool italic, bool? bold, double size, string action)
            {
                if (end <= start)
                {
                    return;
                }
                List<StyledRun> runs = now[para].Runs.Where((StyledRun r) => r.End > start && r.Start < end).ToList();
                // The Count guard matters because All is true on an empty list: without it, a span
                // with no overlapping runs would count as already styled. Sizes within 0.05pt
                // count as equal.
                if (runs.Count > 0 && runs.All((StyledRun r) => r.Color == color && r.Italic == italic && ((!bold.HasValue) ? true : (r.Bold == bold.GetValueOrDefault() & bold.HasValue)) && Math.Abs(r.SizePt - size) < 0.05))
                {
                    return;
                }
                // Recorded before selecting, so `requested` also holds spans whose selection later
                // fails.
                requested[new ValueTuple<int, int, int>(this.first + para, start, end)] = new ValueTuple<string, bool, bool?, double>(color, italic, bold, size);
                // For example, italic true, bold null and size 10.5 give the color followed by "
                // italic 10.5pt".
                string expected = $"{color}{((italic) ? " italic" : "")}{((bold == true) ? " bold" : "")} {size}pt";
                h.SetPos(list, this.first + para, start);
                // A failed selection becomes a fix with an empty before-description and a Reason,
                // and no shape is applied.
                if (!(bool)h.SelectText(this.first + para, start, this.first + para, end))
                {
                    fixes.Add(new StyleFix(this.first + para, start, end, action, "", expected)
                    {
                        Reason = "selection failed"
                    });
                    return;
                }
                try
                {
                    new CharShapeRequest(ParseColor(color), (bool?)bold, (bool?)italic, null, null, null, null, (double?)size).ApplyToSelection(hwp);
                }
                finally
                {
                    // In finally so the selection is cancelled even when applying the shape
                    // throws.
                    h.HAction.Run("Cancel");
                }
                // The before-description joins the distinct Describe() texts of the overlapping
                // runs with ", ".
                fixes.Add(new StyleFix(this.first + para, start, end, action, string.Join(", ", runs.Select((StyledRun r) => r.Describe()).Distinct()), expected));
            }
        }
        private sealed class UnusedParagraphMatch
        {
            public string t;

            public HwpComService.StyleRunScope scope;

            /// <summary>
            /// Paragraphs already in scope.used never match; any other paragraph matches when its
            /// Signature equals t.
            /// </summary>
            internal bool Matches(StyledParagraph b)
            {
                if (!scope.used.Contains(b.Paragraph))
                {
                    return Signature(b) == t;
                }
                return false;
            }
        }
        private sealed class FixCheck
        {
            public StyleFix fix;

            public ValueTuple<string, bool, bool?, double> target;

            public HwpComService.StyleRunScope scope;

            /// <summary>
            /// fix.Paragraph is absolute, so scope.first is subtracted to compare with
            /// snapshot-relative indexes.
            /// </summary>
            internal bool IsFixParagraph(StyledParagraph p)
            {
                return p.Paragraph == fix.Paragraph - scope.first;
            }

            /// <summary>
            /// Half-open overlap: a run [3,5) does not overlap a fix [5,8).
            /// </summary>
            internal bool Overlaps(StyledRun r)
            {
                return r.End > fix.Start && r.Start < fix.End;
            }

            /// <summary>
            /// Same test as Apply's skip check: 0.05pt size tolerance, and bold is ignored when the
            /// target's bold is null.
            /// </summary>
            internal bool MatchesTarget(StyledRun r)
            {
                if (r.Color == target.Item1 && r.Italic == target.Item2 && ((!target.Item3.HasValue) ? true : (r.Bold == target.Item3.GetValueOrDefault() & target.Item3.HasValue)))
                {
                    return Math.Abs(r.SizePt - target.Item4) < 0.05;
                }
                return false;
            }
        }
        private sealed class TableCopyScope
        {
            public string copyPath;

            public HwpxLayoutModel read;

            public OriginalFormSnapshot structure;

            public int body;

            public int tableIndex;

            public HwpxLayoutModel fresh;

            public HwpComService service;

            public dynamic h;

            /// <summary>
            /// Stores the path, layout model and structure of the file, and always returns 0.
            /// </summary>
            internal int ReadCopy(string path)
            {
                copyPath = path;
                read = HwpxLayoutModel.Read(path);
                structure = new OriginalFormReader().ReadStructure(path, false);
                return 0;
            }

            /// <summary>
            /// True only for top-level tables, those with no ParentTable, anchored in body `body`.
            /// </summary>
            internal bool IsBodyTable(HwpxTable t)
            {
                int? parentTable = t.ParentTable;
                if (!parentTable.HasValue)
                {
                    parentTable = t.AnchorBody;
                    int num = body;
                    return parentTable.GetValueOrDefault() == num & parentTable.HasValue;
                }
                return false;
            }

            internal ValueTuple<int, int> ToCellKey(KeyValuePair<int, OriginalFormComRunner.Position> c)
            {
                return new ValueTuple<int, int>(tableIndex, c.Key);
            }

            internal void ReadFresh(string path)
            {
                fresh = HwpxLayoutModel.Read(path);
            }

            /// <summary>
            /// Valid indexes are 0 to Count-1; anything else throws an ArgumentException that names
            /// the index and the table count.
            /// </summary>
            internal void CheckTableIndex(HwpxLayoutModel m)
            {
                if (tableIndex < 0 || tableIndex >= m.Tables.Count)
                {
                    throw new ArgumentException($"표 {tableIndex}이(가) 없습니다. 문서의 표는 {m.Tables.Count}개입니다(get_tables).");
                }
            }

            /// <summary>
            /// Delegates to StillBoundTo using this scope's h and tableIndex.
            /// </summary>
            internal bool IsStillBound(HwpComService.CellBinding b, HwpxLayoutModel m)
            {
                return StillBoundTo(h, b, m, tableIndex);
            }
        }

        private sealed class TableCellLookup
        {
            public HwpxTable table;

            /// <summary>
            /// Selects cells whose last covered column is c (a cell at Col 1 with ColSpan 3 ends at
            /// 3), narrowest first; null if none.
            /// </summary>
            internal HwpxCell LastCellInColumn(int c)
            {
                return table.Cells.Where((HwpxCell x) => x.Col + x.ColSpan - 1 == c).OrderBy((HwpxCell x) => x.ColSpan).FirstOrDefault();
            }

            /// <summary>
            /// Selects cells starting in row r with RowSpan at most 1, leftmost first; null if
            /// none.
            /// </summary>
            internal HwpxCell FirstCellInRow(int r)
            {
                return table.Cells.Where((HwpxCell c) => c.Row == r && c.RowSpan <= 1).OrderBy((HwpxCell c) => c.Col).FirstOrDefault();
            }
        }

        private sealed class RowFitScope
        {
            public int paddingSteps;

            public HwpDocumentInfo doc;

            public HwpComService service;

            public int tableIndex;

            public IReadOnlyCollection<int> rows;

            public string distribute;

            public double? targetHeightMm;

            public int? targetPages;

            /// <summary>
            /// Checks paddingSteps against 0 to MatchContextChars. It then finds the HWP instance
            /// for doc.Key, throwing if there is none, and runs the session's FitRows for
            /// doc.DocumentId through OnActiveDocument.
            /// </summary>
            internal TableRowFitResult Fit()
            {
                RowFitSession scope = new RowFitSession();
                scope.request = this;
                if (paddingSteps < 0 || paddingSteps > MatchContextChars)
                {
                    throw new ArgumentException("paddingSteps는 0~12입니다.");
                }
                scope.hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument<TableRowFitResult>(scope.hwp, doc.DocumentId, scope.FitRows);
            }

            /// <summary>
            /// Each limit applies only when set, and none set means true. Height is the table's
            /// Tall converted to mm with 0.05mm slack, so a 100mm target passes 100.04mm and fails
            /// 100.06mm.
            /// </summary>
            internal bool FitsTarget(HwpxLayoutModel m, int pages)
            {
                if (targetHeightMm.HasValue)
                {
                    double valueOrDefault = targetHeightMm.GetValueOrDefault();
                    if (!(HwpunitToMm(Tall(m.Tables[tableIndex])) <= valueOrDefault + 0.05))
                    {
                        return false;
                    }
                }
                if (!targetPages.HasValue)
                {
                    return true;
                }
                int valueOrDefault2 = targetPages.GetValueOrDefault();
                return pages <= valueOrDefault2;
            }
        }

        private sealed partial class RowFitSession
        {
            /// <summary>
            /// Set by RowFitScope.Fit before FitRows runs.
            /// </summary>
            public Melnotor.Automation.JalveRa.JalveRa hwp;

            public HwpComService.RowFitScope request;
        }
    }
}
