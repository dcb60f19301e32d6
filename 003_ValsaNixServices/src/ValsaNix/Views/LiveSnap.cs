using System;
using System.Windows.Threading;

namespace ValsaNix.Views;

// While the editor is dragged, it is shown at the target its current docking
// decision resolves to, or at the dragged frame when there is none. A changed
// decision must hold for SettleMs before it is taken, and the window then
// glides to the new target.
public sealed class LiveSnap
{
    public const double SettleMs = 100; // how long a decision must hold before it takes the window
    readonly HancomDock _dock;
    readonly Func<int> _pid;
    readonly DispatcherTimer _timer;

    HancomDock.Snap? _applied;   // decision currently on screen
    HancomDock.Snap? _pending;   // decision being debounced away from it
    bool _hasPending;
    bool _dragging;
    bool _moved;
    bool _gliding;
    DateTime _pendingSince, _glideStart;
    HancomDock.RECT _intended, _shown, _glideFrom;

    public LiveSnap(HancomDock dock, Func<int> pid)
    {
        _dock = dock;
        _pid = pid;
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(15)
        };
        _timer.Tick += (_, _) =>
        {
            // The timer keeps ticking between move events so a pending decision can settle and a
            // glide can advance while the cursor is still.
            if (!_dragging) { _timer.Stop(); return; }
            var before = _shown;
            Update();
            // The window is moved only when the shown frame changed, avoiding a SetWindowPos every
            // 15 ms.
            if (!Same(before, _shown)) _dock.Place(_shown);
        };
    }

    // The drag starts at the frame the window has when it is grabbed.
    public void Begin(HancomDock.RECT grab)
    {
        _dragging = true;
        _moved = false;
        _gliding = false;
        _applied = null;
        _pending = null;
        _hasPending = false;
        _intended = _shown = grab;
        _timer.Start();
    }

    // A move event reported the window where it now is; the reply is where it
    // should be put instead.
    public HancomDock.RECT Moving(HancomDock.RECT intended)
    {
        _moved = true;
        _intended = intended;
        Update();
        return _shown;
    }

    public (HancomDock.Snap? Decision, bool Moved) End()
    {
        _dragging = false;
        _timer.Stop();
        // An unsettled pending decision wins at release, so letting go before SettleMs still docks
        // where the editor was dropped.
        return (_hasPending ? _pending : _applied, _moved);
    }

    // A decision that differs from the one on screen is debounced: it takes the
    // window only after it has held for SettleMs, and the window then glides
    // from where it is shown to the new target.
    void Update()
    {
        var decided = _dock.Probe(_pid(), _intended, _applied);
        // Returning to the decision already on screen cancels a pending change.
        if (SameSnap(decided, _applied)) _hasPending = false;
        else if (_hasPending && SameSnap(decided, _pending))
        {
            if ((DateTime.UtcNow - _pendingSince).TotalMilliseconds >= SettleMs)
            {
                _applied = decided;
                _hasPending = false;
                _gliding = true;
                _glideFrom = _shown;
                _glideStart = DateTime.UtcNow;
            }
        }
        else
        {
            // A new decision restarts the settle clock, so alternating decisions never take the
            // window.
            _pending = decided;
            _hasPending = true;
            _pendingSince = DateTime.UtcNow;
        }
        var window = _applied is { } d ? _dock.ToWindowRect(d.Target) : _intended;
        if (_gliding)
        {
            var k = (DateTime.UtcNow - _glideStart).TotalMilliseconds / HancomDock.GlideMs;
            // Once the glide completes, the shown frame tracks the target directly from the next
            // update.
            if (k >= 1) { _gliding = false; _shown = window; return; }
            _shown = HancomDock.Lerp(_glideFrom, window, HancomDock.EaseOut(k));
            return;
        }
        _shown = window;
    }

    static bool SameSnap(HancomDock.Snap? a, HancomDock.Snap? b)
        => a is null ? b is null : b is not null && a.Pid == b.Pid && a.Side == b.Side && a.Zone == b.Zone;

    static bool Same(HancomDock.RECT a, HancomDock.RECT b)
        => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
}
