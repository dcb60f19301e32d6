/*
 * Reads and edits an open Hancom Hangul document through late-bound COM calls. It can insert blank
 * paragraphs, undo, push layout to the body's end, read balance facts and picture keys from an
 * HWPX snapshot, change the summary description, copy a snapshot to disk, and read table cell
 * borders. Most methods run inside TraceCom. They find the COM instance with FindHwpForDocument,
 * throwing InvalidOperationException when none matches, and then act inside OnActiveDocument or
 * OnDocumentKeepingCaret so the actions hit the given document. The snapshot readers pass a
 * temporary name and a callback to ReadHwpxSnapshot or ReadHwpxSnapshotFile instead of touching
 * the live document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>
/// 한컴한글 COM 연결/제어 서비스.
/// COM interop 타입을 late-binding (dynamic) 으로 다룸.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Runs BreakPara count times from the end of paragraph para in list and returns how many
    /// breaks reported success. For example, count 3 with one failed break returns 2, and a count
    /// of zero or less inserts nothing and returns 0.
    /// </summary>
    public int InsertBlankParagraphs(ValsaNix.Models.HwpDocumentInfo doc, int list, int para, int count)
    {
        return OnDocumentKeepingCaret(doc,
            hwp =>
            {
                dynamic h = hwp;
                h.SetPos(list, para, 0);
                // Moving to the paragraph end first means each break adds an empty paragraph after
                // the text rather than splitting it.
                h.HAction.Run("MoveParaEnd");
                int ok = 0;
                for (int i = 0; i < count; i++)
                    if ((bool)h.HAction.Run("BreakPara"))
                        ok++;
                return ok;
            });
    }

    /// <summary>한컴 UNDO를 steps번 실행하고 성공한 횟수를 돌려준다.</summary>
    public int HancomUndo(ValsaNix.Models.HwpDocumentInfo doc, int steps)
    {
        return TraceCom($"HancomUndo(doc={doc.DocumentId}, {steps})",
            () =>
            {
                var h = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(h, doc.DocumentId,
                    () =>
                    {
                        // The guard is held for the whole undo loop and disposed when the lambda
                        // returns or throws.
                        using var guard = Writable(h, doc.DocumentId);
                        dynamic hwp = h.hwp.hwp;
                        int done = 0;
                        for (int i = 0; i < steps; i++)
                        {
                            // A failed step does not stop the loop, so steps 5 with two failures
                            // returns 3.
                            if ((bool)hwp.HAction.Run("Undo"))
                                done++;
                        }
                        return done;
                    });
            });
    }

    public int SettleLayout(ValsaNix.Models.HwpDocumentInfo doc)
    {
        // 캐럿을 본문 끝 문단으로 옮겨 조판을 끝까지 진행시키고, 그 자리의 쪽번호를 돌려준다.
        return TraceCom($"SettleLayout(doc={doc.DocumentId})",
            () => LayoutCom.Step("단계:SettleLayout",
                () => OnDocumentKeepingCaret(doc,
                    hwp =>
                    {
                        // Clamped so an empty body gives index 0 instead of -1; a body of 10
                        // paragraphs gives index 9.
                        int last = Math.Max(0, BodyParagraphCount(hwp) - 1);
                        dynamic h = hwp;
                        h.SetPos(0, last, 0);
                        // A null page number from Sheet is reported as 0.
                        return HancomPage.Sheet(hwp) ?? 0;
                    })));
    }

    /// <summary>열린 문서의 HWPX 스냅샷에서 밸런스 정보를 읽는다.</summary>
    public ValsaNix.Services.Balance.BalanceSourceFacts BalanceFacts(ValsaNix.Models.HwpDocumentInfo doc)
    {
        return TraceCom($"BalanceFacts(doc={doc.DocumentId})",
            () =>
            {
                var h = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                // The snapshot is parsed by BalanceSourceFacts.Read, and its result is returned as
                // is.
                return ReadHwpxSnapshot(h, doc.DocumentId, "jalvera_balance",
                    ValsaNix.Services.Balance.BalanceSourceFacts.Read);
            });
    }

    /// <summary>열린 문서의 HWPX 스냅샷에서 해당 문단의 그림 키를 읽는다.</summary>
    public string? BalancePictureKey(ValsaNix.Models.HwpDocumentInfo doc, int paragraph)
    {
        return TraceCom($"BalancePictureKey(doc={doc.DocumentId}, 0:{paragraph})",
            () =>
            {
                var h = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                // paragraph is captured by the reader, so the key is looked up in the snapshot
                // rather than in the live document.
                return ReadHwpxSnapshot(h, doc.DocumentId, "jalvera_balance_key",
                    zip => ValsaNix.Services.Balance.BalanceSourceFacts.PictureKeyAt(zip, paragraph));
            });
    }

    /// <summary>XHwpSummaryInfo.Comments — 한컴 문서 요약의 「설명」. change는 현재 값이
    /// 주어지고 새 값을 돌려주며 null이면 그대로 둔다. 읽은 현재 값을 돌려준다.</summary>
    public string? ChangeDocumentDescription(ValsaNix.Models.HwpDocumentInfo doc, Func<string?, string?> change)
    {
        return TraceCom($"ChangeDocumentDescription(doc={doc.DocumentId})",
            () =>
            {
                var h = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(h, doc.DocumentId,
                    () =>
                    {
                        dynamic hwp = h.hwp.hwp;
                        dynamic summary = hwp.XHwpDocuments.Active_XHwpDocument.XHwpSummaryInfo;
                        string? current = summary.Comments as string;
                        string? next = change(current);
                        // The new value is written only when change returns something non-null and
                        // different, so returning null or the same text leaves the summary
                        // untouched. The method returns the value read before any write.
                        if (next != null && next != current)
                            summary.Comments = next;
                        return current;
                    });
            });
    }

    /// <summary>열린 문서의 HWPX 스냅샷을 path에 복사해 둔다.</summary>
    public void SaveBalanceCopy(ValsaNix.Models.HwpDocumentInfo doc, string path)
    {
        // The snapshot is requested in HWPX format with the lock:false option, and the callback's
        // true result is discarded.
        TraceCom($"SaveBalanceCopy(doc={doc.DocumentId})",
            () => ReadHwpxSnapshotFile(FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
                doc.DocumentId, "jalvera_balance_copy", copy =>
                {
                    // Overwrites any existing file at path; the copy is made inside the callback,
                    // where the snapshot file path is available.
                    File.Copy(copy, path, true);
                    return true;
                }, "HWPX", "lock:false"));
    }

    /// <summary>표의 개별 셀 테두리를 읽는다. 읽기 전용 — 커서 원복.</summary>
    public IReadOnlyList<CellBorders> GetCellBorders(ValsaNix.Models.HwpDocumentInfo doc, int tableIndex,
        IReadOnlyCollection<int>? cells = null)
    {
        return TraceCom($"GetCellBorders(doc={doc.DocumentId}, table {tableIndex})",
            () =>
            {
                var h = FindHwpForDocument(doc.Key)
                    ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
                return OnActiveDocument(h, doc.DocumentId,
                    () =>
                    {
                        dynamic hwp = h.hwp.hwp;
                        // The caret position is saved before reading so the finally block can
                        // restore it even if a cell read throws.
                        hwp.GetPos(out int l0, out int p0, out int c0);
                        try
                        {
                            var targets = TableCells(h, doc, tableIndex);
                            var read = new List<CellBorders>();
                            foreach (var (t, off) in targets)
                            {
                                // When cells is null, every cell of the table is read; otherwise
                                // only cells whose CellIndex appears in the collection are read.
                                if (cells != null && !cells.Contains(t.CellIndex))
                                    continue;
                                read.Add(ReadCellBorders(hwp, t, off));
                            }
                            return read;
                        }
                        finally
                        {
                            LeaveCaret(hwp, null, (l0, p0, c0));
                        }
                    });
            });
    }
}
