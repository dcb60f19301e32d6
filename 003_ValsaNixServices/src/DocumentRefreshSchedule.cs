namespace ValsaNix.Services;

/// <summary>
/// 문서 목록 자동 갱신의 시점. 패널 타이머가 틱마다 한글 창 목록을 넘기면, 창이 생기거나 없어졌을 때
/// (또는 지난 갱신 뒤에도 문서와 짝이 없는 창이 남았을 때) 갱신하라고 답한다. 한 번에 하나만 돌고,
/// 지난 갱신이 끝난 뒤 1초를 두며, 1분에 <see cref="FrequentPerMinute"/>번을 넘기면 그 분에는 5초 간격을 둔다.
/// </summary>
public sealed class DocumentRefreshSchedule
{
    private const int FrequentPerMinute = 6;
    private static readonly TimeSpan Spacing = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FrequentSpacing = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private HashSet<(int ProcessId, string Title)> _known = [];
    private DateTimeOffset _lastEnd = DateTimeOffset.MinValue;
    private DateTimeOffset _minuteStart = DateTimeOffset.MinValue;
    private int _inMinute;
    private bool _running;
    private bool _unmatched;

    /// <summary>이번 갱신을 부른 새 창 수.</summary>
    public int Added { get; private set; }
    /// <summary>이번 갱신을 부른 없어진 창 수.</summary>
    public int Removed { get; private set; }
    /// <summary>이번 분에 갱신이 잦아 5초 간격을 두는 중.</summary>
    public bool Warn { get; private set; }
    /// <summary>이번 갱신 때의 한글 창.</summary>
    public IReadOnlyList<HancomWindow> Windows { get; private set; } = [];

    /// <summary>지금 갱신할지 정한다. true면 갱신을 시작한 것으로 보고, <see cref="Complete"/>까지 다시 true를 주지 않는다.</summary>
    public bool Tick(IReadOnlyList<HancomWindow> windows, DateTimeOffset now, bool busy)
    {
        lock (_gate)
        {
            if (busy || _running) return false;
            var current = windows.Select(w => (w.ProcessId, w.Title)).ToHashSet();
            int added = current.Count(w => !_known.Contains(w)), removed = _known.Count(w => !current.Contains(w));
            if (added + removed == 0 && !_unmatched) return false;
            if (now - _minuteStart >= TimeSpan.FromMinutes(1))
            {
                _minuteStart = now;
                _inMinute = 0;
            }
            Warn = _inMinute >= FrequentPerMinute;
            if (now - _lastEnd < (Warn ? FrequentSpacing : Spacing)) return false;
            _known = current;
            Added = added;
            Removed = removed;
            Windows = windows;
            _inMinute++;
            _running = true;
            return true;
        }
    }

    /// <summary>갱신이 끝났다. 문서와 짝이 없는 창이 남았으면(unmatched) 다음 틱에 다시 갱신한다.</summary>
    public void Complete(DateTimeOffset now, bool unmatched)
    {
        lock (_gate)
        {
            _running = false;
            _unmatched = unmatched;
            _lastEnd = now;
        }
    }
}
