using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

/// <summary>
/// pdf-compare の判定結果。
/// </summary>
public sealed record GradeResult(int PdfPages, int OutlinePages, IReadOnlyList<GradeVerdict> Verdicts)
{
    /// <summary>PDF のページ数が OutlinePages と異なるとき true。</summary>
    [JsonIgnore]
    public bool PagesDiffer => PdfPages != OutlinePages;

    /// <summary>失敗した判定をページ・上端・左端の順に並べた一覧。</summary>
    [JsonIgnore]
    public IReadOnlyList<GradeVerdict> Failures =>
        Verdicts.Where(v => v.Fails)
            .OrderBy(v => v.Page).ThenBy(v => v.Top).ThenBy(v => v.Left)
            .ToList();

    /// <summary>ページ数が一致し、失敗した判定がないときだけ true。</summary>
    [JsonIgnore]
    public bool Passed => !PagesDiffer && !Verdicts.Any(v => v.Fails);

    /// <summary>判定の内訳（例: "OK 12 OOB 1"）。</summary>
    [JsonIgnore]
    public string Counts =>
        string.Join(" ", Verdicts.GroupBy(v => v.Verdict).OrderBy(g => g.Key)
            .Select(g => $"{g.Key} {g.Count()}"));

    /// <summary>表枠線（全ページ）。</summary>
    public IReadOnlyList<TableLineVerdict> TableLines { get; init; } = [];

    /// <summary>表枠線の判定別件数。</summary>
    public Dictionary<string, int> TableLineCounts { get; init; }
}
