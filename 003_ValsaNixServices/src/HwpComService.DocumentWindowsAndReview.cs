/*
 * Tracks which word-processor window belongs to each open document, brings a document's window to
 * the front, and reads a snapshot of a live document for version comparison and review. Window
 * handles are kept in _documentWindows by document key. RememberDocumentWindow and
 * ShowDocumentWindow write them, and a handle is returned only while it still exists and belongs
 * to the document's process. The review path reads the snapshot first and then classifies and
 * trims the items. It then moves the caret in the active document to fill in page numbers and
 * restores the caret afterwards.
 */
using System.IO.Compression;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private void RememberDocumentWindow(JalveRa app, HwpDocumentInfo doc)
    {
        try
        {
            var xhwp = app.hwp.hwp;
            dynamic windows = xhwp.XHwpWindows;
            // With a single window the handle is recorded directly. Otherwise the active window is
            // recorded only if the active document is this one, and nothing is stored when neither
            // case holds.
            if ((int)windows.Count == 1)
            {
                _documentWindows[doc.Key] = (nint)(long)windows.Item(0).WindowHandle;
            }
            else if ((int)app.Documents.Active_XHwpDocument.DocumentID == doc.DocumentId)
            {
                _documentWindows[doc.Key] = (nint)(long)windows.Active_XHwpWindow.WindowHandle;
            }
        }
        catch (Exception e) { ComLog.Warn("문서 창을 확인하지 못했습니다: " + e.Message); _documentWindows.TryRemove(doc.Key, out _); }
    }

    // 프로세스에서 창을 찾으면 다중 문서에서 다른 창을 묶을 수 있어 등록된 창만 신뢰한다.
    public nint GetDocumentWindowHandle(HwpDocumentInfo doc)
    {
        // Returns 0 when no handle was recorded or the window no longer exists.
        if (!_documentWindows.TryGetValue(doc.Key, out var hwnd) || !IsWindow(hwnd)) return 0;
        GetWindowThreadProcessId(hwnd, out var processId);
        // A handle that now belongs to another process is rejected by comparing owner process ids.
        return processId == doc.AppProcessId ? hwnd : 0;
    }

    public bool IsDocumentWindowShown(HwpDocumentInfo doc)
    {
        var hwnd = GetDocumentWindowHandle(doc);
        if (hwnd == 0 || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return false;
        // If the DWM attribute query fails (nonzero result), the window counts as shown. When the
        // query succeeds, the window counts as shown only if the returned value is zero.
        return DwmGetWindowAttribute(hwnd, 14, out var cloaked, sizeof(int)) != 0 || cloaked == 0;
    }

    // 보이기 값은 COM 프로퍼티이므로 COM 스레드에서만 호출한다.
    public void ShowDocumentWindow(HwpDocumentInfo doc) => TraceCom(nameof(ShowDocumentWindow), () =>
    {
        var app = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("한글 문서를 찾지 못했습니다. 문서 목록을 새로고침하세요.");
        var target = FindDocument(app, doc.DocumentId) ?? throw new InvalidOperationException("문서가 닫혔습니다. 다시 선택하세요.");
        // The path check is skipped when the stored path is empty, and a null target path is
        // compared as an empty string.
        if (!AuthoredRangeStore.SamePath(target.FullName ?? "", doc.FullName) && !string.IsNullOrEmpty(doc.FullName))
            throw new InvalidOperationException("문서 경로가 바뀌었습니다. 다시 선택하세요.");
        target.SetActive_XHwpDocument();
        dynamic xhwp = app.hwp.hwp;
        dynamic windows = xhwp.XHwpWindows;
        var window = windows.Active_XHwpWindow;
        window.Visible = true;
        var hwnd = (nint)(long)window.WindowHandle;
        GetWindowThreadProcessId(hwnd, out var processId);
        if (processId != doc.AppProcessId) throw new InvalidOperationException("선택한 문서의 한글 창을 확인하지 못했습니다.");
        // The handle is recorded only after the process check passes, so later lookups through
        // GetDocumentWindowHandle start from a checked window.
        _documentWindows[doc.Key] = hwnd;
        if (IsIconic(hwnd))
        {
            ShowWindowAsync(hwnd, 9);
            // Polls up to 20 times at 25 ms, about half a second in total, because the
            // asynchronous call returns before the window is restored.
            for (var i = 0; i < 20 && IsIconic(hwnd); i++) Thread.Sleep(25);
        }
        SetForegroundWindow(hwnd);
        // Fails if the window is still hidden, minimized or reported by the attribute query as not
        // shown.
        if (!IsDocumentWindowShown(doc)) throw new InvalidOperationException("한글 창 표시를 확인하지 못했습니다. 다른 가상 데스크톱이나 한글 대화상자를 확인하세요.");
    });

    public (List<VersionChange> changes, int total, VersionSummary before, VersionSummary after) CompareWithOpen(HwpDocumentInfo doc, string oldPath) => TraceCom($"{nameof(CompareWithOpen)}(doc={doc.DocumentId})", () =>
    {
        var app = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        // The old archive stays open until the method returns, so the comparison inside the
        // snapshot callback can read its entries.
        using var oldZip = ZipFile.OpenRead(oldPath);
        return ReadHwpxSnapshot(app, doc.DocumentId, "jalvera_compare", now => HwpxCompare.Compare(oldZip, now));
    });

    public (List<ReviewItem> items, int total, ReviewBasis basis) GetReviewItems(HwpDocumentInfo doc, ReviewOptions options, bool originalForm = false) => TraceCom($"{nameof(GetReviewItems)}(doc={doc.DocumentId})", () =>
    {
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        // 스냅샷은 실제 문서이고, 분류 결과는 임시 탭에서 만들어 원본 문서는 저장 대상으로 남지 않는다.
        var (items, basis) = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_review", zip => (ReviewItems.Read(zip, options), ReadReviewBasis(zip, originalForm)));
        // 읽기 뒤에 한컴의 공백/문단 규칙을 얹는다. 파일은 원본대로 읽으므로 읽기 전용 원칙은 유지한다.
        items = [.. items.Select(i => ReviewRules.Classify(i) is { } d ? i with { Code = d.Code, Severity = d.Severity, Fix = d.Fix } : i)];
        // total keeps the full count before trimming. With 450 items it is 450, while only the
        // first 300 items are returned.
        var total = items.Count; items = [.. items.Take(300)];
        _cellBindings.TryGetValue(doc.Key, out var binding);
        // 페이지 누계는 실제 활성 문서에서 읽는다. 보이는 위치만 복원하고 표 두 칸은 캐럿에 선택하지 않는다.
        return OnActiveDocument(hwp, doc.DocumentId, () =>
        {
            dynamic app = hwp.hwp.hwp;
            // The caret is saved here and restored in finally, because SetPos below moves it for
            // each positioned item.
            app.GetPos(out int savedList, out int savedPara, out int savedPos);
            try
            {
                for (var i = 0; i < items.Count; i++)
                {
                    // A body item (List 0 with a paragraph) uses list 0, and a table item uses the
                    // list stored for its cell in the binding. Any other item gets null and is
                    // left without a page.
                    var item = items[i]; var list = item.List is 0 && item.Paragraph is int ? 0 : item.TableIndex is { } tableIndex && item.CellIndex is { } cellIndex && binding?.Positions.TryGetValue((tableIndex, cellIndex), out var position) == true ? position.List : (int?)null;
                    if (list is { } nativeList)
                    {
                        // 캐럿을 옮겨 페이지를 읽은 항목은 행/열이 대조된 것만 번호를 붙인다.
                        if (item.TableIndex is { } ti && item.CellIndex is { } ci)
                        {
                            // A table item is skipped unless the binding has a target for its cell
                            // and the anchor read at that row and column equals the table's
                            // expected anchor.
                            var target = binding.Snapshot.Targets.FirstOrDefault(x => x.TableIndex == ti && x.CellIndex == ci); if (target is null) continue;
                            if (CellAnchor(app, nativeList, target.Row, target.Col) is not { } observed) continue;
                            if (!binding.Anchors.TryGetValue(ti, out var expected) || observed != expected) continue;
                        }
                        // A missing paragraph defaults to 0, and the page fields are set only when
                        // SetPos reports success.
                        if ((bool)app.SetPos(nativeList, item.Paragraph ?? 0, 0)) items[i] = item with { Page = HancomPage.Sheet(app), DisplayPage = HancomPage.Display(app) };
                    }
                }
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // 한 항목의 COM 오류가 자동 검사 전체를 막지 않도록 남은 항목을 위치 없이 표시한다.
            }
            finally { LeaveCaret(app, null, (savedList, savedPara, savedPos)); }
            // If a COM error ended the loop early, the items after it are returned without page
            // values.
            return (items, total, basis);
        });
    });
}
