using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// MelnotorHWP가 연 문서의 소유·보호와 사용자 인계, 빈 한글의 종료를 다룹니다.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public HwpDocumentInfo OpenOwnedDocument(string filePath) => TraceCom(
        $"OpenOwnedDocument({Path.GetFileName(filePath)})",
        () =>
        {
            // The path is made absolute so it can be matched against open documents' full names,
            // which compare case-insensitively and never relative to the working directory.
            filePath = Path.GetFullPath(filePath);
            if (!File.Exists(filePath))
                throw new FileNotFoundException("문서를 찾을 수 없습니다.", filePath);
            HancomFontMetrics.WarmFor(filePath);

            // Reopening a path that is already open returns that document instead of spawning a
            // second instance; documents in instances the tool did not create are returned
            // unprotected.
            var already = GetOpenDocuments().FirstOrDefault(d =>
                string.Equals(d.FullName, filePath, StringComparison.OrdinalIgnoreCase));
            if (already != null)
            {
                // 이미 열린 문서는 JalveRa 소유일 때만 다시 보호합니다.
                if (IsOwned(already))
                    Protect(already);
                return already;
            }

            // 한글은 작업자로 만들고, 만들지 못하면 호스트에서 만듭니다.
            var comObj = OwnedHancomSpawner.CreateThroughWorker(out var spawnNote)
                         ?? OriginalFormComRunner.CreateOwnedInstance();
            // A spawn note of "호스트가 아님" means no host fallback happened, so only other notes are
            // worth warning about.
            if (spawnNote is not null and not "호스트가 아님")
                ComLog.Warn($"MelnotorHWP용 한글을 작업자로 만들지 못해 호스트에서 만듭니다"
                          + $"(호스트가 강제 종료되면 함께 꺼질 수 있음): {spawnNote}");
            var hwpObj = comObj;
            var pid = 0;
            HwpDocumentInfo hwpDoc;
            try
            {
                dynamic hwp = hwpObj;
                // The window stays hidden while the security module is registered and the file
                // opens, and becomes visible only once the open succeeds.
                hwp.XHwpWindows.Item(0).Visible = false;
                OriginalFormComRunner.RegisterSecurityModuleLogged(comObj, "JalveRa 전용 한글");
                if (!(bool)hwp.Open(filePath, "", ""))
                {
                    var damage = HancomFiles.DescribeDamage(filePath);
                    throw new IOException("한컴한글에서 문서를 열지 못했습니다: " + filePath
                                          + (damage is null ? "" : " — " + damage));
                }

                hwp.XHwpWindows.Item(0).Visible = true;
                long hwnd = hwp.XHwpWindows.Item(0).WindowHandle;
                // The process id is taken from the window handle, and it is the key under which
                // the instance is recorded as owned.
                GetWindowThreadProcessId(new IntPtr(hwnd), out var processId);
                pid = (int)processId;
                _ownedApps[pid] = comObj;
                OwnedHancoms.Add(pid);
            }
            catch
            {
                // MelnotorHWP가 만든 한글이라 비우고 끕니다.
                try { dynamic app = comObj; app.Clear(1); app.Quit(); } catch { }
                // COM 참조를 직접 해제합니다.
                try { Marshal.FinalReleaseComObject(comObj); } catch { }
                // The bare rethrow keeps the original exception after the half-started instance is
                // cleared, quit and released.
                throw;
            }
            // If the document cannot be read straight from the new instance, the global list is
            // searched, matching on both the process id and the path, so the same file open in
            // another instance is not picked up.
            hwpDoc = OpenedIn(new JalveRa(comObj), filePath, pid)
                     ?? GetOpenDocuments().FirstOrDefault(d => d.AppProcessId == pid
                         && string.Equals(d.FullName, filePath, StringComparison.OrdinalIgnoreCase));
            if (hwpDoc == null)
            {
                // The instance is already recorded as owned, so it is shut down through the owned
                // path rather than left running empty.
                QuitOwned(pid, null);  // 빈 한글을 열린 채 남기지 않음
                throw new InvalidOperationException("MelnotorHWP용 한글에 연 문서를 찾지 못했습니다: " + filePath);
            }

            // MelnotorHWP가 만든 한글이라 연 문서는 보호합니다.
            Protect(hwpDoc);
            return hwpDoc;
        });

    public void SettleOwned(HwpDocumentInfo doc)
    {
        if (!IsOwned(doc)) return;
        TraceCom("SettleOwned", () => Protect(doc));
    }

    public void ReleaseOwned(HwpDocumentInfo doc)
    {
        if (!IsOwned(doc)) return;

        TraceCom("ReleaseOwned", () =>
        {
            var h = FindHwpForDocument(doc.Key);   // 그 문서를 가진 한글을 찾습니다.
            if (h is null) return;    // 찾지 못해도 한글을 끄지 않음.

            var idoc = FindDocument(h, doc.DocumentId);
            // EditMode 0 is the protected state; only a protected document is unlocked, and any
            // other mode is left unchanged.
            if (idoc is not null && idoc.EditMode == 0) idoc.EditMode = 1;

            // 한글 창을 보이게 합니다.
            try
            {
                dynamic hwp = h.hwp.hwp;
                hwp.XHwpWindows.Item(0).Visible = true;
            }
            catch (Exception ex)
            {
                ComLog.Warn($"MelnotorHWP용 한글 창을 보이게 하지 못했습니다: {ex.Message}");
            }
        });
    }

    /// <summary>문서를 사용자에게 건넵니다 — 보호하지 않고 편집하게 둡니다.</summary>
    public bool HandToUser(HwpDocumentInfo doc)
    {
        if (!IsOwned(doc)) return false;
        // The key is recorded before release so that any later Protect call skips this document.
        lock (_handedToUser) _handedToUser.Add(doc.Key);
        ReleaseOwned(doc);
        return true;
    }

    /// <summary>사용자에게 건넸던 문서를 도로 가집니다 — 보호를 다시 겁니다.</summary>
    public bool TakeBackFromUser(HwpDocumentInfo doc)
    {
        bool removed;
        lock (_handedToUser) removed = _handedToUser.Remove(doc.Key);
        // Protection is reapplied only when the document really was handed over; a second
        // take-back returns false and changes nothing.
        if (removed) TraceCom("TakeBackFromUser", () => Protect(doc));
        return removed;
    }

    /// <summary>그 문서가 사용자에게 건넨 문서인지 봅니다.</summary>
    public bool IsHandedToUser(HwpDocumentInfo doc)
    {
        lock (_handedToUser) return _handedToUser.Contains(doc.Key);
    }

    private void Protect(HwpDocumentInfo doc)
    {
        // 사용자에게 건넨 문서는 편집하게 둬야 하니 보호하지 않습니다.
        if (IsHandedToUser(doc)) return;

        // 그 문서가 열린 한글을 찾습니다.
        var h = FindHwpForDocument(doc.Key);
        if (h is null) return;   // 못 찾는 건 보호하지 않음

        var idoc = FindDocument(h, doc.DocumentId);
        // Only mode 1 is lowered to 0, so a document in any other mode keeps it.
        if (idoc is { EditMode: 1 }) idoc.EditMode = 0;
    }

    /// <summary>스코프의 쓰기를 임시로 허용하고 끝나면 되돌립니다 — EditMode만 올림.</summary>
    private static IDisposable Writable(JalveRa hwp, int documentId)
    {
        var h = FindDocument(hwp, documentId);
        // A document that is missing or already writable gets a Restore holding null, which leaves
        // nothing to put back.
        if (h is null || h.EditMode != 0) return new Restore(null);
        h.EditMode = 1;
        return new Restore(h);
    }

    /// <summary>
    /// MelnotorHWP가 소유했거나 만든 한글(<paramref name="pid"/>)에 이름 없고 수정되지 않은 문서뿐이면
    /// 그 한글을 끕니다. 이름이 있거나 수정된 문서가 있으면, 또는 사용자가 띄운 한글이면 그대로 둡니다.
    /// </summary>
    private CloseOutcome QuitOwnedIfDone(JalveRa hwp, int pid, bool keepApp = false)
    {
        var isOwned = IsOwnedApp(pid);
        // An instance counts as created by the tool if it appears in either record; any other
        // instance is treated as opened by the user and is never quit.
        var createdHancom = _createdApps.ContainsKey(pid) || StartedHancoms.Contains(pid);
        if (!isOwned && !createdHancom)
            return new CloseOutcome(false, "사용자가 띄운 한글이라 그대로 둡니다.");

        // 이름이 있거나 수정된 문서가 하나라도 있으면 끄지 않습니다.
        if (HoldsDocument(hwp))
            return new CloseOutcome(false, "그 한글에 다른 문서가 열려 있어 그대로 둡니다.");

        // keepApp이면 빈 한글도 그대로 둡니다.
        if (keepApp)
            return new CloseOutcome(false, "keepApp:true — 빈 한글을 그대로 둡니다.");

        // 소유한 한글은 소유 경로로 끕니다.
        if (isOwned)
        {
            QuitOwned(pid, hwp);
        }
        else
        {
            // 호스트가 만든 한글 — 기록에서 지우고 직접 종료합니다.
            _createdApps.TryRemove(pid, out _);
            // Both records are cleared before the quit attempt, so a failed quit leaves the
            // instance no longer tracked as created.
            StartedHancoms.Remove(pid);
            try
            {
                dynamic hwp2 = hwp.hwp.hwp;
                hwp2.Clear(1);
                hwp2.Quit();
            }
            catch (Exception ex)
            {
                // 만든 한글을 끄지 못했으면 닫혔다고 알리지 않음.
                ComLog.Warn($"MelnotorHWP가 만든 한글({pid})을 종료하지 못했습니다: {ex.Message}");
                return new CloseOutcome(false, $"빈 한글을 끄지 못했습니다: {ex.Message}");
            }
        }
        return new CloseOutcome(true, "MelnotorHWP가 띄운 한글에 빈 문서만 남아 한글을 껐습니다.");
    }

    /// <summary>한글 창의 문서 중 이름이 있거나 수정된 문서가 하나라도 있으면 true.</summary>
    private static bool HoldsDocument(JalveRa hwp)
    {
        HwpDocuments docs = hwp.Documents;
        for (var i = 0; i < docs.Count; i++)
        {
            HwpDocument doc = docs[i];
            // A document with no name and no changes is treated as an empty one and does not stop
            // the instance from being shut down.
            if (!string.IsNullOrEmpty(doc.FullName) || doc.Modified != 0)
                return true;
        }
        return false;
    }
}
