/*
 * Three jobs are handled here for the pipe server. Listing and deleting sections works on a
 * snapshot copy of the open document, and deletion only ever builds and checks a separate
 * candidate file. A target of "selection" is turned into the explicit position arguments each tool
 * expects. An in-memory edit journal per document is kept, so later undo calls can find earlier
 * edits. Section operations share `_sectionRequests` and `_sectionOperations` under
 * `_sectionGate`, and journal calls share `_journal` and `_journalCleared` under `_journalGate`.
 */
namespace ValsaNix.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using ValsaNix.Models;
using ValsaNix.ViewModels;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Serves "get_sections" and "delete_section"; any tool name other than "get_sections" goes
    /// down the deletion path.
    /// </summary>
    private string ExecSections(HwpDocumentInfo doc, string tool, JsonNode? args)
    {
        // A missing dryRun counts as true, so a deletion only runs when the caller passes
        // dryRun:false explicitly.
        var dryRun = (bool?)args?["dryRun"] ?? true;
        string? requestOperation = null;
        // This request key lets a repeated operationId be tied to one exact request, for example
        // "docA:2:abc" for section 2 with fingerprint "abc".
        var request = doc.Key + ":" + args?["sectionIndex"] + ":" + args?["expectedFingerprint"];
        if (tool == "delete_section" && !dryRun)
        {
            // A real deletion needs a GUID operationId, and it is normalised to the "N" format so
            // that the same GUID written in different forms maps to one key.
            if (!Guid.TryParse((string?)args?["operationId"], out var requestGuid))
                throw new ArgumentException("dryRun에서 받은 operationId가 필요합니다. 재전송 시에도 같은 ID를 쓰세요.");
            requestOperation = requestGuid.ToString("N");
            // If this ID was seen before for the same request, the stored operation state is
            // returned and nothing runs again; reusing the ID for a different request is rejected.
            lock (_sectionGate)
                if (_sectionRequests.TryGetValue(requestOperation, out var earlier))
                {
                    if (earlier != request) throw new ArgumentException("operationId already belongs to another section request");
                    return ReadSectionOperation(args);
                }
        }
        // Each call gets its own fresh temp directory, so backups and candidates from separate
        // calls never share files.
        var operationDir = Path.Combine(Path.GetTempPath(), "JalveRa", "sections", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(operationDir);
        var backup = Path.Combine(operationDir, "before.hwpx");
        // The snapshot is taken on the STA thread through the COM service, which the cast requires
        // to be an HwpComService.
        RunOnSta(() => ((HwpComService)_hwpService).SnapshotSections(doc, backup), CellToolTimeoutMs);
        var before = HwpxSections.Read(backup);
        // Listing returns straight after the snapshot, before any of the deletion arguments are
        // checked.
        if (tool == "get_sections")
            return JsonSerializer.Serialize(new { sections = before, backup, schemaVersion = "current document snapshot", changed = false }, _jsonOpts);

        if (args?["sectionIndex"] is not { } sectionValue) throw new ArgumentException("sectionIndex required");
        var i = sectionValue.GetValue<int>(); if (i < 0 || i >= before.Count) throw new ArgumentOutOfRangeException("sectionIndex");
        // A document is never reduced to zero sections.
        if (before.Count == 1) throw new InvalidOperationException("유일한 구역은 삭제하지 않습니다.");
        var expected = (string?)args?["expectedFingerprint"] ?? throw new ArgumentException("expectedFingerprint required");
        // The fingerprint the caller read earlier must still match this section, otherwise the
        // document has changed since and the call is refused.
        if (before[i].Fingerprint != expected) throw new InvalidOperationException("문서 상태가 바뀌었습니다. get_sections로 다시 읽으세요.");
        if ((bool?)args?["preserveRemainingSections"] == false) throw new ArgumentException("preserveRemainingSections:false는 지원하지 않습니다.");
        var survivors = before.Where(s => s.SectionIndex != i).ToList();
        // The spine maps old indices to new ones; deleting index 1 of three sections gives 0→0 and
        // 2→1.
        var spine = survivors.Select((s, index) => new { oldIndex = s.SectionIndex, newIndex = index, s.Id }).ToArray();
        if (dryRun)
        {
            // The operationId handed out here is not recorded; it is registered only when the
            // caller sends it back with dryRun:false.
            return JsonSerializer.Serialize(new
            {
                operationId = Guid.NewGuid().ToString("N"), dryRun, target = before[i], spine, sourceBackup = backup,
                nextAction = "남은 section XML과 공유 자원은 유지하고 package spine에서 선택 구역만 제외. 원본은 수정하지 않고 별도 후보를 저장·재열기 검증합니다.",
                unverified = before.SelectMany(s => s.Unverified).Distinct(),
            }, _jsonOpts);
        }
        lock (_sectionGate)
        {
            // TryAdd is checked again because another call with the same ID may have registered
            // between the first lock and this one; in that case its state is returned.
            if (!_sectionRequests.TryAdd(requestOperation!, request)) return ReadSectionOperation(args);
            _sectionOperations[requestOperation!] = new { operationId = requestOperation, state = "running", backup };
        }

        try
        {
            var candidate = Path.Combine(operationDir, "candidate.hwpx");
            // The candidate is written as a new file from the backup, and the backup itself is
            // used only as the source.
            HwpxSections.RemoveToCopy(backup, candidate, i, expected);
            var written = HwpxSections.Read(candidate);
            // The remaining sections must come out with identical content hashes in the same order
            // and the same count, or the candidate is rejected.
            var retainedExact = written.Count == survivors.Count && written.Select(s => s.ContentHash).SequenceEqual(survivors.Select(s => s.ContentHash));
            if (!retainedExact) throw new InvalidDataException("후보의 남은 구역 XML이 원본과 다릅니다.");
            var reopened = Path.Combine(operationDir, "reopened.hwpx");
            // The candidate is round-tripped through a conversion into a third file, so the
            // comparison below shows what survives reopening.
            HancomFiles.Convert(candidate, "hwpx", reopened, false, 120, "ms-print");
            var actual = HwpxSections.Read(reopened);
            // The index bound keeps this from throwing when the reopened file has fewer sections;
            // a missing section shows up as false matches and a null actual.
            var retained = survivors.Select((source, index) => new { oldIndex = source.SectionIndex, newIndex = index,
                contentMatches = index < actual.Count && source.ContentHash == actual[index].ContentHash,
                settingsMatches = index < actual.Count && source.SettingsXml == actual[index].SettingsXml,
                source.SettingsXml, actual = index < actual.Count ? actual[index].SettingsXml : null }).ToArray();
            // Even a fully matching result is reported as needs_review with sourceModified false,
            // because only copies were produced.
            var operation = new { operationId = requestOperation, state = "needs_review", candidateCreated = false, sourceModified = false, target = before[i], spine,
                sourceBackup = backup, candidatePath = candidate, reopenedPath = reopened, retainedPackagePartsExact = retainedExact,
                reopenedCountMatches = actual.Count == survivors.Count, retained,
                unverified = new[] { "실제 쪽 범위와 화면/렌더 검증", "연결된 머리말·꼬리말·바탕쪽의 적용", "열린 원본에 반영" }, next = "사본 후보만 생성했습니다. 검증 미완료이므로 삭제 성공으로 보고하지 않으며 열린 문서와 원본 파일은 유지됩니다. 자동 재시도하지 마세요." };
            _sectionOperations[requestOperation!] = operation;
            return JsonSerializer.Serialize(operation, _jsonOpts);
        }
        catch (Exception ex)
        {
            // A failure is stored under the same ID while the request stays registered, so a retry
            // with that ID returns this failure rather than running again.
            var failed = new { operationId = requestOperation, state = "failed", candidateCreated = false, sourceModified = false, sourceBackup = backup, error = ex.Message, next = "원본 미변경", retryReady = false };
            _sectionOperations[requestOperation!] = failed;
            return JsonSerializer.Serialize(failed, _jsonOpts);
        }
    }

    // 한글에서 사용자가 고른 곳(표 칸·그림·글)을 도구의 target="selection"으로 이을 수 있게
    // 한다.
    private JsonNode? WithSelectionTarget(HwpDocumentInfo doc, string tool, JsonNode? arguments, out JsonObject? taken)
    {
        // taken stays null unless a selection was actually resolved, which WithSelectionTaken
        // relies on.
        taken = null;
        // Tools outside SelectionTargetTools, and calls without a target, pass through unchanged.
        if (!SelectionTargetTools.Contains(tool) || arguments?["target"] is not { } target) return arguments;
        if ((string?)target != "selection") throw new ArgumentException("target은 \"selection\"만 받습니다.");
        var native = _hwpService as HwpComService
            ?? throw new NotSupportedException("선택 읽기를 지원하지 않는 COM 서비스입니다.");
        // The first position argument that the caller already supplied counts as a conflict,
        // because the selection would overwrite it.
        var conflict = (tool switch // 이 도구가 직접 받는 위치 인수
        {
            "fit_table_columns" => new[] { "tableIndex" },
            "set_picture_size" => new[] { "list", "paragraph", "picture" },
            "set_char_shape" => new[] { "list", "paragraph", "toParagraph", "start", "end" },
            _ => new[] { "list", "paragraph" },
        }).FirstOrDefault(n => arguments[n] is not null);
        if (conflict is not null)
            throw new ArgumentException("target:\"selection\"과 " + conflict + "을(를) 함께 줄 수 없습니다. 둘 중 하나만 주세요.");
        var sel = RunOnSta(() => native.GetSelection(doc), CellToolTimeoutMs);
        // The arguments are deep-cloned so that the caller's JSON is not changed when target is
        // removed and positions are added.
        var arguments2 = (JsonObject)arguments.DeepClone();
        arguments2.Remove("target");
        taken = new JsonObject { ["kind"] = sel.Kind };
        if (sel.Notes.Count > 0) taken!["notes"] = new JsonArray(sel.Notes.Select(n => (JsonNode?)n).ToArray());
        var what = SelectionWords(sel);
        switch (tool)
        {
            // 표 전체를 읽으므로 표 문맥을 요구한다. 표 객체 선택과 커서만 둔 표 칸을 받는다.
            case "fit_table_columns":
                // A table index is accepted from a selected table or cell block, or from a caret
                // or text selection that sits inside a table cell.
                var tableIndex = (sel.Kind is "table" or "cells") || (sel.Kind is "caret" or "text" && sel.CaretCell is not null)
                    ? sel.TableIndex ?? sel.CaretCell?.TableIndex
                    : null;
                if (tableIndex is null)
                    throw new ArgumentException("사용자가 고른 곳이 표가 아닙니다(" + what + "). 한글에서 표를 고르거나 표 칸에 커서를 두라고 사용자에게 부탁하세요.");
                arguments2["tableIndex"] = tableIndex;
                taken!["tableIndex"] = tableIndex;
                break;
            // 그림이 아니면 거절한다.
            case "set_picture_size":
                if (sel.Kind != "picture" || sel.Picture is not { } pic)
                    throw new ArgumentException("사용자가 고른 곳이 그림이 아닙니다(" + what + "). 한글에서 그림을 한 번 눌러 고르라고 사용자에게 부탁하세요.");
                arguments2["list"] = pic.List;
                arguments2["paragraph"] = pic.Paragraph;
                arguments2["picture"] = pic.Picture;
                // taken echoes the resolved positions back to the caller beside the tool result.
                taken!["list"] = pic.List; taken["paragraph"] = pic.Paragraph; taken["picture"] = pic.Picture;
                break;
            case "set_char_shape":
                SelectionPoint start, end;
                if (sel.Kind == "cells")
                {
                    // Every selected cell must have a list position, and the block is capped at
                    // MaxSelectionCells.
                    if (sel.Cells is not { Count: > 0 } cells || cells.Any(c => c.List is null))
                        throw new ArgumentException("고른 칸의 위치를 찾지 못했습니다. get_selection의 notes를 보고 사용자에게 다시 고르라고 부탁하세요.");
                    if (cells.Count > MaxSelectionCells)
                        throw new ArgumentException($"칸 블록은 {MaxSelectionCells}칸까지 받습니다(고른 칸 {cells.Count}개).");
                    arguments2["cells"] = new JsonArray(cells.Select(c => (JsonNode?)new JsonObject
                    {
                        ["list"] = c.List, ["tableIndex"] = c.TableIndex, ["cellIndex"] = c.CellIndex, ["address"] = c.Address,
                    }).ToArray());
                    taken!["tableIndex"] = sel.TableIndex;
                    taken["cells"] = cells.Count;
                    break;
                }
                if (sel.Kind != "text" || sel.Start is not { } s || sel.End is not { } e)
                    throw new ArgumentException("사용자가 고른 글이 없습니다(" + what + "). 한글에서 바꿀 글을 끌어 고르라고 사용자에게 부탁하세요.");
                // Start and end must lie in the same list, such as the body or one cell, because
                // the tool takes a single list.
                if (sel.Start.List != sel.End.List)
                    throw new ArgumentException($"고른 글이 본문과 칸(또는 다른 칸)에 걸쳐 있습니다(list {sel.Start.List}…{sel.End.List}). 한 곳 안에서만 고르라고 사용자에게 부탁하세요.");
                (start, end) = (s, e);
                // The tuples compare by paragraph and then position, so a backwards selection from
                // (3,10) to (2,5) is swapped into (2,5) to (3,10).
                if ((end.Paragraph, end.Pos) is var b && (start.Paragraph, start.Pos) is var a && b.CompareTo(a) < 0)
                    (start, end) = (end, start);
                if (start.Paragraph == end.Paragraph && start.Pos == end.Pos)
                    throw new ArgumentException("고른 글의 길이가 0입니다. 바꿀 글을 다시 고르라고 사용자에게 부탁하세요.");
                arguments2["list"] = start.List;
                arguments2["paragraph"] = start.Paragraph;
                // toParagraph is added only when the range spans paragraphs; taken always records
                // it.
                if (end.Paragraph != start.Paragraph) arguments2["toParagraph"] = end.Paragraph;
                arguments2["start"] = start.Pos;
                arguments2["end"] = end.Pos;
                taken!["list"] = start.List; taken["paragraph"] = start.Paragraph; taken["toParagraph"] = end.Paragraph; taken["start"] = start.Pos; taken["end"] = end.Pos;
                // The reported text length is preferred over the length of the returned text.
                if (sel.Text is { } text) taken["textLength"] = sel.TextLength ?? text.Length;
                break;
            // 그림을 넣는데 고른 것이 있으면 그림이 그 자리를 대신한다. 넣을 자리에 커서만 있어야 한다.
            case "insert_image":
                // insert_image rewrites no arguments and only records where the caret is.
                if (sel.Kind != "caret")
                    throw new ArgumentException("한글에 고른 것이 있습니다(" + what + "). 그림이 그 자리를 대신할 수 있어 넣지 않았습니다. 넣을 자리에 커서만 두라고 사용자에게 부탁하세요.");
                taken!["list"] = sel.Caret.List;
                taken["paragraph"] = sel.Caret.Paragraph;
                taken["pos"] = sel.Caret.Pos;
                if (sel.CaretCell is { } cc) { taken["tableIndex"] = cc.TableIndex; taken["cellIndex"] = cc.CellIndex; }
                break;
        }
        // This check runs after the mapping, so a lost user selection rejects the call before any
        // edit is made.
        if (sel.SelectionRestored == false)
            throw new System.InvalidOperationException("표 번호를 읽느라 사용자의 선택이 풀렸습니다. 아무것도 바꾸지 않았습니다. 사용자에게 다시 고르라고 부탁한 뒤 다시 부르세요.");
        return arguments2;
    }

    // 오류 메시지에 적을 선택 종류(보고의 kind 낱말을 그대로 쓰지 않는다).
    private static string SelectionWords(SelectionReport sel) => sel.Kind switch
    {
        "caret" when sel.CaretCell is { } cc => $"표 {cc.TableIndex} 칸 {cc.Address}에 커서만 있음",
        "caret" => "커서만 있음",
        "text" => "글 블록",
        "cells" when sel.TableIndex is { } t => "칸 블록(표 " + t + ")",
        "cells" => "칸 블록",
        "picture" => "그림",
        "table" when sel.TableIndex is { } t => "표 " + t,
        "table" => "표",
        _ => (sel.ObjectDescription is { Length: > 0 } d ? "개체: " + d : "개체"),
    };

    /// <summary>
    /// The selection details are added as selectionTarget only when the result parses as a JSON
    /// object; any other result is returned unchanged.
    /// </summary>
    private string WithSelectionTaken(string resultJson, JsonObject? taken)
    {
        if (taken is null || JsonNode.Parse(resultJson) is not JsonObject result) return resultJson;
        result["selectionTarget"] = taken;
        return result.ToJsonString(_jsonOpts);
    }

    /// <see cref="ForgetJournal"/>을 부르고 null을 돌려준다.
    private string? ForgetJournalNull(HwpDocumentInfo doc, string tool) { ForgetJournal(doc, tool); return null; }

    /// <summary>
    /// The tool is remembered as the one that cleared the journal only when the document actually
    /// had entries.
    /// </summary>
    private void ForgetJournal(HwpDocumentInfo doc, string tool) { lock (_journalGate) if (_journal.Remove(doc.Key)) _journalCleared[doc.Key] = tool; }

    private string Journal(HwpDocumentInfo doc, EditJournalEntry entry)
    {
        lock (_journalGate)
        {
            // Each document's list is created the first time it gets an entry.
            if (!_journal.TryGetValue(doc.Key, out var entries)) _journal[doc.Key] = entries = [];
            // Before the new entry is added, older entries are shifted by the paragraphs it
            // inserted or removed: a block whose last paragraph moved from 4 to 6 shifts entries
            // in that list starting at 5 or later by +2.
            if (entry.Kind == "picture-inserted" && entry.NewParagraph) Shift(entries, entry.List, entry.First, +1);
            if (entry.Kind == "block" && entry.BeforeLast >= 0 && entry.Last != entry.BeforeLast) Shift(entries, entry.List, entry.BeforeLast + 1, entry.Last - entry.BeforeLast);
            if (entry.Kind == "paragraph-deleted") Shift(entries, entry.List, entry.Pos + 1, -1);
            // The oldest entry is dropped once the count passes MaxJournalEntries.
            entries.Add(entry); if (entries.Count > MaxJournalEntries) entries.RemoveAt(0);
            // A new entry cancels the record of an earlier clear for this document.
            _journalCleared.Remove(doc.Key);
        }
        return entry.EditId;
    }

    /// <summary>
    /// Moves both First and Last of every entry in the same list whose First is at or after from,
    /// keeping its paragraph range the same size.
    /// </summary>
    private static void Shift(List<EditJournalEntry> list, int inList, int from, int by)
    {
        for (var n = 0; n < list.Count; n++)
            if (list[n].List == inList && list[n].First >= from) list[n] = list[n] with { First = list[n].First + by, Last = list[n].Last + by };
    }

    /// <summary>
    /// An ID is "e" followed by the first HiddenLinesShown hex digits of a new GUID.
    /// </summary>
    private static string NewEditId() => "e" + Guid.NewGuid().ToString("N")[..HiddenLinesShown];

    private string JournalInsertedPicture(HwpDocumentInfo doc, PicturePlacement p, string path, int? align, string tool = "insert_image")
    {
        // Nothing is journaled, and null is returned, when any position or the fingerprint is
        // missing.
        if (p.List is not { } list || p.Paragraph is not { } paragraph || p.PictureIndex is not { } picture || p.Fingerprint is not { } print) return null;
        return Journal(doc, new EditJournalEntry(NewEditId(), tool, "picture-inserted", list, paragraph, paragraph, print, DateTime.Now) { Picture = picture, NewParagraph = p.NewParagraph, Path = Path.GetFullPath(path), Width = p.WidthMm ?? 0, Height = p.HeightMm ?? 0, Align = align });
    }

    // 그림의 크기(전후 치수) 되돌리기.
    private string JournalPictureSize(HwpDocumentInfo doc, PicturePlacement p)
    {
        // Width and Height keep the old size to restore, and the After values fall back to the old
        // size when no new size was reported.
        if (p.List is not { } list || p.Paragraph is not { } paragraph || p.PictureIndex is not { } picture || p.Fingerprint is not { } print || p.PreviousWidthMm is not { } oldW || p.PreviousHeightMm is not { } oldH) return null;
        return Journal(doc, new EditJournalEntry(NewEditId(), "set_picture_size", "picture-size", list, paragraph, paragraph, print, DateTime.Now) { Picture = picture, AfterWidth = p.WidthMm ?? oldW, AfterHeight = p.HeightMm ?? oldH, Width = oldW, Height = oldH });
    }

    private string JournalCharShape(HwpDocumentInfo doc, int list, int first, int last, CharShapeResult r, CharShapeRequest applied)
    {
        // An entry is made only when the previous shape and a fingerprint are known.
        if (r.Previous is null || r.Fingerprint is null) return null;
        return Journal(doc, new EditJournalEntry(NewEditId(), "set_char_shape", "char-shape", list, first, last, r.Fingerprint, DateTime.Now) { From = r.From, To = r.To, Previous = r.Previous, Applied = applied });
    }

    // 블록 단위로 갈무리한 편집을 되돌리기 기록에 남긴다.
    private string JournalBlock(HwpDocumentInfo doc, string tool, UndoBlockState u) =>
        u is null ? null : Journal(doc, new(NewEditId(), tool, "block", u.List, u.First, u.Last,
            u.Fingerprint, DateTime.Now) { Xml = u.Xml, BeforeLast = u.BeforeLast });

    // 되돌리기 건의 도구 이름을 한글 낱말로 바꾼다. 모르는 도구는 "되돌리기 전 상태"라고 한다.
    private static string BlockWhat(string? tool) => tool switch
    {
        "set_cell_text" => "칸 글",
        "set_paragraph_text" => "문단 글",
        "set_paragraph_shape" => "문단 모양",
        "set_caption" => "캡션",
        "replace_picture" => "바꾼 그림",
        "set_char_shape" => "글자 모양",
        "insert_after" => "넣기 전 문단",
        "delete_paragraph" => "지운 문단",
        _ => "되돌리기 전 상태"
    };

    // 편집 전후를 STA에서 갈무리한다(갈무리할 것이 없거나 적용되지 않았으면 null).
    private System.ValueTuple<T, UndoBlockState?> WithUndoBlock<T>(HwpComService native, HwpDocumentInfo doc, int list, int first, int? last, Func<T> edit, Func<T, bool> applied, int timeoutMs) =>
        RunOnSta(() =>
        {
            // Capturing the before state, running the edit and capturing the after state all
            // happen inside one STA call.
            var before = native.CaptureUndoBefore(doc, list, first, last);
            var result = edit();
            // The after state is captured only when a before state exists and the applied check
            // accepts the result; otherwise the block is null and JournalBlock records nothing.
            return (result, before is not null && applied(result) ? native.CaptureUndoAfter(doc, before) : null);
        }, timeoutMs);
}
