/*
 * Reads or applies a paragraph shape over a scope of table cells and body paragraphs in an open
 * document, and returns one ParagraphShapeChange per paragraph visited. ParagraphShapes resolves
 * the cells through ScopeCells and walks each cell's paragraphs by moving the caret. It then adds
 * the listed body paragraphs, plus any BodyParagraphsInStyle finds, and hands each one to
 * ParagraphShapeAt. A null request only reads; otherwise the edits run inside one
 * BeginAction/EndAction pair. Both scans move the caret, so its position is saved first and passed
 * to LeaveCaret at the end.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// A null shape means read-only, and the trace label switches between Read and Set to match.
    /// Cell paragraphs are collected before body paragraphs, and both count toward the single
    /// MaxShapeParagraphs cap.
    /// </summary>
    private IReadOnlyList<ParagraphShapeChange> ParagraphShapes(
        HwpDocumentInfo doc,
        ParagraphShapeScope scope,
        ParagraphShapeRequest? shape)
        => TraceCom($"{(shape is null ? "Read" : "Set")}ParagraphShape(doc={doc.DocumentId}, {scope.Cells.Count} cells, col t{scope.ColumnTable}:{scope.Column}, {scope.Paragraphs.Count} paragraphs)", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // The caret position is captured before anything moves it, because the SetPos
                // walks below leave it wherever the last probe landed.
                int originalList = 0, originalParagraph = 0, originalPosition = 0;
                ((dynamic)hwp.hwp.hwp).GetPos(out originalList, out originalParagraph, out originalPosition);
                var changes = new List<ParagraphShapeChange>();
                var changed = false;
                try
                {
                    // Cells are resolved before BeginAction, so an unknown table or cell throws
                    // before any undo action is opened.
                    var cells = ScopeCells(hwp, doc, scope);
                    if (shape is not null)
                    {
                        // Failures of BeginAction and EndAction are swallowed, so shaping still
                        // proceeds even when action grouping is unavailable.
                        try { ((dynamic)hwp.hwp.hwp).BeginAction("ParagraphShape"); } catch { }
                    }
                    try
                    {
                        // 표 칸: 칸 안의 문단을 차례로, 위치가 그 칸을 벗어나면 멈춘다
                        foreach (var (target, list) in cells)
                        {
                            var address = Address(target.Row, target.Col);
                            // A container cell gets a single placeholder entry at paragraph 0 with
                            // null shape values, and its paragraphs are not walked.
                            if (target.Kind == "container")
                            {
                                changes.Add(new ParagraphShapeChange(list, 0, "container", null, null, null, null)
                                {
                                    TableIndex = target.TableIndex,
                                    CellIndex = target.CellIndex,
                                    Cell = address
                                });
                                continue;
                            }
                            // The walk stops at 500 paragraphs per cell or when the shared cap is
                            // reached, whichever comes first.
                            for (var paragraph = 0; paragraph < 500 && changes.Count < MaxShapeParagraphs; paragraph++)
                            {
                                if (!(bool)((dynamic)hwp.hwp.hwp).SetPos(list, paragraph, 0))
                                {
                                    break;
                                }
                                int toList = 0, toParagraph = 0, toPos = 0;
                                ((dynamic)hwp.hwp.hwp).GetPos(out toList, out toParagraph, out toPos);
                                // If SetPos succeeds but the caret settles in another list or
                                // paragraph, the requested paragraph does not exist in this cell,
                                // so the walk ends there.
                                if (toList != list || toParagraph != paragraph)
                                {
                                    break;
                                }
                                // Cell-level fields are copied onto the per-paragraph result so
                                // callers can tell which cell each paragraph came from.
                                changes.Add(ParagraphShapeAt((object)hwp.hwp.hwp, list, paragraph, shape) with
                                {
                                    TableIndex = target.TableIndex,
                                    CellIndex = target.CellIndex,
                                    Cell = address
                                });
                            }
                        }
                        // 본문 문단
                        var paragraphs = scope.Paragraphs.ToList();
                        // Style matches are appended after the explicitly listed paragraphs. A
                        // match already in the list as (0, n) is not added twice.
                        if (scope.StyleId is int wanted)
                        {
                            foreach (var paragraph in BodyParagraphsInStyle((object)hwp.hwp.hwp, wanted))
                            {
                                if (!paragraphs.Contains((0, paragraph)))
                                {
                                    paragraphs.Add((0, paragraph));
                                }
                            }
                        }
                        foreach (var (list, paragraph) in paragraphs)
                        {
                            if (changes.Count >= MaxShapeParagraphs)
                            {
                                break;
                            }
                            changes.Add(ParagraphShapeAt((object)hwp.hwp.hwp, list, paragraph, shape));
                        }
                    }
                    finally
                    {
                        if (shape is not null)
                        {
                            try { ((dynamic)hwp.hwp.hwp).EndAction(); } catch { }
                        }
                    }
                    // Reaching the cap throws even though changes have already been collected. In
                    // set mode the message tells the caller that the first paragraphs were changed
                    // and can be undone.
                    if (changes.Count >= MaxShapeParagraphs)
                    {
                        throw new ArgumentException($"한 번에 {MaxShapeParagraphs}문단까지입니다. 범위를 나눠 부르세요" +
                            (shape is null ? "." : $"(앞 {MaxShapeParagraphs}문단은 바뀌었습니다, Ctrl+Z로 되돌림)."));
                    }
                    // This is reached only when nothing threw, so after an exception the caret is
                    // not moved to the last changed paragraph.
                    changed = shape is not null;
                }
                finally
                {
                    // After a successful set, the last changed paragraph is passed with position
                    // -1. Otherwise null is passed. The saved original position is always
                    // supplied.
                    LeaveCaret((object)hwp.hwp.hwp,
                        changed && changes.Count > 0
                            ? (changes[^1].List, changes[^1].Paragraph, -1)
                            : null,
                        (originalList, originalParagraph, originalPosition));
                }
                return changes;
            });
        });

    /// <summary>본문(리스트 0)에서 그 스타일을 쓰는 문단들의 번호</summary>
    private static List<int> BodyParagraphsInStyle(object hwp, int styleId)
    {
        var dynamicHwp = hwp;
        var paragraphs = new List<int>();
        // Paragraphs of list 0 are probed from 0 upward, bounded by MaxScannedLists. The caret is
        // left moved, so the caller restores it.
        for (var paragraph = 0; paragraph < MaxScannedLists; paragraph++)
        {
            if (!(bool)((dynamic)dynamicHwp).SetPos(0, paragraph, 0))
            {
                break;
            }
            int toList = 0, toParagraph = 0, toPos = 0;
            ((dynamic)dynamicHwp).GetPos(out toList, out toParagraph, out toPos);
            // Same end-of-list test as the cell walk: a SetPos that lands elsewhere means
            // paragraph n is past the end of the body.
            if (toList != 0 || toParagraph != paragraph)
            {
                break;
            }
            if (ReadStyleId(hwp, 0, paragraph) == styleId)
            {
                paragraphs.Add(paragraph);
            }
        }
        return paragraphs;
    }

    /// <summary>범위의 칸들을 실제 칸의 리스트 번호와 함께</summary>
    private List<(OriginalFormTarget Target, int List)> ScopeCells(
        JalveRa hwp, HwpDocumentInfo doc, ParagraphShapeScope scope)
    {
        var result = new List<(OriginalFormTarget Target, int List)>();
        // With no explicit cells and no column table, binding is skipped entirely and an empty
        // list is returned.
        if (scope.Cells.Count == 0 && scope.ColumnTable is null)
        {
            return result;
        }
        CellBinding binding;
        // Redraw stays suspended only while BindCells runs.
        using (HancomRedraw.Suspend(doc.FileName))
        {
            binding = BindCells(hwp, doc.Key, null, null);
        }
        var targets = binding.Snapshot.Targets;
        foreach (var (tableIndex, cellIndex) in scope.Cells)
        {
            // SingleOrDefault throws its own exception if two targets share the same table and
            // cell index.
            var target = targets.SingleOrDefault(x => x.TableIndex == tableIndex && x.CellIndex == cellIndex)
                ?? throw new ArgumentException($"표 {tableIndex} 칸 {cellIndex}이(가) 없습니다(get_tables로 확인하세요).");
            result.Add((target, binding.Positions[(tableIndex, cellIndex)].List));
        }
        // A column selection needs both ColumnTable and Column; if only one is set, the column
        // part is ignored.
        if (scope.ColumnTable is int ct && scope.Column is int col)
        {
            if (!targets.Any(x => x.TableIndex == ct))
            {
                throw new ArgumentException($"표 {ct}이(가) 없습니다. 문서의 표는 {binding.Snapshot.Tables.Count}개입니다.");
            }
            // Rows run from FromRow to ToRow inclusive, or to the last row when ToRow is null,
            // ordered top to bottom. For example, FromRow 1 and ToRow 3 in column 0 yields rows 1,
            // 2 and 3.
            var column = targets
                .Where(x => x.TableIndex == ct && x.Col == col
                    && x.Row >= scope.FromRow && (scope.ToRow is null || x.Row <= scope.ToRow))
                .OrderBy(x => x.Row)
                .ToList();
            if (column.Count == 0)
            {
                throw new ArgumentException($"표 {ct}에 {col}열(0부터)에서 시작하는 칸이 {scope.FromRow}행부터 없습니다(get_tables의 col).");
            }
            foreach (var x in column)
            {
                // A cell already named explicitly is not added again when it also falls in the
                // column range. Duplicates within the explicit list are kept.
                if (!result.Any(r => r.Target.TableIndex == x.TableIndex && r.Target.CellIndex == x.CellIndex))
                {
                    result.Add((x, binding.Positions[(x.TableIndex, x.CellIndex)].List));
                }
            }
        }
        return result;
    }
}
