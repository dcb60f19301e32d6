/*
 * Docks a WPF editor window beside the main window of a running "Hwp" process and keeps it there
 * as that window moves, is minimised, is raised or closes. Probe picks the window, side and zone
 * from the editor's visible frame and the cursor, and UserMoved docks or undocks on that decision.
 * Dock installs out-of-context WinEvent hooks for the target process, and OnEvent turns those
 * events into Follow, hide, show or raise calls. Follow gets the frame from Target and either
 * places it at once or glides to it on a timer through Place. All of this runs on the UI thread
 * and uses the shared handles _self and _hancom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValsaNix.Views;

public sealed class HancomDock : IDisposable
{
    private readonly Window _window;
    /// <summary>
    /// The editor's own handle, refreshed from the WPF window on each Dock and Probe.
    /// </summary>
    private nint _self;
    /// <summary>
    /// The window being followed; zero means not docked, and Docked is derived from it.
    /// </summary>
    private nint _hancom;
    /// <summary>
    /// Each WinEvent hook that Dock installs; Unhook removes them all.
    /// </summary>
    private readonly List<nint> _hooks = new();
    /// <summary>
    /// Kept in a field so the delegate stays reachable while native hooks still call it.
    /// </summary>
    private WinEventProc _proc = null!;
    /// <summary>
    /// True only while Place is inside SetWindowPos.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// A zero handle passed as the insert-after window means the top of the Z order.
    /// </summary>
    private static readonly nint HWND_TOP = IntPtr.Zero;
    public sealed record Snap(int Pid, nint Hancom, string Side, string Zone, RECT Target);

    /// <summary>
    /// In device-independent units; Target scales it by the DPI, so at 150% the cap is 960 pixels.
    /// </summary>
    public const double FitMaxWidth = 640;
    /// <summary>
    /// These reaches and margins are in screen pixels of visible frames.
    /// </summary>
    public const int SnapReach = 24;
    public const int ReleaseReach = 40;
    public const int ZoneMargin = 48;

    public string Side { get; set; } = "right";
    public string Zone { get; set; } = "full";

    public HancomDock(Window window) => _window = window;

    public bool Docked => _hancom != IntPtr.Zero;
    public nint DockedWindow => _hancom;
    public int DockedProcessId { get; private set; }
    public event Action<bool>? DockedChanged;
    public int? PreferredWidthPx { get; set; }

    /// <summary>
    /// Lists each "Hwp" process whose main window is on screen.
    /// </summary>
    public static List<(int Pid, nint Hwnd)> HancomWindows(int preferred)
    {
        var found = new List<(int, nint)>();
        foreach (var p in Process.GetProcessesByName("Hwp"))
        {
            try
            {
                if (p.MainWindowHandle != IntPtr.Zero && OnScreen(p.MainWindowHandle))
                    found.Add((p.Id, p.MainWindowHandle));
            }
            catch (InvalidOperationException) { } // process exited mid-listing
            finally { p.Dispose(); }
        }
        // OrderBy is stable, so the preferred process comes first and the others keep their
        // listing order.
        return found.OrderBy(w => w.Item1 == preferred ? 0 : 1).ToList();
    }

    // The main window of the given Hancom process, if it is on screen.
    public static nint HancomWindow(int processId)
    {
        try
        {
            // Zero or negative ids are skipped; GetProcessById throws ArgumentException when no
            // process has that id.
            if (processId > 0)
            {
                var h = Process.GetProcessById(processId).MainWindowHandle;
                if (h != IntPtr.Zero && OnScreen(h)) return h;
            }
            return IntPtr.Zero;
        }
        catch (ArgumentException) { return IntPtr.Zero; }
    }

    // A window counts as on screen when it is visible and not cloaked by DWM.
    private static bool OnScreen(nint hwnd) =>
        IsWindowVisible(hwnd) && (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, 4) != 0 || cloaked == 0);

    /// <summary>
    /// When set, Cursor returns this instead of the real pointer position.
    /// </summary>
    public static Func<(int X, int Y)>? CursorForTests { get; set; }
    public static (int X, int Y) Cursor()
    {
        if (CursorForTests is { } test) return test();
        GetCursorPos(out POINT p);
        return (p.X, p.Y);
    }

    /// <summary>
    /// Returns false, leaving the editor undocked, when either handle is zero or the target window
    /// is gone.
    /// </summary>
    public bool Dock(int hancomProcessId, bool animate = false, nint preferredWindow = default)
    {
        // Taken before Unhook clears _hancom, so DockedChanged fires only on the step from
        // undocked to docked.
        bool wasDocked = Docked;
        Unhook();
        _self = new WindowInteropHelper(_window).Handle;
        // A given preferredWindow wins over the lookup by process. The hooks are still scoped to
        // hancomProcessId, so that window must belong to this process or its events never arrive.
        nint hancom = preferredWindow != IntPtr.Zero
            ? preferredWindow
            : HancomWindow(hancomProcessId);
        if (_self == IntPtr.Zero || hancom == IntPtr.Zero || !IsWindow(hancom)) return false;

        _hancom = hancom;
        DockedProcessId = hancomProcessId;
        _proc = OnEvent;
        // Thread 0 with a process id hooks every thread of that process. Out-of-context callbacks
        // arrive on this thread's message loop.
        uint pid = (uint)hancomProcessId;
        _hooks.Add(SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, _proc, pid, 0, WINEVENT_OUTOFCONTEXT));
        _hooks.Add(SetWinEventHook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND,
            IntPtr.Zero, _proc, pid, 0, WINEVENT_OUTOFCONTEXT));
        _hooks.Add(SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _proc, pid, 0, WINEVENT_OUTOFCONTEXT));
        _hooks.Add(SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_DESTROY,
            IntPtr.Zero, _proc, pid, 0, WINEVENT_OUTOFCONTEXT));
        // Placing the editor before raising the event lets handlers see it already in place.
        Follow(animate);
        if (!wasDocked) DockedChanged?.Invoke(true);
        return true;
    }

    public void Undock()
    {
        StopGlide();
        bool wasDocked = Docked;
        Unhook();
        if (wasDocked) DockedChanged?.Invoke(false);
    }

    private void Unhook()
    {
        // A failed SetWinEventHook returns zero, so such entries are skipped.
        foreach (var h in _hooks.Where(h => h != IntPtr.Zero)) UnhookWinEvent(h);
        _hooks.Clear();
        _hancom = IntPtr.Zero;
        DockedProcessId = 0;
    }

    // Reports the Hancom window the editor would dock to, and the side and zone
    // that would win there, from the window's frame and the cursor, without
    // moving anything.
    public Snap? Probe(int preferredPid, RECT? proposedRaw = null, Snap? holding = null)
    {
        _self = new WindowInteropHelper(_window).Handle;
        // The editor's visible frame, which is replaced below by the proposed one while dragging.
        if (_self == IntPtr.Zero || !Frame(_self, out var mine)) return null;
        if (proposedRaw is { } raw)
        {
            var (l, t, r, b) = Insets();
            // The proposed rectangle is an outer window rectangle; compare visible frames.
            mine = new RECT { Left = raw.Left + l, Top = raw.Top + t, Right = raw.Right - r, Bottom = raw.Bottom - b };
        }
        var cursor = Cursor();
        Snap? best = null;
        int bestD = int.MaxValue;
        // The docked process is tried first, else the held one, else the preferred one.
        int bestPid = Docked ? DockedProcessId : holding?.Pid ?? preferredPid;
        foreach (var (pid, hancom) in HancomWindows(bestPid))
        {
            if (hancom == _self) continue;
            if (!Frame(hancom, out var target)) continue;
            if (IsIconic(hancom)) continue;
            // A window is a candidate only if it shares some vertical span with the editor or the
            // cursor is level with it.
            bool overlap = mine.Top < target.Bottom && mine.Bottom > target.Top;
            bool cursorInBand = cursor.Y >= target.Top && cursor.Y <= target.Bottom;
            if (!overlap && !cursorInBand) continue;
            bool held = holding is not null && holding.Hancom == hancom;
            // Distance from the editor's facing edge to the target's edge. It becomes int.MaxValue
            // when out of reach, so 30 pixels docks only if this side is already held (reach 40,
            // not 24).
            int Near(int edge, int windowEdge, string side)
            {
                int d = Math.Abs(windowEdge - edge);
                // A held column is only released beyond the wider reach.
                int reach = held && holding!.Side == side ? ReleaseReach : SnapReach;
                return d > reach ? int.MaxValue : d;
            }
            int dRight = Near(target.Right, mine.Left, "right");
            int dLeft = Near(target.Left, mine.Right, "left");
            if (dRight == int.MaxValue && dLeft == int.MaxValue) continue;

            // On a tie the right side wins.
            string side = dRight <= dLeft ? "right" : "left";
            // Close to both the top and bottom edges is the full column; otherwise
            // the nearer edge picks the upper or lower half. A held zone only flips
            // once the other edge is nearer by more than the margin.
            int topGap = Math.Abs(mine.Top - target.Top), botGap = Math.Abs(mine.Bottom - target.Bottom);
            int edge = Math.Max(ZoneMargin, (target.Bottom - target.Top) / 10);
            string zone = topGap <= edge && botGap <= edge ? "full"
                : topGap <= botGap ? "top" : "bottom";
            if (held && holding!.Side == side && zone != "full")
            {
                const int hysteresis = ZoneMargin;
                // Example: holding "top" with topGap 200 and botGap 170, the raw choice is
                // "bottom", but 170 + 48 > 200 keeps "top".
                if (holding.Zone == "top" && zone == "bottom"
                    && botGap + hysteresis > topGap) zone = "top";
                else if (holding.Zone == "bottom" && zone == "top"
                    && topGap + hysteresis > botGap) zone = "bottom";
            }

            // The nearest edge over all windows wins; the strict comparison keeps the earlier,
            // preferred window on a tie.
            int d = Math.Min(dRight, dLeft);
            if (d < bestD)
            {
                // The stored target is the visible frame that Target computes, not an outer window
                // rectangle.
                var (dx, dy, dw, dh) = Target(target, mine, side, zone, hancom);
                best = new Snap(pid, hancom, side, zone,
                    new RECT { Left = dx, Top = dy, Right = dx + dw, Bottom = dy + dh });
                bestD = d;
            }
        }
        return best;
    }

    // A move that docks nowhere undocks; otherwise the editor docks to the
    // decided Hancom, side and zone.
    public void UserMoved(int preferredPid, Snap? decided = null, bool useDecided = false)
    {
        // Skips a call made while Place is inside SetWindowPos.
        if (_moving) return;
        // useDecided lets a caller pass a null decision meaning "undock", which differs from
        // omitting it and probing now.
        Snap? next = useDecided ? decided : Probe(preferredPid);
        if (next is null)
        {
            if (Docked) Undock();
            return;
        }
        Side = next.Side;
        Zone = next.Zone;
        // Side and Zone are set first because Follow reads them when Dock places the window.
        Dock(next.Pid, animate: true, next.Hancom);
    }

    public const double GlideMs = 140;
    DispatcherTimer? _glide;
    RECT _glideFrom, _glideTo;
    DateTime _glideStart;

    /// <summary>
    /// Linear blend per edge, rounded; t = 0 gives a and t = 1 gives b.
    /// </summary>
    public static RECT Lerp(RECT a, RECT b, double t) => new RECT
    {
        Left = (int)Math.Round(a.Left + (b.Left - a.Left) * t),
        Top = (int)Math.Round(a.Top + (b.Top - a.Top) * t),
        Right = (int)Math.Round(a.Right + (b.Right - a.Right) * t),
        Bottom = (int)Math.Round(a.Bottom + (b.Bottom - a.Bottom) * t)
    };

    /// <summary>
    /// Cubic ease-out with t clamped to 0..1, for example EaseOut(0.5) = 0.875.
    /// </summary>
    public static double EaseOut(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>
    /// Widths of the invisible border on each side: the visible DWM frame measured inside
    /// GetWindowRect. All are zero if either call fails.
    /// </summary>
    private ValueTuple<int, int, int, int> Insets()
    {
        if (!Frame(_self, out var visible) || !GetWindowRect(_self, out var outer))
            return (0, 0, 0, 0);
        return (visible.Left - outer.Left, visible.Top - outer.Top,
            outer.Right - visible.Right, outer.Bottom - visible.Bottom);
    }

    // Callers reason in visible frames; SetWindowPos places outer rectangles.
    // The difference between the two is added back here.
    public RECT ToWindowRect(RECT visible)
    {
        // Example: a visible left edge of 100 with a 7-pixel left inset gives an outer left of 93.
        var (l, t, r, b) = Insets();
        return new RECT { Left = visible.Left - l, Top = visible.Top - t,
            Right = visible.Right + r, Bottom = visible.Bottom + b };
    }

    /// <summary>
    /// Recomputes the frame and glides to it.
    /// </summary>
    public void Refit() => Follow(animate: true);

    // Takes the editor's current width as the preferred width, then follows.
    public void Refresh()
    {
        if (Frame(_self, out var now)) PreferredWidthPx = now.Right - now.Left;
        Follow();
    }

    private void OnEvent(nint hook, uint e, nint hwnd, int idObject, int idChild, uint thread, uint _)
    {
        // Hooks report every object and window of the process, so only the followed window itself
        // counts.
        if (hwnd != _hancom || idObject != OBJID_WINDOW) return;
        switch (e)
        {
            case EVENT_OBJECT_DESTROY:
                Undock();
                // Hancom may close while minimised; the editor hidden with it is shown again.
                if (!IsWindowVisible(_self)) ShowWindow(_self, SW_SHOWNOACTIVATE);
                break;
            case EVENT_SYSTEM_MINIMIZESTART:
                // The editor hides while Hancom is minimised; the dock is kept.
                ShowWindow(_self, SW_HIDE);
                break;
            case EVENT_SYSTEM_MINIMIZEEND:
                ShowWindow(_self, SW_SHOWNOACTIVATE);
                Follow();
                break;
            case EVENT_SYSTEM_FOREGROUND:
                // Hancom came to the front: raise the editor with it, without
                // moving, sizing or activating it.
                SetWindowPos(_self, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                break;
            // Location changes follow without animation, so the editor tracks the window as it is
            // dragged.
            default: Follow(); break;
        }
    }

    private void Follow(bool animate = false)
    {
        // Does nothing while undocked, while either frame can't be read, or while the target is
        // minimised.
        if (!Docked || !Frame(_hancom, out var target) || !Frame(_self, out var mine)
            || IsIconic(_hancom)) return;
        var (x, y, w, h) = Target(target, mine, Side, Zone, _hancom);
        var to = ToWindowRect(new RECT { Left = x, Top = y, Right = x + w, Bottom = y + h });
        if (animate)
        {
            // The glide starts from the current outer rectangle, in the same space as the target.
            GetWindowRect(_self, out var mineNow);
            Glide(mineNow, to);
        }
        else
        {
            // An immediate placement cancels any glide that would otherwise overwrite it on its
            // next tick.
            StopGlide();
            Place(to);
        }
    }

    public void Place(RECT r)
    {
        _moving = true;
        try
        {
            // Sets the outer rectangle without changing Z order or activating the editor.
            SetWindowPos(_self, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                SWP_NOZORDER | SWP_NOACTIVATE);
        }
        finally
        {
            _moving = false;
        }
    }

    private void Glide(RECT from, RECT to)
    {
        // A new Glide during a running one restarts timing from the new start, and the one timer
        // and handler are reused.
        _glideFrom = from;
        _glideTo = to;
        _glideStart = DateTime.UtcNow;
        if (_glide is null)
        {
            _glide = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(15)
            };
            _glide.Tick += (_, _) =>
            {
                // Fraction of GlideMs elapsed; at 1 or more the exact target is placed and the
                // timer stops.
                var k = (DateTime.UtcNow - _glideStart).TotalMilliseconds / GlideMs;
                Place(k >= 1 ? _glideTo : Lerp(_glideFrom, _glideTo, EaseOut(k)));
                if (k >= 1) _glide.Stop();
            };
        }
        _glide.Start();
    }

    private void StopGlide() => _glide?.Stop();

    // The editor's frame beside Hancom: the wanted side unless only the other
    // side has room, at the preferred width (else the room there, up to the
    // fit maximum), kept inside the work area, full height or one half.
    private (int X, int Y, int W, int H) Target(RECT h, RECT s, string wantedSide, string zone, nint hancom)
    {
        var area = WorkArea(hancom);
        // MinWidth, MinHeight and FitMaxWidth are in DIPs and are turned into pixels with the
        // horizontal scale.
        double scale = VisualTreeHelper.GetDpi(_window).DpiScaleX;
        int minW = (int)Math.Ceiling(_window.MinWidth * scale);
        int maxW = (int)(FitMaxWidth * scale);
        int minH = (int)Math.Ceiling(_window.MinHeight * scale);
        int roomRight = area.Right - h.Right;
        int roomLeft = h.Left - area.Left;
        string side = wantedSide;
        // The side flips only when the wanted side is too narrow for the minimum width and the
        // other side is wide enough.
        if (side == "right" && roomRight < minW && roomLeft >= minW) side = "left";
        else if (side == "left" && roomLeft < minW && roomRight >= minW) side = "right";
        int room = side == "right" ? roomRight : roomLeft;
        // With no side wide enough, the width falls back to the preferred width, else the editor's
        // current width, at least minW.
        if (room < minW) room = PreferredWidthPx ?? Math.Max(minW, s.Right - s.Left);
        // A preferred width is capped by the room but never below minW. Without one, the room is
        // clamped between minW and the fit maximum.
        int width = PreferredWidthPx is int preferred
            ? Math.Max(minW, Math.Min(preferred, room))
            : Math.Clamp(room, minW, Math.Max(minW, maxW));
        int x = side == "right" ? h.Right : h.Left - width;
        // Keeps the editor inside the work area horizontally, even if that makes it overlap the
        // target.
        x = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - width));
        int top = Math.Max(h.Top, area.Top);
        int bottom = Math.Min(h.Bottom, area.Bottom);
        int height = bottom - top;
        // Example: top 0, bottom 1000 gives half 500, so "bottom" starts at y = 500. A half never
        // goes below minH or above the full height.
        int half = Math.Max(minH, height / 2);
        return zone switch
        {
            "top" => (x, top, width, Math.Min(height, half)),
            "bottom" => (x, Math.Max(top, bottom - half), width, Math.Min(height, half)),
            _ => (x, top, width, height)
        };
    }

    private static bool Frame(nint hwnd, out RECT rect)
    {
        // DWM extended frame bounds exclude invisible resize borders; GetWindowRect is the
        // fallback when the DWM call returns a failure code.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf<RECT>()) == 0)
            return true;
        return GetWindowRect(hwnd, out rect);
    }

    private static RECT WorkArea(nint hwnd)
    {
        // cbSize must be set before GetMonitorInfo fills the structure.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info);
        // The work area of the nearest monitor, which excludes space taken by taskbars.
        return info.rcWork;
    }

    public void Dispose() => Undock();

    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const uint EVENT_SYSTEM_MINIMIZESTART = 22;
    private const uint EVENT_SYSTEM_MINIMIZEEND = 23;
    private const uint EVENT_OBJECT_DESTROY = 32769;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 32779;
    private const uint WINEVENT_OUTOFCONTEXT = 0;
    private const int OBJID_WINDOW = 0;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    private const uint SWP_NOSIZE = 1;
    private const uint SWP_NOMOVE = 2;
    private const uint SWP_NOZORDER = 4;
    private const uint SWP_NOACTIVATE = 16;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT rect, int size);

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Laid out like the Win32 RECT so it can be marshalled, and public because Snap exposes it.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Matches the native WinEventProc signature; the last argument is the event time.
    /// </summary>
    private delegate void WinEventProc(nint hook, uint e, nint hwnd, int idObject, int idChild, uint thread, uint time);
}
