namespace ValsaNix.Services;

/// <summary>
/// 쪽 훑기 화면이 비어 있지 않은 상태에서 한컴의 변경을 느끼는
/// 방법. 한 쪽의 본문 조판 몫(TextPrint — 머리말 제외)이나 쪽
/// 수가 화면에 받아 적은 때와 달라지면, 손보던 화면에 본문
/// 변경이 온 것이다(쪽 번호만 바뀐 놀음에는 TextPrint가 그대로
/// 라 뜨지 않는다).
/// </summary>
public sealed class PeekChangeWatch
{
    /// <summary>두 번 읽는 사이의 비움 — 이만큼 손을 놓아야 한다.</summary>
    public static readonly TimeSpan IdleBeforeRead = TimeSpan.FromSeconds(2);

    /// <summary>
    /// 자동으로 새로 읽는 한계. 오래 읽히지 않은 화면(손보던 큰 글
    /// 문서를 떠났다 돌아와 많이 밀린 경우)은 이만큼만 읽는다.
    /// </summary>
    public const long AutoReadMaxMs = 3000;

    /// <summary>
    /// Once set, this stays set until Reset; Observe never clears it.
    /// </summary>
    public bool Dirty { get; private set; }

    public void Reset()
    {
        _seen.Clear();
        _pages = null;
        Dirty = false;
    }

    /// <summary>손보던 솜씨(입력·이동)가 화면을 옮겼을 때 — 놀음이 아니다.</summary>
    public void MarkDirty() => Dirty = true;

    /// <summary>새로 읽힌 상태를 견준다. 본문 몫·쪽 수가 달라졌으면 다른 것이다.</summary>
    public bool Observe(PeekState state)
    {
        // An inactive state or a page below 1 leaves the state untouched.
        if (!state.Active || state.Page < 1) return Dirty;
        // The first reading only records the page count; a change is reported only from the second
        // reading on.
        if (_pages is int pages && pages != state.PageCount)
            Dirty = true;
        _pages = state.PageCount;
        // The first TextPrint seen for a page is kept as its baseline and is never overwritten, so
        // any later difference from it marks the view dirty.
        if (_seen.TryGetValue(state.Page, out var seen))
        {
            if (seen != state.TextPrint) Dirty = true;
        }
        else _seen[state.Page] = state.TextPrint;
        return Dirty;
    }

    /// <summary>지금 표시한 위치를 힌트 없이 놓고 다시 읽는 때(보이는 쪽이 앞으로 밀린다).</summary>
    public static bool AutoRead(bool dirty, TimeSpan idle, long lastReadMs,
        bool locked, bool busy)
        => dirty && !locked && !busy
           && idle >= IdleBeforeRead
           && lastReadMs <= AutoReadMaxMs;

    private readonly Dictionary<int, long> _seen = new();
    private int? _pages;
}
