/*
 * Runs one indicator window on its own STA thread with a private dispatcher loop, unless an
 * environment variable is "0", and lets other threads read from that window through its
 * dispatcher. Inspect throws until Start has built the window.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValsaNix.Services;

namespace ValsaNix.Views;

public static class LockIndicator
{
    private static readonly object Gate = new();
    private static LockIndicatorWindow? _window;

    public static void Start()
    {
        if (Environment.GetEnvironmentVariable("BCKHWP_LOCK_INDICATOR") == "0")
        {
            return;
        }

        lock (Gate)
        {
            // After a failed construction _window stays null, so a later Start tries again.
            if (_window is not null)
            {
                return;
            }

            // Start waits until the window thread ends construction, whether it succeeded or
            // failed, giving up after five seconds.
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    _window = new LockIndicatorWindow();
                }
                catch (Exception ex)
                {
                    ComLog.Warn($"작업 중 창을 만들지 못했습니다: {ex.Message}");
                }
                finally
                {
                    ready.Set();
                }

                // Without a window there is nothing to pump, so the thread ends.
                if (_window is not null)
                {
                    Dispatcher.Run();
                }
            })
            {
                IsBackground = true,
                Name = "BckHWP lock indicator"
            };
            // WPF windows need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait(TimeSpan.FromSeconds(5));
        }
    }

    internal static T Inspect<T>(Func<LockIndicatorWindow, T> read)
    {
        // A local copy keeps the null check and Invoke on the same reference.
        var window = _window;
        if (window is null)
        {
            throw new InvalidOperationException("작업 중 창이 없습니다.");
        }

        // Invoke runs read on the window's thread and blocks the caller until it returns.
        return window.Dispatcher.Invoke(() => read(window));
    }
}
