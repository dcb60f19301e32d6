using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

// 균형조판 도구가 함께 쓰는 읽기·인자 풀이.
public sealed partial class McpPipeServer
{
    /// <summary>열린 문서를 한 번 읽어 균형조판 판(BalanceCase)과 진단을 낸다(BalanceRead.BuildCase). lineChars는 줄 글자 수를 받는다.</summary>
    private (BalanceCase Case, List<BalanceIssue> Issues) ReadBalance(HwpComService native, HwpDocumentInfo doc,
        int? from, int? to, BalanceProfile profile, Dictionary<string, IReadOnlyList<int>> lineChars, out LayoutAuditReport? lastReport)
    {
        var read = new BalanceRead { server = this, native = native, doc = doc, id = profile.Id, from = from, to = to, profile = profile, lineChars = lineChars };
        var result = read.BuildCase();
        lastReport = read.lastReport;
        return result;
    }

    /// <summary>balance_plan이 읽은 쪽 범위(null이면 문서 전체)를 기본 프로필로 읽는다(balance_apply의 전후 비교).</summary>
    private (BalanceCase Case, List<BalanceIssue> Issues) ReadBalance(HwpComService native, HwpDocumentInfo doc, int? from, int? to)
        => ReadBalance(native, doc, from, to, BalanceSpec.Profile("report-altatia") ?? new BalanceProfile(), new(), out _);

    /// <summary>
    /// rules·fix 인자의 코드 목록. 옛 규칙 이름은 코드로 바꾸고, allowed 밖의 값은 거절한다. 인자가 없으면 null(모두).
    /// </summary>
    private static HashSet<string>? BalanceCodes(JsonNode? args, string key, IEnumerable<string> allowed)
    {
        if (args?[key] is not { } node) return null;
        var items = node as JsonArray ?? throw new ArgumentException($"{key}는 코드 배열입니다(예: [\"BL001\"]).");
        var codes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var given = (string?)item ?? throw new ArgumentException($"{key}에 빈 값이 있습니다.");
            var code = BalanceCheck.Code(given.Trim());
            if (code is null || !allowed.Contains(code))
                throw new ArgumentException($"{key}에 모르는 코드 「{given}」: {string.Join(", ", allowed)}");
            codes.Add(code);
        }
        return codes;
    }

    /// <summary>방안 묶음(McpPipeServer.BalancePlanning.cs)이 쓰는 도움.</summary>
    private static class BalancePlan
    {
        /// <summary>방안들의 id 배열(bundles·bundleRejected의 planIds).</summary>
        internal static JsonArray Ids(IEnumerable<JsonObject> plans)
            => new(plans.Select(p => (JsonNode?)(string?)p["id"]).ToArray());
    }
}
