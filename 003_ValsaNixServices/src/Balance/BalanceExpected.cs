/*
 * Reads expected issues from a JSON file and compares them with actual issues by code, page and
 * anchor. Only representative actual issues count, and each unmatched issue on either side becomes
 * one message.
 */
using System.IO;
using System.Text.Json;

namespace ValsaNix.Services.Balance;

/// <summary>기대값 파일.</summary>
public sealed record BalanceExpected(
    IReadOnlyList<BalanceExpectedIssue> Issues,
    IReadOnlyList<string>? Absent = null)
{
    /// <summary>
    /// A JSON literal null deserializes to null, which throws InvalidDataException instead of
    /// returning null.
    /// </summary>
    public static BalanceExpected Read(string path) =>
        JsonSerializer.Deserialize<BalanceExpected>(File.ReadAllText(path), BalanceCase.Json)
        ?? throw new InvalidDataException($"빈 기대값: {path}");

    /// <summary>대표 항목 기준 — (코드, 면, 닻). 누락은 놓친 것, 외는 오탐.</summary>
    public List<string> Compare(IReadOnlyList<BalanceIssue> actual)
    {
        var problems = new List<string>();
        var got = actual.Where(i => i.Representative).ToList();

        foreach (var want in Issues)
            if (!got.Any(i => i.Code == want.Code && i.Page == want.Page && i.Anchor.SameAs(want.Anchor)))
                problems.Add($"빠짐 {want.Code} p{want.Page} {want.Anchor}");

        foreach (var i in got)
            if (!Issues.Any(w => i.Code == w.Code && i.Page == w.Page && i.Anchor.SameAs(w.Anchor)))
                problems.Add($"{(Absent?.Contains(i.Code) == true ? "오탐(absent)" : "더 나옴")} {i.Code} p{i.Page} {i.Anchor}: {i.Message}");

        return problems;
    }
}

public sealed record BalanceExpectedIssue(string Code, int Page, BalanceAnchor Anchor);
