/*
 * Inserts text as new paragraphs after marker hits, or at a given table cell or list paragraph, in
 * an open Hancom document through COM. It also adds a hanging indent after a paragraph's head
 * prefix. The public InsertAfter validates and normalizes the content and scope and counts marker
 * matches up front. It then hands the split lines to a private overload that runs on the active
 * document under a COM trace. HangingIndentAt moves the caret just past the prefix and runs the
 * indent-at-caret action, reporting indent and line counts before and after. CheckInserted
 * compares paragraph counts and texts with what was written and undoes the insert when they
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services
{
    /// <summary>
    /// Hancom Word Processor(HWP) COM Automation 구현.
    /// </summary>
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        /// <summary>
        /// Returns a status result instead of throwing for a missing paragraph ("missing"), a
        /// bullet at the paragraph head ("skipped") or no usable prefix ("noPrefix"). It throws
        /// only when the caret cannot land after the prefix or the indent action fails. A given
        /// offset bypasses bullet detection and the head check.
        /// </summary>
        internal static HangingIndentResult HangingIndentAt(object hwp, int list, int paragraph, int? offset,
            string headSpace = null)
        {
            string text;
            int start, end;
            try
            {
                text = ParagraphText(hwp, list, paragraph, out start, out end);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from ParagraphText is treated as the paragraph not
                // existing.
                return new HangingIndentResult(list, paragraph, "missing");
            }

            if (!offset.HasValue)
            {
                // own is the text length minus the start-to-end span, with a negative span counted
                // as zero. With auto-detection, a bullet no longer than own+1 is reported as
                // skipped, with its text, and the document is not touched.
                int own = text.Length - Math.Max(0, end - start);
                if (own > 0)
                {
                    int? bullet = BulletPrefixLength(text);
                    if (bullet.HasValue && bullet.Value <= own + 1)
                    {
                        return new HangingIndentResult(list, paragraph, "skipped", null,
                            text.Substring(0, bullet.Value)) { Reason = "paragraph-head" };
                    }
                }
            }

            int? prefix = offset ?? BulletPrefixLength(text);
            // The prefix must split the text into a non-empty head and tail: for a 5-character
            // text only 1 to 4 pass, while 0 or 5 gives "noPrefix".
            if (!prefix.HasValue || prefix.Value <= 0 || prefix.Value >= text.Length)
            {
                return new HangingIndentResult(list, paragraph, "noPrefix", offset);
            }

            string prefixText = text.Substring(0, prefix.Value);
            // FixHeadSpaces runs only when headSpace is given, and its count ends up in
            // HeadSpaces.
            int? fixedCount = headSpace == null ? null : FixHeadSpaces(hwp, list, paragraph, prefix.Value, headSpace);
            // Indent and line count are read first so the result can show whether the action
            // changed anything.
            double before = IndentPt(hwp, list, paragraph, start);
            int linesBefore = ParagraphFitReader.ReadLines(hwp, list, paragraph).Count;
            // afterPos is the position right after the prefix, e.g. start 0 with prefix 2 gives 2.
            int afterPos = start + prefix.Value;

            dynamic acton = hwp;
            // The caret is set one before the target and MoveRight steps over the last prefix
            // character. GetPos must then read exactly (list, paragraph, afterPos), otherwise the
            // method throws rather than indenting at the wrong spot.
            acton.SetPos(list, paragraph, afterPos - 1);
            acton.HAction.Run("MoveRight");
            acton.GetPos(out int pL, out int pP, out int pN);
            if (pL != list || pP != paragraph || pN != afterPos)
            {
                throw new InvalidOperationException($"문단 {list}:{paragraph}의 {prefix.Value}번째 글자 뒤로 커서를 옮기지 못했습니다(개체가 섞인 문단일 수 있음).");
            }

            if (!(bool)acton.HAction.Run("ParagraphShapeIndentAtCaret"))
            {
                throw new InvalidOperationException($"문단 {list}:{paragraph}에 내어쓰기를 넣지 못했습니다.");
            }

            // An indent change under 0.05 is reported as "already", meaning the paragraph had that
            // indent before.
            double after = IndentPt(hwp, list, paragraph, start);
            int linesAfter = ParagraphFitReader.ReadLines(hwp, list, paragraph).Count;
            return new HangingIndentResult(list, paragraph,
                Math.Abs(after - before) < 0.05 ? "already" : "applied",
                prefix, prefixText, before, after, linesBefore, linesAfter) { HeadSpaces = fixedCount };
        }

        /// <summary>
        /// Checks that the paragraph still begins with the written text, ignoring trailing
        /// whitespace and comparing ordinally, before auto-detecting the prefix. A mismatch gives
        /// "moved", and blank written text skips the check.
        /// </summary>
        internal static HangingIndentResult HangingIndentIfStarts(object hwp, int list, int paragraph, string written)
        {
            string text;
            try
            {
                text = ParagraphText(hwp, list, paragraph, out _, out _);
            }
            catch (ArgumentException)
            {
                return new HangingIndentResult(list, paragraph, "missing");
            }

            string trimmed = written.TrimEnd();
            if (trimmed.Length > 0 && !text.StartsWith(trimmed, StringComparison.Ordinal))
            {
                return new HangingIndentResult(list, paragraph, "moved");
            }

            return HangingIndentAt(hwp, list, paragraph, null);
        }

        /// <summary>
        /// An all-null InsertScope leaves the marker as the only way to place the text. The fuller
        /// InsertAfterResult is cut down to the inserted count and the indent results.
        /// </summary>
        public (int Inserted, IReadOnlyList<HangingIndentResult> Indents) InsertAfterMarker(HwpDocumentInfo doc,
            string marker, string content, bool hangingIndent = true, int? color = null, bool colorHead = false)
        {
            var result = InsertAfter(doc, marker, new InsertScope(null, null, null, null), content, hangingIndent, color, colorHead);
            return (result.Inserted, result.Indents);
        }

        public int InsertParagraphAfter(HwpDocumentInfo doc, string marker, string content) =>
            InsertAfterMarker(doc, marker, content).Inserted;

        public InsertAfterResult InsertAfter(HwpDocumentInfo doc, string marker, InsertScope scope, string content,
            bool hangingIndent = true, int? color = null, bool colorHead = false,
            ParagraphShapeRequest paraShape = null, bool answerStyle = true,
            IReadOnlyList<InsertLineSpec> specs = null,
            Func<int, int, UndoBlockBefore> captureUndoBefore = null)
        {
            // With specs, each entry becomes one line joined by \n, and an empty list or a newline
            // inside an entry is rejected. The trimming and empty check below apply only without
            // specs, so an entry with empty text can still yield a blank paragraph.
            if (specs != null)
            {
                if (specs.Count == 0) throw new ArgumentException("paragraphs가 비었습니다.");
                if (specs.Any(x => x.Text.Contains('\n') || x.Text.Contains('\r')))
                    throw new ArgumentException("paragraphs[].text에는 줄바꿈을 넣지 마세요(문단마다 한 항목).");
                content = string.Join("\n", specs.Select(x => x.Text));
            }
            if (content.Any(char.IsSurrogate)) throw new ArgumentException("content has characters Hancom COM cannot insert");
            // Example: "\nA\r\nB\n" becomes "\nA\nB\n", then one leading and one trailing \n are
            // dropped, giving lines ["A","B"]. Only one newline is removed at each end.
            content = content.Replace("\r\n", "\n").Replace('\r', '\n');
            if (specs == null && content.StartsWith('\n')) content = content[1..];
            if (specs == null && content.EndsWith('\n')) content = content[..^1];
            if (content.Length == 0 && specs == null) throw new ArgumentException("content가 비었습니다.");
            // The checks below require a marker or some scope, cellIndex only with tableIndex, a
            // paragraph only with a cell or a list, never both table and list, and a cell for a
            // table when no marker is given.
            var byMarker = !string.IsNullOrEmpty(marker);
            if (!byMarker && scope.IsEmpty) throw new ArgumentException("marker나 넣을 곳(tableIndex·cellIndex 또는 list·paragraph)을 주세요.");
            if (scope.Cell.HasValue && !scope.Table.HasValue) throw new ArgumentException("cellIndex는 tableIndex와 함께 주세요.");
            if (scope.Paragraph.HasValue && !scope.Table.HasValue && !scope.List.HasValue)
                throw new ArgumentException("paragraph는 tableIndex·cellIndex나 list와 함께 주세요.");
            if (scope.Paragraph.HasValue && scope.Table.HasValue && !scope.Cell.HasValue)
                throw new ArgumentException("paragraph는 cellIndex와 함께 주세요(칸 안 문단 번호).");
            if (scope.Table.HasValue && scope.List.HasValue) throw new ArgumentException("tableIndex·cellIndex와 list 중 하나만 주세요.");
            if (!byMarker && scope.Table.HasValue && !scope.Cell.HasValue) throw new ArgumentException("marker 없이 넣을 때는 cellIndex까지 주세요.");
            string[] lines = content.Split('\n');
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            // With a marker and no hits, a zero result returns before any COM work. Otherwise the
            // count is passed on to the private overload.
            int count = byMarker ? FindMatches(doc, marker).Count : 0;
            if (byMarker && count == 0) return new InsertAfterResult(0, Array.Empty<HangingIndentResult>(),
                Array.Empty<InsertedParagraph>(), 0);
            // The trace label records only lengths, counts and scope values, and a null marker is
            // passed on as an empty string.
            return TraceCom($"InsertAfter({marker?.Length ?? 0}ch, {count}x, {lines.Length} lines, t{scope.Table}:c{scope.Cell} l{scope.List}:p{scope.Paragraph})", () =>
                OnActiveDocument(hwp, doc.DocumentId, () => InsertAfter(hwp, doc, scope, marker ?? "", lines, count,
                    answerStyle, paraShape, specs, color, colorHead, hangingIndent, captureUndoBefore)));
        }

        /// <summary>
        /// Reports each marker hit as (list, paragraph, start position) and restores the caret afterwards; with
        /// no matches, it returns an empty list without using the caret.
        /// </summary>
        public IReadOnlyList<(int List, int Para, int Pos)> LocateMarker(HwpDocumentInfo doc, string marker)
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            int count = FindMatches(doc, marker).Count;
            if (count == 0) return Array.Empty<(int, int, int)>();
            return TraceCom($"LocateMarker({marker.Length}ch, {count}x)", () => OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object acton = hwp.hwp.hwp;
                ((dynamic)acton).GetPos(out int beforeList, out int beforePara, out int beforePos);
                try
                {
                    // The BindForFind plan is built only when the document has memo controls;
                    // otherwise null is passed.
                    var memoPlan = MemoControls(acton).Count > 0 ? BindForFind(hwp, doc.Key, marker, null).Plan : null;
                    return FindPositions(acton, marker, count, memoPlan)
                        .Select(m => (m.list, m.para, m.startPos))
                        .ToList();
                }
                finally
                {
                    LeaveCaret(acton, null, (beforeList, beforePara, beforePos));
                }
            }));
        }

        /// <summary>
        /// listsBefore maps each touched list to its LastParagraph value before insertion, and
        /// found holds every marker hit with its list and paragraph.
        /// </summary>
        private static void CheckInserted(object hwp, IReadOnlyList<(int L, int P, int Start, int Count)> found, string[] lines, IReadOnlyDictionary<int, int> listsBefore)
        {
            string zzcheckerror = null;
            foreach (var (list, before) in listsBefore)
            {
                // Each hit in a list should add lines.Length paragraphs: before 10, 3 lines and 2
                // hits expect 16. The first list that differs stops the check, and the message
                // shows the signed change such as "+4".
                int expected = before + lines.Length * found.Count(m => m.L == list);
                if (LastParagraph(hwp, list) != expected)
                {
                    zzcheckerror = $"문단 목록 {list}의 문단 수가 {LastParagraph(hwp, list) - before:+#;-#;0}개 바뀌었습니다(넣은 줄 {expected - before}개)";
                    break;
                }
            }

            // Texts are checked only when no two hits share a paragraph, so that each hit's new
            // paragraphs sit at predictable indexes.
            if (zzcheckerror == null && found.Select(m => (m.L, m.P)).Distinct().Count() == found.Count)
            {
                var seen = new Dictionary<int, int>();
                foreach (var (list2, marker2, _, _) in found)
                {
                    // nth counts earlier hits in the same list to skip the paragraphs they added.
                    // For example, hits at paragraphs 3 and 7 with 2 lines each lead to checking 4
                    // and 5, then 10 and 11.
                    int nth = seen.GetValueOrDefault(list2);
                    seen[list2] = nth + 1;
                    for (int i = 0; i < lines.Length && zzcheckerror == null; i++)
                    {
                        // Both sides are compacted, and the new paragraph only has to start with
                        // the line, so extra text after it still passes.
                        string written = CompactText(Cp949Fix(ParagraphText(hwp, list2, marker2 + nth * lines.Length + 1 + i, out _, out _)));
                        if (!written.StartsWith(CompactText(lines[i]), StringComparison.Ordinal))
                            zzcheckerror = $"새 문단 {list2}:{marker2 + nth * lines.Length + 1 + i}의 글이 넣은 글과 다릅니다(지금 「{Clip(written)}」)";
                    }
                    if (zzcheckerror != null) break;
                }
            }

            if (zzcheckerror == null) return;
            // Undo repeats until every list is back to its earlier count, capped at min(20, 2 +
            // lines × hits) steps; 2 lines and 3 hits allow 8. The error below is reached only
            // after that restore succeeds.
            UndoUntil(hwp, () => listsBefore.All(kv => LastParagraph(hwp, kv.Key) == kv.Value),
                zzcheckerror + ". 되돌리려 했지만 원래대로 돌아오지 않았습니다 — 한글에서 Ctrl+Z로 확인하세요.", Math.Min(20, 2 + lines.Length * found.Count));
            throw new InvalidOperationException(zzcheckerror + ". 넣기를 되돌렸습니다(문서는 넣기 전 그대로). get_paragraphs로 자리를 다시 확인하고 부르세요.");
        }
    }
}
