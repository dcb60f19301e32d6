using System.Text.Json.Nodes;

namespace ValsaNix.Services.Balance;

/// <summary>
/// 균형 방안 시뮬레이션: 저장한 사본에 후보마다 동작을 적용해 다시 읽고, 균형 규칙으로 검사할 판을 돌려준다.
/// 한글 작업은 TalsaLor.exe의 작업자 모드로 따로 돈다.
/// </summary>
public static partial class BalanceSimulation
{
    /// <summary>시뮬레이션 요청: 사본 경로, 시간 예산(ms), 후보들, 판에 적을 프로필(null이면 기본), 예산을 무시하고
    /// 모든 후보를 돌릴지.</summary>
    public sealed record Request(string CopyPath, int BudgetMs, IReadOnlyList<CandidateRequest> Candidates,
        string? Profile, bool IgnoreBudget);

    /// <summary>후보 하나: id와 적용할 동작(JSON).</summary>
    public sealed record CandidateRequest(string Id, IReadOnlyList<JsonObject> Actions);

    /// <summary>후보 하나의 결과: 걸린 시간(ms), 적용 뒤 판(실패하면 null)과 오류.</summary>
    public sealed record Result(string Id, long Ms, BalanceCase? Case, string? Error);

    /// <summary>시뮬레이션 결과: 사본의 기준 판과 그것을 읽은 시간, 후보별 결과, 예산을 넘겨 못 돈 후보.</summary>
    public sealed record Outcome(string? Error, long BaseMs, BalanceCase? Base,
        IReadOnlyList<Result> Results, IReadOnlyList<string> OverBudget);
}
