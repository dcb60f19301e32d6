/*
 * Replaces the character shape of text whose text color equals findBgr in an open document, by
 * running the AllReplace action with a CharShape find set and a replace set filled from the
 * request. The work runs inside TraceCom and OnActiveDocument. The caret position is saved first
 * and restored in a finally block. Cell bindings for the document are invalidated once the action
 * returns.
 */
using Melnotor.Automation.JalveRa;
using System;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public bool ReplaceColorShape(HwpDocumentInfo doc, int findBgr, CharShapeRequest shape)
    {
        return TraceCom($"ReplaceColorShape(doc={doc.DocumentId}, {findBgr:X6})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var replaced = OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic d = hwp.hwp.hwp;
                int             origList = 0, origPara = 0, origPos = 0;
                // Saved before any action runs, so the finally block can return the caret even if
                // Execute throws.
                d.GetPos(out origList, out origPara, out origPos);
                try
                {
                    d.HAction.Run("Cancel");

                    // The guard is disposed when the try block ends, so it covers Execute but not
                    // the Cancel in the finally block.
                    using var _dlgGuard = OriginalFormComRunner.AnswerMessageBoxes(d, 139297);

                    dynamic ra = d.CreateAction("AllReplace");
                    dynamic set = ra.CreateSet();
                    ra.GetDefault(set);
                    set.SetItem("FindString", "");
                    set.SetItem("ReplaceString", "");
                    set.SetItem("IgnoreFindString", 1);
                    set.SetItem("IgnoreReplaceString", 1);
                    set.SetItem("ReplaceMode", 1);
                    set.SetItem("MatchCase", 0);
                    set.SetItem("WholeWordOnly", 0);
                    set.SetItem("AllWordForms", 0);
                    set.SetItem("SeveralWords", 0);
                    set.SetItem("UseWildCards", 0);
                    set.SetItem("FindRegExp", 0);
                    set.SetItem("FindJaso", 0);
                    set.SetItem("IgnoreMessage", 1);
                    set.SetItem("Direction", 2);
                    set.SetItem("FindType", 1);

                    dynamic fs = set.CreateItemSet("FindCharShape", "CharShape");
                    fs.SetItem("TextColor", findBgr);
                    dynamic rs = set.CreateItemSet("ReplaceCharShape", "CharShape");
                    shape.ApplyTo(rs);

                    // Moves to the document start so the replace does not depend on where the
                    // caret was left.
                    d.SetPos(0, 0, 0);
                    return (bool)ra.Execute(set);
                }
                finally
                {
                    try { d.HAction.Run("Cancel"); } catch { }
                    LeaveCaret(d, null, (origList, origPara, origPos));
                }
            });
            // Runs whether or not anything was replaced, since the result is not checked first.
            InvalidateCellBindings(doc.Key);
            return replaced;
        });
    }
}
