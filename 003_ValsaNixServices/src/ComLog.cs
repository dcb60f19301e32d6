using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>
/// 한글 COM 호출 상태 로그(com.log).
///
/// MelnotorSheet가 MelnotorLedger.log로 모듈의 마지막 추적 지점을 남기듯, 한글 호출·
/// 전용 스레드의 동작을 기록해 멈춤이 났을 때 "어느 호출에서, 얼마나 지연됐는가"를
/// 읽도록 한다.
/// </summary>
public static class ComLog
{
    /// <summary>
    /// 이 시간 이상 걸린 호출만 기록한다(느린 호출 단서).
    /// </summary>
    public const long SlowCallMs = 1000;

    /// <summary>
    /// 현재 진행 중인 COM 호출 이름과 그 시작 시각.
    /// </summary>
    public static volatile string CurrentOp = "(idle)";
    /// <summary>
    /// Not volatile, so a timeout snapshot on another thread may pair CurrentOp with an older start
    /// time.
    /// </summary>
    public static DateTime OpStarted;

    public static void Trace(string operation)
    {
        CurrentOp = operation;
        OpStarted = DateTime.Now;
    }

    public static void TraceEnd(string operation, long elapsedMs)
    {
        CurrentOp = "(idle)";
        // Calls under SlowCallMs finish silently; a call taking exactly 1000 ms is logged.
        if (elapsedMs >= SlowCallMs)
        {
            WriteLog($"COM◀ {operation} OK ({elapsedMs}ms, 느림)");
        }
    }

    public static void TraceError(string operation, Exception ex)
    {
        // Resets to idle so a later timeout does not blame the failed call.
        CurrentOp = "(idle)";
        WriteLog($"COM✖ {operation} FAIL: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>전용 스레드가 poll 데드라인 안에 응답하지 못했을 때의 진단 스냅샷.</summary>
    public static void TraceTimeout(int timeoutMs)
    {
        string op = CurrentOp;
        // The sentinel "(idle)" means no call is in flight, so elapsed time is shown as "-"
        // instead of counting from a stale OpStarted.
        string elapsed = op == "(idle)" ? "-" : $"{(DateTime.Now - OpStarted).TotalSeconds:F1}초";
        string hwp = "(확인 불가)";
        // Process inspection can throw while processes exit; failures are swallowed so the timeout
        // line is always written, falling back to the default text.
        try
        {
            var procs = Process.GetProcessesByName("Hwp");
            hwp = procs.Length == 0
                ? "프로세스 없음 (한글 종료됨)"
                : string.Join(", ", procs.Select(p => $"PID={p.Id} Responding={p.Responding} Mem={p.WorkingSet64 / 1024 / 1024}MB"))
                    + " · " + HancomWindows.Describe(HancomWindows.List());
        }
        catch { }

        WriteLog($"⚠ COM 타임아웃 {timeoutMs}ms! 작업: {op}, 경과: {elapsed}, 한글: {hwp}");
    }

    public static void Info(string message) => WriteLog(message);
    public static void Warn(string message) => WriteLog($"⚠ {message}");

    private static void WriteLog(string message)
    {
        ZalreRel.Mcp.McpLogs.WriteLine("com", message);
    }
}
