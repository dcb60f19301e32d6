using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// Freezes painting of Hancom's main window while the returned scope is alive.
/// </summary>
/// <remarks>
/// <c>LockWindowUpdate</c> is tried first; when it refuses, the window's own
/// <c>WM_SETREDRAW</c> flag is cleared instead.  On dispose the lock or flag is released and
/// the window is repainted in one pass.
/// </remarks>
internal sealed class HancomRedraw : IDisposable
{
    private const int WM_SETREDRAW = 0x000B;
    private const uint RDW_INVALIDATE  = 0x0001;
    private const uint RDW_ERASE       = 0x0004;
    private const uint RDW_ALLCHILDREN = 0x0080;
    private const uint RDW_UPDATENOW   = 0x0100;

    private readonly nint _window;
    private readonly bool _locked;

    /// <summary>
    /// Blocks drawing in the given window until the lock is cleared with a zero handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool LockWindowUpdate(nint hWnd);

    /// <summary>Toggles a window's own redraw flag — the fallback when no lock could be taken.</summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(nint hWnd, nint rect, nint region, uint flags);

    /// <summary>
    /// A zero handle means no window was chosen; the scope then does nothing in either direction.
    /// </summary>
    private HancomRedraw(nint window)
    {
        _window = window;
        if (window == nint.Zero)
        {
            return;
        }

        // LockWindowUpdate allows only one locked window system-wide, so it can fail when another
        // lock is held.
        _locked = LockWindowUpdate(window);
        if (!_locked)
        {
            // A zero wParam turns the window's redraw flag off until Dispose sends it back on.
            SendMessage(window, WM_SETREDRAW, nint.Zero, nint.Zero);
        }
    }

    /// <summary>
    /// Locks Hancom's main window against painting while the returned scope is alive.
    /// </summary>
    /// <param name="fileName">
    /// Name of the document being operated on.  Used to pick the Hancom window whose title
    /// contains it when several are open.
    /// </param>
    public static HancomRedraw Suspend(string fileName)
    {
        // Several Hwp processes can be running at once.  Prefer the single window whose title
        // names the file; otherwise use the only window there is; otherwise lock nothing.
        var windows = Process.GetProcessesByName("Hwp")
            .Select(p => (p.MainWindowHandle, p.MainWindowTitle))
            .Where(w => w.MainWindowHandle != nint.Zero)
            .ToList();
        // An empty fileName matches no window, so the choice falls back to the single-window rule.
        var named = windows
            .Where(w => !string.IsNullOrEmpty(fileName) && w.MainWindowTitle.Contains(fileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Two or more title matches, or several windows with no unique match, lock nothing rather
        // than risk freezing the wrong editor.
        return new HancomRedraw(named.Count == 1 ? named[0].MainWindowHandle
                              : windows.Count == 1 ? windows[0].MainWindowHandle
                              : nint.Zero);
    }

    public void Dispose()
    {
        if (_window == nint.Zero)
        {
            return;
        }

        // Release must mirror how the freeze was taken, since a lock and the redraw flag are
        // undone differently.
        if (_locked)
        {
            LockWindowUpdate(nint.Zero);
        }
        else
        {
            SendMessage(_window, WM_SETREDRAW, 1, nint.Zero);
        }

        // Neither release repaints by itself, so the window and its children are invalidated and
        // painted at once.
        RedrawWindow(_window, nint.Zero, nint.Zero,
            RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW);
    }
}
