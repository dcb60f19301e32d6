/*
 * Finds the caption text list of a drawing object or table whose text contains a given string, and
 * returns that list's number. It runs HWP's RepeatFind action case-insensitively from the top of
 * the document. For each match that opens a non-main list, it checks whether the list belongs to
 * the parent control. If no match qualifies, it throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services
{
    /// <summary>한글(HWP) COM 자동화 서비스</summary>
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {
        private static int FindCaptionList(object hwp, string text)
        {
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            int result = 0;
            int num4 = 0;
            int num5 = 0;
            dynamic doc = hwp;
            // Start the search at list 0, paragraph 0, position 0.
            doc.SetPos(0, 0, 0);
            // HWP message boxes raised during the search are answered automatically while this
            // scope is open.
            using (OriginalFormComRunner.AnswerMessageBoxes(hwp, 139297))
            {
                dynamic val = doc.CreateAction("RepeatFind");
                dynamic val2 = val.CreateSet();
                val.GetDefault(val2);
                val2.SetItem("FindString", text);
                val2.SetItem("MatchCase", 0);
                val2.SetItem("IgnoreMessage", 1);
                val2.SetItem("Direction", 0);
                val2.SetItem("FindType", 1);
                HashSet<ValueTuple<int, int, int>> hashSet = new HashSet<ValueTuple<int, int, int>>();
                // The search examines at most 50 matches, and it stops early when a match's start
                // position repeats.
                for (int i = 0; i < 50; i++)
                {
                    if (!(bool)val.Execute(val2))
                    {
                        break;
                    }
                    // num, num2 and num3 receive the start list, paragraph and position, and num4
                    // receives the end position.
                    doc.GetSelectedPos(out num, out num2, out num3, out num5, out result, out num4);
                    doc.HAction.Run("Cancel");
                    if (!hashSet.Add((num, num2, num3)))
                    {
                        break;
                    }
                    // A caption candidate lies outside list 0 and starts in paragraph 0 of its
                    // list.
                    if (num != 0 && num2 == 0)
                    {
                        doc.SetPos(num, 0, 0);
                        dynamic obj = doc.ParentCtrl;
                        if (obj != null && ((string)obj.CtrlID is "gso" or "tbl"))
                        {
                            try
                            {
                                // The list counts only when CaptionListOf reports the same list
                                // for that control; an InvalidOperationException just skips this
                                // match.
                                if (CaptionListOf(hwp, obj, null) == num)
                                {
                                    return num;
                                }
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }
                    // Moving the caret to the match's end makes the next Execute continue past it.
                    doc.SetPos(num, num2, num4);
                }
            }
            throw new InvalidOperationException($"캡션 글 「{text}」을(를) 한글에서 찾지 못했습니다.");
        }
    }
}
