using System.Diagnostics;

namespace ValsaNix.Services;

/// <summary>COM(HWPFrame/OLE 오토메이션) 호출을 하나의 연산 안에서 누계하는 통계.</summary>
public static class ComTally
{
    /// <summary>연산 하나의 집계.</summary>
    public sealed class Scope : IDisposable
    {
        /// <summary>
        /// Guards against a second Dispose decrementing the shared depth twice, which would close
        /// an enclosing outer scope early.
        /// </summary>
        private bool _done;

        internal Scope() { }

        /// <summary>종류별 호출 수와 누계 시간(밀리초).</summary>
        public IReadOnlyDictionary<string, ComCallCount> Counts => Snapshot();

        /// <summary>한 번에 <see cref="SlowMs"/>를 넘긴 호출(최대 20건). <see cref="Counts"/>가 가리는 꼬리 지연을 드러낸다.</summary>
        public IReadOnlyList<string> Slow
        {
            get { lock (Gate) return _slow?.ToList() ?? new List<string>(); }
        }

        /// <summary>집계를 닫는다. 중첩된 바깥 연산이 남아 있으면 그 바깥이 닫힐 때까지 이어진다.</summary>
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            lock (Gate)
            {
                // Only the outermost scope clears the tallies; inner scopes just unwind the depth
                // so outer counting continues.
                if (--_depth != 0) return;
                _open = null;
                _slow = null;
            }
        }
    }

    private static readonly object Gate = new();
    private static Dictionary<string, (int Calls, long Ticks)>? _open;
    private static List<string>? _slow;
    private static int _depth;

    private const double SlowMs = 500;

    /// <summary>집계를 연다. 이미 열려 있으면 바깥 집계에 이어 센다.</summary>
    public static Scope Begin()
    {
        lock (Gate)
        {
            // The first Begin creates fresh tallies; nested Begin calls keep adding to the same
            // dictionary.
            if (_depth++ == 0)
            {
                _open = new Dictionary<string, (int Calls, long Ticks)>();
                _slow = new List<string>();
            }
        }
        return new Scope();
    }

    /// <summary>분류 시작. 바깥에 집계가 없으면 <c>0</c>을 돌려주고 아무 일도 하지 않는다.</summary>
    internal static long Start()
    {
        // Reads _open outside the lock as a cheap check; a 0 return makes Stop skip all work.
        return _open != null ? Stopwatch.GetTimestamp() : 0;
    }

    /// <summary><see cref="Start"/>가 돌려준 값으로 분류를 닫는다.</summary>
    internal static void Stop(string kind, long start)
    {
        if (start == 0) return;
        var ticks = Stopwatch.GetTimestamp() - start;
        lock (Gate)
        {
            // The scope may have closed between Start and Stop, so the call is dropped rather than
            // counted.
            if (_open == null) return;
            _open.TryGetValue(kind, out var prior);
            _open[kind] = (prior.Calls + 1, prior.Ticks + ticks);
            // Converts ticks to milliseconds, e.g. 5,000,000 ticks at 10,000,000 per second gives
            // 500 ms, which is not over SlowMs.
            var ms = ticks * 1000.0 / Stopwatch.Frequency;
            // Kinds prefixed "단계:" are step timings, not single calls, so they never fill the slow
            // list; the list caps at 20 entries.
            if (ms > SlowMs && _slow is { Count: < 20 } && !kind.StartsWith("단계:", StringComparison.Ordinal))
                _slow.Add($"{kind}#{prior.Calls + 1} {ms:0} ms");
        }
    }

    private static IReadOnlyDictionary<string, ComCallCount> Snapshot()
    {
        lock (Gate)
        {
            if (_open == null) return new Dictionary<string, ComCallCount>();
            // Ordinal key order keeps the snapshot stable across cultures.
            return _open.OrderBy(k => k.Key, StringComparer.Ordinal).ToDictionary(
                k => k.Key,
                k => new ComCallCount(k.Value.Calls, Math.Round(k.Value.Ticks * 1000.0 / Stopwatch.Frequency, 1)));
        }
    }

    /// <summary>두 집계를 합친다.</summary>
    public static IReadOnlyDictionary<string, ComCallCount> Merge(
        IReadOnlyDictionary<string, ComCallCount> a, IReadOnlyDictionary<string, ComCallCount> b)
    {
        var sum = new SortedDictionary<string, ComCallCount>(StringComparer.Ordinal);
        // Null inputs are treated as empty, so merging with a missing tally returns the other
        // unchanged.
        foreach (var counts in new[] { a, b })
            foreach (var (kind, count) in counts ?? new Dictionary<string, ComCallCount>())
                sum[kind] = sum.TryGetValue(kind, out var prior)
                    ? new ComCallCount(prior.Calls + count.Calls, Math.Round(prior.Ms + count.Ms, 1))
                    : count;
        return new Dictionary<string, ComCallCount>(sum);
    }

    /// <summary>건수·시간 요약(오래 걸린 종류부터).</summary>
    public static string Describe(IReadOnlyDictionary<string, ComCallCount> counts)
        => counts == null || counts.Count == 0
            ? ""
            : string.Join(" · ", counts.OrderByDescending(k => k.Value.Ms)
                .Select(k => $"{k.Key} {k.Value.Calls}회 {k.Value.Ms:0} ms"));
}
