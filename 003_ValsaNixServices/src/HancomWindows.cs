using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ValsaNix.Services;

/// <summary>Enumerates the windows of running HancomOffice processes with user32.</summary>
/// <remarks>
/// When HancomOffice throws up a message box, calls to its automation object wait behind the
/// dialog, so to the caller the work simply looks stuck.
/// A message box is a dialog window (#32770) or an owned window of the Hwp process; "not responding"
/// additionally tells a busy process apart — huge documents and reflow leave a visible HancomOffice
/// window that is only slow.
/// </remarks>
public static class HancomWindows
{
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint w, nint l,
                                                  uint flags, uint timeout, out nint result);

    /// <param name="ProcessId">owning process</param>
    /// <param name="Title">window title — the dialog's first line names what it asks</param>
    /// <param name="ClassName">"#32770" for a dialog box</param>
    /// <param name="Dialog">dialog or owned top-level window (anything a COM answer is waiting on)</param>
    /// <param name="Responding">the owning thread answers WM_NULL within a second</param>
    /// <param name="Handle">HWND (for reporting)</param>
    public sealed record Window(int ProcessId, string Title, string ClassName,
                                bool Dialog, bool Responding, long Handle = 0);

    /// <summary>Windows of <paramref name="processIds"/> (default: every Hwp.exe process),
    /// visible ones only — a hidden window cannot be the reason a caller is stuck.</summary>
    public static IReadOnlyList<Window> List(IEnumerable<int>? processIds = null)
    {
        // A hash set because the callback below tests membership once for every top-level window
        // on the desktop.
        var pids = (processIds ?? Process.GetProcessesByName("Hwp").Select(p => p.Id)).ToHashSet();
        var result = new List<Window>();
        // With no process to match, the desktop is not enumerated at all.
        if (pids.Count == 0) return result;

        // Each process is probed once. A hung process costs up to one second per probe, so probing
        // every window would multiply that wait.
        var responding = new Dictionary<int, bool>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (!pids.Contains((int)pid) || !IsWindowVisible(hwnd)) return true;

            var text = new StringBuilder(256);
            GetWindowText(hwnd, text, text.Capacity);
            var cls = new StringBuilder(128);
            GetClassName(hwnd, cls, cls.Capacity);
            // Untitled windows are dropped. Describe names dialogs by their titles, and an empty
            // title would tell the operator nothing.
            if (text.Length == 0) return true;

            if (!responding.TryGetValue((int)pid, out var alive))
            {
                // The probe goes to the first visible titled window of that process. A zero return
                // means the send timed out or failed, and is counted as not responding.
                responding[(int)pid] = alive = !(SendMessageTimeout(
                    hwnd, 0, nint.Zero, nint.Zero, 0x02, 1000, out _) == nint.Zero);
            }
            const uint GW_OWNER = 4;
            // Any window with an owner counts as a dialog, even if its class is not #32770.
            var dialog = cls.ToString() == "#32770" || GetWindow(hwnd, GW_OWNER) != nint.Zero;
            result.Add(new Window((int)pid, text.ToString(), cls.ToString(), dialog, alive, hwnd));
            return true;
        }, nint.Zero);
        return result;
    }

    /// <summary>Name the windows the way an operator reads them — the dialog's own words.</summary>
    public static string Describe(IReadOnlyList<Window> windows)
    {
        // Dialogs with the same title are named once.
        var modals = windows.Where(w => w.Dialog).Select(w => $"「{w.Title}」").Distinct().ToList();
        var frozen = windows.Any(w => !w.Responding);
        // An open dialog is reported ahead of an unresponsive process, so the operator is told to
        // answer it first.
        if (modals.Count > 0) return $"한글에 대화상자가 떠 있습니다: {string.Join(", ", modals)} — 닫거나 답하면 이어서 진행됩니다.";
        if (frozen) return "한글 창이 응답하지 않습니다(대화상자 없음). 큰 문서를 열거나 다시 조판하는 중이면 잠시 뒤 끝납니다 — 몇 분이 지나도 그대로일 때만 한글 종료를 생각하세요.";
        // An empty list and a list of windows with no dialog get different messages.
        return windows.Count == 0 ? "보이는 한글 창이 없습니다(숨은 창의 대화상자일 수 있습니다)." : "보이는 대화상자는 없습니다.";
    }
}
