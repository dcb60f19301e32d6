using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using ValsaNix.ViewModels;

namespace ValsaNix.Services.Fit;

/// <summary>조판 맞춤 백그라운드 작업(<see cref="PaginateJobs"/>와 같은 식).
/// 쪽 수가 많은 문서는 조판 맞춤이 수 분 걸려<c>hwp-fit</c>의 짧은 응답 시간을 넘기고,
/// 그대로 기다리면 COM의 한 작업 슬롯을 그만큼 잡아 놓고 HWP로 돌아가지 못했다.</summary>
public static class FitJobs
{
    public const string StatusCommand = "fit-status";
    public const string CancelCommand = "fit-cancel";

    private sealed class Job
    {
        public required DateTime Started;
        public DateTime? Finished;
        public JsonObject? Result;     // 작업이 낸 응답
        public string? Error;
        public readonly FitProgress Progress = new();
        public string State = "running";    // running / done / failed / stopped
    }

    /// <summary>끝난 작업의 결과를 이만큼 남겨 둔다.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromHours(1);

    private static readonly ConcurrentDictionary<string, Job> Jobs = new(StringComparer.OrdinalIgnoreCase);

    public static bool Running => Jobs.Values.Any(j => j.State == "running");

    /// <summary><paramref name="work"/>를 백그라운드에서 돌린다.
    /// 응답은 <see cref="Status"/>에서 읽는다.</summary>
    public static void Start(string path, Func<FitProgress, Task<JsonObject>> work)
    {
        // Expired jobs are swept here as well as in Status, so a long run of starts with no
        // polling cannot pile up finished entries older than Keep.
        Forget();
        var job = new Job { Started = DateTime.UtcNow };
        // Overwrites any earlier job for the same path, case-insensitively; a poll afterwards sees
        // only the newest job.
        Jobs[path] = job;
        _ = Task.Run(async () =>
        {
            try
            {
                job.Result = await work(job.Progress);
                // A result whose "stopped" field is "user" or "user-input" counts as a stop, not a
                // finish; any other value, or none, means done.
                job.State = (string?)job.Result["stopped"] is "user" or "user-input" ? "stopped" : "done";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                job.Error = ex.Message;
                job.State = "failed";
                ComLog.Warn($"조판 맞춤 실패({Path.GetFileName(path)}): {ex.GetType().Name}: {ex.Message}");
            }
            finally { job.Finished = DateTime.UtcNow; }
        });
    }

    /// <summary>지금 상태. 작업이 돌지 않는 경로는 <c>{"state":"none"}</c>.</summary>
    public static JsonObject Status(string? path)
    {
        Forget();
        if (string.IsNullOrWhiteSpace(path) || !Jobs.TryGetValue(path, out var job))
            return new JsonObject { ["ok"] = true, ["state"] = "none" };
        var o = new JsonObject
        {
            ["ok"] = true,
            ["state"] = job.State,
            ["elapsedMs"] = (long)((job.Finished ?? DateTime.UtcNow) - job.Started).TotalMilliseconds,
        };
        // 작업이 아직 돌고 있어도 초안이 나와 있으면 마무리 중인 멈춤으로 알리고 그 초안을 결과로 낸다.
        if (job.State == "running" && job.Progress.Early is { } early)
        {
            // Reported as stopped while State is still running; the early draft takes the place of
            // progress and of any later result.
            o["state"] = "stopped";
            o["finishing"] = true;
            o["result"] = early.DeepClone();
            return o;
        }
        if (job.State == "running" && job.Progress.Snapshot() is { } snap) o["progress"] = snap;
        if (job.Result is not null) o["result"] = job.Result.DeepClone();
        if (job.Error is not null) o["error"] = job.Error;
        return o;
    }

    public static JsonObject Cancel(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Jobs.TryGetValue(path, out var job) || job.State != "running")
            return new JsonObject { ["ok"] = false, ["error"] = "none" };
        // The stop request carries no path, so it is not aimed at this job alone; the job changes
        // state only when its work returns.
        FitRun.RequestStop("user");
        return new JsonObject { ["ok"] = true };
    }

    private static void Forget()
    {
        foreach (var (key, job) in Jobs)
            if (job.Finished is { } t && DateTime.UtcNow - t > Keep)
                Jobs.TryRemove(key, out _);
    }
}

/// <summary>조판 맞춤 진행 상태. 여러 스레드가 읽고 쓰므로 잠근다.</summary>
public sealed class FitProgress
{
    private readonly object _gate = new();
    private string? _stage;
    private string? _roundStage;
    private string? _workStage;
    private int _workPage;
    private int _page, _pages, _round, _rounds;
    private JsonObject? _early;

    /// <summary>측정이 아닌 단계 가운데 마지막으로 진행된 단계와 그 단계에서 가장 큰 쪽,
    /// 바퀴를 세는 단계라면 그 바퀴. 그런 단계가 없으면 <c>("measure", 0, 0)</c>.</summary>
    public (string Stage, int Page, int Round) LastWork()
    {
        lock (_gate)
            return _workStage is null ? ("measure", 0, 0)
                : (_workStage, _workPage, _workStage == _roundStage ? _round : 0);
    }

    public void Set(string stage, int page = 0, int? pages = null)
    {
        lock (_gate)
        {
            _stage = stage;
            _page = page;
            if (pages is { } p) _pages = p;
            // Entering a stage that does not count rounds clears the round counters, but measuring
            // leaves them alone so a round survives measure passes.
            if (stage != "measure" && stage != _roundStage) { _round = 0; _rounds = 0; }
            // 측정이 아닌 단계마다 그 단계에서 지금까지 가장 큰 쪽을 남긴다.
            if (stage != "measure")
            {
                // Within one stage the largest page is kept, e.g. pages 3, 7, 5 keep 7; a new
                // stage starts again from its own page.
                var workPage = stage == _workStage ? Math.Max(_workPage, page) : page;
                _workStage = stage;
                _workPage = workPage;
            }
        }
    }

    /// <summary>바퀴를 세는 단계의 지금 바퀴를 기록한다. 늘 true.</summary>
    public bool Round(string stage, int round, int rounds)
    {
        lock (_gate)
        {
            // Marks this stage as both the round stage and the last work stage, so LastWork
            // reports this round.
            _roundStage = stage; _round = round; _rounds = rounds;
            _stage = stage; _page = 0;
            _workStage = stage;
        }
        return true;
    }

    public (string Stage, int Page, int Pages, int Round, int Rounds) Now()
    { lock (_gate) return (_stage ?? "", _page, _pages, _round, _rounds); }

    /// <summary>작업이 끝나기 전에 나온 결과 초안. 있으면 <see cref="FitJobs.Status"/>가 이것을 결과로 낸다.
    /// 처음 낸 것만 남는다.</summary>
    public JsonObject? Early { get { lock (_gate) return _early; } }

    public void PublishEarly(JsonObject result)
    { lock (_gate) _early ??= result; }

    public JsonObject? Snapshot()
    {
        lock (_gate)
        {
            if (_stage is null) return null;
            var o = new JsonObject { ["stage"] = _stage, ["page"] = _page, ["pages"] = _pages };
            // Round fields appear only once a round above zero has been set.
            if (_round > 0) { o["round"] = _round; o["rounds"] = _rounds; }
            return o;
        }
    }
}
