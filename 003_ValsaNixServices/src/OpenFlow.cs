using System.Runtime.InteropServices;

namespace ValsaNix.Services;

/// <summary>
/// 한글로 문서를 여는 동안의 진행을 하나의 상태로 이어 보여줍니다.
///
/// 단계는 <see cref="Prepare"/>·<see cref="Download"/>·<see cref="Open"/>·
/// <see cref="Fit"/>·<see cref="Done"/>·<see cref="Error"/> 순서로 나아갑니다.
/// </summary>
public static class OpenFlow
{
    public const string Prepare = "prepare";   // 한글(HWP) 세션을 확보하는 중
    public const string Download = "download"; // 셀독스에서 받아 오는 중
    public const string Open = "open";         // 한글에서 여는 중
    public const string Fit = "fit";           // 열린 문서의 조판을 맞추는 중
    public const string Done = "done";         // 끝났습니다
    public const string Error = "error";       // 막혔습니다

    public sealed record State(string Name, string Stage, string Text, DateTime SinceUtc,
        string? Reason = null, int ProcessId = 0, Action? Retry = null, string? Detail = null);

    // 상태는 하나뿐이고 여러 스레드에서 불릴 수 있어, 읽기와 쓰기를 모두 자물쇠로 감쌉니다.
    private static readonly object Gate = new();
    private static State? _state;
    private static bool _cancelled;
    private static DateTime _doneUtc;

    /// <summary>지금 단계의 문장. 다운로드는 받은 양이 적혔으면 함께 보여줍니다.</summary>
    public static string Line(string stage, long? received = null, long? total = null) => stage switch
    {
        Prepare => "한글을 준비하고 있습니다",
        Download => "셀독스에서 문서를 받고 있습니다"
            + (total is > 0 ? $" ({Size(total.Value)})" : received is > 0 ? $" ({Size(received.Value)})" : ""),
        Open => "한글에서 여는 중입니다",
        Fit => "조판 맞추는 중",
        Done => "다 열었습니다",
        _ => "열지 못했습니다",
    };

    /// <summary>
    /// Below 1 MiB sizes are whole KB rounded down with a floor of 1, so 300 bytes shows "1 KB";
    /// 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / (1024.0 * 1024.0):0.0} MB";

    /// <summary>표시할 열기 상태. Done은 1초만 머물렀다가 정리됩니다.</summary>
    public static State? Current
    {
        get
        {
            lock (Gate)
            {
                // Done is cleared lazily here, on the first read more than one second after
                // Set(Done), so the clearing needs no timer; until then callers keep seeing the
                // finished state.
                if (_state is { Stage: Done } && DateTime.UtcNow - _doneUtc > TimeSpan.FromSeconds(1))
                    _state = null;
                return _state;
            }
        }
    }

    /// <summary>지금 단계가 from일 때만, 같은 열기의 다음 단계로 넘깁니다.</summary>
    public static void Advance(string from, string to)
    {
        lock (Gate)
        {
            // A no-op unless the stage is exactly from, so a late Advance after Cancel, Clear or
            // Fail cannot bring a finished or failed open back to life. Reason, Retry and Detail
            // are dropped on the new state.
            if (_state?.Stage != from) return;
            _state = new State(_state.Name, to, Line(to), DateTime.UtcNow, ProcessId: _state.ProcessId);
        }
    }

