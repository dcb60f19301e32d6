using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    public const int MessageBoxFirstButton = 0x11011;
    public const int MessageBoxFindStop = 0x22022;

    /// <summary>
    /// Win32 returns the owning thread id; the out parameter receives the process id.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint OwnedWindowProcessId(nint window, out uint pid);
}
