/*
 * Main first hands the arguments to four worker and guard entry points, and returns as soon as one
 * of them returns true. Otherwise it may hand off to a separate runtime copy, and it falls back to
 * this copy if that copy fails to start. A named mutex then allows only one host. The tray context
 * runs, and temporary copies are cleaned up both before and after the message loop.
 */
using ValsaNix.Services;
using ValsaNix.Services.Balance;

namespace TalsaLor;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (HiddenPdfConversion.RunWorker(args))
            return;
        if (BalanceSimulation.RunWorker(args))
            return;
        if (OwnedHancomSpawner.RunWorker(args))
            return;
        if (HancomInputLock.RunGuard(args))
            return;
        // A non-null result names a runtime to start instead of this copy.
        var runtime = ZalreRel.Mcp.MelnotorHwpInstall.HandOff(
            "TalsaLor.exe", args);
        if (runtime is not null)
        {
            ComLog.Info($"MelnotorHWP 호스트: {AppContext.BaseDirectory} 대신 Runtime을 실행 — {runtime}");
            try
            {
                ZalreRel.Mcp.MelnotorHwpInstall.Start(runtime, args);
                return;
            }
            catch (Exception ex)
            {
                ComLog.Warn($"Runtime 호스트를 실행하지 못해 이 복사본으로 엽니다: {ex.Message}");
            }
        }

        // A second host fails to take ownership and exits at once. The using declaration releases
        // the mutex when Main ends.
        using var instance = new Mutex(
            true, ZalreRel.Mcp.McpHostIdentity.MutexName, out var firstInstance);
        if (!firstInstance)
            return;
        HancomInputLock.ReleaseStale();
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) =>
            ComLog.Warn(e.Exception.ToString());
        using var context = new TrayHostContext();
        if (args.Contains("--show-status"))
            context.ShowStatusOnStart();
        McpCallLog.Session("host", "start", new
        {
            pid = Environment.ProcessId,
            root = AppContext.BaseDirectory
        });
        HwpComService.CleanTemporaryCopies();
        try
        {
            // The finally block still cleans up and logs "stop" if the message loop throws.
            Application.Run(context);
        }
        finally
        {
            HwpComService.CleanTemporaryCopies();
            McpCallLog.Session("host", "stop", new
            {
                pid = Environment.ProcessId
            });
        }
    }
}
