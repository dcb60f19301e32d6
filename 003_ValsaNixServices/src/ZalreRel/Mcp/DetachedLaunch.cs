/*
 * Starts a process through CreateProcessW without inheriting handles, without a console and in its
 * own process group. It first asks to break away from the caller's job object. If that call fails,
 * it tries once more without the breakaway flag. Only the new process ID is returned; both handles
 * are closed immediately.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZalreRel.Mcp;

/// <summary>
/// 띄운 쪽과 묶이지 않게 프로세스를 시작한다 — 핸들(프록시의 stdin/stdout 파이프)을 물려주지 않고,
/// 콘솔 없이, 가능하면 부모의 작업 개체(job)에서 벗어나므로 MCP 클라이언트가 프록시를 끝내도
/// 호스트는 남는다.
/// </summary>
public static class DetachedLaunch
{
    /// <summary>
    /// Standard CreateProcess creation flags: no console, a new process group, a Unicode
    /// environment block and breakaway from the job.
    /// </summary>
    private const uint DetachedProcess = 0x00000008;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateBreakawayFromJob = 0x01000000;

    /// <summary>프로세스를 띄우고 그 PID를 돌려준다. 실패하면 Win32Exception.</summary>
    public static int Start(string path, string arguments, string? workingDirectory)
    {
        // Only the path is quoted; arguments are appended as given, so the caller quotes them. A
        // path of x.exe with --y gives "x.exe" --y.
        string commandLine = $"\"{path}\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
        // With no working directory given, the executable's own folder is used.
        string directory = workingDirectory ?? System.IO.Path.GetDirectoryName(path)!;
        uint flags = DetachedProcess | CreateNewProcessGroup | CreateUnicodeEnvironment;
        // 작업 개체가 벗어나기를 허락하지 않으면(접근 거부) 벗어나지 않고 다시 시도한다.
        if (!Create(path, commandLine, flags | CreateBreakawayFromJob, directory, out var info)
            && !Create(path, commandLine, flags, directory, out info))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "프로세스를 시작하지 못했습니다: " + path);
        // The process runs on after its handles are closed; only the PID is kept.
        CloseHandle(info.hThread);
        CloseHandle(info.hProcess);
        return info.dwProcessId;
    }

    private static bool Create(string path, string commandLine, uint flags, string directory, out ProcessInformation info)
    {
        // cb must hold the structure's size, or CreateProcessW rejects the call.
        var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // Handles are not inherited, so the caller's pipes are not passed on. A null environment
        // gives the child the parent's environment. The command line is a writable buffer because
        // CreateProcessW may change it.
        return CreateProcessW(path, new System.Text.StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero,
            false, flags, IntPtr.Zero, directory, ref startup, out info);
    }

    /// <summary>
    /// Field order and types follow the Win32 STARTUPINFOW layout for marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string applicationName, System.Text.StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
