/*
 * Lists visible top-level windows through Win32 EnumWindows and keeps those owned by processes
 * with the name checked in Capture, in enumeration order. A per-instance cache maps each pid to
 * whether it matched, so each process is looked up once. After each capture, entries for pids that
 * had no visible window are pruned. Same compares two captures as sets using record equality on
 * handle, pid and title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ValsaNix.Services;

/// <summary>한글 프로세스의 보이는 최상위 창.</summary>
public sealed record HancomWindow(nint Handle, int ProcessId, string Title);

public sealed class HancomWindowWatch
{
    private delegate bool EnumWindowProc(nint hwnd, nint param);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowProc callback, nint param);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int pid);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int count);

    // pid → 한글 프로세스인가
    private readonly Dictionary<int, bool> _processes = new();

    /// 한글 프로세스의 보이는 최상위 창을 Z 순서로.
    public IReadOnlyList<HancomWindow> Capture()
    {
        var windows = new List<HancomWindow>();
        var seen = new HashSet<int>();
        // The callback returns true in every case, so enumeration always runs over all windows.
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            GetWindowThreadProcessId(hwnd, out var pid);
            // Pids are recorded even for non-matching windows, so their cache entries survive
            // pruning.
            seen.Add(pid);
            if (!_processes.TryGetValue(pid, out var isHancom))
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    isHancom = process.ProcessName.Equals("Hwp", StringComparison.OrdinalIgnoreCase);
                }
                catch { return true; }

                _processes[pid] = isHancom;
            }

            if (isHancom)
            {
                // One extra character of capacity leaves room for the terminating null the API
                // writes.
                var title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
                GetWindowText(hwnd, title, title.Capacity);
                windows.Add(new HancomWindow(hwnd, pid, title.ToString()));
            }
            return true;
        }, 0);

        // Keys are copied with ToArray before removal so the dictionary is not modified while
        // being enumerated.
        foreach (var dead in _processes.Keys.Where(pid => !seen.Contains(pid)).ToArray())
            _processes.Remove(dead);
        return windows;
    }

    /// 두 창 목록이 같은 창들을 담는가.
    public static bool Same(IEnumerable<HancomWindow> left, IEnumerable<HancomWindow> right)
        => left.ToHashSet().SetEquals(right);
}
