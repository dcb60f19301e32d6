using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreRel.Mcp;

namespace ValsaNix.Services;

/// <summary>
/// 패널 기능을 쓴 기록(쪽윤곽 읽기, PDF 겹쳐 보기, 한글로 이동, ID 복사 …). 로그 폴더의
/// <c>app-yyyy-MM-dd.jsonl</c>에 한 줄씩 덧붙이고, get_tool_stats가 같은 기간으로 모아 보인다.
/// 문서 내용은 적지 않는다 — 기능 이름과 결과 구분(reason)만.
/// </summary>
public static class AppUsageLog
{
    private const string Category = "app";

    /// <summary>기능 하나의 사용 횟수와 결과 구분별 횟수.</summary>
    public sealed record FeatureUsage(string Feature, int Count, IReadOnlyDictionary<string, int>? Reasons);

    /// <summary>기간 안의 사용 요약.</summary>
    public sealed record UsageSummary(int Days, int Total, IReadOnlyList<FeatureUsage> Features);

    /// <summary>기능을 한 번 쓴 것을 남긴다. 기록 실패는 작업을 막지 않는다(<see cref="McpLogs"/>).</summary>
    public static void Feature(string name, object? reason = null) =>
        McpLogs.WriteJson(Category, new
        {
            ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
            rt = McpCallLog.Runtime,
            feature = name,
            reason,
            @test = McpCallLog.HarnessProcess ? (bool?)true : null,
        });

    /// <summary>오늘부터 days일 동안의 기록을 기능별로 센다. 시험 기록은 includeTests일 때만.</summary>
    public static UsageSummary Summary(int days, bool includeTests)
    {
        var counts = new SortedDictionary<string, (int Count, SortedDictionary<string, int> Reasons)>(StringComparer.Ordinal);
        var total = 0;
        for (var d = 0; d < days; d++)
        {
            var path = McpLogs.PathFor(Category, ".jsonl", DateTime.Today.AddDays(-d));
            if (!File.Exists(path)) continue;
            string[] lines;
            try
            {
                // 앱이 쓰는 중일 수 있어 쓰기·지우기를 함께 허락해 연다.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                lines = sr.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException) { continue; }
            foreach (var line in lines)
            {
                JsonNode? entry;
                try { entry = JsonNode.Parse(line); } catch (JsonException) { continue; }
                if ((string?)entry?["feature"] is not { Length: > 0 } feature) continue;
                if (!includeTests && (bool?)entry["test"] == true) continue;
                var (count, reasons) = counts.TryGetValue(feature, out var seen) ? seen : (0, new SortedDictionary<string, int>(StringComparer.Ordinal));
                if (entry["reason"] is { } reason)
                {
                    var key = reason is JsonValue v && v.TryGetValue<string>(out var text) ? text : reason.ToJsonString();
                    reasons[key] = reasons.GetValueOrDefault(key) + 1;
                }
                counts[feature] = (count + 1, reasons);
                total++;
            }
        }
        return new UsageSummary(days, total, counts
            .Select(c => new FeatureUsage(c.Key, c.Value.Count, c.Value.Reasons.Count > 0 ? c.Value.Reasons : null))
            .OrderByDescending(f => f.Count).ToList());
    }
}
