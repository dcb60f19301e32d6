/*
 * Reads the editor's current selection through a late-bound automation object, and checks whether
 * a stored cell binding still belongs to the table at the caret. CaptureSelection gathers caret
 * position, selection mode, selected control and its anchor, plus either a cell-block range or a
 * start/end pair, into one UserSelection. TrustedBinding looks up the document's binding by key
 * and compares table anchors. COM, binder and cast failures are swallowed, leaving null or zero
 * values.
 */
using System;
using System.Runtime.InteropServices;

using ValsaNix.Models;
using System.Collections.Generic;

#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8629 // Nullable value type may be null.
namespace ValsaNix.Services;

/// <summary>
/// HWP 문서 COM 자동화 서비스
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{

    // 캐럿이 놓인 표 셀이나 주어진 표 앵커가 저장된 바인딩의 앵커와 일치할 때만 그 바인딩을 돌려준다.
    private CellBinding? TrustedBinding(HwpDocumentInfo doc, dynamic h, int? caretList, (int Sec, int Para, int CharPos)? tableAnchor)
    {
        // With no binding stored for this document key, there is nothing to match.
        if (!_cellBindings.TryGetValue(doc.Key, out var b))
            return null;
        try
        {
            if (caretList is { } cl)
            {
                dynamic cell = h.ParentCtrl;
                // A caret outside a table cell cannot confirm any binding.
                if (cell == null || (string)cell.CtrlID != "tbl") return null;
                var a = OriginalFormComRunner.Anchor((object)cell.GetAnchorPos(0));
                // Only the first stored position whose list equals the caret's list decides the
                // result; later positions with the same list are never checked.
                foreach (var (pos, meta) in b.Positions)
                {
                    if (meta.List != cl) continue;
                    return b.Anchors.TryGetValue(pos.Table, out var anc) && anc == a
                        ? b : null;
                }
                return null;
            }
            // Reached only when caretList is null; the anchor may match any stored table.
            if (tableAnchor is { } ta)
                return b.Anchors.ContainsValue(ta) ? b : null;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or InvalidCastException)
        {
        }
        // Also reached when both caretList and tableAnchor are null, or after a swallowed failure.
        return null;
    }
    // 사용자 선택 캡처 — 캐럿 위치, 선택 모드, 선택된 컨트롤과 그 앵커,
    // 셀 블록 범위, 일반 선택의 시작/끝 위치를 읽는다.
    private static UserSelection CaptureSelection(dynamic h)
    {
        // The first value is compared with 0 below, which separates the body text from lists
        // inside cells.
        h.GetPos(out int s, out int p, out int c);
        int selMode = 0;
        // If the read fails, selMode stays 0 and the code treats it as no selection.
        try { selMode = Convert.ToInt32(h.SelectionMode); } catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
        }

        dynamic? cur = null;
        try { cur = h.CurSelectedCtrl; } catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }

        (int Sec, int Para, int CharPos)? tableAnchor = null;
        if (cur != null)
        {
            try
            {
                var a = OriginalFormComRunner.Anchor((object)cur.GetAnchorPos(0));
                tableAnchor = a;
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                or InvalidCastException)
            {
            }
        }

        // 셀 안(본문 이외 리스트)에서 셀 블록 선택 모드일 때만 셀 블록 범위를 읽는다.
        List<(int Row, int Col)>? cellRange = cur == null && s != 0 && IsCellBlockMode(selMode)
            ? CellBlockAddresses(h)
            : null;
        SelectionPoint? selCell = null, selEnd = null;
        // For example, with no selected control, a non-zero mode and s == 0, cellRange is null, so
        // the code reads the start and end pair here.
        if (cur == null && selMode != 0 && cellRange == null)
        {
            // 일반 선택이면 선택 시작과 끝 위치(list, para, pos)를 읽는다.
            try
            {
                // If this returns false, selCell and selEnd both stay null.
                if ((bool)h.GetSelectedPos(out int sList, out int sPara, out int sPos,
                        out int eList, out int ePara, out int ePos))
                {
                    selCell = new SelectionPoint(sList, sPara, sPos);
                    selEnd = new SelectionPoint(eList, ePara, ePos);
                }
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
        }

        return new UserSelection(new SelectionPoint(s, p, c), selMode, selCell, selEnd, cur, tableAnchor, cellRange);
    }
}
