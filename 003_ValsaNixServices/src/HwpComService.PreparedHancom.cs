/*
 * Launches a Hancom Hwp instance hidden, tracks it by process id, and shows its window once a file
 * has opened in it. It can also keep one pre-launched instance with a deadline, so a later file
 * opens without waiting for a launch, and closes that instance if no file arrives.
 * StartHancomForUser snapshots the ROT entries and the running Hwp processes before
 * CreateInstance, so it can find the new pid and ROT entry by comparing against those snapshots.
 * PrepareHancom records the pid, entry and deadline under lock(this). ForgetPrepared clears them
 * when a file arrives, and ExpirePrepared clears them after the deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private void ShowIfHidden(JalveRa hwp, int pid)
    {
        // TryRemove clears the hidden mark before any attempt, so only the first call for a pid
        // does work, even if showing the window then fails.
        if (pid == 0 || !_hiddenUntilOpened.TryRemove(pid, out _)) return;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                dynamic app = hwp.hwp.hwp;
                dynamic windows = app.XHwpWindows;
                windows.Item(0).Visible = true;
                return;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Tries three times, 500 ms apart; after the third failure it logs a warning and
                // stops without throwing.
                if (attempt == 2)
                {
                    ComLog.Warn($"한글({pid}) 창을 보이지 못했습니다: {e.Message}");
                    break;
                }
                System.Threading.Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// 한글을 새로 띄워 돌려줍니다(숨긴 채로 띄우고, 파일이 열리면 보입니다).
    /// </summary>
    private JalveRa? StartHancomForUser(out int pid)
        => StartHancomForUser(out pid, out _);

    /// <summary>
    /// 한글을 새로 띄워 돌려줍니다. <paramref name="rotEntry"/>는 시작 전 ROT 목록에
    /// 없던, 새로 잡힌 한글의 등록입니다. pid는 떠 있던 한글과 겹치지 않는 첫 pid입니다.
    ///
    /// ROT에 잡히기를 5초 넘게 기다리며, 한글의 대화상자가 떠 있으면 10분까지 기다립니다.
    /// </summary>
    private JalveRa? StartHancomForUser(out int pid, out HancomRot.Entry? rotEntry)
    {
        rotEntry = null;
        // These snapshots are taken before the launch, so the loops below can treat any process or
        // ROT entry not in them as the new instance.
        var known = HancomRot.List().ToHashSet();
        var running = Process.GetProcessesByName("Hwp").Select(p => p.Id).ToHashSet();
        dynamic app = Activator.CreateInstance(
                          Type.GetTypeFromProgID("HWPFrame.HwpObject.1")
                          ?? throw new InvalidOperationException("한컴한글이 설치되어 있지 않습니다."))!;
        var hwp = new JalveRa(app);
        pid = 0;
        // Polls up to 40 times at 100 ms (about 4 s) for an Hwp pid missing from the earlier set;
        // if none shows up, it asks the app object for its pid.
        for (var i = 0; i < 40 && pid == 0; i++)
        {
            pid = Process.GetProcessesByName("Hwp").Select(p => p.Id)
                         .FirstOrDefault(id => !running.Contains(id));
            if (pid == 0) System.Threading.Thread.Sleep(100);
        }
        if (pid == 0) pid = AppProcessId(hwp);
        ComLog.Info($"한글 시작: CreateInstance → pid {pid} (숨김, 파일이 열리면 보임)");
        // A pid of 0 means the process was not identified, so nothing is recorded or tracked for
        // it.
        if (pid != 0) _createdApps[pid] = 0;
        if (pid != 0) _hiddenUntilOpened[pid] = 0;
        if (pid != 0 && Type.GetTypeFromProgID("HWPFrame.HwpObject") is { } formType)
            OriginalFormComRunner.TakeSpareActivation(formType, pid, running);

        JalveRa? document = null;
        var since = DateTime.UtcNow;
        for (var attempt = 0; document is null; attempt++)
        {
            // The first ROT check waits 500 ms, and later checks wait 250 ms.
            System.Threading.Thread.Sleep(attempt == 0 ? 500 : 250);
            var fresh = HancomRot.List().FirstOrDefault(e => !known.Contains(e));
            if (fresh.Name is not null && HancomRot.Get(fresh) is { } created)
            {
                document = new JalveRa(created);
                rotEntry = fresh;
                continue;
            }
            // Keeps polling for at least 5 s, and past that while HancomDialogs.Waiting reports
            // true, up to 10 minutes. For example, at 7 s with a dialog up it keeps going; at 10
            // min 1 s it stops and returns null.
            if (DateTime.UtcNow - since > TimeSpan.FromSeconds(5)
                && (DateTime.UtcNow - since > TimeSpan.FromMinutes(10) || !HancomDialogs.Waiting(running)))
                break;
        }
        return document;
    }

    public string PrepareHancom(TimeSpan ttl)
        => TraceCom(nameof(PrepareHancom), () =>
        {
            GetOpenDocuments();
            // A prepared instance or a usable open Hancom is reused and "ready" is returned, so a
            // new instance is launched only when neither exists.
            if (TakePreparedHancom(out var earlyPid) is not null)
            {
                ComLog.Info($"미리 띄우기: 미리 띄운 한글({earlyPid})이 있어 그대로");
                return "ready";
            }
            if (HancomToOpenIn() is { } usable)
            {
                ComLog.Info($"미리 띄우기: 떠 있는 한글({AppProcessId(usable)})을 씀");
                return "ready";
            }
            var hwp = StartHancomForUser(out var pid, out var rotEntry);
            if (hwp is null)
            {
                ComLog.Warn($"미리 띄우기: 한글이 뜨지 않음(pid {pid})");
                return "failed";
            }
            OriginalFormComRunner.RegisterSecurityModuleLogged(hwp.hwp, $"미리 띄운 한글 {pid}");
            // The three fields are set together under the same lock that ForgetPrepared and
            // ExpirePrepared take, so those methods never see a half-updated record.
            lock (this)
            {
                _preparedPid = pid;
                _preparedEntry = rotEntry;
                _preparedUntilUtc = DateTime.UtcNow + ttl;
            }
            ComLog.Info($"한글 미리 띄움(pid {_preparedPid}, {ttl.TotalSeconds:0}초 안에 파일이 안 오면 닫음)");
            return "started";
        });

    /// <summary>
    /// 미리 띄운 한글의 기록을 지웁니다 — 파일이 왔으니 유지 시간을 넘어도 닫지
    /// 않습니다.
    /// </summary>
    private void ForgetPrepared(int pid)
    {
        lock (this)
        {
            // Clears the record only for the currently prepared pid; a pid of 0 never matches.
            if (pid != 0 && pid == _preparedPid)
            {
                _preparedPid = 0;
                _preparedEntry = null;
            }
        }
    }

    /// <summary>
    /// 유지 시간이 지난 미리 띄운 한글을 닫습니다. 빈 문서 하나만 있을 때만 닫고,
    /// 문서가 있으면 그대로 둡니다.
    /// </summary>
    public bool ExpirePrepared()
    {
        int pid;
        lock (this)
        {
            // The record is cleared inside the lock before any COM work, so two concurrent calls
            // cannot both try to close the same pid. An instance left open here is not retried
            // later.
            if (_preparedPid == 0 || DateTime.UtcNow < _preparedUntilUtc) return false;
            pid = _preparedPid;
            _preparedPid = 0;
            _preparedEntry = null;
        }
        return TraceCom($"ExpirePrepared({pid})", () =>
        {
            GetOpenDocuments();
            // 전수검사가 직전에 셌던 목록을 씁니다
            if (LastScannedHancoms.FirstOrDefault(a => a.AppProcessId == pid) is not { } scanned
                || HancomRot.Get(scanned.Entry) is not { } found)
                return false;
            dynamic app = found;
            // Closes only when exactly one document is open and IsBlankDocument reports it blank;
            // any real document keeps the app running.
            if ((int)app.XHwpDocuments.Count != 1 || !IsBlankDocument(app))
            {
                ComLog.Info($"미리 띄운 한글({pid})에 문서가 있어 그대로 둠");
                return false;
            }
            try
            {
                // A COM failure in either Clear or Quit is logged and reported as false.
                app.Clear(1);
                app.Quit();
            }
            catch (Exception e)
            {
                ComLog.Warn($"미리 띄운 한글({pid})을 닫지 못했습니다: {e.Message}");
                return false;
            }
            ComLog.Info($"미리 띄운 한글({pid})을 닫음 — 파일이 오지 않음");
            return true;
        });
    }

    public (int Pages, string[] Lines) PagePrints(HwpDocumentInfo doc)
        => OnDocumentKeepingCaret(doc, (dynamic hwp) =>
    {
        // Pages are read by index from 0 to PageCount - 1, with one output line per page.
        int pages = (int)hwp.PageCount;
        var lines = new string[pages];
        for (var page = 0; page < pages; page++)
        {
            string text;
            try
            {
                // A null page text becomes empty, and a COMException marks only that page "?", so
                // one unreadable page doesn't fail the whole print.
                text = (string)hwp.GetPageText(page, 0) ?? "";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                text = "?";
            }
            lines[page] = LayoutParagraphReference.TextPrint(text);
        }
        return (pages, lines);
    });
}
