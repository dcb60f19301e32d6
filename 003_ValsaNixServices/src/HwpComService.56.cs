using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ValsaNix.Helpers;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static (dynamic Action, dynamic Set)? FirstLetterLook(dynamic hwp, int list, int paragraph, int start)
    {
        try
        {
            hwp.SetPos(list, paragraph, start);
            if (!(bool)hwp.SelectText(paragraph, start, paragraph, start + 1)) return null;
            dynamic action = hwp.CreateAction("CharShape");
            dynamic set = action.CreateSet();
            action.GetDefault(set);
            return (action, set);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { return null; }
        finally
        {
            // Cancel always runs, even after success, so the one-letter selection never stays
            // active in the editor.
            try { hwp.HAction.Run("Cancel"); }
            catch { }
        }
    }

    public DeleteParagraphResult DeleteParagraph(HwpDocumentInfo doc, int list, int paragraph,
        string expectedText, bool pictures = false, bool objects = false) =>
        TraceCom($"DeleteParagraph(doc={doc.DocumentId}, {list}:{paragraph})",
            () => ExecuteOnHwpAsync(hwp =>
            {
                // A paragraph that is blank but carries outline, paragraph numbering or a bullet
                // is refused here, so the caller gets the advice text instead of a deletion.
                var empty = EmptyNumbered(hwp, list, paragraph);
                if (empty != null) throw new ToolInputException(empty.Reason);

                // The first-letter shape is captured only when a tool request is running, and
                // before any move, so it reflects the paragraph as it was.
                LetterShape? letter = HttpToolRunner.Current == null ? null : LetterShape.Capture(hwp, list, paragraph);
                HwpComLayer.MoveTo(hwp, list, paragraph, 0);
                const uint moveLineEnd = 1u << 27;                // mvLineEnd
                const uint moveParaNext = 1u << 8;                // mvParaNext
                const uint selectLineEnd = (1u << 27) | (1u << 16); // mvLineEnd + mvSelect
                const uint selectParaNext = (1u << 8) | (1u << 16); // mvParaNext + mvSelect
                bool noText() => ParagraphText(hwp, list, paragraph, out _, out _).Trim().Length == 0;
                if (!HwpComLayer.Move(hwp, selectLineEnd)) throw new InvalidOperationException("Cannot move to paragraph end.");
                // The compare is exact, with no trimming, so a caller must pass the paragraph text
                // as it reads now; on mismatch the selection is cancelled before throwing.
                if (ParagraphText(hwp, list, paragraph, out _, out _) != expectedText)
                {
                    HwpComLayer.Cancel(hwp);
                    throw new ToolFailureException($"DELETE_PARAGRAPH_EXPECTED_TEXT_MISMATCH: Text at {list}:{paragraph} does not match expectedText.");
                }
                // Selecting from this paragraph's start to the next one's start takes the
                // paragraph break too; when that fails, as it can for the last paragraph, the text
                // and the following break are deleted in two steps.
                bool whole = HwpComLayer.Invoke<bool>(hwp, "SelectText", paragraph, 0, paragraph + 1, 0);
                if (whole) HwpComLayer.Invoke(hwp, "DeleteBlock");
                else
                {
                    if (!HwpComLayer.Move(hwp, moveLineEnd)) throw new InvalidOperationException("Cannot move to paragraph start.");
                    if (!HwpComLayer.Move(hwp, selectLineEnd)) throw new InvalidOperationException("Cannot select paragraph text.");
                    HwpComLayer.DeleteSelection(hwp);
                    if (!HwpComLayer.Move(hwp, moveParaNext)) throw new InvalidOperationException("Cannot move to next paragraph.");
                    if (!HwpComLayer.Move(hwp, selectParaNext)) throw new InvalidOperationException("Cannot select next paragraph.");
                    HwpComLayer.DeleteSelection(hwp);
                }
                foreach (var (item, kind) in new (bool, string)[] { (pictures, "Picture"), (objects, "OLE") })
                {
                    if (item is not true) continue;
                    HwpComLayer.Invoke(hwp, "SelectCtrlFront");
                    // Each pass reselects the control in front of the caret and stops once the
                    // code reads zero; controls of another kind are selected rather than deleted.
                    while ((uint)HwpComLayer.Invoke<int>(hwp, "GetCtrlCode") != 0u)
                    {
                        if (HwpComLayer.Invoke<string>(hwp, "GetCtrlID") == kind) HwpComLayer.Invoke(hwp, "DeleteCtrl");
                        else HwpComLayer.Invoke(hwp, "Select");
                        HwpComLayer.Invoke(hwp, "SelectCtrlFront");
                    }
                }
                // When the spot is left empty under an outline heading, renumbering is requested;
                // COM and argument failures there are ignored so the deletion still counts.
                if (noText() && HwpNumbering.Heading(hwp, list, paragraph) == EHeadingType.EHT_Outline && HwpNumbering.TryFindOutline(hwp, list, paragraph, out var outline))
                {
                    try { HwpNumbering.RegisterRenumber(hwp, outline.List, outline.Paragraph); }
                    catch (COMException) { }
                    catch (ArgumentException) { }
                }
                if (noText() && letter != null) LetterShape.Apply(hwp, list, paragraph, letter);
                return new DeleteParagraphResult(list, paragraph, ".hwp");
            }, doc.BackPath).GetAwaiter().GetResult());

    /// <summary>
    /// Returns null for any paragraph with visible text, for HeadingType outside 1 to 3, and when
    /// COM or binding fails.
    /// </summary>
    internal static EmptyNumberedParagraph? EmptyNumbered(object hwp, int list, int paragraph)
    {
        dynamic h = hwp;
        try
        {
            if (ParagraphText(hwp, list, paragraph, out _, out _).Trim().Length > 0) return null;
            h.SetPos(list, paragraph, 0);
            string? kind = (object)Convert.ToInt32(h.ParaShape.Item("HeadingType")) switch
            {
                1 => "개요 번호",
                2 => "문단 번호",
                3 => "글머리표",
                _ => null
            };
            return kind == null ? null : new EmptyNumberedParagraph("BL020", list, paragraph, kind,
                $"글이 없으면 지우세요(delete_paragraph {{list:{list}, paragraph:{paragraph}, expectedText:\"\"}}) — 빈 줄이 필요한 자리면 set_paragraph_style로 본문 스타일(바탕글 등)로 바꿔 번호를 끄세요.");
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or RuntimeBinderException) { return null; }
    }
}
