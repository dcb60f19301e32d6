/*
 * Collects up to max text-match ranges from an HWP document through its COM automation object,
 * returning each match as a list, paragraph, start and end position. When a ScanPlan is given, a
 * TextScanner does the searching. Otherwise the RepeatFind action is run from the start of the
 * document. Both paths clear any leftover selection and put the caret back where it was on entry,
 * ignoring errors during that cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNix.ViewModels;

namespace ValsaNix.Services
{
    public partial class HwpComService : IHwpComService, IHwpDocumentWindows
    {

        internal static List<(int list, int para, int startPos, int endPos)> FindPositions(dynamic hwp, string find, int max, HwpComService.ScanPlan scanPlan = null)
        {
            dynamic hwp2 = hwp;
            int list;
            int para;
            int startPos;
            // The caret is saved here so that both finally blocks can restore it, because
            // searching moves it.
            hwp2.GetPos(out list, out para, out startPos);
            List<(int, int, int, int)> results = new List<(int, int, int, int)>();
            if (scanPlan != null)
            {
                try
                {
                    HwpComService.TextScanner textScanner = new HwpComService.TextScanner((object)hwp, scanPlan, find);
                    // The count is checked before SelectNext, so a full list starts no further
                    // search. A max of zero or less returns an empty list.
                    while (results.Count < max && textScanner.SelectNext(out int foundList, out int foundPara, out int foundStart, out int foundEnd))
                    {
                        results.Add((foundList, foundPara, foundStart, foundEnd));
                        // This clears the selection the scanner just made before the next match is
                        // looked for.
                        hwp2.HAction.Run("Cancel");
                    }
                }
                finally
                {
                    try
                    {
                        hwp2.HAction.Run("Cancel");
                    }
                    catch
                    {
                    }
                    try
                    {
                        hwp2.SetPos(list, para, startPos);
                    }
                    catch
                    {
                    }
                }
                return results;
            }
            try
            {
                // Message boxes raised while searching are answered automatically, but only for
                // the duration of this using block.
                using (OriginalFormComRunner.AnswerMessageBoxes((object)hwp, 139297))
                {
                    dynamic createAction = (object)hwp.CreateAction("RepeatFind");
                    dynamic createSet = createAction.CreateSet();
                    createAction.GetDefault(createSet);
                    createSet.SetItem("FindString", (object)find);
                    createSet.SetItem("MatchCase", (object)0);
                    createSet.SetItem("WholeWordOnly", (object)0);
                    createSet.SetItem("AllWordForms", (object)0);
                    createSet.SetItem("SeveralWords", (object)0);
                    createSet.SetItem("UseWildCards", (object)0);
                    createSet.SetItem("FindRegExp", (object)0);
                    createSet.SetItem("FindJaso", (object)0);
                    createSet.SetItem("IgnoreMessage", (object)1);
                    createSet.SetItem("Direction", (object)0);
                    createSet.SetItem("FindType", (object)1);
                    // The search starts from the document origin, not from the caller's caret
                    // position.
                    hwp2.SetPos(0, 0, 0);
                    while (results.Count < max && (bool)createAction.Execute(createSet))
                    {
                        int foundList;
                        int foundPara;
                        int foundStart;
                        int endList;
                        int endPara;
                        int endPos;
                        // Only matches inside a single paragraph are accepted. A failed
                        // GetSelectedPos, or a selection that spans lists or paragraphs, ends the
                        // search.
                        if ((bool)hwp2.GetSelectedPos(out foundList, out foundPara, out foundStart, out endList, out endPara, out endPos) && endList == foundList && endPara == foundPara)
                        {
                            // An empty or reversed range would make no progress, so the loop stops
                            // here.
                            if (endPos <= foundStart)
                                break;
                            // A start that was already recorded means the search has come back to
                            // a match it already took, so the loop stops instead of cycling.
                            if (results.Any(r => r.Item1 == foundList && r.Item2 == foundPara && r.Item3 == foundStart))
                                break;
                            results.Add((foundList, foundPara, foundStart, endPos));
                            hwp2.HAction.Run("Cancel");
                            // The next search continues after this match. For example, a match at
                            // (0,3,10)-(0,3,15) resumes at (0,3,15).
                            hwp2.SetPos(foundList, foundPara, endPos);
                        }
                        else
                            break;
                    }
                    return results;
                }
            }
            finally
            {
                try
                {
                    hwp2.HAction.Run("Cancel");
                }
                catch
                {
                }
                try
                {
                    hwp2.SetPos(list, para, startPos);
                }
                catch
                {
                }
            }
        }

    }
}
