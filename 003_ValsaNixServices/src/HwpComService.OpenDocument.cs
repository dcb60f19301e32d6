/*
 * Opens a file through COM automation of the word processor and returns info on the resulting
 * document, returning an already open copy when its full path matches case-insensitively.
 * OpenDocument picks where to open: a prepared instance first, then a running one, then a newly
 * started one. If the chosen instance's connection is cut off, it retries in a fresh instance, and
 * it opens into a new tab unless the front document is blank. OpenedIn then reads the active
 * document and remembers its window; if that gives null, the open-document list is searched again
 * after a short pause.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>한컴 OLE 자동화로 한글 문서를 열고 다룬다.</summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 이 한글의 맨 앞 문서가 연 문서이면 그 정보를 돌려주고 문서 창을 기억해 둔다.
    /// 읽지 못하거나 다른 문서이면 null을 돌려준다.
    /// </summary>
    private HwpDocumentInfo? OpenedIn(Melnotor.Automation.JalveRa.JalveRa hwp, string filePath, int pid)
    {
        try
        {
            // Only the active document is read, so this relies on the open having just brought the
            // target file to the front; any other active file yields null.
            dynamic doc = hwp.hwp.hwp.XHwpDocuments.Active_XHwpDocument;
            string full = (string)doc.FullName ?? "";
            // A zero process id also yields null, which sends OpenDocument on to its list search.
            if (pid == 0 || !string.Equals(full, filePath, StringComparison.OrdinalIgnoreCase)) return null;
            int id = (int)doc.DocumentID;
            string name = Path.GetFileName(full);
            // The directory keeps a trailing separator, e.g. C:\docs\a.hwp gives name a.hwp and
            // dir C:\docs\.
            string dir = Path.GetDirectoryName(full) is { } d ? d + Path.DirectorySeparatorChar : "";
            var opened = new HwpDocumentInfo(id, full, name, dir, pid);
            RememberDocumentWindow(hwp, opened);
            return opened;
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            ComLog.Warn("연 문서를 그 한글에서 읽지 못해 목록에서 찾습니다: " + e.Message);
            return null;
        }
    }

    /// <summary>연결이 끊겨 문서를 더 이상 건드릴 수 없는 상태인가.</summary>
    private static bool IsCutOff(Exception ex)
    {
        if (ex is System.Runtime.InteropServices.InvalidComObjectException) return true;
        switch (ex.HResult)
        {
            case unchecked((int)0x80010108): // RPC_E_DISCONNECTED
            case unchecked((int)0x80010114):
            case unchecked((int)0x800706BA): // RPC_S_SERVER_UNAVAILABLE
            case unchecked((int)0x800706BE): // RPC_S_CALL_FAILED
                return true;
            default:
                // Codes not matched above recurse into the inner exception, so a wrapped
                // disconnect still counts as cut off.
                return ex.InnerException is { } inner && IsCutOff(inner);
        }
    }

    public HwpDocumentInfo? OpenDocument(string filePath)
    {
        return TraceCom("OpenDocument(" + System.IO.Path.GetFileName(filePath) + ")", () =>
        {
            // Normalising first means the duplicate check below and the comparison in OpenedIn
            // both compare absolute paths.
            filePath = Path.GetFullPath(filePath);
            if (!File.Exists(filePath))
                throw new FileNotFoundException("문서를 찾을 수 없습니다.", filePath);
            string? damage = HancomFiles.DescribeDamage(filePath);
            // Only descriptions starting with this prefix stop the open; other damage descriptions
            // let it continue.
            if (damage is not null && damage.StartsWith("파일이 손상", StringComparison.Ordinal))
                throw new IOException(damage);
            HancomFontMetrics.WarmFor(filePath);
            IReadOnlyList<HwpDocumentInfo> before = GetOpenDocuments();
            HashSet<HwpDocumentKey> beforeIds = before.Select(d => d.Key).ToHashSet();
            HwpDocumentInfo? existing = before.FirstOrDefault(d =>
                string.Equals(d.FullName, filePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;

            // 미리 띄운 한글, 떠 있는 한글, 새로 띄운 한글 순으로 열 곳을 고른다.
            Melnotor.Automation.JalveRa.JalveRa? picked = TakePreparedHancom(out int openIn);
            string how = "미리 띄운 한글";
            if (picked is null) { picked = HancomToOpenIn(); openIn = picked is null ? 0 : AppProcessId(picked); how = "떠 있는 한글"; }
            Melnotor.Automation.JalveRa.JalveRa? hancom = picked ?? StartHancomForUser(out openIn);
            // A null picked here means both earlier sources failed, so the label names the started
            // instance even if starting it also failed.
            if (picked is null) how = "새로 띄운 한글";
            if (hancom is null) { ComLog.Warn("열기: 한글을 띄우지 못했습니다"); return null; }
            if (openIn == 0) openIn = AppProcessId(hancom);
            ComLog.Info($"열기: {how}({openIn})에서 엽니다");
            ForgetPrepared(openIn);
            dynamic app = hancom.hwp.hwp;

            // 이미 떠 있던 한글과 연결이 끊겼으면 새 한글을 띄워 그곳에 연다.
            try
            {
                // Reading the count is a cheap connection probe. The filter only recovers a picked
                // instance; for a freshly started one the error propagates, and if the replacement
                // cannot start, the original exception is rethrown.
                _ = (int)app.XHwpDocuments.Count;
            }
            catch (Exception ex) when (picked is not null && IsCutOff(ex))
            {
                ComLog.Warn($"고른 한글({openIn})과 연결이 끊겨 새 한글을 띄웁니다: {ex.Message}");
                hancom = StartHancomForUser(out openIn);
                if (hancom is null) throw;
                if (openIn == 0) openIn = AppProcessId(hancom);
                app = hancom.hwp.hwp;
            }
            OriginalFormComRunner.RegisterSecurityModuleLogged(hancom.hwp, $"열기, 한글 {openIn}");

            // 맨 앞 문서가 빈 문서가 아니면 새 탭을 만들어 그 탭에 연다.
            dynamic? openSource = null;
            if (!IsBlankDocument(app))
            {
                app.XHwpDocuments.Add(true);
                openSource = app.XHwpDocuments.Active_XHwpDocument;
            }
            if (!hancom.hwp.Open(filePath))
            {
                // The tab added above is closed without saving so a failed open leaves no extra
                // empty tab.
                if (openSource is not null)
                {
                    try { openSource.Close(false); }
                    catch (Exception e) { ComLog.Warn("열기 실패 뒤 빈 탭을 닫지 못했습니다: " + e.Message); }
                }
                ShowIfHidden(hancom, openIn);
                throw new IOException("한컴한글에서 문서를 열지 못했습니다: " + filePath + (HancomFiles.DescribeDamage(filePath) is { } why ? " — " + why : ""));
            }
            // Only instances listed in _createdApps get their leftover empty documents closed and
            // their process id recorded.
            if (_createdApps.ContainsKey(openIn)) { CloseEmptyDocuments(app); StartedHancoms.Add(openIn); }
            ShowIfHidden(hancom, openIn);
            HwpDocumentInfo? opened = OpenedIn(hancom, filePath, openIn);
            if (opened is not null) return opened;
            // 문서가 목록에 늦게 나타날 수 있어 잠시 뒤 목록에서 다시 찾는다.
            Thread.Sleep(400);
            IReadOnlyList<HwpDocumentInfo> after = GetOpenDocuments();
            // Documents whose keys were absent before the open are preferred; the second search
            // accepts any entry with the same path.
            return after.FirstOrDefault(d => !beforeIds.Contains(d.Key) &&
                    string.Equals(d.FullName, filePath, StringComparison.OrdinalIgnoreCase))
                ?? after.FirstOrDefault(d => string.Equals(d.FullName, filePath, StringComparison.OrdinalIgnoreCase));
        });
    }
}
