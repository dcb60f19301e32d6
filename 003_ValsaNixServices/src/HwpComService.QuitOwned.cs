/*
 * Closes word-processor instances this service owns that hold no document, discarding their edits,
 * and inserts or removes page breaks in a document's window. QuitEmptyOwned matches each running
 * app's process id against OwnedHancoms and hands matches to QuitOwned. QuitOwned prefers the COM
 * object kept in _ownedApps and otherwise falls back to the running app it was given.
 */
using System;
using System.Runtime.InteropServices;

using Melnotor.Automation.JalveRa;

using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    ///     문서를 들고 있지 않은 JalveRa-소유 한글을 모두 정리하고, 정리한 개수를 돌려준다.
    ///     JalveRa-소유 한글이 하나도 없으면 아무것도 건드리지 않는다.
    /// </summary>
    public int QuitEmptyOwned()
    {
        return TraceCom("QuitEmptyOwned", () => {
            var quit = 0;
            var owned = OwnedHancoms.List();
            if (owned.Count == 0)
                return 0;
            foreach (var running in RunningApps())
            {
                var ownedPid = AppProcessId(running);
                // For example, with owned pids {10, 20} and running pids 10 (empty), 20 (holding a
                // document) and 30, only pid 10 is quit and the method returns 1.
                if (!owned.Contains(ownedPid) || HoldsDocument(running))
                    continue;
                QuitOwned(ownedPid, running);
                quit++;
            }
            return quit;
        });
    }

    private void QuitOwned(int pid, JalveRa? found = null)
    {
        if (_ownedApps.TryRemove(pid, out var app))
        {
            dynamic hwp = app;
            // 문서 변경분은 버리고(Clear(1)) 종료한다.
            try { hwp.Clear(1); hwp.Quit(); }
            catch (Exception ex) { ComLog.Warn($"MelnotorHWP용 한글({pid})을 종료하지 못했습니다: {ex.Message}"); }
            // Fully releases the runtime wrapper, which has already been taken out of _ownedApps.
            try { Marshal.FinalReleaseComObject(app); } catch { }
        }
        else if (found is not null && OwnedHancoms.Contains(pid))
        {
            dynamic found_hwp = found.hwp.hwp;
            try { found_hwp.Clear(1); found_hwp.Quit(); }
            catch (Exception ex) { ComLog.Warn($"MelnotorHWP용 한글({pid})을 종료하지 못했습니다: {ex.Message}"); }
        }
        // Unregisters the pid in every branch, even when quitting threw.
        OwnedHancoms.Remove(pid);
    }

    public PageBreakResult InsertPageBreak(HwpDocumentInfo doc, int paragraph, bool after, bool remove, string? expectedText, bool force)
    {
        // Rejects a negative index before any COM call is made.
        if (paragraph < 0)
            throw new ArgumentException("paragraph는 0 이상입니다.");
        return TraceCom($"InsertPageBreak(doc={doc.DocumentId}, 0:{paragraph}, {(after ? "after" : "before")}{(remove ? ", remove" : "")})", () => {
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var result = OnActiveDocument(hwp, doc.DocumentId,
                () => PageBreakAt((object)hwp.hwp.hwp, paragraph, after, remove, expectedText, force));
            // 문단 수나 쪽이 바뀌었으면 기억해 둔 칸 자리를 버린다.
            if (result.Status is "inserted" or "removed") InvalidateCellBindings(doc.Key);
            return result;
        });
    }

    /// <summary>본문(Body) 문단 수. 문서 끝(본문 목록이 아니면 본문 목록 끝)의 문단 색인 + 1.</summary>
    internal static int BodyParagraphCount(dynamic hwp)
    {
        hwp.SetPos(0, 0, 0);
        hwp.HAction.Run("MoveDocEnd");
        hwp.GetPos(out int list, out int para, out int pos);
        // The document end fell outside the body list, so the body list's end is read instead; a
        // last index of 4 yields 5.
        if (list != 0)
        {
            hwp.SetPos(0, 0, 0);
            hwp.HAction.Run("MoveListEnd");
            hwp.GetPos(out list, out para, out pos);
        }
        return para + 1;
    }
}
