/*
 * Compares the page layout stored in a FitSidecar with how the open Hangul document is paginated
 * right now, read through HwpComService.AuditLayout, and, when fix is true, edits the document to
 * close the differences. Run takes the input lock, the stop watcher and the progress reporting
 * around RunCore. RunCore measures once and judges that starting state, then runs a fixed order of
 * stages: table layout, page-top spacing, row heights, line fitting, line ends, table gaps and
 * page-break rules, re-reading the layout after any stage that changed something. Each change
 * becomes a JSON entry in one shared fixes array; later stages read it and Summary condenses it.
 * Stopping is cooperative: a stop request, user input into a locked Hangul window or the time
 * budget is checked between steps, and a stop seen for over 1.5 seconds publishes an early result
 * judged on the last completed read.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services.Fit;

/// <summary>
/// 쪽맞춤: 저장된 "셀독스" 쪽나눔(<c>FitSidecar</c>)과 한글이 지금 그 문서를 어떻게 쪽나누기 했는지
/// 대조해 틀어진 자리를 보고한다. <c>fix</c>이면 표 배치·문단 간격·자간·장평·행 높이를 한글에서 고쳐 맞춘다.
/// </summary>
public static class FitRun
{
    /// <summary>표 위아래 틈이 이보다 적게 어긋나면 맞았다</summary>
    public const double GapToleranceMm = 0.3;

    /// <summary>쪽 끝 틈을 문단 뒤 간격으로 메울 때, 표 바깥 여백을 늘릴 때 받아들이는 상한</summary>
    public const double MaxGapMm = 30;

    /// <summary>표 행 높이가 이보다 더 커졌을 때만 고친다</summary>
    public const double RowToleranceMm = 0.3;

    /// <summary>규칙 고침을 몇 번까지 되풀이할지</summary>
    public const int MaxRuleFixes = 12;

    /// <summary>줄 맞춤을 되풀이하는 횟수</summary>
    public const int MaxRounds = 4;

    /// <summary>자간이 이 값(%)을 넘게 바뀌면 억지로 맞춘 것으로 센다</summary>
    public const int ForcedSpacing = 15;

    /// <summary>장평이 이 값(%)보다 좁아지면 억지로 맞춘 것으로 센다</summary>
    public const int ForcedWidth = 90;

    /// <summary>결과 JSON 크기 상한 — 넘으면 <see cref="Limit"/>이 어긋난 목록을 줄인다</summary>
    public const int MaxResultBytes = 65536;

    /// <summary>HWP 단위(1/7200인치)로 본 1mm</summary>
    private const double HwpUnitsPerMm = 7200 / 25.4;

    /// <summary>멈추려는 이유 — 설정되면 다음 점검 자리에서 멈춘다</summary>
    private static volatile string? _stopRequest;

    /// <summary>진행 중인 맞춤을 멈추도록 요청한다 — 멈추기 전에 고친 것은 남는다.</summary>
    public static void RequestStop(string reason = "user")
    {
        // The field is volatile, so a timer callback or another thread sees the reason without
        // locking. The running fit only notices it at its next Stopping or ReRead check, and Run
        // clears it when it starts and when it ends, so a request made before Run begins is
        // dropped.
        _stopRequest = reason;
    }

    /// <summary>멈춤의 출처 — 요청된 멈춤, 또는 맞춤 도중 한글에 들어온 사용자 입력</summary>
    public static Func<string?> StopWatch(int pid)
    {
        // 입력 잠금이 걸린 한글에서만 사용자 입력을 멈춤으로 본다
        var watchInput = pid > 0 && HancomInputLock.IsHeld(pid);
        // Captured by the closure below: once user input has been detected it is remembered, so
        // later calls keep returning the same reason even after the lock is gone.
        string? detected = null;
        return () =>
        {
            // An explicit request always wins over input detection and is read fresh on every
            // call, so a later RequestStop still takes effect.
            if (_stopRequest is { } requested)
            {
                return requested;
            }

            // Input is only examined while nothing has been detected and the lock was held when
            // the watcher was built; for a read-only run pid is 0, so only an explicit request can
            // stop it.
            if (detected is null && watchInput)
            {
                // While the lock is still held, any blocked input counts as "user-input" and zero
                // blocked inputs leaves detected null so the next call looks again; once the lock
                // is gone, a Stopped event within the last minute means the user ended it
                // ("user"), and any other last event or none counts as "user-input".
                detected = HancomInputLock.IsHeld(pid)
                    ? HancomInputLock.BlockedInputs(pid) > 0 ? "user-input" : null
                    : HancomInputLock.LastEvent(pid, TimeSpan.FromMinutes(1))?.Kind == HancomInputLock.LockEvent.Stopped
                        ? "user" : "user-input";
            }

            // Null means keep going; any non-null string is the stop reason that ends up in the
            // result's "stopped" field.
            return detected;
        };
    }

    /// <summary>걸린 멈춤 요청을 푼다</summary>
    public static void ClearStop()
    {
        // Called by Run's finally as well, so a stop never carries over into the next run.
        _stopRequest = null;
    }

    /// <summary>맞춤 전체에 쓰는 기본 시간 — 넘기면 그때까지 한 것을 보고하고 멈춘다</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(13);

    /// <summary>줄 맞춤 단계는 전체 시한보다 이만큼 먼저 끝낸다 — 넘기면 <c>stageCapped</c>에 적는다</summary>
    public static readonly TimeSpan LinesReserve = TimeSpan.FromMinutes(4);

    /// <summary>줄 끝 맞춤 단계는 전체 시한보다 이만큼 먼저 끝낸다</summary>
    public static readonly TimeSpan EndsReserve = TimeSpan.FromMinutes(2);

    /// <summary>표 행 높이 맞춤에 쓰는 시간 상한</summary>
    public static readonly TimeSpan RowsBudget = TimeSpan.FromSeconds(120);

    /// <summary>문서의 쪽나눔을 다시 읽어 판단한다</summary>
    /// <param name="fix">어긋난 자리를 한글 문서에서 고친다. 아니면 읽고 대조하기만 한다.</param>
    /// <param name="budget">예산 — 안에 다 못 하면 찾은 것까지만 보고하고 멈춘다.
    /// <see langword="null"/>은 <see cref="Budget"/>.</param>
    public static JsonObject Run(HwpComService service, HwpDocumentInfo doc, string hwpxPath, FitSidecar sidecar, bool fix = true, FitProgress? progress = null, TimeSpan? budget = null)
    {
        // Clears a stale request left from an earlier run before the watcher is created.
        _stopRequest = null;
        // Uses the process id recorded with the document and otherwise looks up the Hangul
        // instance holding the document; 0 means no process was found.
        var pid = doc.AppProcessId > 0 ? doc.AppProcessId
            : HwpComService.FindHwpForDocument(doc.Key) is { } found ? HwpComService.AppProcessId(found) : 0;
        // Without a process the run still goes ahead, only without the input lock and without
        // user-input detection.
        if (fix && pid <= 0)
        {
            ComLog.Warn($"조판 맞춤: 한글 프로세스를 찾지 못해 맞춤 전체 입력 잠금을 걸지 못했습니다 ({doc.FileName}).");
        }

        // The lock lasts three minutes longer than the budget, so with the default 13-minute
        // budget it is held for up to 16 minutes; the using releases it when Run returns.
        // Read-only runs never take it.
        using var _ = pid > 0 && fix ? HancomInputLock.Hold(pid, "fit", (budget ?? Budget) + TimeSpan.FromMinutes(3)) : null;
        // Read-only runs pass pid 0, so only an explicit RequestStop can end them.
        var stopReason = StopWatch(fix ? pid : 0);
        // RunCore replaces HwpComService.FitStop with its own Stopping check; the previous value
        // is kept here and put back in the finally.
        var previousStop = HwpComService.FitStop;
        // A caller-supplied progress object lets the caller watch stages and receive the early
        // result; otherwise a private one is used.
        var shown = progress ?? new FitProgress();
        // Describes the running fit to the lock: the FitWork part passes the progress snapshot, an
        // action that requests a stop, and queries for whether a stop is pending and whether an
        // early result has been published.
        var work = new HancomInputLock.Work(
            "셀독스 조판에 맞추는 중", "셀독스",
            DateTime.UtcNow,
            () => null,
            new HancomInputLock.FitWork(shown.Now, () => RequestStop(), () => stopReason() is not null, () => shown.Early is not null));
        // Work is only registered for fixing runs, matching the EndWork in the finally.
        if (fix)
        {
            HancomInputLock.BeginWork(work);
        }

        // Stays null when RunCore throws, which makes the finally record an error instead of a
        // summary.
        JsonObject? result = null;
        try
        {
            return result = RunCore(service, doc, hwpxPath, sidecar, fix, shown, budget, stopReason);
        }
        finally
        {
            // Restoring FitStop and clearing the request happen for read-only runs too, since both
            // were touched regardless of fix.
            HwpComService.FitStop = previousStop;
            _stopRequest = null;
            if (fix)
            {
                HancomInputLock.EndWork(work);
                if (pid > 0)
                {
                    // Leaves a one-line outcome in the lock's event record for this process, built
                    // by Summary from the page counts.
                    HancomInputLock.Note(pid, HancomInputLock.LockEvent.Finished,
                        result is null ? "맞추지 못했습니다(오류)" : Summary(result));
                }
            }
        }
    }

    /// <summary>잠금 기록에 남길 결과 한 줄 — 쪽수로만 나타낸다.</summary>
    internal static string Summary(JsonObject result)
    {
        // Pages matched over pages total, with the stop page appended only when stoppedPage is
        // above 0; for 10 of 12 pages matched and a stop on page 7 both numbers and the page
        // appear. Missing counts read as 0.
        var text = $"쪽 {(int?)result["pagesMatched"] ?? 0}/{(int?)result["pagesTotal"] ?? 0} 맞음"
                 + ((int?)result["stoppedPage"] is > 0 and var stopped ? $", {stopped}쪽에서 멈춤" : "");
        // The stop reason picks the wording; a missing or unknown reason leaves just the page
        // counts.
        return (string?)result["stopped"] switch
        {
            "user" => $"멈춤 — {text}(맞춘 것은 남김)",
            "user-input" => $"한글 입력으로 멈춤 — {text}(맞춘 것은 남김)",
            "deadline" => $"시간이 다 됨 — {text}",
            _ => text,
        };
    }

    /// <summary>
    /// Runs the whole measure-and-correct sequence; the local functions at its end share its locals
    /// (fixes, report, lastRead, stop state) and are called both from this thread and from the
    /// timer callbacks.
    /// </summary>
    private static JsonObject RunCore(HwpComService service, HwpDocumentInfo doc, string hwpxPath, FitSidecar sidecar, bool fix, FitProgress? progress, TimeSpan? budget, Func<string?> stopReason)
    {
        // All time limits derive from this start: stopAt is the absolute deadline and each stage
        // deadline is stopAt minus a reserve.
        var started = DateTime.UtcNow;
        var stopAt = started + (budget ?? Budget);
        var capped = new JsonArray();
        var linesRetrySkipped = 0;
        progress ??= new FitProgress();
        progress.Set("measure", 0, sidecar.Pages.Count);
        // The first read runs without the cancellation wrapper ReRead uses, so a stop cannot
        // interrupt it.
        var read = service.AuditLayout(doc, false, false, null);

        var model = HwpxLayoutModel.Read(hwpxPath);
        var body = HwpxBodyText.Read(hwpxPath);
        // The runtime version is cut at the first '+', dropping everything after it; a '+' at
        // position 0 is left alone because cut must be positive.
        var version = McpCallLog.Runtime;
        var cut = version.IndexOf('+');
        if (cut > 0)
        {
            version = version[..cut];
        }

        // When the audit did not report the Hangul version, it is read through the document's COM
        // object; any binding or COM failure leaves it null.
        var hancom = read.HancomVersion;
        if (hancom is null && HwpComService.FindHwpForDocument(doc.Key) is { } hangleDoc)
        {
            try
            {
                hancom = (string?)hangleDoc.hwp.hwp.Version;
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
            {
                // 버전을 읽지 못하면 모르는 채로 둔다
            }
        }

        // Row spans, unsplittable tables and line positions come from the file at hwpxPath and are
        // read once; every later Judge reuses them, while the layout report itself is re-read from
        // Hangul after each stage.
        var rowSpans = FitMeasure.RowSpans(model);
        var unsplittable = FitMeasure.Unsplittable(model);
        var positions = HwpxBodyText.Positions(hwpxPath);
        // The last finished layout read; ReRead falls back to it when a read is skipped or
        // cancelled, and early results are judged on it.
        LayoutAuditReport lastRead = read;
        var readStopped = false;
        // An int rather than a bool so Interlocked.Exchange can guard PublishEarly across timer
        // threads.
        int earlyPublished = 0;
        // Set the first time NoteStop sees a stop reason; the 1.5-second wait before early
        // publishing is counted from it.
        DateTime? stopSeenUtc = null;
        // The judgement of the untouched document; it is the baseline copied into result["before"]
        // and is returned as is when nothing gets changed.
        var before = Judge(read);
        // A read-only run ends here with the starting judgement, trimmed by Limit.
        if (!fix)
        {
            return Limit(before);
        }

        var fixes = new JsonArray();
        var gapsSeen = new JsonArray();
        var report = read;
        // The measure time covers the first layout read, the file reads and the first judgement.
        var stageMs = new JsonObject { ["measure"] = (long)(DateTime.UtcNow - started).TotalMilliseconds };
        var lap = DateTime.UtcNow;
        (string Stage, int Page, int Round, bool Reading)? stoppedAt = null;
        // Guards stopSeenUtc and stoppedAt, which the 100 ms timer and the main thread both write
        // through NoteStop.
        var stopGate = new object();

        // 단계 사이가 아니어도 멈춤을 잡도록 주기적으로 본다
        using var watch = new System.Threading.Timer(_ => NoteStop(), null, 100, 100);
        // Lets HwpComService consult this run's Stopping while its own calls run; Run's finally
        // restores the earlier value.
        HwpComService.FitStop = Stopping;

        // Table layout goes first because it moves whole tables between pages; a re-read is only
        // needed when something was applied, and RevertTableLayout then checks on the fresh read
        // whether applied rowspan-break changes split at the stored rows.
        if (FixTableLayout(service, doc, sidecar, model, report, before, fixes, progress) > 0)
        {
            report = ReRead();
            if (RevertTableLayout(service, doc, sidecar, model, report, fixes) > 0)
            {
                report = ReRead();
            }
        }

        // Stage charges the time since the previous Stage call to the named stage.
        Stage("tableLayout");

        progress.Set("pageTop", 0, null);
        // Page-top spacing does not check Stopping first, unlike the stages that follow.
        if (FixPageTopSpacing(service, doc, sidecar, fixes, progress) > 0)
        {
            report = ReRead();
        }

        Stage("pageTop");

        if (!Stopping() && FixRowHeights(service, doc, sidecar, model, report, fixes, progress, stopAt) > 0)
        {
            report = ReRead();
        }

        Stage("rows");

        // Line fitting must end LinesReserve before the overall deadline; with the default
        // 13-minute budget that is 9 minutes after the start.
        var linesStop = StageStop(LinesReserve);
        // Shared across rounds so each (list, paragraph, lines) target is handed to FitLines at
        // most once; later rounds only try targets that are new or still unattempted.
        var tried = new HashSet<(int list, int paragraph, int lines)>();
        var skipped = 0;
        // Up to MaxRounds rounds, each followed by a re-read, ending early when a round changes
        // nothing, a stop is seen or the stage deadline passes.
        for (var round = 0; round < MaxRounds && !Stopping() && DateTime.UtcNow < linesStop; round++)
        {
            progress.Round("lines", round + 1, MaxRounds);
            if (FixLines(service, doc, sidecar, body, model, report, fixes, progress, linesStop, tried, ref skipped) == 0)
            {
                break;
            }

            report = ReRead();
        }

        // Only a positive count is kept, so the result field appears only when some targets were
        // left out as already tried.
        if (skipped > 0)
        {
            linesRetrySkipped = skipped;
        }

        // Marks the stage as cut short when its own deadline passed while the run as a whole was
        // not stopping.
        CapStage(linesStop, "lines");
        Stage("lines");

        // Line ends must finish EndsReserve before the deadline, two minutes later than line
        // fitting with the default values.
        var endsStop = StageStop(EndsReserve);
        if (!Stopping() && FixBreaks(service, doc, sidecar, model, report, positions, fixes, progress, endsStop) > 0)
        {
            report = ReRead();
        }

        CapStage(endsStop, "lineEnds");
        Stage("lineEnds");

        // Kept across both rounds so round two can compare each changed table's new gaps with
        // those seen when it was changed, and revert it if they did not improve.
        var margins = new Dictionary<int, TableGapState>();
        // progress.Round sits inside the loop condition and must return true for a round to run;
        // only the first round fills gapsSeen with the measured gaps, and a round that changes
        // nothing ends the loop.
        for (var round = 0; round < 2 && !Stopping() && progress.Round("tableGaps", round + 1, 2)
            && FixTableGaps(service, doc, sidecar, model, report, margins, fixes, progress, round == 0 ? gapsSeen : null) > 0; round++)
        {
            report = ReRead();
        }

        Stage("tableGaps");

        // Each rule round applies at most one change and re-reads: FixPush is tried first, and
        // FixLastLineRule runs only when FixPush returns false, both judged on the current report;
        // up to MaxRuleFixes rounds.
        for (var round = 0; round < MaxRuleFixes && !Stopping() && progress.Round("rule", round + 1, MaxRuleFixes)
            && (FixPush(service, doc, sidecar, Judge(report), FitMeasure.Pages(report.Outline, model), fixes, progress)
                || FixLastLineRule(service, doc, sidecar, Judge(report), fixes, progress)); round++)
        {
            report = ReRead();
        }

        Stage("rules");

        // The final judgement uses the latest report, with early set to false so shared arrays are
        // attached without copying.
        progress.Set("judge", 0, null);
        Stage("judge");
        return Finish(report, false);

        // 멈춤을 본 뒤 그때까지의 결과를 미리 내놓는다 — 한 번만
        void PublishEarly()
        {
            // The exchange lets only the first caller through, whether it comes from the 100 ms
            // watch timer or from ReRead's 200 ms timer.
            if (Interlocked.Exchange(ref earlyPublished, 1) != 0)
            {
                return;
            }

            try
            {
                // Judged on lastRead while the main thread may still be working, so Finish is
                // called with early set to copy the shared collections.
                progress.PublishEarly(Finish(lastRead, true));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The flag is put back on failure so a later stop check can try publishing again.
                Interlocked.Exchange(ref earlyPublished, 0);
                ComLog.Warn($"조판 맞춤 멈춤 결과를 미리 만들지 못했습니다: {ex.Message}");
            }
        }

        // 쪽나눔을 다시 읽는다 — 멈추면 읽기를 끊고 이전 읽기로 판단한다
        LayoutAuditReport ReRead()
        {
            // A stop already pending skips the read entirely and keeps the previous one, marking
            // the result as judged on an earlier read.
            if (stopReason() is not null)
            {
                readStopped = true;
                return lastRead;
            }

            progress.Set("measure", 0, null);
            using var cancel = new CancellationTokenSource();
            // Polls every 200 ms during the read; on a stop it cancels the token, which can
            // interrupt the read, and publishes the early result without waiting for the read to
            // end.
            using var watchStop = new System.Threading.Timer(_ =>
            {
                if (stopReason() is null)
                {
                    return;
                }

                try
                {
                    // The callback can still fire after the using block has disposed the token
                    // source, which throws ObjectDisposedException here; that case is ignored.
                    cancel.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                PublishEarly();
            }, null, 200, 200);
            try
            {
                // The read runs inside a HancomCancel scope bound to the token and the stop
                // reason, so cancelling the token can cut the layout read short.
                using (HancomCancel.Enter(cancel.Token, stopReason))
                {
                    lastRead = service.AuditLayout(doc, false, false, null);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex.InnerException is OperationCanceledException)
            {
                // A cancelled read leaves lastRead at the previous report because the assignment
                // never completed; the flag makes Complete say so.
                readStopped = true;
            }

            return lastRead;
        }

        // Every judgement pairs the stored sidecar with the current report, plus the data read
        // once from the file and the version strings.
        JsonObject Judge(LayoutAuditReport r) => FitJudge.Judge(sidecar, body, FitMeasure.Pages(r.Outline, model), version, hancom, FitMeasure.LineCounts(r.Outline), rowSpans, FitLines.HancomStarts(r, model, positions), unsplittable);

        void Stage(string stage)
        {
            var now = DateTime.UtcNow;
            // Adds to any time already recorded under the same name, so calling Stage twice with
            // one name sums both spans.
            stageMs[stage] = ((long?)stageMs[stage] ?? 0) + (long)(now - lap).TotalMilliseconds;
            lap = now;
        }

        // 멈춤을 처음 본 자리를 적고, 1.5초 넘게 이어지면 결과를 미리 내놓는다
        void NoteStop()
        {
            // The timer and the main thread can both arrive here; the lock makes the first-seen
            // time and place be set once.
            lock (stopGate)
            {
                if (stopReason() is null)
                {
                    return;
                }

                stopSeenUtc ??= DateTime.UtcNow;
                if (stoppedAt is null)
                {
                    var last = progress.LastWork();
                    // Reading is true when the current progress stage is empty or "measure",
                    // meaning a layout read was in progress when the stop was noticed.
                    stoppedAt = (last.Item1, last.Item2, last.Item3, progress.Now().Item1 is "" or "measure");
                }
            }

            // Outside the lock; a stop lasting past 1.5 seconds publishes the early result even if
            // the main thread is stuck in a long Hangul call.
            if (DateTime.UtcNow - stopSeenUtc > TimeSpan.FromSeconds(1.5))
            {
                PublishEarly();
            }
        }

        bool Stopping()
        {
            NoteStop();
            // Calls NoteStop first so the stop place is captured on the main thread too; passing
            // the deadline counts as stopping even without a reason.
            return DateTime.UtcNow >= stopAt || stopReason() is not null;
        }

        // With the default 13-minute budget and a 4-minute reserve, the stage deadline falls 9
        // minutes after the start.
        DateTime StageStop(TimeSpan reserve) => stopAt - reserve;

        // 단계 시한을 넘겼으면(전체가 멈춘 것이 아니라면) 그 단계를 잘린 것으로 적는다
        bool CapStage(DateTime stageStop, string stage)
        {
            // A stage counts as capped only when its own deadline passed and the run is not
            // stopping overall; a real stop is reported through "stopped" instead.
            if (DateTime.UtcNow < stageStop || Stopping())
            {
                return false;
            }

            capped.Add(stage);
            return true;
        }

        JsonObject Finish(LayoutAuditReport r, bool early)
        {
            // With no changes the starting judgement is the answer; an early result gets a copy so
            // that Complete does not write into the object the final result will reuse.
            if (fixes.Count == 0)
            {
                return Complete(early ? before.DeepClone().AsObject() : before);
            }

            // Re-judged on the given report, with the starting counts copied under "before" so
            // both states appear side by side.
            var result = Judge(r);
            result["before"] = new JsonObject
            {
                ["pagesMatched"] = before["pagesMatched"]!.DeepClone(),
                ["breaksFound"] = before["breaksFound"]!.DeepClone(),
                ["linesDiffer"] = before["linesDiffer"]?.DeepClone(),
                ["lineEnds"] = before["lineEnds"]?.DeepClone(),
                ["ruleDiffs"] = before["ruleDiffs"]!.DeepClone(),
                ["pagesAfterRuleDiff"] = before["pagesAfterRuleDiff"]!.DeepClone(),
            };
            (result["before"]!["lineEnds"] as JsonObject)?.Remove("bodyDiffer");
            // Early results copy the arrays because the main thread keeps adding to fixes, stageMs
            // and gapsSeen; the final result attaches them directly.
            result["fixes"] = early ? fixes.DeepClone() : fixes;
            result["fixSummary"] = Summary(fixes);
            result["stageMs"] = early ? stageMs.DeepClone() : stageMs;
            // gapsSeen holds only the first table-gap round's measurements.
            result["tableGaps"] = early ? gapsSeen.DeepClone() : gapsSeen;
            if (early)
            {
                result["judgedOnEarlierRead"] = true;
            }

            return Complete(result);
        }

        JsonObject Complete(JsonObject result)
        {
            // Total time from RunCore's start to this call, including the early-publish path.
            result["elapsedMs"] = (long)(DateTime.UtcNow - started).TotalMilliseconds;
            // A stop with no reason means the deadline passed, reported as "deadline".
            if (Stopping())
            {
                result["stopped"] = stopReason() ?? "deadline";
                // NoteStop records the stop place now if neither the timer nor Stopping has yet;
                // failing that, the last work from progress is used with Reading false.
                NoteStop();
                var last = progress.LastWork();
                var at = stoppedAt ?? (last.Item1, last.Item2, last.Item3, false);
                result["stoppedPage"] = at.Page;
                result["stoppedStage"] = at.Stage;
                // A round of 0 means the stage had no rounds, so the field is omitted.
                if (at.Round > 0)
                {
                    result["stoppedRound"] = at.Round;
                }

                if (at.Reading)
                {
                    result["stoppedWhileReading"] = true;
                }
            }

            // Set when any ReRead was skipped or cancelled, so the judgement may not show the
            // latest changes.
            if (readStopped)
            {
                result["judgedOnEarlierRead"] = true;
            }

            // Adds body and cell line counts: 120 body lines with 110 matched and 30 cell lines
            // with 25 matched give linesTotal 150 and linesMatched 135; a missing side counts as
            // 0.
            if (result["lineEnds"] is JsonObject ends)
            {
                result["linesTotal"] = ((int?)ends["body"]?["lines"] ?? 0) + ((int?)ends["cells"]?["lines"] ?? 0);
                result["linesMatched"] = ((int?)ends["body"]?["linesMatched"] ?? 0) + ((int?)ends["cells"]?["linesMatched"] ?? 0);
            }

            if (capped.Count > 0)
            {
                // Copied because Complete can run for both an early and the final result, and a
                // JSON node can belong to only one parent.
                result["stageCapped"] = capped.DeepClone();
            }

            if (linesRetrySkipped > 0)
            {
                result["linesRetrySkipped"] = linesRetrySkipped;
            }

            // Every result, early or final, is trimmed to MaxResultBytes.
            return Limit(result);
        }
    }

    /// <summary>줄 끝이 셀독스와 다른 문단의 줄 간격을 맞춘다</summary>
    private static int FixBreaks(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, HwpxLayoutModel model, LayoutAuditReport report, Dictionary<FitLineKey, int[]> positions, JsonArray fixes, FitProgress progress, DateTime stopAt)
    {
        // Maps each line-end key to its (list, paragraph) address, taken from the third item of
        // FitLines.Paragraphs; Item1 and Item2 of that address are the list and paragraph used
        // below.
        var address = FitLines.Paragraphs(report, model).ToDictionary(x => x.Item1, x => x.Item3);
        // Keeps only mismatched line ends whose address and stored positions are known, ordered by
        // their first expected page so work moves through the document from the front.
        var ends = FitLines.Compare(sidecar, FitLines.HancomStarts(report, model, positions), null)
            .Where(e => !e.Matches)
            .Where(e => address.ContainsKey(e.Key) && positions.ContainsKey(e.Key))
            .OrderBy(e => e.Block.Expected.Min(x => x.Page))
            .ToList();
        if (ends.Count == 0)
        {
            return 0;
        }

        var targets = ends
            .Select(e => (list: address[e.Key].Item1, paragraph: address[e.Key].Item2, positions: positions[e.Key], cellDocs: e.CellDocs.ToArray(), hancom: e.Hancom.ToArray()))
            .ToList();
        // The service reports which target it is on by index, which maps back to ends[k] for the
        // page shown in progress; it stops at stopAt.
        var changes = service.FitBreaks(doc, targets, k => progress.Set("breaks", ends[k].Block.Expected.Min(x => x.Page), null), stopAt);
        // Lets each reported change be matched to its line-end entry by address.
        var byAddress = ends.ToDictionary(e => address[e.Key]);
        foreach (var change in changes)
        {
            // A change whose address is not among the targets gets no entry.
            if (!byAddress.TryGetValue((change.List, change.Paragraph), out var end))
            {
                continue;
            }

            var entry = new JsonObject
            {
                ["kind"] = "lineSpacing",
                ["page"] = end.Block.Expected.Min(x => x.Page),
                ["blockId"] = end.Block.BlockId,
                ["steps"] = change.SpacingSteps,
                ["linesMatched"] = change.LinesMatched,
                ["linesMissed"] = change.LinesMissed,
            };
            // Cell paragraphs also record row, column and paragraph number, since the block id
            // alone names only the table.
            if (end.Key.IsCell)
            {
                entry["row"] = end.Key.Row;
                entry["col"] = end.Key.Col;
                entry["paragraph"] = end.Key.Nth;
            }

            fixes.Add(entry);
        }

        // The count is of all reported changes, including any that got no entry.
        return changes.Count;
    }

    /// <summary>셀독스가 적은 그 문단(본문 또는 셀 문단)의 줄 목록</summary>
    private static IReadOnlyList<FitLine>? Lines(FitSidecar sidecar, FitLines.LineEnds e)
    {
        // Body paragraphs keep their lines on the block itself.
        if (!e.Key.IsCell)
        {
            return e.Block.Lines;
        }

        // For a cell, takes the first cell with the key's row and column and the first of its
        // paragraphs with the key's number; null when either is missing.
        var cell = e.Block.Cells.FirstOrDefault(c => c.Row == e.Key.Row && c.Col == e.Key.Col);
        return cell?.Paragraphs.FirstOrDefault(p => p.Nth == e.Key.Nth)?.Lines;
    }

    /// <summary>쪽 맨 위에서 시작해야 할 본문 문단의 앞 간격을 없앤다</summary>
    private static int FixPageTopSpacing(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, JsonArray fixes, FitProgress progress)
    {
        // Sidecar blocks may repeat a BlockId across pages; the first occurrence is used.
        var blocks = sidecar.Blocks.GroupBy(b => b.BlockId).ToDictionary(g => g.Key, g => g.First());
        var targets = new List<(FitBlock block, int page)>();
        foreach (var page in sidecar.Pages)
        {
            // A page qualifies when its first block is a body paragraph (not a table or picture),
            // expected at the page top within 0.1 mm, and starting there rather than continuing
            // from the previous page (expected start line null or 0).
            if (blocks.TryGetValue(page.FirstBlockId, out var block) && !block.IsTable && !block.IsPicture && block.BodyPara is int
                && block.Expected.FirstOrDefault(e => e.Page == page.Page)?.TopMm is { } top && top <= 0.1
                && FitJudge.ExpectedStart(block, page.Page) is null or 0)
            {
                targets.Add((block, page.Page));
            }
        }

        if (targets.Count == 0)
        {
            return 0;
        }

        progress.Set("pageTop", targets[0].page, null);
        // Reads the shapes of all candidate body paragraphs (list 0) in one call, each paragraph
        // once.
        var shapes = service.ReadParagraphShapes(doc, new ParagraphShapeScope([], targets.Select(t => (0, t.block.BodyPara!.Value)).Distinct().ToList(), null, null, 0, null, null));
        var applied = 0;
        foreach (var (block, page) in targets)
        {
            var shape = shapes.FirstOrDefault(c => c.List == 0 && c.Paragraph == block.BodyPara);
            // Skips paragraphs whose space before is already 0.05 pt or less, or whose shape could
            // not be read.
            if (shape?.Before is not { SpaceBeforePt: > 0.05 })
            {
                continue;
            }

            progress.Set("pageTop", page, null);
            // The request's only set value is 0, the space before that the entry records as toPt.
            var ok = service.SetParagraphShape(doc,
                    new ParagraphShapeScope([], [(0, block.BodyPara!.Value)], null, null, 0, null, null),
                    new ParagraphShapeRequest(null, null, null, null, null, null, 0, null))
                .Any(c => c.Status == "applied");
            // The entry is added even when nothing was applied, carrying applied false.
            fixes.Add(new JsonObject
            {
                ["kind"] = "spaceBefore",
                ["rule"] = "page-top-spacing",
                ["page"] = page,
                ["blockId"] = block.BlockId,
                ["fromPt"] = Math.Round(shape.Before.SpaceBeforePt, 1),
                ["toPt"] = 0,
                ["applied"] = ok,
            });
            if (ok)
            {
                applied++;
            }
        }

        // Only applied changes count, so RunCore re-reads only when the document changed.
        return applied;
    }

    /// <summary>한글에서 셀독스보다 낮아진 표 행을 셀독스 높이로 고정한다</summary>
    private static int FixRowHeights(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, HwpxLayoutModel model, LayoutAuditReport report, JsonArray fixes, FitProgress progress, DateTime stopAt)
    {
        var changed = 0;
        // Row work ends at whichever comes first, RowsBudget from now or the overall deadline.
        stopAt = DateTime.UtcNow + RowsBudget < stopAt ? DateTime.UtcNow + RowsBudget : stopAt;
        // Each table once, in page order, so a timeout leaves the later pages untouched.
        foreach (var block in sidecar.Blocks.Where(b => b.IsTable).DistinctBy(b => b.BlockId).OrderBy(b => b.Expected.Min(e => e.Page)))
        {
            if (DateTime.UtcNow >= stopAt)
            {
                break;
            }

            if (block.RowHeights is not { } stored || FitMeasure.TableOf(model, block) is not { } table)
            {
                continue;
            }

            var hancom = FitMeasure.HancomRowHeights(report.Outline, table);
            // Only rows stored taller than in Hangul by more than RowToleranceMm: stored 12.0 mm
            // against 11.5 mm gives 0.5 mm and qualifies with target 12.0, while 11.8 mm differs
            // by 0.2 mm and is left; rows Hangul does not report are skipped.
            var grown = stored
                .Where(w => hancom.TryGetValue(w.Key, out var h) && w.Value - h > RowToleranceMm)
                .Select(w => (row: w.Key, toMm: Math.Round(w.Value, 1), fromMm: hancom[w.Key]))
                .ToList();
            if (grown.Count == 0)
            {
                continue;
            }

            var page = block.Expected.Min(e => e.Page);
            progress.Set("rows", page, null);
            var any = false;
            // Rows sharing a rounded target height are set together in one call, each group
            // getting its own entry.
            foreach (var group in grown.GroupBy(o => o.toMm))
            {
                var entry = new JsonObject
                {
                    ["kind"] = "rowHeight",
                    ["page"] = page,
                    ["blockId"] = block.BlockId,
                    ["rows"] = new JsonArray(group.Select(o => (JsonNode)o.row).ToArray()),
                    ["toMm"] = group.Key,
                    ["fromMm"] = new JsonArray(group.Select(o => (JsonNode)Math.Round(o.fromMm, 1)).ToArray()),
                };
                try
                {
                    var result = service.SetRowHeights(doc, table.Index, group.Select(o => o.row).ToList(), "fixed", group.Key, false, null);
                    // A row counts as applied only if its height moved by more than 0.05 mm.
                    entry["applied"] = result.Rows.Count(r => Math.Abs(r.AfterMm - r.BeforeMm) > 0.05);
                    entry["blocked"] = result.BlockedBy?.Count ?? 0;
                    if (result.Rows.Any(r => Math.Abs(r.AfterMm - r.BeforeMm) > 0.05))
                    {
                        any = true;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    entry["applied"] = 0;
                    entry["error"] = ex.Message;
                }

                fixes.Add(entry);
            }

            // Counts tables that changed, not rows.
            if (any)
            {
                changed++;
            }
        }

        return changed;
    }

    /// <summary>표와 이웃 문단 사이 틈이 셀독스와 다르면 표 바깥 여백으로 맞춘다 — 나빠지면 되돌린다</summary>
    private static int FixTableGaps(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, HwpxLayoutModel model, LayoutAuditReport report, Dictionary<int, TableGapState> margins, JsonArray fixes, FitProgress progress, JsonArray? seen = null)
    {
        var changes = new List<(int table, int? top, int? bottom)>();
        var entries = new List<(int table, JsonObject entry)>();
        // For each page, every sidecar fragment with a known top, sorted top to bottom, so Gap can
        // find the block just above or below a table piece.
        var onPage = sidecar.Blocks
            .SelectMany(b => b.Expected.Where(e => e.TopMm is double).Select(e => (block: b, piece: e)))
            .GroupBy(x => x.piece.Page)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.piece.TopMm).ToList());
        foreach (var block in sidecar.Blocks.Where(b => b.IsTable).DistinctBy(b => b.BlockId))
        {
            var table = FitMeasure.TableOf(model, block);
            if (table is null)
            {
                continue;
            }

            // The table's boxes in Hangul, matched by table index, in page then top order; the
            // first and last line up with the first and last stored pieces.
            var placed = report.Outline
                .SelectMany(p => p.Blocks.Select((b, k) => (page: p, box: b, index: k)))
                .Where(x => x.box.TablePlacement?.TableIndex == table.Index)
                .OrderBy(x => x.page.Page)
                .ThenBy(x => x.box.Top)
                .ToList();
            // Only stored pieces with both top and height can give a gap.
            var pieces = block.Expected.Where(e => e.TopMm is double && e.HeightMm is double).OrderBy(e => e.Page).ToList();
            if (placed.Count == 0 || pieces.Count == 0)
            {
                continue;
            }

            // First visit starts from the table's current outside margins, with negative values
            // taken as 0; later rounds continue from the recorded state.
            var state = margins.TryGetValue(table.Index, out var known)
                ? known
                : new TableGapState(Math.Max(0, table.OutMarginTop), Math.Max(0, table.OutMarginBottom));
            var current = (top: state.Top, bottom: state.Bottom);
            // The gap above is measured at the table's first piece and the gap below at its last.
            var above = Gap(pieces[0], placed[0], -1);
            var below = Gap(pieces[^1], placed[^1], 1);
            // Diagnostic only: each measured gap, stored and Hangul values, for tables with at
            // least one measurable side.
            if (seen is not null && (above is not null || below is not null))
            {
                var look = new JsonObject { ["page"] = pieces[0].Page, ["blockId"] = block.BlockId, ["table"] = table.Index };
                if (above is { } seenAbove)
                {
                    look["aboveCdMm"] = Math.Round(seenAbove.cellDocs, 2);
                    look["aboveHancomMm"] = Math.Round(seenAbove.hancom, 2);
                }

                if (below is { } seenBelow)
                {
                    look["belowCdMm"] = Math.Round(seenBelow.cellDocs, 2);
                    look["belowHancomMm"] = Math.Round(seenBelow.hancom, 2);
                }

                seen.Add(look);
            }

            // A table changed in an earlier round whose gap on either side did not improve gets
            // both margins set back to their original values.
            if (state.Changed && (GapNotImproved(state.HancomAbove, above) || GapNotImproved(state.HancomBelow, below)))
            {
                changes.Add((table.Index, state.OriginalTop, state.OriginalBottom));
                entries.Add((table.Index, new JsonObject
                {
                    ["kind"] = "tableMargin",
                    ["page"] = pieces[0].Page,
                    ["blockId"] = block.BlockId,
                    ["reverted"] = true,
                    ["topToMm"] = Math.Round(state.OriginalTop / HwpUnitsPerMm, 1),
                    ["bottomToMm"] = Math.Round(state.OriginalBottom / HwpUnitsPerMm, 1),
                }));
                // Done keeps a reverted table from being changed again.
                margins[table.Index] = state with { Top = state.OriginalTop, Bottom = state.OriginalBottom, Changed = false, Done = true };
                continue;
            }

            if (state.Done)
            {
                continue;
            }

            int? newTop = null;
            int? newBottom = null;
            if (above is { } up && Math.Abs(up.cellDocs - up.hancom) > GapToleranceMm)
            {
                // The margin moves by the stored-minus-Hangul gap converted to HWP units and
                // clamped to 0–MaxGapMm: stored 5.0 mm against Hangul 3.0 mm adds 2 mm ≈ 566.9
                // units, so a top margin of 283 becomes 850.
                newTop = (int)Math.Round(Math.Clamp(current.top + (up.cellDocs - up.hancom) * HwpUnitsPerMm, 0d, MaxGapMm * HwpUnitsPerMm));
            }

            if (below is { } down && Math.Abs(down.cellDocs - down.hancom) > GapToleranceMm)
            {
                newBottom = (int)Math.Round(Math.Clamp(current.bottom + (down.cellDocs - down.hancom) * HwpUnitsPerMm, 0d, MaxGapMm * HwpUnitsPerMm));
            }

            // A result equal to the current margin would be a no-op and is dropped.
            if (newTop == current.top)
            {
                newTop = null;
            }

            if (newBottom == current.bottom)
            {
                newBottom = null;
            }

            // 음수 여백은 건드리지 않는다
            if (table.OutMarginTop < 0)
            {
                // A table with a negative outside margin on a side keeps that side as it is.
                newTop = null;
            }

            if (table.OutMarginBottom < 0)
            {
                newBottom = null;
            }

            if (newTop is null && newBottom is null)
            {
                continue;
            }

            // The Hangul gap seen now is stored only for the side that changes, so the next
            // round's improvement check covers just the sides that moved.
            changes.Add((table.Index, newTop, newBottom));
            margins[table.Index] = state with
            {
                Top = newTop ?? state.Top,
                Bottom = newBottom ?? state.Bottom,
                Changed = true,
                HancomAbove = newTop is null ? null : above?.hancom,
                HancomBelow = newBottom is null ? null : below?.hancom,
            };
            var entry = new JsonObject { ["kind"] = "tableMargin", ["page"] = pieces[0].Page, ["blockId"] = block.BlockId };
            if (newTop is { } setTop)
            {
                entry["topFromMm"] = Math.Round(current.top / HwpUnitsPerMm, 1);
                entry["topToMm"] = Math.Round(setTop / HwpUnitsPerMm, 1);
                entry["aboveCdMm"] = Math.Round(above!.Value.cellDocs, 1);
                entry["aboveHancomMm"] = Math.Round(above.Value.hancom, 1);
            }

            if (newBottom is { } setBottom)
            {
                entry["bottomFromMm"] = Math.Round(current.bottom / HwpUnitsPerMm, 1);
                entry["bottomToMm"] = Math.Round(setBottom / HwpUnitsPerMm, 1);
                entry["belowCdMm"] = Math.Round(below!.Value.cellDocs, 1);
                entry["belowHancomMm"] = Math.Round(below.Value.hancom, 1);
            }

            entries.Add((table.Index, entry));

            // 표 조각과 바로 위(step −1)나 아래(step 1) 한 줄짜리 본문 문단 사이의 틈 — (셀독스, 한글)
            (double cellDocs, double hancom)? Gap(FitFragment piece, (PageOutline page, OutlineBlock box, int index) hc, int step)
            {
                // Pages without stored fragments give no gap.
                if (!onPage.TryGetValue(piece.Page, out var neighbours))
                {
                    return null;
                }

                // The neighbour must be the next fragment up (step −1) or down (step 1) on the
                // same page and a single-paragraph body block that is not a table or picture.
                var at = neighbours.FindIndex(x => x.block.BlockId == block.BlockId && x.piece == piece);
                var next = at + step;
                if (at < 0 || next < 0 || next >= neighbours.Count
                    || neighbours[next].block is not { IsTable: false, IsPicture: false, ParagraphCount: 1, BodyPara: int para })
                {
                    return null;
                }

                // The Hangul flow on the page drops footnote boxes and boxes of the table's anchor
                // paragraph, while keeping this table box and other table boxes.
                var flow = hc.page.Blocks
                    .Where(b => b.Kind != "각주" && (b == hc.box || b.TablePlacement is not null || BodyParagraphOf(b) != table.AnchorBody))
                    .ToList();
                var index = flow.IndexOf(hc.box) + step;
                // The Hangul neighbour must be the same body paragraph as the stored one, or the
                // two gaps would not measure the same thing.
                if (index < 0 || index >= flow.Count || BodyParagraphOf(flow[index]) != para)
                {
                    return null;
                }

                var pieceTop = piece.TopMm!.Value;
                var pieceBottom = pieceTop + piece.HeightMm!.Value;
                var neighbourTop = neighbours[next].piece.TopMm!.Value;
                var hancomTop = hc.box.Top;
                var hancomBottom = hc.box.Top + hc.box.Height;
                var flowTop = flow[index].Top;
                // Above, the gap runs from the neighbour's top to the table's top, so it includes
                // the neighbour's line: a table at 50 mm under a neighbour at 42 mm gives 8 mm.
                // Below, it runs from the table's bottom to the neighbour's top.
                return step < 0
                    ? (pieceTop - neighbourTop, hancomTop - flowTop)
                    : (neighbourTop - pieceBottom, flowTop - hancomBottom);
            }
        }

        // Nothing to change means no call to Hangul and no entries.
        if (changes.Count == 0)
        {
            return 0;
        }

        progress.Set("tableGaps", entries.Min(e => (int)e.entry["page"]!), null);
        var applied = 0;
        try
        {
            // All margin changes, reverts included, go in one call; the state then takes the
            // margins Hangul actually reports.
            foreach (var set in service.SetTableOutsideMargins(doc, changes))
            {
                if (margins.TryGetValue(set.TableIndex, out var state))
                {
                    margins[set.TableIndex] = state with { Top = set.AfterTop, Bottom = set.AfterBottom };
                }

                // A table counts as applied when either margin moved.
                var moved = set.AfterTop != set.BeforeTop || set.AfterBottom != set.BeforeBottom;
                if (moved)
                {
                    applied++;
                }

                // Every entry for the table gets the same applied value.
                foreach (var (_, entry) in entries.Where(e => e.table == set.TableIndex))
                {
                    entry["applied"] = moved;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A failed call marks every entry not applied with the error, and the margins state
            // keeps the requested values.
            foreach (var (_, entry) in entries)
            {
                entry["applied"] = false;
                entry["error"] = ex.Message;
            }
        }

        // Entries are added after the call so each already carries its applied result.
        foreach (var (_, entry) in entries)
        {
            fixes.Add(entry);
        }

        return applied;
    }

    /// <summary>행 단위로 나뉘던 표와 쪽보다 큰 글자처럼 취급한 표를 표 단위 쪽나눔으로 바꾼다</summary>
    private static int FixTableLayout(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, HwpxLayoutModel model, LayoutAuditReport report, JsonObject judged, JsonArray fixes, FitProgress progress)
    {
        var changes = new List<(int table, string from, string to, bool treatAsCharOff)>();
        var entries = new Dictionary<int, JsonObject>();
        var blocks = sidecar.Blocks.GroupBy(b => b.BlockId).ToDictionary(g => g.Key, g => g.First());
        // Works from the starting judgement's unmatched list; a missing list gives no rowspan
        // candidates.
        var unmatched = judged["unmatched"] as JsonArray ?? new JsonArray();
        // Each block whose mismatch reason is the rowspan-break rule, once.
        foreach (var blockId in unmatched.OfType<JsonObject>()
                     .Where(e => (string?)e["reason"] == "rule-diff:rowspan-break")
                     .Select(e => (string?)e["blockId"])
                     .OfType<string>()
                     .Distinct())
        {
            // Only tables not treated as characters, currently breaking by cell, and not queued
            // already.
            if (!blocks.TryGetValue(blockId, out var block) || FitMeasure.TableOf(model, block) is not { } table
                || table.TreatAsChar || table.PageBreak != "CELL" || entries.ContainsKey(table.Index))
            {
                continue;
            }

            // CELL becomes TABLE, keeping treat-as-character as is.
            changes.Add((table.Index, table.PageBreak, "TABLE", false));
            entries[table.Index] = new JsonObject
            {
                ["kind"] = "tableLayout",
                ["rule"] = "rowspan-break",
                ["page"] = block.Expected.Min(e => e.Page),
                ["blockId"] = block.BlockId,
                ["pageBreakFrom"] = table.PageBreak,
                ["pageBreakTo"] = "TABLE",
            };
        }

        // The tallest body height over all Hangul pages, 0 when there are no pages.
        var bodyMm = report.Outline.Select(p => p.BodyHeight).DefaultIfEmpty(0d).Max();
        foreach (var block in sidecar.Blocks.Where(b => b.IsTable).DistinctBy(b => b.BlockId))
        {
            // The second pass takes tables treated as characters that the first pass did not
            // already queue.
            if (FitMeasure.TableOf(model, block) is not { TreatAsChar: true } table || entries.ContainsKey(table.Index))
            {
                continue;
            }

            // Converts the table's height from HWP units to millimetres: 72000 units are 254 mm.
            var heightMm = HwpComService.Tall(table) * 25.4 / 7200d;
            // Only tables taller than the body can be changed here; with no measured body nothing
            // qualifies.
            if (bodyMm <= 0 || heightMm <= bodyMm)
            {
                continue;
            }

            // These also turn treat-as-character off.
            changes.Add((table.Index, table.PageBreak, "TABLE", true));
            entries[table.Index] = new JsonObject
            {
                ["kind"] = "tableLayout",
                ["rule"] = "unsplit-table",
                ["page"] = block.Expected.Min(e => e.Page),
                ["blockId"] = block.BlockId,
                ["treatAsCharOff"] = true,
                ["heightMm"] = Math.Round(heightMm, 1),
                ["bodyMm"] = Math.Round(bodyMm, 1),
                ["pageBreakFrom"] = table.PageBreak,
                ["pageBreakTo"] = "TABLE",
            };
        }

        if (changes.Count == 0)
        {
            return 0;
        }

        progress.Set("tableLayout", entries.Values.Min(e => (int)e["page"]!), null);
        var applied = 0;
        try
        {
            foreach (var set in service.SetTableLayout(doc, changes))
            {
                // Counts as applied when either the page-break mode or the treat-as-character
                // setting moved.
                var moved = set.AfterPageBreak != set.BeforePageBreak || set.AfterTreatAsChar != set.BeforeTreatAsChar;
                if (moved)
                {
                    applied++;
                }

                var entry = entries[set.TableIndex];
                // Records the before and after values Hangul reported for both settings.
                entry["comPageBreak"] = $"{set.BeforePageBreak}→{set.AfterPageBreak}";
                entry["treatAsChar"] = $"{set.BeforeTreatAsChar}→{set.AfterTreatAsChar}";
                entry["applied"] = moved;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            foreach (var entry in entries.Values)
            {
                entry["applied"] = false;
                entry["error"] = ex.Message;
            }
        }

        // The entries join fixes after the call so RevertTableLayout can find the applied
        // rowspan-break ones.
        foreach (var entry in entries.Values)
        {
            fixes.Add(entry);
        }

        return applied;
    }

    /// <summary>표 단위로 바꾼 표가 셀독스와 다른 행에서 나뉘면 행 단위 쪽나눔으로 되돌린다</summary>
    private static int RevertTableLayout(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, HwpxLayoutModel model, LayoutAuditReport report, JsonArray fixes)
    {
        var measured = FitMeasure.Pages(report.Outline, model);
        var changes = new List<(int table, string from, string to, bool treatAsCharOff)>();
        var entries = new Dictionary<int, JsonObject>();
        // Only rowspan-break changes that were applied are checked.
        foreach (var entry in fixes.OfType<JsonObject>().Where(f =>
                     (string?)f["kind"] == "tableLayout" && (string?)f["rule"] == "rowspan-break" && ((bool?)f["applied"] ?? false)))
        {
            var block = sidecar.Blocks.FirstOrDefault(b => b.BlockId == (string?)entry["blockId"]);
            if (block is null || FitMeasure.TableOf(model, block) is not { } table)
            {
                continue;
            }

            // The rows where each continuation piece starts in the sidecar, skipping the first
            // page; a missing start reads as −1.
            var cellDocs = block.Expected.OrderBy(x => x.Page).Skip(1).Select(x => x.RowStart ?? -1).ToList();
            // The same list from Hangul: table pieces of the block's body paragraph and position
            // within it, again skipping the first.
            var hancom = measured
                .SelectMany(m => m.Pieces.Where(x => x.Kind == "table" && x.BodyPara == block.BodyPara && x.Nth == (block.NthInPara ?? 0)))
                .Skip(1)
                .Select(x => x.Start ?? -1)
                .ToList();
            entry["rowStartsCellDocs"] = new JsonArray(cellDocs.Select(v => (JsonNode)v).ToArray());
            entry["rowStartsHancom"] = new JsonArray(hancom.Select(v => (JsonNode)v).ToArray());
            // Any difference reverts: stored starts [5, 12] against Hangul [5, 11] put the table
            // back to CELL.
            if (!cellDocs.SequenceEqual(hancom))
            {
                changes.Add((table.Index, "TABLE", "CELL", false));
                entries[table.Index] = entry;
            }
        }

        if (changes.Count == 0)
        {
            return 0;
        }

        var reverted = 0;
        try
        {
            foreach (var set in service.SetTableLayout(doc, changes))
            {
                var moved = set.AfterPageBreak != set.BeforePageBreak;
                // The flag goes into the original fix entry, and Summary leaves reverted table
                // layouts out of its count.
                entries[set.TableIndex]["reverted"] = moved;
                if (moved)
                {
                    reverted++;
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A failed revert only notes the error on the entries.
            foreach (var entry in entries.Values)
            {
                entry["revertError"] = ex.Message;
            }
        }

        return reverted;
    }

    /// <summary>다음 쪽으로 가야 할 문단이 한글 쪽 끝에 남았으면 바로 앞 문단의 뒤 간격으로 밀어낸다</summary>
    private static bool FixPush(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, JsonObject judged, IReadOnlyList<FitMeasuredPage> measured, JsonArray fixes, FitProgress progress)
    {
        var unmatched = judged["unmatched"] as JsonArray ?? new JsonArray();
        // Candidates are page-underflow or last-line-spacing mismatches that know their Hangul
        // page, earliest page first.
        foreach (var entry in unmatched.OfType<JsonObject>()
                     .Where(e => (string?)e["reason"] is "rule-diff:last-line-spacing" or "page-underflow" && e["hancomPage"] is not null)
                     .OrderBy(e => (int?)e["page"] ?? 0))
        {
            var block = sidecar.Blocks.FirstOrDefault(b => b.BlockId == (string?)entry["blockId"]);
            var page = (int?)entry["page"] ?? 0;
            var hancomPage = (int)entry["hancomPage"]!;
            // Skips non-body blocks, tables, pictures and any block already given a space-after
            // push.
            if (block?.BodyPara is not { } bodyPara || block.IsTable || block.IsPicture
                || fixes.OfType<JsonObject>().Any(f => (string?)f["kind"] == "spaceAfter" && (string?)f["forBlockId"] == block.BlockId))
            {
                continue;
            }

            // The line where the block should start on its stored page; null reads as 0.
            var start = FitJudge.ExpectedStart(block, page) ?? 0;
            // Looks at the Hangul page before hancomPage, where the paragraph's lines end the
            // page.
            var measuredPage = measured.FirstOrDefault(m => m.Page == hancomPage - 1);
            if (measuredPage is null)
            {
                continue;
            }

            var last = measuredPage.Pieces.Count - 1;
            // The page needs at least two pieces: the paragraph last and one before it.
            if (last < 1)
            {
                continue;
            }

            var piece = measuredPage.Pieces[last];
            // The last piece must be this body paragraph and carry line bottoms.
            if (piece is not { Kind: "paragraph" } || piece.BodyPara != bodyPara || piece.LineBottomsMm is not { } bottoms)
            {
                continue;
            }

            var line = start - (piece.Start ?? 0);
            if (line < 0 || line >= bottoms.Count)
            {
                continue;
            }

            var above = measuredPage.Pieces[last - 1];
            // The preceding piece must be an earlier body paragraph and not one of the sidecar's
            // spacers, since its space after is what grows.
            if (above is not { Kind: "paragraph" } || above.BodyPara >= bodyPara || sidecar.Spacers.Any(sp => sp.BodyPara == above.BodyPara))
            {
                continue;
            }

            // The space needed is what lies below that line's bottom plus GapToleranceMm: a 250 mm
            // body with the line ending at 243.5 mm gives 6.8 mm.
            var gapMm = measuredPage.BodyHeightMm - bottoms[line] + GapToleranceMm;
            // Nothing is done unless the space is positive and at most MaxGapMm.
            if (gapMm <= 0 || gapMm > MaxGapMm)
            {
                continue;
            }

            progress.Set("rule", page, null);
            var fromPt = service.ReadParagraphShapes(doc, new ParagraphShapeScope([], [(0, above.BodyPara)], null, null, 0, null, null))
                .FirstOrDefault()?.Before?.SpaceAfterPt ?? 0;
            // Millimetres become points at 72 pt per inch: 6.8 mm adds about 19.3 pt, so 4 pt
            // becomes 23.3 pt.
            var toPt = Math.Round(fromPt + gapMm * 72 / 25.4, 1);
            var ok = service.SetParagraphShape(doc,
                    new ParagraphShapeScope([], [(0, above.BodyPara)], null, null, 0, null, null),
                    new ParagraphShapeRequest(null, null, null, null, null, null, null, toPt))
                .Any(c => c.Status == "applied");
            fixes.Add(new JsonObject
            {
                ["kind"] = "spaceAfter",
                ["rule"] = (string?)entry["reason"] == "page-underflow" ? "page-underflow" : "last-line-spacing",
                ["page"] = page,
                ["bodyPara"] = above.BodyPara,
                ["forBlockId"] = block.BlockId,
                ["fromPt"] = Math.Round(fromPt, 1),
                ["toPt"] = toPt,
                ["addedMm"] = Math.Round(gapMm, 1),
                ["applied"] = ok,
            });
            // Returns after the first candidate either way; false when not applied, which lets
            // FixLastLineRule try in the same round, while the recorded entry keeps this block
            // from being tried again.
            return ok;
        }

        return false;
    }

    /// <summary>마지막 줄 간격 규칙 차이로 밀리지 않은 문단에 문단 앞 쪽나눔을 건다</summary>
    private static bool FixLastLineRule(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, JsonObject judged, JsonArray fixes, FitProgress progress)
    {
        var unmatched = judged["unmatched"] as JsonArray ?? new JsonArray();
        foreach (var entry in unmatched.OfType<JsonObject>()
                     .Where(e => (string?)e["reason"] == "rule-diff:last-line-spacing")
                     .OrderBy(e => (int?)e["page"] ?? 0))
        {
            var block = sidecar.Blocks.FirstOrDefault(b => b.BlockId == (string?)entry["blockId"]);
            var page = (int?)entry["page"] ?? 0;
            // Skips non-body blocks, tables, blocks expected to start partway through the
            // paragraph and blocks already given a page break.
            if (block?.BodyPara is not { } bodyPara || block.IsTable || FitJudge.ExpectedStart(block, page) is > 0
                || fixes.OfType<JsonObject>().Any(f => (string?)f["kind"] == "pageBreak" && (string?)f["blockId"] == block.BlockId))
            {
                continue;
            }

            progress.Set("rule", page, null);
            // The fifth request value is set to true; the entry records it as a page break before
            // the paragraph.
            var ok = service.SetParagraphShape(doc,
                    new ParagraphShapeScope([], [(0, bodyPara)], null, null, 0, null, null),
                    new ParagraphShapeRequest(null, null, null, null, true, null, null, null))
                .Any(c => c.Status == "applied");
            fixes.Add(new JsonObject
            {
                ["kind"] = "pageBreak",
                ["method"] = "paragraphBefore",
                ["rule"] = "last-line-spacing",
                ["page"] = page,
                ["blockId"] = block.BlockId,
                ["applied"] = ok,
            });
            // As in FixPush, one attempt per call, and false when nothing was applied.
            return ok;
        }

        return false;
    }

    /// <summary>줄 수가 다른 문단과 커진 표 행의 문단을 자간·장평으로 맞춘다 — 이미 해 본 자리는 건너뛴다</summary>
    private static int FixLines(HwpComService service, HwpDocumentInfo doc, FitSidecar sidecar, IReadOnlyList<HwpxBodyParagraph> body, HwpxLayoutModel model, LayoutAuditReport report, JsonArray fixes, FitProgress progress, DateTime stopAt, HashSet<(int list, int paragraph, int lines)> tried, ref int skipped)
    {
        // Body paragraphs whose Hangul line count differs from the stored count.
        var diffs = FitJudge.LineDiffs(sidecar, body, FitMeasure.LineCounts(report.Outline), null);
        // Table rows grown past RowToleranceMm, whose cell paragraphs can be narrowed to get the
        // row back down.
        var grown = FitMeasure.GrownRows(sidecar, report.Outline, model, RowToleranceMm);
        // Body targets aim at the stored line count; cell targets at one line fewer than now.
        // Duplicates collapse and the list runs in page order.
        var paged = diffs
            .Select(d => (target: (list: 0, paragraph: d.BodyPara, lines: d.CellDocs), page: d.Block.Expected.Min(e => e.Page)))
            .Concat(grown.Select(g => (target: (list: g.List, paragraph: g.Paragraph, lines: g.Lines - 1), page: g.Block.Expected.Min(e => e.Page))))
            .DistinctBy(x => x.target)
            .OrderBy(x => x.page)
            .ToList();
        var total = paged.Count;
        // Targets handed to FitLines in an earlier round are dropped and their number is added to
        // skipped.
        paged = paged.Where(x => !tried.Contains(x.target)).ToList();
        skipped += total - paged.Count;
        if (paged.Count == 0)
        {
            return 0;
        }

        var targets = paged.Select(x => x.target).ToList();
        var attempted = new List<int>();
        // The service fills attempted with the indexes it actually worked on; only those become
        // tried, so targets it did not reach before stopAt come back next round.
        var changes = service.FitLines(doc, targets, index => progress.Set("lines", paged[index].page, null), stopAt, attempted);
        foreach (var index in attempted)
        {
            tried.Add(targets[index]);
        }

        var byParagraph = diffs.ToDictionary(d => d.BodyPara);
        // Several grown rows can share a cell paragraph; the first one supplies the entry details.
        var byCell = grown.GroupBy(g => (g.List, g.Paragraph)).ToDictionary(g => g.Key, g => g.First());
        foreach (var change in changes)
        {
            // An entry counts as charWidth when the width changed at all, otherwise as
            // letterSpacing; both carry spacing and width values.
            var entry = new JsonObject
            {
                ["kind"] = change.WidthSteps != 0 ? "charWidth" : "letterSpacing",
                ["from"] = change.SpacingFrom,
                ["to"] = change.SpacingTo,
                ["steps"] = change.SpacingSteps,
                ["widthFrom"] = change.WidthFrom,
                ["widthTo"] = change.WidthTo,
                ["widthSteps"] = change.WidthSteps,
                ["linesFrom"] = change.LinesBefore,
                ["linesTo"] = change.Lines,
            };
            // Body changes are found by paragraph number, cell changes by list and paragraph.
            if (change.List == 0 && byParagraph.TryGetValue(change.Paragraph, out var diff))
            {
                entry["page"] = diff.Block.Expected.Min(e => e.Page);
                entry["blockId"] = diff.Block.BlockId;
            }
            else if (byCell.TryGetValue((change.List, change.Paragraph), out var row))
            {
                entry["page"] = row.Block.Expected.Min(e => e.Page);
                entry["blockId"] = row.Block.BlockId;
                entry["row"] = row.Row;
                entry["cell"] = row.Address;
                entry["rowFromMm"] = Math.Round(row.HancomMm, 1);
                entry["rowStoredMm"] = Math.Round(row.StoredMm, 1);
            }

            fixes.Add(entry);
        }

        // Counts every change the service returned, so zero ends the line rounds.
        return changes.Count;
    }

    /// <summary>고친 것의 요약 — 자간·장평 범위, 억지로 맞춘 수, 종류별 건수</summary>
    internal static JsonObject Summary(JsonArray fixes)
    {
        // Only letterSpacing and charWidth entries count as paragraphs in the spacing and width
        // ranges.
        var paragraphs = fixes.Where(f => (string?)f!["kind"] is "letterSpacing" or "charWidth").Select(f => f!).ToList();
        // A missing "to" falls back to the start value plus steps: no "to" with −3 steps gives −3;
        // a width with no "widthTo" and −5 steps gives 95.
        var spacings = paragraphs.Select(f => StepValue(f, "to", "steps", 0)).ToList();
        var widths = paragraphs.Select(f => StepValue(f, "widthTo", "widthSteps", 100)).ToList();
        return new JsonObject
        {
            ["paragraphs"] = paragraphs.Count,
            ["minSpacing"] = spacings.DefaultIfEmpty(0).Min(),
            ["maxSpacing"] = spacings.DefaultIfEmpty(0).Max(),
            ["minWidth"] = widths.DefaultIfEmpty(100).Min(),
            ["maxWidth"] = widths.DefaultIfEmpty(100).Max(),
            ["forced"] = paragraphs.Where((f, k) => Math.Abs(spacings[k]) > ForcedSpacing || widths[k] < ForcedWidth).Count(),
            ["lineParagraphs"] = fixes.Count(f => (string?)f!["kind"] == "lineSpacing"),
            ["linesMatched"] = fixes.Where(f => (string?)f!["kind"] == "lineSpacing").Sum(f => (int?)f!["linesMatched"] ?? 0),
            ["linesMissed"] = fixes.Where(f => (string?)f!["kind"] == "lineSpacing").Sum(f => (int?)f!["linesMissed"] ?? 0),
            ["pageBreaks"] = fixes.Count(f => (string?)f!["kind"] == "pageBreak"),
            ["rowHeights"] = fixes.Where(f => (string?)f!["kind"] == "rowHeight").Sum(f => (int?)f!["applied"] ?? 0),
            ["spaceAfter"] = fixes.Count(f => (string?)f!["kind"] == "spaceAfter" && ((bool?)f["applied"] ?? false)),
            ["tableLayouts"] = fixes.Count(f => (string?)f!["kind"] == "tableLayout" && ((bool?)f["applied"] ?? false) && !((bool?)f["reverted"] ?? false)),
            ["tableMargins"] = fixes
                .Where(f => (string?)f!["kind"] == "tableMargin")
                .GroupBy(f => (string?)f!["blockId"])
                .Count(g => g.Any(f => (bool?)f!["applied"] ?? false) && !((bool?)g.Last()!["reverted"] ?? false)),
        };
    }

    /// <summary>결과 JSON이 크기 상한을 넘으면 어긋난 목록(<c>unmatched</c>)을 줄인다 — 줄인 수는 <c>unmatchedOmitted</c>에 적는다.</summary>
    public static JsonObject Limit(JsonObject result, int maxBytes = MaxResultBytes)
    {
        // Measures the UTF-8 byte length of the compact JSON text.
        static int Size(JsonNode node) => Encoding.UTF8.GetByteCount(node.ToJsonString());
        // Results within the limit, or without an unmatched array, are returned as they are.
        if (Size(result) <= maxBytes || result["unmatched"] is not JsonArray unmatched)
        {
            return result;
        }

        // 쪽마다 첫 항목 하나씩만 남기고, 그래도 크면 뒤에서부터 4분의 1씩 덜어 낸다
        var clones = unmatched.Select(e => e!.DeepClone()).ToList();
        var kept = new List<JsonNode>();
        var seen = new HashSet<int>();
        // Keeps the first entry for each page; entries without an integer page are always kept.
        foreach (var entry in clones)
        {
            if (entry["page"] is not JsonValue p || !p.TryGetValue<int>(out var page) || seen.Add(page))
            {
                kept.Add(entry);
            }
        }

        while (true)
        {
            // Rebuilt from copies on every pass, since a JSON node can have only one parent.
            result["unmatched"] = new JsonArray(kept.Select(e => e.DeepClone()).ToArray());
            result["unmatchedOmitted"] = clones.Count - kept.Count;
            // Stops once the size fits or nothing is left; with nothing left the result is
            // returned even if still too large.
            if (Size(result) <= maxBytes || kept.Count == 0)
            {
                return result;
            }

            // Drops the last quarter, at least one entry: 40 entries become 30, then 23, then 18.
            kept.RemoveRange(kept.Count - Math.Max(1, kept.Count / 4), Math.Max(1, kept.Count / 4));
        }
    }

    /// <summary>쪽나눔 파일의 경로를 확인해 읽고, 원본 HWPX의 해시와 맞는지 본다.</summary>
    public static (FitSidecar? Sidecar, string? Reason) Prepare(string hwpxPath, string sidecarPath)
    {
        // The sidecar path must pass the layout path check before it is opened.
        var checkedPath = ExternalOpenRequest.CheckFitLayoutPath(sidecarPath);
        if (checkedPath.Value is not { } path)
        {
            return (null, $"invalid-sidecar: {checkedPath.Error}");
        }

        // Load failures return its own error text as the reason.
        var loaded = FitSidecar.Load(path);
        if (loaded.Fit is not { } sidecar)
        {
            return (null, loaded.Error);
        }

        // The sidecar only applies to the exact HWPX it was made from, compared by SHA-256.
        return FitSidecar.Sha256(hwpxPath) != sidecar.SourceSha256
            ? (null, "sha-mismatch")
            : (sidecar, null);
    }

    /// <summary>본문(목록 0)의 줄을 가진 조각이면 그 본문 문단 번호</summary>
    internal static int? BodyParagraphOf(OutlineBlock b)
    {
        // The first line box in list 0 with a paragraph number; null for boxes with no body lines,
        // such as tables.
        return b.LineBoxes.FirstOrDefault(l => l.List == 0 && l.Paragraph is int)?.Paragraph;
    }

    /// <summary>여백을 바꾼 뒤의 틈이 바꾸기 전보다 허용 오차 넘게 나아지지 않았는가</summary>
    internal static bool GapNotImproved(double? was, (double cellDocs, double hancom)? now)
    {
        // True only when both values exist and the new error exceeds the old error minus
        // GapToleranceMm. With a stored 5.0 mm gap once at 3.0 mm (error 2.0), a new 3.2 mm (error
        // 1.8 > 1.7) has not improved; 4.0 mm (error 1.0) has.
        return was is { } previous && now is { } gap
            && Math.Abs(gap.cellDocs - gap.hancom) > Math.Abs(gap.cellDocs - previous) - GapToleranceMm;
    }

    /// <summary>고친 값 — 없으면 기본값에 단계 수를 더한다</summary>
    internal static int StepValue(JsonNode f, string to, string steps, int unset)
    {
        // The ?? binds after the addition, so a present "to" is used as is and only its absence
        // adds steps to the start value.
        return (int?)f[to] ?? unset + ((int?)f[steps] ?? 0);
    }

    /// <summary>표 바깥 여백 고침의 상태 — 원래 값, 지금 값, 고칠 때 본 한글의 틈</summary>
    private sealed record TableGapState(int OriginalTop, int OriginalBottom)
    {
        /// <summary>
        /// Top and Bottom start at the original margins and follow each change Hangul reports.
        /// </summary>
        public int Top { get; init; } = OriginalTop;

        public int Bottom { get; init; } = OriginalBottom;

        /// <summary>
        /// Changed means margins were set and wait for the next round's improvement check.
        /// </summary>
        public bool Changed { get; init; }

        /// <summary>
        /// Done marks a reverted table that is never changed again.
        /// </summary>
        public bool Done { get; init; }

        /// <summary>
        /// The Hangul gaps seen when the margins were changed; null for a side that was not
        /// changed.
        /// </summary>
        public double? HancomAbove { get; init; }

        public double? HancomBelow { get; init; }
    }
}
