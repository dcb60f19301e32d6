/*
 * Reads layout information from documents open in a Hancom Hangul instance over COM.
 * AuditLayoutInCopy first has the user's instance save a HWPX copy into a fresh temporary folder.
 * It may hold an input lock on that instance's process while a hidden instance reads the copy, and
 * may mirror the reported caret into the user's window. Afterwards it restores the caret and
 * deletes the folder. AuditLayout and InspectRenderedLayout work on the open document directly,
 * and InspectRenderedLayout puts back whichever document was active before. The remaining methods
 * move the caret or append paragraph nodes to a section tree.
 */
using System;
using System.IO;
using System.Threading;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>주어진 한글 인스턴스(hwp) 자신의 OS 프로세스 id. 이걸로 "그 인스턴스의 입력 장치"를 안다.</summary>
    internal static int AppProcessId(JalveRa hwp)
    {
        // A COM failure and a zero return from GetWindowThreadProcessId both give 0, so callers
        // get 0 when the process is unknown.
        try
        {
            // The handle of the instance's first window identifies it; the cast through long turns
            // the COM value into a pointer.
            IntPtr hwnd = (IntPtr)(long)hwp.hwp.hwp.XHwpWindows.Item(0).WindowHandle;
            return GetWindowThreadProcessId(hwnd, out uint pid) == 0 ? 0 : (int)pid;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>원본 문서를 임시 HWPX 사본으로 저장한 뒤, 숨은 한글에서 그 사본의 레이아웃을 읽는다.</summary>
    public LayoutAuditReport AuditLayoutInCopy(HwpDocumentInfo doc, bool verify,
        CancellationToken cancel, Action<LayoutReadProgress>? progress = null,
        LayoutAuditReport? previous = null, int? onlyPage = null)
        => TraceCom($"AuditLayoutInCopy(doc={doc.DocumentId})", () =>
        {
            JalveRa owner = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            // Each call gets its own GUID-named subfolder, so concurrent audits never share
            // copy.hwpx, and the finally block can delete the whole folder.
            string folder = Path.Combine(PreciseDirectory, "copy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, "copy.hwpx");
            // Counts the COM calls made during this audit; they are merged with the hidden
            // reader's counts in the returned report.
            using var com = ComTally.Begin();
            using IDisposable? input = HiddenLayoutRead.LockUserHancom
                ? HancomInputLock.Hold(AppProcessId(owner), "layout-copy", HiddenLayoutRead.MaxLock)
                : null;
            // Runs across both phases, so total elapsed minus the snapshot time gives the
            // hidden-read time: 1500 ms total with a 400 ms snapshot reports 1100 ms.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            progress?.Invoke(new LayoutReadProgress("한글에서 사본 저장 중"));
            // The callback copies the exported snapshot into the temporary folder, overwriting any
            // existing file there.
            ReadHwpxSnapshotFile(owner, doc.DocumentId, "jalvera_layout_copy",
                path => { File.Copy(path, copy, true); return 0; }, "HWPX", "lock:false");
            long snapshotMilliseconds = stopwatch.ElapsedMilliseconds;
            progress?.Invoke(new LayoutReadProgress("숨은 한글 띄우는 중"));

            // 사용자 창의 커서가 숨은 한글이 읽는 자리를 따라가게 하고, 끝나면 원래 자리로 돌린다.
            dynamic? user = null;
            (int, int, int)? original = null;
            (int, int, int)? shown = null;
            // Mirroring needs both the setting and an actual input lock; without the lock, input
            // stays null and the user's caret is left alone.
            if (HiddenLayoutRead.MirrorCaret && input is not null)
            {
                try
                {
                    HwpDocument? document = FindDocument(owner, doc.DocumentId);
                    // Mirroring starts only when the document found by ID has the requested full
                    // path (case-insensitive, null treated as empty).
                    if (document is not null
                        && string.Equals(document.FullName ?? "", doc.FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        Activate(owner, doc.DocumentId);
                        user = owner.hwp.hwp;
                        int list = 0, para = 0, pos = 0;
                        // Saves the starting list, paragraph and position so the finally block can
                        // put the caret back.
                        user.GetPos(out list, out para, out pos);
                        original = (list, para, pos);
                    }
                }
                catch (Exception exception)
                {
                    // If any step here fails, mirroring stays off for the whole run.
                    ComLog.Warn($"커서 따라가기를 끕니다: {exception.Message}");
                    user = null;
                }
            }

            // Throttle timer that starts before the run, so the first caret move can happen only
            // 800 ms after the hidden read begins.
            var lastMove = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                LayoutAuditReport report = HiddenLayoutRead.Run(copy, folder, verify, cancel, now =>
                {
                    progress?.Invoke(now);
                    if (user is null || now.Caret is not { } target)
                    {
                        return;
                    }

                    // A target equal to the caret last set is skipped, as is any update within 800
                    // ms of the last move: an update 500 ms after a move is dropped, one at 900 ms
                    // moves the caret and restarts the timer.
                    if (shown == target || lastMove.ElapsedMilliseconds < 800)
                    {
                        return;
                    }

                    try
                    {
                        user.SetPos(target.Item1, target.Item2, target.Item3);
                        shown = target;
                        lastMove.Restart();
                    }
                    catch (Exception exception)
                    {
                        // One failed SetPos turns mirroring off for every later progress update.
                        ComLog.Warn($"커서 따라가기를 끕니다: {exception.Message}");
                        user = null;
                    }
                }, previous, onlyPage);

                // Adds this scope's COM counts to the reader's own, and splits the timing into
                // snapshot time and hidden-read time.
                return report with
                {
                    ComCalls = ComTally.Merge(report.ComCalls, com.Counts),
                    Document = doc.DisplayTitle,
                    SnapshotMs = snapshotMilliseconds,
                    Timings = $"사본 {snapshotMilliseconds} ms · 숨은 한글 {stopwatch.ElapsedMilliseconds - snapshotMilliseconds} ms ({report.Timings})",
                };
            }
            finally
            {
                // 커서를 원래 있던 자리로 돌린다.
                if (user is not null && original is { } caret)
                {
                    try
                    {
                        // Restore errors are swallowed so that folder cleanup still runs and the
                        // report or original exception passes through.
                        user.SetPos(caret.Item1, caret.Item2, caret.Item3);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    Directory.Delete(folder, true);
                }
                catch
                {
                    // 임시 폴더 정리는 결과와 무관하다.
                }
            }
        });

    /// <summary>
    /// The counts and slow-call list from this scope replace whatever the inner audit put in the
    /// report.
    /// </summary>
    public LayoutAuditReport AuditLayout(HwpDocumentInfo doc, bool verify = false, bool precise = false, LayoutCaseStore.Report report = null)
    {
        using var com = ComTally.Begin();
        return AuditLayoutCounted(doc, verify, precise, report) with
        {
            ComCalls = com.Counts,
            ComSlow = com.Slow,
        };
    }

    private LayoutAuditReport AuditLayoutCounted(HwpDocumentInfo doc, bool verify, bool precise, LayoutCaseStore.Report report)
        => TraceCom($"AuditLayout(doc={doc.DocumentId})", () => AuditOpenDocument(doc, precise, verify, report));

    public RenderedLayoutReport InspectRenderedLayout(
        HwpDocumentInfo doc,
        int maxLines = 200,
        bool includeText = true,
        int? fromList = null,
        int? fromParagraph = null,
        int? fromOffset = null)
        => TraceCom($"InspectRenderedLayout(doc={doc.DocumentId})", () =>
        {
            JalveRa owner = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            HwpDocument targetDocument = FindDocument(owner, doc.DocumentId)
                ?? throw new InvalidOperationException("문서 ID가 일치하지 않습니다.");
            // The lock is held until the method returns, including the restore in finally.
            using var input = HancomInputLock.Hold(AppProcessId(owner), "inspect_rendered_layout", null);
            // The active document is read before switching, because the inspection needs the
            // target document to be active.
            int activeDocumentId = owner.Documents.Active_XHwpDocument.DocumentID;
            try
            {
                targetDocument.SetActive_XHwpDocument();
                return NativeRenderedLayout.Inspect(owner.hwp, doc.DocumentId,
                    maxLines, includeText, fromList, fromParagraph, fromOffset);
            }
            finally
            {
                // The previous document is restored only if it differed; if it has since closed,
                // FindDocument returns null and nothing happens.
                if (activeDocumentId != doc.DocumentId)
                {
                    // 원래 활성이던 문서로 되돌린다.
                    FindDocument(owner, activeDocumentId)?.SetActive_XHwpDocument();
                }
            }
        });

    private static void FlushParagraph(
        HwpNode section,
        int index,
        string text,
        string style,
        string font,
        double pt,
        string align,
        int hwpList = 0,
        int hwpPara = -1)
    {
        // A 100-character paragraph shows its first 80 characters followed by an ellipsis;
        // FullText and OwnText keep the whole text.
        var previewText = text.Length > 80 ? text.Substring(0, 80) + "…" : text;
        // Body is true only for list 0; an empty style becomes "(단락)", and HwpPara defaults to -1.
        section.Children.Add(new HwpNode
        {
            Kind = HwpNodeKind.Paragraph,
            Index = index,
            Style = string.IsNullOrEmpty(style) ? "(단락)" : style,
            Preview = previewText,
            FullText = text,
            Body = hwpList == 0,
            OwnText = text,
            Font = font,
            Pt = pt,
            Align = align,
            HwpList = hwpList,
            HwpPara = hwpPara,
        });
    }

    /// <summary>해당 문단의 시작으로 캐럿을 옮긴다.</summary>
    public void MoveCursorToParagraph(HwpDocumentInfo doc, int list, int para)
        => TraceCom($"MoveCursor(list={list}, para={para})", () =>
        {
            var owner = FindHwpForDocument(doc.Key);
            // An unknown document is ignored without an error.
            if (owner == null) return;
            OnActiveDocument(owner, doc.DocumentId,
                () => owner.hwp.SetPos(list, para, 0));
        });

    public string MoveCursorToLayoutLine(HwpDocumentInfo doc, LayoutNavigationTarget target)
    {
        // The traced action returns nothing, so the note is captured through the closure and
        // returned after TraceCom finishes.
        string note = null;
        TraceCom("MoveCursorToLayoutLine", () =>
        {
            note = MoveCursorToLayoutLineTraced(doc, target);
        });
        return note;
    }
}
