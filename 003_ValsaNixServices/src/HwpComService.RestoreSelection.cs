/*
 * Puts the editor's caret or selection back through a late-bound COM object and reports whether
 * the result matches the request. A control selection comes first, then a bare caret when either
 * endpoint is missing, then a text or cell-block range. Each path re-reads the position and
 * compares it; COM, binding or cast failures reset the caret and return false.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 캐럿을 (list,para,pos)으로 되돌리고, 필요하면 컨트롤 선택까지 복원.
    /// </summary>
    private static bool RestoreSelection(dynamic h, SelectionPoint caret, SelectionPoint? start, SelectionPoint? end,
        object? ctrl, (int Para, int Pos, int CtrlIdx)? ctrlAnchor, int mode)
    {
        try
        {
            // The caret moves to the control's anchor and FindCtrl selects it; success needs the
            // selected control's anchor to equal ctrlAnchor, so a null ctrlAnchor always gives
            // false.
            if (ctrl != null)
            {
                // 런타임 바인딩: HwpCtrl의 약인자를 이 어셈블리에서 참조하지 않기 위해(MSB3270)
                h.SetPosBySet(((dynamic)ctrl).GetAnchorPos(0));
                h.FindCtrl();
                object? cur = h.CurSelectedCtrl;
                if (cur != null && ctrlAnchor.HasValue)
                {
                    var exp = ctrlAnchor.Value;
                    var a = OriginalFormComRunner.Anchor((object)((dynamic)cur).GetAnchorPos(0));
                    return a.Item1 == exp.Para && a.Item2 == exp.Pos && a.Item3 == exp.CtrlIdx;
                }
                return false;
            }
            // Without both endpoints there is no range to rebuild, so only the caret is placed and
            // checked.
            if (start == null || end == null)
            {
                h.SetPos(caret.List, caret.Paragraph, caret.Pos);
                h.GetPos(out int l0, out int p0, out int po0);
                return l0 == caret.List && p0 == caret.Paragraph && po0 == caret.Pos;
            }
            if (start.List == end.List && !IsCellBlockMode(mode))
            {
                h.SetPos(start.List, start.Paragraph, start.Pos);
                h.SelectText(start.Paragraph, start.Pos, end.Paragraph, end.Pos);
            }
            else
            {
                h.SetPos(start.List, start.Paragraph, start.Pos);
                // A non-zero start list in cell-block mode, or a range crossing lists from a
                // non-zero start, runs the table cell-block actions; otherwise Select is run.
                if ((start.List != 0 && IsCellBlockMode(mode))
                    || (start.List != end.List && start.List != 0))
                {
                    h.HAction.Run("TableCellBlock");
                    h.HAction.Run("TableCellBlockExtend");
                }
                else
                    h.HAction.Run("Select");

                // The end is set only after the selection action. The check below needs the
                // reported selection to span exactly from start to end.
                h.SetPos(end.List, end.Paragraph, end.Pos);
            }

            h.GetSelectedPos(out int sl, out int sp, out int so, out int el, out int ep, out int eo);
            return sl == start.List && sp == start.Paragraph && so == start.Pos
                && el == end.List && ep == end.Paragraph && eo == end.Pos;
        }
        catch (Exception exBinder) when (exBinder is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            // A failed caret reset is swallowed so the method still returns false.
            try { h.SetPos(caret.List, caret.Paragraph, caret.Pos); } catch { /* caret restore is best effort */ }
            return false;
        }
    }
}
