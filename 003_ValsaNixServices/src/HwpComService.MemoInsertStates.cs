/*
 * Nested state objects that hold captured values for memo matching and insertion against the
 * document object, which is reached through dynamic calls. MemoMatchState filters found positions
 * by the scope held in outer, builds a context snippet around each match, and selects and colours
 * inserted text. CursorState turns a paragraph position into the first two KeyIndicator values.
 * InsertCheckState uses a CursorState to check paragraph count, order and text after an insert.
 * AddMemoState finds the open document and runs MemoInsert.InsertMemos on it, while MemoInsert
 * keeps a link back to AddMemoState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private sealed class MemoMatchState
    {
        public int t;

        public HashSet<int> lists;

        public object h;

        public int userList;

        public HwpComService.MemoFindScope outer;

        public Func<(int A, int B, int C, int D), bool> filter;

        internal bool MatchesCell(KeyValuePair<(int A, int B), OriginalFormComRunner.Position> p)
        {
            // Key A must equal t; with no Cell in scope every entry of t matches, otherwise key B
            // must equal it. Example: t=3 and Cell=2 gives (3,7) false and (3,2) true.
            if (p.Key.A == t)
            {
                int? num = outer.scope.Cell;
                if (!num.HasValue)
                {
                    return true;
                }

                int num2 = num ?? 0;
                return p.Key.B == num2;
            }

            return false;
        }

        internal bool MatchesParagraph((int A, int B, int C, int D) m)
        {
            // A null lists set puts no limit on A; a null Paragraph in scope accepts every
            // paragraph of an allowed list.
            if (lists == null || lists.Contains(m.A))
            {
                int? num = outer.scope.Paragraph;
                if (!num.HasValue)
                {
                    return true;
                }

                int num2 = num ?? 0;
                return m.B == num2;
            }

            return false;
        }

        internal MatchContext<int, int, int, string, string> ToMatchContext((int A, int B, int C, int D) m)
        {
            // C and D are shifted by the paragraph's start offset, then clamped so that 0 <= start
            // <= end <= length.
            string text = HwpComService.ParagraphText(h, m.A, m.B, out var startOffset, out var _);
            int start = Math.Clamp(m.C - startOffset, 0, text.Length);
            int end = Math.Clamp(m.D - startOffset, start, text.Length);
            // Example: length 100, startOffset 10, C=60, D=65 gives start 50 and end 55, before
            // text[10..50) and after text[55..95); near either edge the snippet is shorter than
            // 40.
            int beforeStart = Math.Max(0, start - 40);
            string before = text.Substring(beforeStart, start - beforeStart);
            string after = text.Substring(end, Math.Min(text.Length, end + 40) - end);
            return new MatchContext<int, int, int, string, string>(m.A, m.B, start, before, after);
        }

        internal int LastParagraphOf(int l)
        {
            return HwpComService.LastParagraph(h, l);
        }

        internal void SelectRange(int from, int to, ref HwpComService.FoundRange a, ref HwpComService.InsertedLine b)
        {
            // Both ends use b.linePara, so from and to are offsets within that one paragraph; a
            // failed selection throws and names a.m.A and linePara.
            if (!(bool)((dynamic)h).SelectText(b.linePara, from, b.linePara, to))
            {
                throw new InvalidOperationException($"문단 {a.m.A}:{b.linePara}에 넣은 글을 고르지 못했습니다.");
            }
        }

        internal void ColorRange(int from, int to, int value, ref HwpComService.FoundRange a, ref HwpComService.InsertedLine b)
        {
            // An empty or inverted range is skipped without selecting anything.
            if (to <= from)
            {
                return;
            }

            // The colour is applied only after the selection succeeds, and the Cancel action
            // follows it.
            SelectRange(from, to, ref a, ref b);
            OriginalFormComRunner.SetColor(h, value);
            ((dynamic)h).HAction.Run("Cancel");
        }

        internal bool IsUserList((int A, int B, int C, int D) m)
        {
            return m.A == userList;
        }
    }

    private sealed class CursorState
    {
        public object h;

        internal (int A, int B) PositionOf(int p, int pos)
        {
            ((dynamic)h).SetPos(0, p, pos);
            int first = 0, second = 0, third = 0, fourth = 0, fifth = 0, sixth = 0;
            short seventh = 0;
            string eighth = null;
            ((dynamic)h).KeyIndicator(out first, out second, out third, out fourth, out fifth, out sixth, out seventh, out eighth);
            return (first, second);
        }
    }

    private sealed class InsertCheckState
    {
        public int count;

        public int target;

        public string tail;

        public HwpComService.CursorState cursor;

        internal bool HasExpectedCount()
        {
            // count holds the body paragraph count that is expected after the insert.
            return HwpComService.BodyParagraphCount(cursor.h) == count;
        }

        internal bool IsAfterTarget(int p)
        {
            // target-1 is clamped to 0, so target 0 compares against paragraph 0. Each PositionOf
            // call moves the cursor.
            return cursor.PositionOf(p, 0).B > cursor.PositionOf(Math.Max(0, target - 1), 0).B;
        }

        internal bool MatchesTail(int p)
        {
            // Paragraph p of list 0 goes through Cp949Fix and then CompactText, and must equal
            // tail exactly.
            return HwpComService.CompactText(HwpComService.Cp949Fix(HwpComService.ParagraphText(cursor.h, 0, p, out var _, out var _))) == tail;
        }
    }

    private sealed class AddMemoState
    {
        public HwpDocumentInfo doc;

        public IReadOnlyList<MemoRequest> requests;

        public HwpComService service;

        public string[] texts;

        public Func<int, int> paragraphSelector;

        internal IReadOnlyList<AddMemoResult> AddMemos()
        {
            HwpComService.MemoInsert state = new HwpComService.MemoInsert();
            state.outer = this;
            // Throws before any work starts if no open document matches doc.Key.
            state.hwp = HwpComService.FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return HwpComService.OnActiveDocument(state.hwp, doc.DocumentId, new Func<IReadOnlyList<AddMemoResult>>(state.InsertMemos));
        }

        internal int ParagraphAt(int i)
        {
            int? paragraph = requests[i].Paragraph;
            // A request with no paragraph yields -1.
            return paragraph ?? (-1);
        }
    }

    private sealed partial class MemoInsert
    {
        public Melnotor.Automation.JalveRa.JalveRa hwp;

        public HwpComService.AddMemoState outer;
    }
}
