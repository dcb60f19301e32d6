using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>한글 자동화 COM의 실제 구현.</summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>문단의 한 글자 위치에 있는 보통 빈칸을 지우고 그 자리에 <paramref name="element"/> 빈칸(묶음/고정폭)을 넣는다.
    /// 그 자리가 보통 빈칸 하나가 아니면 선택을 풀고 아무것도 바꾸지 않는다.</summary>
    internal static bool SpaceToSpecial(dynamic hwp, int list, int paragraph, int pos, string element)
    {
        hwp.HAction.Run("Cancel");
        if (!(bool)hwp.SetPos(list, paragraph, pos))
            return false;
        if (!(bool)hwp.SelectText(paragraph, pos, paragraph, pos + 1))
            return false;

        // The selection is exported as HWPML so the character can be checked and rewritten as
        // markup, keeping its surrounding run formatting in groups 1 and 3.
        string block = (string)hwp.GetTextFile("HWPML2X", "saveblock");
        MatchCollection chars = OneChar.Matches(block);
        // Anything other than exactly one ordinary space, such as a tab, a control or an existing
        // special space, is left untouched and the selection released.
        if (chars.Count != 1 || chars[0].Groups[2].Value != " ")
        {
            hwp.HAction.Run("Cancel");
            return false;
        }

        Match one = chars[0];
        string replaced = block.Substring(0, one.Index) + one.Groups[1].Value + "<" + element + "/>" + one.Groups[3].Value
                          + block.Substring(one.Index + one.Length);
        if (!(bool)hwp.HAction.Run("Delete"))
        {
            hwp.HAction.Run("Cancel");
            return false;
        }

        // Once Delete has succeeded the space is gone, so a failed insert throws rather than
        // returning false, leaving the document one character short.
        if ((int)hwp.SetTextFile(replaced, "HWPML2X", "insertfile") == 0)
            throw new InvalidOperationException(
                $"문단 {list}:{paragraph}의 {pos}번째 빈칸을 지웠지만 {(element == "FWSPACE" ? "고정폭" : "묶음")} 빈칸을 넣지 못했습니다. 한글에서 Ctrl+Z로 확인하세요.");
        return true;
    }

    /// <summary>문단 머리 <paramref name="chars"/>자 안의 보통 빈칸을 <paramref name="element"/> 빈칸으로 바꾼다 — 맨 앞의 들여쓰기 빈칸은 건드리지 않는다.
    /// 바꾼 빈칸 수를 돌려준다.</summary>
    internal static int FixHeadSpaces(object hwp, int list, int paragraph, int chars, string element = "NBSPACE")
    {
        var text = ParagraphText(hwp, list, paragraph, out var firstPos, out var lastPos);
        int fixedCount = 0, leading = text.TakeWhile(char.IsWhiteSpace).Count();
        // Walking backwards keeps earlier positions valid if a replacement ever shifted later
        // ones; stopping above leading also spares the first space after the indentation.
        for (int i = Math.Min(chars, text.Length) - 1; i > leading; i--)
            if (text[i] == ' ' && SpaceToSpecial(hwp, list, paragraph, firstPos + i, element))
                fixedCount++;
        // Each swap must keep one character per position, so the paragraph's first and last
        // positions are reread to confirm the span is unchanged.
        ParagraphText(hwp, list, paragraph, out var finalFirst, out var finalLast);
        if (fixedCount > 0 && (finalFirst != firstPos || finalLast != lastPos))
            throw new InvalidDataException(
                $"문단 {list}:{paragraph}의 머리 빈칸을 바꾼 뒤 글자 위치 수가 달라졌습니다({firstPos}~{lastPos} → {finalFirst}~{finalLast}). 한글에서 Ctrl+Z로 확인하세요.");
        return fixedCount;
    }

    /// <summary>지정 문단의 머리말/꼬리말 안 글을 찾아 바꾼다.</summary>
    /// <param name="paragraph">머리말/꼬리말이 든 문단 번호</param>
    /// <param name="footer">true면 꼬리말, false면 머리말</param>
    /// <param name="pageType">"Both"=양쪽, "Even"/"Odd"=짝수/홀수쪽 따로</param>
    /// <param name="replace">글을 고치는 치환 목록 — {find,text} 쌍</param>
    public SetHeaderResult SetHeader(HwpDocumentInfo doc, int paragraph, bool footer, string pageType,
        IReadOnlyList<(string find, string text)> replace)
    {
        if (replace.Count == 0)
            throw new ArgumentException("replace([{find, text}])를 주세요 — 머리말 글의 어느 부분을 무엇으로 바꿀지.");
        var kind = footer ? "꼬리말" : "머리말";
        return TraceCom($"SetHeader(doc={doc.DocumentId}, 0:{paragraph}, {(footer ? "foot" : "head")})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId,
                () => InsertHeaderCopies((object)hwp.hwp.hwp, paragraph, footer, kind, pageType, replace));
        });
    }
}
