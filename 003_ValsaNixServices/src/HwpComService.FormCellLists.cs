using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 되돌리기(Undo)를 한 번씩 실행하며 <paramref name="restored"/>가 참이 될 때까지 최대
    /// <paramref name="maxSteps"/>번 되감는다. 끝까지 돌아오지 않으면 예외를 낸다.
    /// </summary>
    private static void UndoUntil(object hwp, Func<bool> restored, string? failure = null, int maxSteps = 8)
    {
        dynamic h = hwp;
        for (var i = 0; i < maxSteps; i++)
        {
            h.HAction.Run("Undo");
            // The check runs after each single Undo, so it stops at the first step that brings the
            // text back and undoes no more.
            if (restored()) return;
        }

        throw new InvalidOperationException(failure ?? "줄 수를 넘겨 되돌리려 했지만 원래 글로 돌아오지 않았습니다. 한글에서 확인하세요(Ctrl+Z).");
    }

    /// <summary>
    /// 목록 <paramref name="list"/>의 처음부터 <paramref name="lastParagraph"/> 문단 끝까지를 골라
    /// HWPML로 읽고, 줄바꿈(<c>&lt;LINEBREAK&gt;</c>)이 든 문단의 순번을 돌려준다.
    /// 고르거나 읽지 못하면 null.
    /// </summary>
    private static List<int>? ParagraphsWithLineBreaks(object hwp, int list, int lastParagraph)
    {
        dynamic h = hwp;
        try
        {
            h.SetPos(list, lastParagraph, 0);
            // Go to the end of lastParagraph so the selection below covers that whole paragraph;
            // end is its last position.
            h.HAction.Run("MoveParaEnd");
            h.GetPos(out int _, out int _, out int end);
            h.SetPos(list, 0, 0);
            // Select from the list's start to the end of lastParagraph, so paragraph indexes in
            // the HWPML start at 0.
            if (!(bool)h.SelectText(0, 0, lastParagraph, end)) return null;

            string inner;
            try
            {
                inner = (string)h.GetTextFile("HWPML2X", "saveblock") ?? "";
            }
            finally
            {
                // Cancel runs even when GetTextFile throws, so the selection is never left in the
                // user's document.
                h.HAction.Run("Cancel");
            }
            // With no LINEBREAK tag anywhere, an empty list means no paragraph has a line break,
            // unlike null, which means the read failed.
            if (!inner.Contains("<LINEBREAK"))
            {
                return new List<int>();
            }

            // Only P elements after BODY are counted, so that match order lines up with the
            // selected paragraphs.
            var body = inner.IndexOf("<BODY", StringComparison.Ordinal);
            return Regex.Matches(body < 0 ? inner : inner[body..],
                    "<P\\b[^>]*>(.*?)</P>", RegexOptions.Singleline)
                .Select((m, i) => (m, i))
                .Where(x => x.m.Groups[1].Value.Contains("<LINEBREAK"))
                .Select(x => x.i)
                .ToList();
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// 현재 표 칸의 글. 읽은 조각을 이어 붙이고 <c>\r\n</c>을 <c>\n</c>으로 바꾼 뒤 끝의 줄 넘김을 다듬는다.
    /// </summary>
    private static string CellText(object hwp)
    {
        return string.Concat(OriginalFormComRunner.ReadCell(hwp).Select(p => p.Text)).Replace("\r\n", "\n").TrimEnd('\n');
    }

    private static string Clip(string text) => text.Length <= 80 ? text : text[..80] + "…";

    /// <summary>
    /// 원본 양식의 표 칸을 문서 위치에 결속해 보관하고, 칸마다 그 목록(List) 번호를 돌려준다.
    /// 작업 뒤에는 사용자 커서를 원래 자리로 되돌린다.
    /// </summary>
    internal Dictionary<(int, int), int> CellLists(Melnotor.Automation.JalveRa.JalveRa hwp, HwpDocumentKey document, OriginalFormSnapshot snapshot)
    {
        if (snapshot.Tables.Count == 0) return new Dictionary<(int, int), int>();

        dynamic h = hwp.hwp;
        // Save the cursor first; Bind moves it while it walks the tables.
        h.GetPos(out int saList, out int saPara, out int saPos);
        try
        {
            var anchors = new Dictionary<int, (int, int, int)>();
            Dictionary<(int, int), OriginalFormComRunner.Position> posBook = OriginalFormComRunner.Bind(h, snapshot.Tables, anchors, verifyText: false);
            // This replaces any earlier binding for the same document.
            _cellBindings[document] = new CellBinding { Snapshot = snapshot, Positions = posBook, Anchors = anchors };
            return posBook.ToDictionary(kv => kv.Key, kv => kv.Value.List);
        }
        finally
        {
            // 결속하느라 옮긴 커서를 원래 자리로 되돌린다.
            try { h.SetPos(saList, saPara, saPos); } catch { }
        }
    }
}