    /// <summary>
    /// 단계를 정합니다. 이름이나 프로세스 ID를 주지 않으면 지금 열기의 값을 이어 씁니다.
    /// 같은 단계가 다시 적히면 시작 시각은 그대로 둡니다.
    /// </summary>
    public static void Set(string stage, string? name = null, long? received = null, long? total = null, int processId = 0)
    {
        lock (Gate)
        {
            // 지난 열기에서 남은 중단 표시가 새 열기를 끊지 않게, 새 열기에서 지웁니다.
            if (stage == Prepare) _cancelled = false;
            // Passing no name keeps the current file's name; with no prior state it becomes an
            // empty string.
            name ??= _state?.Name ?? "";
            // A repeated stage keeps its start time, so progress updates during Download (new
            // received/total) don't reset the elapsed time shown.
            var since = _state?.Stage == stage ? _state.SinceUtc : DateTime.UtcNow;
            _state = new State(name, stage, Line(stage, received, total), since,
                ProcessId: processId == 0 ? _state?.ProcessId ?? 0 : processId);
            if (stage == Done) _doneUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// 열지 못한 이유를 사람이 읽을 말로 가려 오류 상태로 둡니다. retry가 있으면 같은 파일을
    /// 다시 열 수 있습니다. exception이 있으면 HResult도 분류에 씁니다.
    /// </summary>
    public static void Fail(string reason, Action? retry = null, Exception? exception = null)
    {
        Fail(Explain(reason, exception), retry);
    }

    private static void Fail((string Friendly, string? Detail) explained, Action? retry = null)
    {
        var (friendly, detail) = explained;
        // Logging happens outside the lock so ComLog cannot hold up other callers of the gate.
        if (detail is not null) ComLog.Warn($"열기 상태 창 오류: {friendly} — {detail}");
        lock (Gate)
        {
            // Fail replaces the state at any stage and keeps the name and process ID of the open
            // in progress.
            _state = new State(_state?.Name ?? "", Error, Line(Error), DateTime.UtcNow,
                Reason: friendly, ProcessId: _state?.ProcessId ?? 0, Retry: retry, Detail: detail);
        }
    }

    /// <summary>셀독스에서 문서를 받지 못했을 때의 오류 상태입니다. 다시 열기는 없습니다.</summary>
    public static void FailReceived(string reason)
    {
        // Blank reasons leave Detail null, so nothing is logged.
        var detail = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Fail((ReceivedLine(reason), detail));
    }

    /// <summary>
    /// 셀독스에서 문서를 받지 못한 이유를 가릅니다 — 받은 파일의 깨짐 · 너무 큰 파일 ·
    /// 받지 못함 가운데 하나입니다.
    /// </summary>
    public static string ReceivedLine(string? reason)
    {
        string raw = (reason ?? "").Trim();
        bool Has(string text) => raw.Contains(text, StringComparison.OrdinalIgnoreCase);
        // 받은 파일이 깨졌거나 비었거나 읽을 수 없는 경우입니다.
        if (Has("깨졌") || Has("비었") || Has("zip") || Has("HWPX") || Has("mimetype") || Has("읽지 못했"))
            return "셀독스에서 받은 파일이 깨졌습니다";
        // 너무 큰 파일은 받은 문장을 그대로 쓰되, 길면 짧은 문장으로 바꿉니다.
        if (Has("너무 큽니다"))
            return raw.Length > 60 ? "파일이 너무 커서 받지 못했습니다" : raw;
        return "셀독스에서 문서를 받지 못했습니다";
    }

    /// <summary>
    /// 한글에서 열지 못한 사정을 사람이 읽을 말과 원문으로 가릅니다.
    /// 셀독스에서 문서를 받지 못한 이유에는 이쪽 분류가 닿지 않습니다(<see cref="ReceivedLine"/>).
    /// </summary>
    public static (string Friendly, string? Detail) Explain(string? error, Exception? exception = null)
    {
        string raw = (error ?? exception?.Message ?? "").Trim();
        bool Has(string text) => raw.Contains(text, StringComparison.OrdinalIgnoreCase);

        // 이미 사람이 읽을 말이 앞에 붙어 있으면 그 말을 씁니다.
        int sep = raw.IndexOf(": ", StringComparison.Ordinal);
        // Only a prefix that starts with "문서는 열었지만" counts; the text before ": " is shown and the
        // rest kept as detail. Example: "문서는 열었지만 조판 실패: x" gives ("문서는 열었지만 조판 실패", "x").
        if (sep > 0 && raw[..sep].StartsWith("문서는 열었지만", StringComparison.Ordinal))
            return (raw[..sep], raw[(sep + 2)..]);

        // 메시지의 문장보다 먼저 HResult로 가립니다.
        int hr = exception?.HResult ?? 0;
        // Checks run in order and the first match wins, so a timeout message that also mentions
        // "corrupt" is reported as a timeout.
        if (exception is InvalidComObjectException || Has("separated from its underlying RCW"))
            return ("한글과 연결이 끊어졌습니다", raw.Length > 0 ? raw : null);
        if (hr is unchecked((int)0x800706BE) or unchecked((int)0x800706BA) or unchecked((int)0x80010108)
                or unchecked((int)0x80010114)
            || Has("0x800706BE") || Has("0x800706BA") || Has("0x80010108")
            || Has("RPC server") || Has("disconnected from its clients"))
            return ("한글이 닫혔거나 멈춰 연결이 끊어졌습니다", raw.Length > 0 ? raw : null);
        if (exception is TimeoutException || Has("timed out") || Has("시간 초과") || Has("초 안에 응답하지"))
            return ("한글이 제때 답하지 않았습니다", raw.Length > 0 ? raw : null);
        if (Has("손상") || Has("damaged") || Has("corrupt"))
            return ("파일이 손상되어 한글에서 열 수 없습니다", raw.Length > 0 ? raw : null);
        if (hr is unchecked((int)0x80040154) || Has("0x80040154") || Has("설치되어 있지 않습니다"))
            return ("한컴한글을 찾지 못했습니다 — 설치를 확인해 주세요", raw.Length > 0 ? raw : null);
        if (hr is unchecked((int)0x80080005)
            || Has("CO_E_SERVER_EXEC_FAILURE"))
            return ("한글을 시작하지 못했습니다", raw.Length > 0 ? raw : null);

        // 영문자가 없는 짧은 말은 이미 사람이 읽을 말로 설명된 것입니다.
        if (raw.Length is > 0 and <= 60
            && !raw.Replace("BckHWP", "").Any(c => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z')))
            return (raw, null);

        return ("한글에서 문서를 열지 못했습니다", raw.Length > 0 ? raw : null);
    }

    /// <summary>
    /// 열기를 중단하고 상태를 비웁니다. 준비나 받는 중이었으면, 뒤따라 들어오는 실패가
    /// 이유로 남지 않도록 중단 표시를 남깁니다.
    /// </summary>
    public static void Cancel()
    {
        lock (Gate)
        {
            if (_state is null) return;
            // The flag is set only for Prepare or Download; cancelling during Open or Fit just
            // clears the display.
            if (_state is { Stage: Prepare or Download })
                _cancelled = true;    // 따라 들어오는 실패가 같은 열기에 이유로 남지 않게 막습니다.
            _state = null;
        }
    }

    /// <summary>
    /// 다 연 뒤 「다 열었습니다」를 더 띄우지 않을 때 켭니다(그 사이 사용자가 파일을 직접 눌렀을 때).
    /// </summary>
    public static bool SuppressOpenDone { get; set; }

    /// <summary>열기 상태를 비웁니다.</summary>
    public static void Clear()
    {
        lock (Gate) _state = null;
    }

    /// <summary>마지막 받기 중단이 기록되어 있었는지 한 번 묻고 지웁니다.</summary>
    public static bool TakeCancelled()
    {
        // Reading also resets the flag, so one cancel silences at most one later failure.
        lock (Gate) { bool c = _cancelled; _cancelled = false; return c; }
    }
}
