using System.Diagnostics;
using System.Text.Json;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services.Balance;

public static partial class BalanceSimulation
{
    /// <summary>작업자 모드 인수: <c>--balance-simulation 요청.json</c>. 사본들은 요청 파일의 폴더에 뜬다.</summary>
    public const string WorkerArgument = "--balance-simulation";

    /// <summary>기준 판이나 후보 하나에 주는 시간. 작업자 전체의 시한은 예산에 이것을 더해 정한다.</summary>
    private static readonly TimeSpan StepLimit = TimeSpan.FromMinutes(3);

    /// <summary>
    /// TalsaLor.exe 작업자에게 시뮬레이션을 맡기고 그 결과를 돌려준다. 작업자를 띄우지 못하거나 답이 없으면
    /// <see cref="Outcome.Error"/>에 까닭을 적는다.
    /// </summary>
    public static Outcome Run(Request request, string workDir, Action<string>? progress)
    {
        try
        {
            Directory.CreateDirectory(workDir);
            var file = Path.Combine(workDir, "request.json");
            File.WriteAllText(file, JsonSerializer.Serialize(request, BalanceCase.Json));
            var answer = TrayWorker.Answer([WorkerArgument, file], Limit(request) + TrayWorker.Grace);
            return answer.Deserialize<Outcome>(BalanceCase.Json)
                ?? new Outcome("시뮬레이션 작업자가 빈 답을 냈습니다.", 0, null, [], []);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new Outcome(ex.Message, 0, null, [], []);
        }
    }

    /// <summary>
    /// TalsaLor.exe의 작업자 모드: <see cref="WorkerArgument"/>이면 요청을 읽어 숨은 데스크톱의 한글에서
    /// 시뮬레이션하고 결과를 표준 출력에 쓴 뒤 true. 다른 인수면 false.
    /// </summary>
    public static bool RunWorker(string[] args)
    {
        if (args.Length != 2 || args[0] != WorkerArgument)
            return false;
        Outcome outcome;
        try
        {
            var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(args[1]), BalanceCase.Json)
                ?? throw new InvalidDataException("시뮬레이션 요청이 비었습니다: " + args[1]);
            outcome = Simulate(request, Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            outcome = new Outcome(ex.Message, 0, null, [], []);
        }
        TrayWorker.Reply(JsonSerializer.SerializeToNode(outcome, BalanceCase.Json)!);
        return true;
    }

    /// <summary>
    /// 사본의 기준 판을 읽고, 후보마다 사본을 새로 떠서 동작을 적용한 뒤 판을 다시 읽는다. 예산을 넘기면
    /// 남은 후보는 시작하지 않고 <see cref="Outcome.OverBudget"/>에 적는다(시작한 후보는 끝까지 돈다).
    /// </summary>
    private static Outcome Simulate(Request request, string workDir)
    {
        var watch = Stopwatch.StartNew();
        var service = new HwpComService();
        var results = new List<Result>();
        var overBudget = new List<string>();
        BalanceCase? baseCase = null;
        long baseMs = 0;
        var failure = TrayWorker.OnHiddenDesktop(hwp =>
        {
            baseCase = Read(service, Open(hwp, request.CopyPath, Path.Combine(workDir, "base.hwpx")));
            baseMs = watch.ElapsedMilliseconds;
            for (var i = 0; i < request.Candidates.Count; i++)
            {
                var candidate = request.Candidates[i];
                if (!request.IgnoreBudget && watch.ElapsedMilliseconds >= request.BudgetMs)
                {
                    lock (results) overBudget.Add(candidate.Id);
                    continue;
                }

                var started = watch.ElapsedMilliseconds;
                Result result;
                try
                {
                    // Each candidate starts from its own fresh copy, so no earlier candidate's edits
                    // are in it.
                    var doc = Open(hwp, request.CopyPath, Path.Combine(workDir, $"candidate{i}.hwpx"));
                    foreach (var action in candidate.Actions)
                        BalanceApply.Apply(service, doc, action);
                    result = new Result(candidate.Id, watch.ElapsedMilliseconds - started,
                        Read(service, doc), null);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    result = new Result(candidate.Id, watch.ElapsedMilliseconds - started, null, ex.Message);
                }
                lock (results) results.Add(result);
            }
        }, Limit(request), "균형 시뮬레이션");
        // After a timeout the results so far are kept; the candidate that was running is in neither
        // list, so the caller reports it as an error.
        lock (results)
            return new Outcome(baseCase is null ? failure?.Message ?? "기준 판을 읽지 못했습니다." : null,
                baseMs, baseCase, results.ToList(), overBudget.ToList());
    }

    /// <summary>원본 사본을 새 파일로 떠서 한글에 연다(앞서 연 문서는 버린다). 연 문서의 정보를 돌려준다.</summary>
    private static HwpDocumentInfo Open(object hwpObject, string source, string copy)
    {
        File.Copy(source, copy, overwrite: true);
        dynamic hwp = hwpObject;
        hwp.Clear(1);
        if (!OriginalFormComRunner.OpenAnswering(hwpObject, copy, "HWPX"))
            throw new IOException("한글이 시뮬레이션 사본을 열지 못했습니다: " + copy);
        dynamic active = hwp.XHwpDocuments.Active_XHwpDocument;
        string full = (string)active.FullName;
        return new HwpDocumentInfo((int)active.DocumentID, full, Path.GetFileName(full),
            Path.GetDirectoryName(full) + Path.DirectorySeparatorChar, HwpComService.AppProcessId(new JalveRa(hwpObject)));
    }

    /// <summary>열린 문서의 판을 balance_check와 같은 읽기(쪽윤곽·개요·표·원본 사실)로 만든다.</summary>
    private static BalanceCase Read(HwpComService service, HwpDocumentInfo doc)
    {
        var audit = service.AuditLayout(doc);
        var outline = service.GetOutline(doc);
        var tables = service.TableSummaries(doc);
        var facts = service.BalanceFacts(doc);
        return BalanceCaseExport.From(audit, outline, tables, rulesVersion: BalanceSpec.Version, facts: facts);
    }

    /// <summary>
    /// 작업자 전체의 시한: 예산을 지키면 예산에 기준 판과 예산 직전에 시작한 후보의 몫을 더하고, 예산을
    /// 무시하면 기준 판과 후보마다 한 몫씩.
    /// </summary>
    private static TimeSpan Limit(Request request) => request.IgnoreBudget
        ? StepLimit * (request.Candidates.Count + 1)
        : TimeSpan.FromMilliseconds(Math.Max(0, request.BudgetMs)) + StepLimit * 2;
}
