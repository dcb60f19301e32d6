/*
 * Selects one layout line in an open HWP document, given its list, paragraph, offsets and page,
 * and reads back the current selection range. SelectLayoutTextLine first places the caret and
 * checks the page, then checks that HWP's own line boundaries match the target. For a non-empty
 * line it then selects the text and checks it against the expected line text, with a fallback
 * check over an HWPML block export. ReadLayoutSelection finds the window for a document, checks
 * that it is still active and returns the selection offsets, or null.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// HWP COM automation service.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static void SelectLayoutTextLine(dynamic native, LayoutNavigationTarget target)
    {
        // Strips whitespace and U+FEFF so that spacing and line breaks don't count as a change.
        static string Compact(string text) => new(text.Where(n => !char.IsWhiteSpace(n) && n != '\uFEFF').ToArray());
        dynamic hwp = native;
        // EndPosition must be set, because Nullable.Value throws when it is null.
        int endPosition = target.EndPosition!.Value;
        string? expectedLineText = target.LineText;
        // For a non-empty line the caret goes one offset past the start (Position 5 and
        // EndPosition 12 give 6); an empty line keeps 5.
        int selectEndPosition = target.Position + (endPosition > target.Position ? 1 : 0);
        if (!(bool)hwp.SetPos(target.List, target.Paragraph, selectEndPosition)) throw new InvalidOperationException("줄 위치를 찾지 못했습니다.");
        // CurrentPage plus 1 is compared with target.Page.
        int actualPage = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
        if (actualPage != target.Page)
            throw new LayoutPlaceMismatchException($"한글에서는 {actualPage}쪽입니다(쪽윤곽 {target.Page}쪽).");

        // The final table line can report the logical end of the cell instead of the final character
        // offset used by SelectText. Establish ownership with MoveLine* first, then keep SelectText
        // within the owning paragraph.
        hwp.HAction.Run("MoveLineBegin");
        hwp.GetPos(out int actualList, out int actualParagraph, out int actualPosition);
        hwp.HAction.Run("MoveLineEnd");
        hwp.GetPos(out int actualEndList, out int actualEndParagraph, out int actualEndPosition);
        // All six values must match; the exception data records the expected and actual boundaries
        // for diagnosis.
        if (actualList != target.List || actualParagraph != target.Paragraph || actualPosition != target.Position || actualEndList != target.List || actualEndParagraph != target.Paragraph || actualEndPosition != endPosition)
            throw new LayoutPlaceMismatchException("한글의 줄 나눔이 쪽윤곽과 다릅니다.")
            {
                Data = { ["LineBoundary"] = $"expected {target.List}:{target.Paragraph}:{target.Position}-{endPosition}; actual {actualList}:{actualParagraph}:{actualPosition}-{actualEndList}:{actualEndParagraph}:{actualEndPosition}" }
            };
        if (endPosition > target.Position)
        {
            if (!(bool)hwp.SelectText(target.Paragraph, target.Position, target.Paragraph, endPosition)) throw new InvalidOperationException("줄 선택에 실패했습니다.");
            string selected = ReadSelectedLayoutText(hwp);
            // The selection is accepted if it matches the line text alone or with HeadingText in
            // front of it.
            if (Compact(selected) != Compact(expectedLineText!) && (string.IsNullOrEmpty(target.HeadingText) || Compact(selected) != Compact(target.HeadingText + expectedLineText)))
            {
                // Fallback: the CHAR values under BODY in the exported block are joined and
                // compared against the line text alone.
                string xml = (string)hwp.GetTextFile("HWPML2X", "saveblock") ?? "";
                var body = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "BODY");
                string? bodyText = body == null ? null : string.Concat(body.Descendants().Where(e => e.Name.LocalName == "CHAR").Select(e => e.Value));
                if (bodyText == null || Compact(bodyText) != Compact(expectedLineText!))
                    throw new InvalidOperationException("줄 내용이 바뀌었습니다. 다시 읽어 주세요.") { Data = { ["ActualLineText"] = selected } };
            }
            // Selects the line again, so the method ends with the line selected on either
            // comparison path.
            hwp.SelectText(target.Paragraph, target.Position, target.Paragraph, endPosition);
        }
    }

    /// <summary>Returns the exact selection if HWP still has an active text selection.</summary>
    public LayoutSelectedRange? ReadLayoutSelection(HwpDocumentInfo doc)
    {
        // Throws if no open window matches doc.Key.
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("한글 문서가 닫혔습니다.");
        EnsureStillActive(hwp, doc.DocumentId);
        dynamic native = hwp.hwp.hwp;
        // GetSelectedPos returns false when nothing is selected, which yields null.
        return (bool)native.GetSelectedPos(out int startList, out int startParagraph, out int startPosition, out int endList, out int endParagraph, out int endPosition)
            ? new(startList, startParagraph, startPosition, endList, endParagraph, endPosition)
            : null;
    }
}
