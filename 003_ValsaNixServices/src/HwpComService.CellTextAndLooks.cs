/*
 * Reads paragraph formatting from an open Hangul document over COM and writes cell text. It
 * selects a paragraph range, exports it as an HWPML2X block and parses the block paragraph by
 * paragraph. ReadBlockXml is the shared reader: ReadCellLooks calls it on a cell's own list from
 * paragraph 0 to the end, and ReadBodyLooks calls it on list 0 over a given range. Cell work runs
 * inside InCell and body work inside OnActiveDocument, both wrapped by TraceCom. CellOfList maps a
 * list number back to a table and cell through the per-document bindings in _cellBindings.
 */
using System.IO;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // list 의 first 문단 처음(offset 0)부터 last 문단 끝(없으면 마지막 문단)까지 선택해
    // HWPML2X 블록으로 읽는다. 구간이 비어 있으면 empty 를 세우고 null, COM 오류여도 null.
    internal static string? ReadBlockXml(object hwp, int list, int first, int? last, out bool empty)
    {
        dynamic h = hwp;
        empty = false;
        try
        {
            var end = last ?? LastParagraph(hwp, list);

            // Going to the end of the last paragraph gives the selection's end offset in bPos;
            // bList and bPara are not used.
            h.SetPos(list, end, 0);
            h.HAction.Run("MoveParaEnd");
            h.GetPos(out int bList, out int bPara, out int bPos);

            h.SetPos(list, first, 0);
            // A single paragraph whose end sits at offset 0 has no text, e.g. first = end = 3 with
            // bPos 0, so nothing is selected and empty is set.
            if (first == end && bPos == 0)
            {
                empty = true;
                return null;
            }

            // The selection runs from paragraph first, offset 0, to paragraph end, offset bPos,
            // inside the list chosen by SetPos. A false return gives null without setting empty.
            if (!(bool)h.SelectText(first, 0, end, bPos))
            {
                return null;
            }

            string xml;
            try
            {
                xml = (string)h.GetTextFile("HWPML2X", "saveblock") ?? "";
            }
            finally
            {
                // Cancel runs even when GetTextFile throws, so the selection is dropped before the
                // outer catch turns the error into null.
                h.HAction.Run("Cancel");
            }

            // An empty export is reported the same way as a failure.
            return xml.Length == 0 ? null : xml;
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidCastException || ex is InvalidOperationException)
        {
            return null;
        }
    }

    // ---------------- 원본 서식 파일 추적 ----------------

    /// <summary>
    /// 셀 안의 문단들의 서식 상태.
    /// </summary>
    public List<(LookSite Site, ParagraphLook Look)> ReadCellLooks(HwpDocumentInfo doc, int tableIndex, int cellIndex)
    {
        var looks = new List<(LookSite Site, ParagraphLook Look)>();
        TraceCom(
            $"ReadCellLooks(doc={doc.DocumentId}, t{tableIndex}:c{cellIndex})",
            () => InCell(doc, tableIndex, cellIndex, (hwp, list, target) =>
            {
                // For containers no formatting is read, but the cell text is still read below.
                if (target.Kind != "container")
                {
                    // Passing null for last reads through the cell's last paragraph.
                    var xmlLook = ReadBlockXml(hwp, list, 0, null, out bool _);
                    if (xmlLook is not null)
                    {
                        var paraLooks = FormCorrections.FromHwpml(xmlLook);
                        for (var i = 0; i < paraLooks.Count; i++)
                        {
                            // Paragraphs with an empty Look are skipped, but i keeps counting.
                            // Site indices therefore match paragraph positions, e.g. looks on
                            // paragraphs 0 and 2 keep indices 0 and 2.
                            if (paraLooks[i].Look.Length > 0)
                            {
                                looks.Add((
                                    new LookSite("cell", tableIndex, cellIndex, target.Row, target.Col, i),
                                    paraLooks[i].Look));
                            }
                        }
                    }
                }

                // 셀 처음으로 커서를 돌린 뒤 셀 텍스트를 읽는다.
                hwp.SetPos(list, 0, 0);
                // The text goes back to InCell only; callers of ReadCellLooks receive just the
                // looks collected in the closure.
                return CellText(hwp);
            }, false));
        return looks;
    }

    // ---------------- 본문 서식 ----------------

    /// <summary>
    /// list 번호에 묶인 셀(표, 셀)을 찾는다. 없으면 null.
    /// </summary>
    public (int Table, int Cell)? CellOfList(HwpDocumentInfo doc, int list)
    {
        // Only positive list numbers are looked up here; list 0 is the body list used by
        // ReadBodyLooks.
        if (list <= 0 || !_cellBindings.TryGetValue(doc.Key, out var binding))
        {
            return null;
        }
        // This is a linear scan, and the first binding whose list matches wins.
        foreach (var ((table, cell), pos) in binding.Positions)
        {
            if (pos.List == list)
            {
                return (table, cell);
            }
        }
        return null;
    }

    /// <summary>문단 구간(0-base)을 HWPML 로 읽어 서식을 얻는다.</summary>
    public List<(LookSite Site, ParagraphLook Look)> ReadBodyLooks(HwpDocumentInfo doc, int first, int last)
    {
        return TraceCom(
            $"ReadBodyLooks(doc={doc.DocumentId}, {first}..{last})",
            () =>
            {
                var hwp = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(hwp, doc.DocumentId, () =>
                {
                    dynamic com = hwp.hwp.hwp;
                    // The cursor is saved here so the finally block can put it back after the
                    // selection moves it.
                    com.GetPos(out int list, out int para, out int pos);
                    var looks = new List<(LookSite Site, ParagraphLook Look)>();
                    try
                    {
                        var xml = ReadBlockXml(com, 0, first, last, out bool _);
                        if (xml is not null)
                        {
                            var paraLooks = FormCorrections.FromHwpml(xml);
                            for (var i = 0; i < paraLooks.Count; i++)
                            {
                                if (paraLooks[i].Look.Length > 0)
                                {
                                    // Body indices are absolute, e.g. first = 5 and i = 1 give
                                    // paragraph 6.
                                    looks.Add((new LookSite("body", null, null, null, null, first + i), paraLooks[i].Look));
                                }
                            }
                        }
                    }
                    catch (System.Xml.XmlException)
                    {
                        // 파서가 못 읽은 문단은 기본 서식으로 둔다.
                    }
                    finally
                    {
                        try
                        {
                            com.SetPos(list, para, pos);
                        }
                        catch (COMException)
                        {
                            // 커서 원복 실패는 무시한다.
                        }
                    }
                    return looks;
                });
            });
    }

    /// <summary>
    /// FormCellWrite carries the inputs into WriteCell and collects its side results: indents,
    /// shapes, fixes, the rejected flag and undo data.
    /// </summary>
    public CellTextResult SetCellText(HwpDocumentInfo doc, int tableIndex, int cellIndex, string expectedText, string text, int? color = null, int? maxLines = null, bool hangingIndent = false, ParagraphShapeRequest? paraShape = null, bool answerStyle = true)
    {
        var write = new FormCellWrite { doc = doc, service = this, tableIndex = tableIndex, cellIndex = cellIndex, expectedText = expectedText,
            text = text, color = color, maxLines = maxLines, hangingIndent = hangingIndent, paraShape = paraShape, answerStyle = answerStyle };
        var result = TraceCom($"SetCellText(doc={doc.DocumentId}, t{tableIndex}:c{cellIndex})", () =>
            InCell(doc, tableIndex, cellIndex, (hwp, list, target) => write.WriteCell(hwp, list, target)));
        // StyleApplied is set only when fixes are non-empty and the write was not rejected; a
        // rejected write also gets no Undo.
        result = result with { HangingIndents = write.indents, ParagraphShapes = write.shapes, StyleApplied = write.fixes is { Count: > 0 } && !write.rejected ? write.fixes : null, Undo = write.rejected ? null : write.undo };
        // A rejected write reports Applied false whatever InCell returned.
        return write.rejected ? result with { Applied = false } : result;
    }
}
