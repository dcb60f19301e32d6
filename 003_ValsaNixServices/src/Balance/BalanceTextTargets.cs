using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNix.Services.Balance;

/// <summary>
/// 검수 표기(원샷 추출)의 잔차 패스 — <c>textTargets</c> (스펙 §3.5).
///
/// Stage 5가 본 표기에서 실패로 남긴 항목만 모아 "지금 줄 수/마지막 줄 채움"과 예산 거리를 건네고(<c>at</c>),
/// <c>estimatedChars</c>는 위치별 글자폭으로 환산한 참고 글자 수(하나의 환산이며 유도된 값들은 권장 표시가 없다)다.
/// <para>
/// 표 셀 줄과 본 표기에서 실패한 앵커(= Stage 5가 이미 판정한 것)는 제외한다 — 그 목표는 손이 못 닿거나 의미 없는 수치라 질문만 낭비한다.
/// Stage 5가 BL002/BL003/BL004를 대표로 올렸다가 보정 필터에서 버려지는 달마다(이미 정책 기준의 페이지 끝 줄이거나
/// paraNoMatch) 라운드마다 — 한 번은 검수자에게 "모든 문단은 페이지 끝 줄입니다"라고, 한 번은 "60개의 어긋난 문단입니다"라고 달리 말해
/// 임계만 흐리게 하고 호출 턴과 지적 점수를 같은 이유로 차급식(스펙 §3.6). 버려질 단서는 이웃 대표가 대신한다
/// (BL001: 지면을 채우는 줄 = 다음 페이지 시작; BL005: 꼬리 허용은 스스로 판정하고 그 낙오가 자기 대표 개수).
/// </para>
/// </summary>
public static class BalanceTextTargets
{
    public const int Max = 30;
    /// <summary>글자폭 범위 — 보내는 글자 수 범위(estimatedChars)와 보내는 mm의 범위(reachMinFill)가 같아야 서로 모순되지 않는다.</summary>
    private const double Spread = 0.15;

    /// <param name="lineChars">줄(앵커, 페이지)별 글자 수 — <c>BalanceBlock.LineChars</c>의 요청별 사본(<c>BalanceCheck.Verify</c>가 채운 본은 프로세스 캐시 소장가 돌려보는 캡처라 파일 상태 변이 때 원소가 바뀔 수 있다, 스펙 §3.3·§4.1).</param>
    public static List<JsonObject> For(BalanceCase layout, IReadOnlyList<BalanceIssue> issues, IReadOnlyDictionary<string, IReadOnlyList<int>> lineChars, BalanceProfile profile)
    {
        // Blocks without an anchor id are dropped; when several blocks share an id, only the first
        // one is kept.
        var blocks = layout.Blocks.Where(b => b.Anchor.Id is not null).GroupBy(b => b.Anchor.Id!).ToDictionary(g => g.Key, g => g.First());
        var targets = new List<JsonObject>();
        var considered = new HashSet<string>();

        foreach (var issue in issues.Where(i => i.Representative && i.Code is "BL002" or "BL003" or "BL004"))
        {
            if (targets.Count >= Max) break;
            // An anchor id is considered once, on its first representative issue, even if that
            // issue is then skipped, so a later issue for the same id never adds a second target.
            if (issue.Anchor.Id is not { } id || !considered.Add(id) || !blocks.TryGetValue(id, out var block)
                || block.Kind != "paragraph" || block.Lines is not { Count: >= 1 } lines || block.Flags?.InTableCell == true)
                continue;
            // A BL004 issue applies only when it is reported on the page of the paragraph's last
            // line; otherwise the line figures below describe a different page.
            if (issue.Code == "BL004" && issue.Page != lines[^1].Page) continue; // 돌아간 auto는 본 표기가 덮어쓰므로 되돌릴 문맥조차 틀렸다.

            double? mmPerChar = MmPerChar(lines, lineChars.GetValueOrDefault(id));
            var last = lines[^1];
            // A zero available width counts as a full last line, so no reachMinFill goal is
            // produced and no division by zero occurs.
            double lastFill = last.AvailMm > 0 ? last.UsedMm / last.AvailMm : 1;
            var target = new JsonObject
            {
                ["id"] = $"t{targets.Count + 1:00}",
                ["code"] = issue.Code,
                ["page"] = issue.Page,
                ["anchor"] = JsonSerializer.SerializeToNode(block.Anchor, BalanceCase.Json),
                ["now"] = new JsonObject { ["lines"] = lines.Count, ["lastLineFill"] = Math.Round(lastFill, 2, MidpointRounding.AwayFromZero) },
            };
            if (BalanceCheck.At(block.Anchor) is { } at)
                target["at"] = JsonSerializer.SerializeToNode(at);

            // 닿아야 할 줄 수 — BL002(많음)는 마지막 줄, BL003(패딩 줄)은 그 페이지의 연속한 꼬리 줄 전부가 목표다.
            int toEmptyLines = issue.Code == "BL003" ? Math.Max(1, lines.Count(l => l.Page == issue.Page)) : 1;
            // If removing the lines would leave nothing, no dropLine goal is written.
            if (lines.Count > toEmptyLines)
            {
                double movedMm = lines.TakeLast(toEmptyLines).Sum(l => l.UsedMm);
                target["dropLine"] = Width("reduceWidthMm", movedMm, mmPerChar, ("targetLines", lines.Count - toEmptyLines));
            }
            if (issue.Code == "BL002" && lastFill < profile.MinLastLineFill && last.AvailMm > 0)
                target["reachMinFill"] = Width("addWidthMm", profile.MinLastLineFill * last.AvailMm - last.UsedMm, mmPerChar,
                    ("targetLastLineFill", profile.MinLastLineFill));

            // A case with neither goal is not added, so target ids stay consecutive (t01, t02,
            // ...).
            if (target["dropLine"] is not null || target["reachMinFill"] is not null) targets.Add(target);
        }

        return targets;
    }

    private static JsonObject Width(string name, double mm, double? mmPerChar, (string Key, JsonNode? Value) goal)
    {
        var o = new JsonObject { [name] = Math.Round(mm, 1, MidpointRounding.AwayFromZero) };
        if (mmPerChar is > 0)
            o["estimatedChars"] = new JsonArray(Math.Max(1, (int)Math.Floor(mm / (mmPerChar.Value * (1 + Spread)))), (int)Math.Ceiling(mm / (mmPerChar.Value * (1 - Spread))));
        o[goal.Key] = goal.Value;
        return o;
    }

    /// <summary>줄당 평균 글자폭 — 마지막 줄은 문단이 끝나 덜 찬 줄일 수 있으니 뺀다. 유도된 값이라 권장 표시는 없는 참고 환산이다.</summary>
    private static double? MmPerChar(IReadOnlyList<BalanceLine> lines, IReadOnlyList<int>? chars)
    {
        // A count list that is missing or whose length differs from the line count gives no
        // estimate.
        if (chars is null || chars.Count != lines.Count) return null;
        // The last line is left out unless it is the only line, and lines with zero characters are
        // ignored.
        var used = Enumerable.Range(0, lines.Count).Where(i => i < lines.Count - 1 || lines.Count == 1).Where(i => chars[i] > 0).ToList();
        double mm = used.Sum(i => lines[i].UsedMm);
        int n = used.Sum(i => chars[i]);
        return n > 0 && mm > 0 ? mm / n : null;
    }
}
