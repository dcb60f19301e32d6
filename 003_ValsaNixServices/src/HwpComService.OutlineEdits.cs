/*
 * Applies a batch of outline edits to one open HWP document and returns a result for each edit
 * plus undo checkpoints. Numbering changes are first tried on a copy of the document text, and
 * refused edits are reported and dropped. Each affected paragraph's XML and fingerprint are
 * captured before anything is changed. The surviving edits then run, their numbering labels are
 * read back, and only paragraphs whose fingerprint changed become checkpoint blocks.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows {
    public (List<OutlineEditResult> Results, List<OutlineCheckpointBlock> Checkpoint)
        ApplyOutlineEdits(HwpDocumentInfo doc, IReadOnlyList<OutlineEdit> edits) => TraceCom(
            $"ApplyOutlineEdits(doc={doc.DocumentId}, {edits.Count})",
            () => {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var outcome = OnActiveDocument(hwp, doc.DocumentId, () => {
                // The caret position is captured first, so the finally block can restore it even
                // when checkpointing throws.
                int listId, paragraphId, charPos;
                ((dynamic)hwp.hwp.hwp).GetPos(out listId, out paragraphId, out charPos);
                var results = new List<OutlineEditResult>();
                var checkpoint = new List<OutlineCheckpointBlock>();
                try {
                    // 수동 번호로 바꿀 항목은 문서에서 관측한 번호 라벨을 쓴다.
                    edits = edits
                        .Select(e => e.Numbering == "toManual"
                            ? e with { NumberLabel = OutlineNumberLabel(hwp.hwp.hwp, e.Paragraph) }
                            : e)
                        .ToList();

                    // 번호 시뮬레이션에서 번호를 달지 못한 항목은 그 까닭을 결과에 바로 기록한다.
                    if (edits.Any(e => e.Numbering != "keep")) {
                        dynamic dyn = hwp.hwp.hwp;
                        string allText = dyn.GetTextFile("HWPML2X", "");
                        // Numbering is tried on a copy of the whole document's text at once. Edits
                        // whose numbering the copy refused are recorded with the reason and never
                        // reach ApplyOne, checkpointing or the label check.
                        var assigned = OutlineNumberingSimulation.Run(allText, edits, null);
                        var remaining = new List<OutlineEdit>();
                        foreach (var edit in edits) {
                            if (edit.Numbering != "keep") {
                                var skipReason = assigned[edit.Id];
                                // A null reason means the numbering applied on the copy, so the
                                // edit falls through and is applied per paragraph like a "keep" edit.
                                if (skipReason != null) {
                                    // The empty applied list matters later: the verification loop
                                    // skips results without "numbering", so it never looks these
                                    // ids up in byId, where they are absent.
                                    results.Add(new OutlineEditResult(edit.Id, edit.Paragraph,
                                        Array.Empty<string>(),
                                        new[] { ("numbering", skipReason) }));
                                    continue;
                                }
                            }

                            remaining.Add(edit);
                        }
                        edits = remaining;
                    }

                    // 문단마다 원형(XML + fingerprint)을 보존한다. 이것이 되돌리기 원본이다.
                    // 어느 문단이든 한 건이라도 읽기에 실패하면 문서를 건드리지 않는다.
                    var checkpointed = new Dictionary<int, (string Xml, string Hash)>();
                    foreach (var edit in edits) {
                        // Several edits may target one paragraph, and only the first read is kept,
                        // so the checkpoint holds the state before all of them. Edits on
                        // paragraphs 3, 3 and 7 cause two reads.
                        if (checkpointed.ContainsKey(edit.Paragraph)) {
                            continue;
                        }

                        var read = BlockXmlAndFingerprint(hwp.hwp.hwp, 0, edit.Paragraph, edit.Paragraph);
                        // One unreadable paragraph throws before ApplyOne ever runs, so no edit in
                        // the batch touches the document, and the finally block still restores the
                        // caret.
                        if (read.Hash == "empty") {
                            throw new UndoRefusedException(
                                "checkpoint",
                                $"문단 0:{edit.Paragraph}을(를) 되돌리기용으로 읽지 못해 적용하지 않았습니다.");
                        }

                        checkpointed[edit.Paragraph] = read;
                    }

                    foreach (var edit in edits) {
                        var applied = new List<string>();
                        var observed = new List<(string, string)>();
                        try {
                            ApplyOne(hwp.hwp.hwp, edit, applied, observed);
                        } catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                            or InvalidOperationException or ArgumentException) {
                            // Cancel tries to close whatever action the failed step left open. Its
                            // own failure is ignored, so the recorded error is the one from the
                            // edit.
                            try {
                                ((dynamic)hwp.hwp.hwp).HAction.Run("Cancel");
                            } catch {
                            }
                            // The failed edit still yields a result, holding any steps applied
                            // before the exception plus this error entry, and the loop moves on to
                            // the next edit.
                            observed.Add(("paragraph", "error: " + e.Message));
                        }

                        results.Add(new OutlineEditResult(edit.Id, edit.Paragraph, applied, observed));
                    }

                    // 적용 후 검증: 번호 라벨의 기대값과 실제값을 기록한다.
                    var byId = edits.ToDictionary(e => e.Id);
                    // byId is built with ToDictionary, which throws on duplicate keys, so edit ids
                    // must be unique within the batch.
                    for (int i = 0; i < results.Count; i++) {
                        var result = results[i];
                        if (!result.Applied.Contains("numbering")) {
                            continue;
                        }

                        var edit = byId[result.Id];
                        int summaryStart, summaryEnd;
                        string actual = edit.Numbering == "toAuto"
                            ? OutlineNumberLabel(hwp.hwp.hwp, edit.Paragraph)
                            : ParagraphText(hwp.hwp.hwp, 0, edit.Paragraph, out summaryStart, out summaryEnd);
                        // A manual label is followed by a space and the body text, so the text is
                        // cut down to the label alone. For label "2." and text "2. Scope", actual
                        // becomes "2.", and any other text is kept whole.
                        if (edit.Numbering == "toManual"
                            && actual.StartsWith(edit.NumberLabel + " ", StringComparison.Ordinal)) {
                            actual = edit.NumberLabel;
                        }

                        results[i] = result with {
                            NumberLabelExpected = edit.NumberLabel,
                            NumberLabelActual = actual,
                        };
                    }

                    // Comparing the saved fingerprint with a fresh one keeps only the paragraphs
                    // that really changed. An unchanged paragraph yields no checkpoint block.
                    foreach (var (paragraph, (xml, hash)) in checkpointed) {
                        var now = BlockFingerprint(hwp.hwp.hwp, 0, paragraph, paragraph);
                        if (now != hash) {
                            checkpoint.Add(new OutlineCheckpointBlock(paragraph, xml, hash, now));
                        }
                    }
                } finally {
                    // 종료 시 캐럿을 시작 위치로 되돌린다.
                    LeaveCaret(hwp.hwp.hwp, null, (listId, paragraphId, charPos));
                }
                return (results, checkpoint);
            });
            // This runs after the document work, outside OnActiveDocument, and only when no
            // exception escaped it.
            InvalidateCellBindings(doc.Key);
            return outcome;
            });
}
