/*
 * Starts an HWPFrame.HwpObject COM instance in a new Hwp process and adds late-bound helpers for
 * page count, block text and message box mode. CreateOwnedInstance records the Hwp process ids
 * that already exist before it creates the object. It then uses GetWindowThreadProcessId to find
 * the process that owns the object's first window, and retries if that process was already
 * running. Once it has a new process, it reports that pid through OwnedStarted and then calls
 * TakeSpareActivation. The helpers turn COM or binder failures into null, empty or fallback
 * results.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    /// <summary>
    /// Returns null both when the call fails and when PageCount is zero or negative, so callers
    /// never receive 0.
    /// </summary>
    private static int? ReadPageCount(object hwp)
    {
        try
        {
            var count = (dynamic)hwp;
            int n = Convert.ToInt32(count.PageCount);
            return n > 0 ? n : null;
        }
        catch
        {
            return null;
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint OwnedWindowProcessId(nint window, out uint pid);

    public static Action<int>? OwnedStarted { get; set; }

    internal static object CreateOwnedInstance()
    {
        // On a reused process, attempts 0 to 4 sleep 300, 600, 1200, 2400 and 4800 ms, and attempt
        // 5 throws. The COM catch below retries only while attempt is under 4, sleeping 200 <<
        // attempt; after that the exception propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var type = Type.GetTypeFromProgID("HWPFrame.HwpObject") ?? throw new InvalidOperationException("HANCOM_NOT_INSTALLED");
                // The snapshot is taken before creation, so a pid found in this set belongs to a
                // process that existed before this call.
                var before = Process.GetProcessesByName("Hwp").Select(p => p.Id).ToHashSet();
                var instance = Activator.CreateInstance(type) ?? throw new InvalidOperationException("COM_CREATE_FAILED");
                int windowPid = 0;
                // A failed window or pid lookup leaves windowPid at 0, which is treated the same
                // as a reused process.
                try { OwnedWindowProcessId((nint)(long)((dynamic)instance).XHwpWindows.Item(0).WindowHandle, out var wp); windowPid = (int)wp; } catch { }
                if (windowPid == 0 || before.Contains(windowPid))
                {
                    try { Marshal.FinalReleaseComObject(instance); } catch { }
                    if (attempt >= 5) throw new InvalidOperationException("SHARED_HANCOM_INSTANCE: 새 한글의 실제 창 프로세스를 확인하지 못했습니다. 기존 사용자 한글에는 접근하지 않았습니다.");
                    Thread.Sleep(300 << attempt);
                    continue;
                }
                OwnedStarted?.Invoke(windowPid);
                TakeSpareActivation(type, windowPid, before);
                return instance;
            }
            catch (COMException ex) when ((ex.HResult == unchecked((int)0x80010108) || ex.HResult == unchecked((int)0x800706BA)) && attempt < 4)
            {
                Thread.Sleep(200 << attempt);
            }
        }
    }

    internal static void TakeSpareActivation(Type type, int ownedPid, HashSet<int> before)
    {
        object? spare = null;
        try
        {
            spare = Activator.CreateInstance(type);
            if (spare == null) return;
            OwnedWindowProcessId((nint)(long)((dynamic)spare).XHwpWindows.Item(0).WindowHandle, out var wp);
            int sparePid = (int)wp;
            // A spare whose pid is 0, the owned pid or a pre-existing one is only released in
            // finally and never quit; a spare in another new process is quit.
            if (sparePid == 0 || sparePid == ownedPid || before.Contains(sparePid))
            {
                return;
            }
            try { ((dynamic)spare).Quit(); } catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            ComLog.Warn("한글의 남은 COM 연결 한 번을 받아 두지 못했습니다 — 다른 프로그램이 이 한글에 붙을 수 있습니다: " + ex.Message);
        }
        finally { if (spare != null) { try { Marshal.ReleaseComObject(spare); } catch { } } }
    }

    public static string BlockText(object hwpObject)
    {
        dynamic hwp = hwpObject;
        try
        {
            // A null or empty UNICODE result falls through to the TEXT format, where null becomes
            // an empty string.
            string result = hwp.GetTextFile("UNICODE", "saveblock");
            if (result != null && result.Length > 0) return result;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }

        try { return (string)hwp.GetTextFile("TEXT", "saveblock") ?? ""; }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return ""; }
    }

    public static IDisposable AnswerMessageBoxes(object hwpObject, int mode = 139297)
    {
        int original = 0;
        bool armed = false;
        // The value returned by SetMessageBoxMode is kept as original; if the call fails,
        // RestoreMode receives null instead.
        try { original = (int)((dynamic)hwpObject).SetMessageBoxMode(mode); armed = true; }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        return new RestoreMode(hwpObject, armed ? original : null);
    }
}
