/*
 * Decides whether a position sits inside a control whose ID is "secd" by climbing parent controls
 * from its list, moving the document cursor as it goes, and caching the answer for every visited
 * list.
 */
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    private static bool OnMasterPage(dynamic hwp, (int list, int para, int pos) anchor, Dictionary<int, bool> known)
    {
        List<int> memo = [];
        bool ret = false;

        // The walk stops at list 0 or after 16 hops, and a cached list ends it early with that
        // list's answer.
        for (int guard = 0; guard < 16 && anchor.list != 0; guard++)
        {
            if (known.TryGetValue(anchor.list, out ret)) break;
            memo.Add(anchor.list);
            if (!(bool)hwp.SetPos(anchor.list, 0, 0)) break;
            dynamic ctrl = hwp.ParentCtrl;
            if (ctrl is null) break;
            if ((string)ctrl.CtrlID == "secd") { ret = true; break; }
            try { anchor = Anchor(ctrl.GetAnchorPos(0)); }
            catch (COMException) { break; }
        }

        // Every list visited on this walk gets the same result, including false on failure.
        foreach (int list in memo)
            known[list] = ret;
        return ret;
    }
}
