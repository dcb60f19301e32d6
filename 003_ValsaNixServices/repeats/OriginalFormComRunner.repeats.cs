// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/OriginalFormComRunner.cs, lines 10-14: OwnedWindowProcessId, declared again in OriginalFormComRunner.OwnedInstance.cs
    /// <summary>
    /// Win32 returns the owning thread id; the out parameter receives the process id.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint OwnedWindowProcessId(nint window, out uint pid);

// ---- from src/OriginalFormComRunner.cs, lines 7-7: MessageBoxFirstButton, declared again in OriginalFormComRunner.OpenAndConvert.cs
    public const int MessageBoxFirstButton = 0x11011;
