/*
 * Detects an empty paragraph that still carries heading numbering or a bullet by reading its text
 * and paragraph shape through the HWP automation object, and can read the character shape at one
 * position by briefly selecting that character.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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
            // Selecting exactly one character makes the CharShape defaults describe that
            // character; a failed selection returns null.
            if (!(bool)hwp.SelectText(paragraph, start, paragraph, start + 1)) return null;
            dynamic action = hwp.CreateAction("CharShape");
            dynamic set = action.CreateSet();
            action.GetDefault(set);
            return (action, set);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { return null; }
        finally
        {
            // Runs on every exit path so the temporary selection never lingers; its own failure is
            // ignored.
            try { hwp.HAction.Run("Cancel"); }
            catch { }
        }
    }


    internal static EmptyNumberedParagraph? EmptyNumbered(object hwp, int list, int paragraph)
    {
        dynamic h = hwp;
        try
        {
            // Whitespace-only text counts as empty; any visible text ends the check.
            if (ParagraphText(hwp, list, paragraph, out _, out _).Trim().Length > 0) return null;
            h.SetPos(list, paragraph, 0);
            // HeadingType values 1 to 3 map to numbering or bullet labels; any other value means
            // no numbering, giving null.
            string? kind = (object)Convert.ToInt32(h.ParaShape.Item("HeadingType")) switch
            {
                1 => "개요 번호",
                2 => "문단 번호",
                3 => "글머리표",
                _ => null
            };
            // The message embeds the position, so for list 0 and paragraph 5 it suggests
            // delete_paragraph with list 0 and paragraph 5.
            return kind == null ? null : new EmptyNumberedParagraph("BL020", list, paragraph, kind,
                $"글이 없으면 지우세요(delete_paragraph {{list:{list}, paragraph:{paragraph}, expectedText:\"\"}}) — 빈 줄이 필요한 자리면 set_paragraph_style로 본문 스타일(바탕글 등)로 바꿔 번호를 끄세요.");
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or RuntimeBinderException) { return null; }
    }
}
