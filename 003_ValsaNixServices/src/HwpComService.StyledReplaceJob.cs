/*
 * Finds every case-insensitive occurrence of a search string in an open HWP document through COM,
 * then replaces it with one or more lines, restyles it, or both. Matches come from one of three
 * sources: precomputed spans in a single body paragraph, a TextScanner built from a binding plan,
 * or the editor's RepeatFind action stepping through table cells. Each accepted match is recorded
 * as a StyledChange. After the loop, the paragraphs it touched get optional special-space marks,
 * hanging indents and line-fit measurements. The caret is always put back through LeaveCaret, even
 * when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using ValsaNix.Models;
using Microsoft.Win32;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed partial class StyledReplaceJob
    {
        /// <summary>
        /// Runs one find/replace pass and returns what changed together with counts. Argument
        /// errors are thrown before the caret is saved, so those failures leave the document
        /// untouched.
        /// </summary>
        internal StyledReplaceResult Execute()
        {
            // Holds the matches of the fast path, where a single body paragraph is scoped. It
            // stays null when that path does not apply or when text offsets cannot be used as
            // positions.
            Stack<(int start, int end)>? answerStyleSpans = null;
            int scopePara = outer.scopeParagraph.GetValueOrDefault();
            // Counts the matches in the scoped paragraph. The find-action path uses it as a cap,
            // so it cannot accept more changes than the paragraph held when spans could not be
            // built.
            int? answerStyleMatches = null;
            if (outer.scopeList == 0 && outer.scopeParagraph.HasValue && outer.tableIndex is null && outer.find.Length > 0)
            {
                dynamic answerScan = this.hwp.hwp.hwp;
                answerScan.GetPos(out int answerList, out int answerStart, out int answerPos);
                // Reading the paragraph text can move the caret, so the position is saved before
                // the read and restored after it.
                string answerText = ParagraphText(answerScan, 0, scopePara, out int scopeStart, out int scopeEnd);
                answerScan.SetPos(answerList, answerStart, answerPos);
                answerStyleMatches = 0;
                var answerIndex = answerText.IndexOf(outer.find, StringComparison.OrdinalIgnoreCase);
                // Matches are counted without overlap: searching "aaaa" for "aa" finds 2, because
                // each search resumes after the previous match.
                while (answerIndex >= 0) { answerStyleMatches++; answerIndex = answerText.IndexOf(outer.find, answerIndex + outer.find.Length, StringComparison.OrdinalIgnoreCase); }
                int utf16Length = scopeEnd - scopeStart;
                // Text offsets are trusted as caret positions only when the paragraph's position
                // range equals the text length or exceeds it by one.
                if (utf16Length >= answerText.Length && utf16Length <= answerText.Length + 1)
                {
                    var spans = new List<(int start, int end)>();
                    var index = answerText.IndexOf(outer.find, StringComparison.OrdinalIgnoreCase);
                    while (index >= 0)
                    {
                        spans.Add((scopeStart + index, scopeStart + index + outer.find.Length));
                        index = answerText.IndexOf(outer.find, index + outer.find.Length, StringComparison.OrdinalIgnoreCase);
                    }
                    // The Stack pops the last match first. With scopeStart 0, text "abcab" and
                    // find "ab", the spans are (0,2) and (3,5), and (3,5) is processed first, so
                    // the earlier span keeps its offsets.
                    answerStyleSpans = new Stack<(int, int)>(spans);
                }
            }
            // The body fast path skips BindForFind entirely. Without spans, it still applies to a
            // scoped body paragraph when the document has no memo controls, and the find action
            // then does the searching.
            bool answerStyleBody = answerStyleSpans is not null || outer.scopeList == 0 && outer.scopeParagraph.HasValue && outer.tableIndex is null && HwpComService.MemoControls(this.hwp.hwp.hwp).Count == 0;
            (CellBinding? Binding, ScanPlan? Plan) bound = answerStyleBody ? (null, null) : outer.service.BindForFind(this.hwp, outer.doc.Key, outer.find, outer.tableIndex);
            var cellBinding = bound.Item1;
            var body = bound.Item2;
            // Maps each bound cell's list id to its (table, cell) key, which is used later to
            // label changes as "cell".
            var cellAt = new Dictionary<int, (int, int)>();
            if (cellBinding is not null)
                foreach (var (key, position) in cellBinding.Positions)
                    cellAt[position.List] = key;
            HashSet<int>? tableLists = null;
            if (outer.tableIndex is { } targetTable)
            {
                // A non-null tableIndex always makes answerStyleBody false, so cellBinding has
                // been filled here. Only lists of the requested table are kept, and only the one
                // cell when cellIndex is given.
                tableLists = cellBinding!.Positions.Where(position => position.Key.Table == targetTable && (outer.cellIndex is not { } onlyCell || position.Key.Cell == onlyCell)).Select(position => position.Value.List).ToHashSet();
                if (tableLists.Count == 0)
                {
                    var cellText = outer.cellIndex is { } chosenCell
                        ? $"표 {targetTable} 칸 {chosenCell}이(가) 없습니다(get_tables로 확인하세요)."
                        : $"표 {targetTable}이(가) 없습니다. 문서의 표는 {cellBinding.Snapshot.Tables.Count}개입니다.";
                    throw new ArgumentException(cellText);
                }
            }
            else if (outer.cellIndex is not null)
                throw new ArgumentException("cellIndex는 tableIndex와 함께 주세요.");
            dynamic hwp = this.hwp.hwp.hwp;
            // This is the position LeaveCaret falls back to when no change sets a caret target.
            hwp.GetPos(out int beforeList, out int beforePara, out int beforePos);
            var changes = new List<StyledChange>();
            // Records every handled match, both replaced and skipped. A find that wraps back to an
            // already-seen start is recognised here, and the last entry becomes the caret target.
            var seenChange = new List<(int list, int para, int start, int end)>();
            (int List, int Paragraph, int Start, int End)? caretTarget = null;
            int total = 0;
            List<HangingIndentResult>? hangingAll = null;
            var affected = new List<ChangedParagraphLines>();
            var answerStyled = new List<string>();

            TextScanner? scan = null;
            try
            {
                // A scanner exists only when BindForFind returned a plan. Otherwise the RepeatFind
                // action below does the searching.
                scan = body is null ? null : new TextScanner(hwp, body, outer.find);
                // Keeps message boxes answered for the whole pass. The guard is disposed when the
                // try block exits.
                using var msgGuard = OriginalFormComRunner.AnswerMessageBoxes(hwp, 139297);
                dynamic? action = null;
                dynamic? find = null;
                if (scan is null)
                {
                    // Sets up a literal, case-insensitive find with no regex, wildcard or
                    // whole-word options, so it matches the same way as the IndexOf calls above.
                    action = hwp.CreateAction("RepeatFind");
                    find = action.CreateSet();
                    action.GetDefault(find);
                    find.SetItem("FindString", outer.find);
                    find.SetItem("MatchCase", 0);
                    find.SetItem("WholeWordOnly", 0);
                    find.SetItem("AllWordForms", 0);
                    find.SetItem("SeveralWords", 0);
                    find.SetItem("UseWildCards", 0);
                    find.SetItem("FindRegExp", 0);
                    find.SetItem("FindJaso", 0);
                    find.SetItem("IgnoreMessage", 1);
                    find.SetItem("Direction", 0);
                    find.SetItem("FindType", 1);
                }
                Queue<int>? pending = null;
                LastTableFindPath = null;
                // For a search across several cells, only the lists that ListMayHoldFind accepts
                // are queued, in ascending list order.
                if (scan is null && tableLists is not null && tableLists.Count > 1 && outer.find.Length > 0)
                {
                    // When TableFindFullScan is set, or no cell qualifies, there is no queue, and
                    // the find runs over the whole document.
                    var matchedCells = TableFindFullScan ? [] : tableLists
                        .Order()
                        .Where(ListMayHoldFind)
                        .ToList();
                    if (matchedCells.Count > 0) pending = new Queue<int>(matchedCells);
                    // Restores the caret, because the cell checks above may have moved it.
                    hwp.SetPos(beforeList, beforePara, beforePos);
                    LastTableFindPath = matchedCells.Count > 0 ? $"cells {matchedCells.Count}/{tableLists.Count}" : "full scan";
                }
                // The starting list is the first queued cell. Without a queue it is the table's
                // only list, or else scopeList.
                int? singleList = pending is null
                    ? (tableLists is { Count: 1 } ? tableLists.Single() : outer.scopeList)
                    : pending.Dequeue();
                // The search starts at paragraph scope (or 0), position 0 in the target list only
                // for the find action, when a list above 0 or a paragraph is targeted. Otherwise
                // it starts at the document start.
                bool scopedStart = scan is null && singleList is { } startList && (startList > 0 || outer.scopeParagraph.HasValue);
                if (scopedStart)
                    hwp.SetPos(singleList.GetValueOrDefault(), outer.scopeParagraph.GetValueOrDefault(), 0);
                else
                    hwp.SetPos(0, 0, 0);
                // maxMatches limits loop passes, not changes: a skipped match uses up a pass too,
                // because continue still advances i.
                for (int i = 0; i < outer.maxMatches; i++)
                {
                    int matchList, matchPara, matchStart, matchEnd;
                    if (answerStyleSpans is not null)
                    {
                        if (answerStyleSpans.Count == 0) break;
                        var span = answerStyleSpans.Pop();
                        matchStart = span.start; matchEnd = span.end;
                        matchPara = scopePara; matchList = 0;
                        hwp.SetPos(0, matchPara, matchStart);
                        // The span is selected inside scopePara. A failed selection aborts the
                        // pass with an exception.
                        if (!(bool)hwp.SelectText(matchPara, matchStart, matchPara, matchEnd)) throw new InvalidOperationException($"문단 0:{matchPara}의 찾은 글을 고르지 못했습니다.");
                    }
                    else if (scan is { } sc)
                    {
                        if (!sc.SelectNext(out matchList, out matchPara, out matchStart, out matchEnd)) break;
                    }
                    else
                    {
                        // Stops at the precounted number of matches so the find cannot run past
                        // that count.
                        if (answerStyleMatches is { } limit && changes.Count >= limit) break;
                        if (!(bool)action!.Execute(find)) { if (!NextCell(ref pending, ref singleList)) break; continue; }
                        // A match is accepted only if it is a non-empty selection within one
                        // paragraph. Anything else moves on to the next queued cell or ends the
                        // search.
                        if (!(bool)hwp.GetSelectedPos(out matchList, out matchPara, out matchStart, out int endList, out int endPara, out matchEnd)
                            || endList != matchList || endPara != matchPara || matchEnd <= matchStart)
                        {
                            if (!NextCell(ref pending, ref singleList)) break;
                            continue;
                        }
                        // A start that was already handled means the find has come back around, so
                        // the search advances to the next cell.
                        if (seenChange.Any(c => c.list == matchList && c.para == matchPara && c.start == matchStart)) { if (!NextCell(ref pending, ref singleList)) break; continue; }
                    }
                    // A match is in scope when it lies in an allowed table list and in the scoped
                    // list and paragraph, if those are set.
                    bool inScope = (tableLists is null || tableLists.Contains(matchList))
                        && (outer.scopeList is null || matchList == outer.scopeList && (outer.scopeParagraph is null || matchPara == outer.scopeParagraph));
                    if (!inScope)
                    {
                        // Only out-of-scope matches are counted here, and this count is returned
                        // as the result's total.
                        total++;
                        // When a scoped search lands in the body outside its target, it has left
                        // its scope. It moves to the next cell or ends.
                        if (scopedStart && matchList == 0 && (singleList > 0 || outer.scopeParagraph is { } scopeParagraph && matchPara != scopeParagraph))
                        {
                            if (NextCell(ref pending, ref singleList)) continue;
                            hwp.HAction.Run("Cancel");
                            break;
                        }
                        // Otherwise the match is marked as seen and the caret steps past it, so
                        // the next find resumes after it.
                        seenChange.Add((matchList, matchPara, matchStart, matchEnd));
                        hwp.HAction.Run("Cancel");
                        hwp.SetPos(matchList, matchPara, matchEnd);
                        scan?.MoveTo(matchList, matchPara, matchEnd, false);
                        continue;
                    }
                    // The CharShape set is created while the match, or later the replacement, is
                    // selected, so its defaults are read from that text.
                    dynamic shapeAction = hwp.CreateAction("CharShape");
                    dynamic shapeSet = shapeAction.CreateSet();
                    shapeAction.GetDefault(shapeSet);
                    int newPara = matchPara;
                    int newEnd = matchEnd;
                    if (outer.replaceLines is not null)
                    {
                        // The match is deleted first. Each further line opens a new paragraph with
                        // BreakPara, and empty lines only add the break.
                        if (!(bool)hwp.HAction.Run("Delete")) throw new InvalidOperationException($"찾은 글을 지우지 못했습니다(문단 {matchList}:{matchPara}).");
                        for (int line = 0; line < outer.replaceLines.Length; line++)
                        {
                            if (line > 0)
                            {
                                if (!(bool)hwp.HAction.Run("BreakPara")) throw new InvalidOperationException($"문단 {matchList}:{matchPara}에서 새 문단을 열지 못했습니다.");
                            }
                            if (outer.replaceLines[line].Length > 0) OriginalFormComRunner.InsertText(hwp, outer.replaceLines[line]);
                        }
                        // The caret now sits after the inserted text. The range from matchStart to
                        // it is reselected so the styling covers the new text.
                        hwp.GetPos(out int afterList, out newPara, out newEnd);
                        if (newPara > matchPara || newEnd > matchStart)
                        {
                            if (!(bool)hwp.SelectText(matchPara, matchStart, newPara, newEnd)) throw new InvalidOperationException($"바꾼 글을 고르지 못했습니다(문단 {matchList}:{matchPara}).");
                        }
                    }
                    // A replacement that inserted nothing leaves newPara and newEnd at the match
                    // start, so no styling is applied.
                    if (newPara > matchPara || newEnd > matchStart)
                    {
                        if (outer.replace is not null || outer.shape is not null)
                        {
                            // With answerStyle, a replacement whose shape sets neither colour nor
                            // italic is checked for guide styling. If the text is guide-styled, it
                            // is switched to black, non-italic text.
                            if (outer.replace is not null && outer.answerStyle && outer.shape?.Color is null && outer.shape?.Italic is null)
                            {
                                int? color = null;
                                bool italic = false;
                                try
                                {
                                    // The set's own values are tried first. The document's current
                                    // CharShape is the fallback, and if both fail, no colour is
                                    // known and nothing is changed.
                                    color = Convert.ToInt32(shapeSet.Item("TextColor"));
                                    italic = Convert.ToInt32(shapeSet.Item("Italic")) == 1;
                                }
                                catch
                                {
                                    try
                                    {
                                        color = Convert.ToInt32(hwp.CharShape.Item("TextColor"));
                                        italic = Convert.ToInt32(hwp.CharShape.Item("Italic")) == 1;
                                    }
                                    catch { }
                                }
                                if (color is { } rgb && FormTextStyle.IsGuide(FormTextStyle.Rgb(rgb), italic))
                                {
                                    answerStyled.Add($"{matchList}:{matchPara}:{matchStart} {FormTextStyle.Rgb(rgb)}{(italic ? " italic" : "")} → #000000");
                                    shapeSet.SetItem("TextColor", 0);
                                    shapeSet.SetItem("Italic", 0);
                                }
                            }
                            // An explicit shape is applied after the guide reset, so its settings
                            // take precedence.
                            if (outer.shape is { } shape) shape.ApplyTo(shapeSet);
                            if (!(bool)shapeAction.Execute(shapeSet))
                                throw new InvalidOperationException($"글자 모양을 바꾸지 못했습니다(문단 {matchList}:{matchPara}).");
                        }
                    }
                    // Clearing the selection and placing the caret at the new end makes the next
                    // find resume after the replaced text.
                    hwp.HAction.Run("Cancel");
                    hwp.SetPos(matchList, newPara, newEnd);
                    // The scanner is told how many paragraphs were added so later matches keep the
                    // right paragraph numbers.
                    scan?.ParagraphsAdded(matchList, matchPara, newPara - matchPara);
                    scan?.MoveTo(matchList, newPara, newEnd, outer.replaceLines is not null);
                    // When the replacement ends in a later paragraph, the recorded range starts at
                    // 0 of that final paragraph.
                    seenChange.Add((matchList, newPara, newPara == matchPara ? matchStart : 0, newEnd));
                    // The scope paragraph follows the end of a multi-paragraph replacement, so
                    // later matches in the split text still count as in scope. The fast path's
                    // spans run last first and lie before the replacement, so its scope stays.
                    if (answerStyleSpans is null && outer.scopeParagraph is { } currentScope && matchList == outer.scopeList && matchPara == currentScope) outer.scopeParagraph = newPara;
                    // An end paragraph is set only when the change spans paragraphs. Those changes
                    // are left out of the special-space step below.
                    int? stopParaNumber = newPara == matchPara ? null : newPara;
                    // The fast path's spans run last first, so the changes already recorded lie
                    // after this one in the same paragraph and move with the text it wrote.
                    if (answerStyleSpans is not null)
                        for (int k = 0; k < changes.Count; k++)
                            changes[k] = changes[k] with { Paragraph = changes[k].Paragraph + newPara - matchPara, Start = changes[k].Start + newEnd - matchEnd, End = changes[k].EndParagraph is null ? changes[k].End + newEnd - matchEnd : changes[k].End, EndParagraph = changes[k].EndParagraph + newPara - matchPara };
                    // Changes in bound cells carry their table, cell, row and column. Other
                    // changes are "body" for list 0 and "other" for any other list.
                    if (cellAt.TryGetValue(matchList, out var changedCell))
                    {
                        var withStart = cellBinding?.Snapshot.Targets.FirstOrDefault(t => t.TableIndex == changedCell.Item1 && t.CellIndex == changedCell.Item2);
                        changes.Add(new StyledChange("cell", matchList, matchPara, matchStart, newEnd, changedCell.Item1, changedCell.Item2, withStart?.Row, withStart?.Col, stopParaNumber));
                    }
                    else changes.Add(new StyledChange(matchList == 0 ? "body" : "other", matchList, matchPara, matchStart, newEnd,
                        null, null, null, null, stopParaNumber));
                }
                // Clears any selection left over from a multi-paragraph change.
                if (changes.Any(static c => c.EndParagraph is not null && c.EndParagraph != c.Paragraph)) hwp.HAction.Run("Cancel");
                // Text-box host lookups are cached per list, including null results, so each list
                // is resolved only once.
                var boxHosts = new Dictionary<int, (int list, int para, int ctrl)?>();
                for (int k = 0; k < changes.Count; k++)
                    if (changes[k].Where == "other")
                    {
                        var list = changes[k].List;
                        if (!boxHosts.TryGetValue(list, out var box)) boxHosts[list] = box = HwpComService.TextBoxHost(hwp, list);
                        if (box is { } b) changes[k] = changes[k] with { HostList = b.list, HostParagraph = b.para };
                    }
                // Each (offset, mark) pair in specials is applied relative to the start of every
                // single-paragraph change. Only successful conversions are counted.
                foreach (var ch in changes)
                    if (ch.EndParagraph is { } end && end != ch.Paragraph) continue;
                    else foreach (var (rel, mark) in outer.specials)
                    {
                        if (HwpComService.SpaceToSpecial(hwp, ch.List, ch.Paragraph, ch.Start + rel, mark)) outer.specialSpaces++;
                    }
                // Gathers every paragraph touched, without duplicates, for the indent and
                // measuring steps.
                var postMatches = changes.SelectMany(ChangedParagraphs).Distinct().ToList();
                if (outer.hangingIndent)
                {
                    hwp.HAction.Run("Cancel");
                    hangingAll = postMatches.Select(p => (HangingIndentResult)HangingIndentAt(hwp, p.Item1, p.Item2, null)).ToList();
                }
                // Line fit is measured for at most 50 paragraphs. Failures from argument, state or
                // COM errors are skipped, not raised.
                if (outer.replace is not null || outer.shape is not null)
                    foreach (var (awList, awPara) in postMatches.Take(50))
                        try
                        {
                            ParagraphFit aw = ParagraphFitReader.Measure(hwp, awList, awPara, null);
                            affected.Add(new ChangedParagraphLines(awList, awPara, aw.LineCount, aw.LastLineFill, aw.ShortLastLine));
                        }
                        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException) { }

                // The caret goes to the last seenChange entry, which may be a skipped match, and
                // only when something was replaced, restyled or indented.
                if ((outer.replace is not null || outer.shape is not null || outer.hangingIndent) && seenChange.Count > 0) caretTarget = seenChange[seenChange.Count - 1]; // 마지막 바꾼/모양을 얹은 곳
            }
            finally
            {
                // Cancel errors are ignored so that LeaveCaret always runs.
                try { hwp.HAction.Run("Cancel"); } catch { }
                (int, int, int)? caret = caretTarget is { } ct ? (ct.List, ct.Paragraph, ct.End) : null;
                HwpComService.LeaveCaret(hwp, caret, (beforeList, beforePara, beforePos));
            }
            // Optional lists are returned as null when empty. SpecialSpaces is null when no
            // specials were requested.
            return new StyledReplaceResult(changes, total, hangingAll, affected.Count > 0 ? affected : null, scan?.Skipped ?? 0)
            {
                AnswerStyled = answerStyled.Count > 0 ? answerStyled : null,
                SpecialSpaces = outer.specials.Count > 0 ? outer.specialSpaces : null
            };
        }
    }
}
