namespace ValsaNix.Services;

/// <summary>
/// 지금 스레드에서 도는 한글 작업에 거는 취소 요청(토큰과 사유).
/// Enter로 건 범위가 끝나면 앞의 값으로 되돌린다.
/// </summary>
public static class HancomCancel
{
    /// <summary>
    /// Each thread keeps its own token; a thread that never entered holds the default token, which
    /// is never cancelled.
    /// </summary>
    [ThreadStatic] private static CancellationToken _token;
    [ThreadStatic] private static Func<string>? _reason;

    /// <summary>이 스레드에 취소 토큰과 사유를 건다; 돌려받은 것을 Dispose하면 앞의 값으로 돌아간다.</summary>
    public static IDisposable Enter(CancellationToken token, Func<string> reason)
    {
        // Saving the previous values lets nested Enter scopes restore the outer request in LIFO
        // order.
        var oldToken = _token;
        var oldReason = _reason;
        _token = token;
        _reason = reason;
        return new Scope(() =>
        {
            _token = oldToken;
            _reason = oldReason;
        });
    }

    /// <summary>취소가 요청되었는가?</summary>
    public static bool Requested => _token.IsCancellationRequested;

    /// <summary>취소가 요청되었으면 사유를 담아 OperationCanceledException을 던진다.</summary>
    public static void ThrowIfRequested()
    {
        if (_token.IsCancellationRequested)
            throw new OperationCanceledException(
                "한글 읽기를 멈췄습니다: " + (_reason?.Invoke() ?? "취소 요청") + ".", _token);
    }

    private sealed class Scope : IDisposable
    {
        private Action? _end;

        public Scope(Action end) => _end = end;

        /// <summary>
        /// Exchange makes a second Dispose a no-op. The restore writes the disposing thread's
        /// fields, so dispose on the thread that entered.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
