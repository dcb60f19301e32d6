using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>
/// 조작 실행 중 한글에 대화상자(팝업)가 떴는지 가려내는 공용 판정.
/// 지금은 뜬 것을 보고 사용자에게 알리는 데까지 한다.
/// </summary>
public static class HancomDialogs
{
    /// <summary>감시를 시작할 때 부르는 잠금 표시기 — 밖에서 주입해 준다.</summary>
    public static System.Action? LockIndicatorStart { get; set; }

    /// <summary>보이는(=사용자 손을 기다리는) 대화상자; 없거나 except에 든 한글뿐이면 null.</summary>
    public static HancomWindows.Window? Current(IReadOnlySet<int>? except = null)
    {
        // With a null except, every Hwp process is kept.
        var pids = Process.GetProcessesByName("Hwp")
            .Select(p => p.Id).Where(p => except?.Contains(p) != true).ToList();
        return pids.Count == 0 ? null
            : HancomWindows.List(pids).FirstOrDefault(w => w.Dialog);
    }

    /// <summary>before에 없는 한글에 지금 대화상자가 있는가?</summary>
    public static bool Waiting(IReadOnlySet<int> before) => Current(before) is not null;

    /// <summary>
    /// work가 끝날 때까지 1초마다 한글 대화상자를 살펴 입력 잠금 안내에 알리고,
    /// 새 제목의 대화상자가 보이면 경고를 남긴다. 시작할 때 잠금 표시기를 띄우고,
    /// 끝나면 안내를 지운다.
    /// </summary>
    public static async Task<T> Watch<T>(Task<T> work)
    {
        LockIndicatorStart?.Invoke();
        string? logged = null;
        try
        {
            while (!work.IsCompleted)
            {
                // Enumerating processes and windows runs on the thread pool, off the caller's
                // thread.
                var dlg = await Task.Run(() => Current());
                HancomInputLock.SetNotice(dlg is null ? null
                    : new HancomInputLock.DialogNotice(dlg.ProcessId, dlg.Title, dlg.Handle));
                // A title is logged only when it differs from the last one. The same dialog polled
                // every second logs once, but it logs again after another title appears.
                if (dlg is not null && dlg.Title != logged)
                {
                    logged = dlg.Title;
                    ComLog.Warn($"한글 대화상자가 답을 기다립니다: 「{dlg.Title}」(pid {dlg.ProcessId}) — 사용자에게 알림");
                }
                // Wakes as soon as work finishes instead of sleeping a full second.
                await Task.WhenAny(work, Task.Delay(1000));
            }
        }
        finally { HancomInputLock.SetNotice(null); }
        // The notice is already cleared here; awaiting rethrows work's exception or cancellation.
        return await work;
    }
}
