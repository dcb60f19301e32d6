/*
 * Applies stored balance plans to a document, re-measures the layout and undoes the edits if they
 * made it worse, and also handles the set_cells and clear_cells table tools. _balancePlans holds
 * the last balance_plan result for each document key, and every balance_apply call that gets past
 * its argument and revision checks removes it. _balanceLast keeps the latest balance summary per
 * document, and WithBalanceLine appends it to other tools' results. Measurement goes through
 * ReadBalance, and edits and undos go through RunOnSta with a timeout. Both cell tools validate
 * their arguments, turn them into a list of CellEdit and pass the list to WriteCellBatch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

/// <summary>
/// MCP 서버 파이프 서버
/// Named Pipe를 통해 외부 MCP 클라이언트와 JSON 통신
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    // ── 균형조판 (balance_apply) ──────────────────────────────────────────────────
    // balance_plan이 문서별로 기억해 둔 방안을 적용합니다.
    // 적용 직후 같은 검사기로 다시 재서, 더 나빠졌으면 적용했던 요청들을 되돌립니다.
    private string ExecBalanceApply(HwpDocumentInfo doc, JsonNode? args)
    {
        // Only the concrete HwpComService can be passed to ReadBalance and BalanceApply, so any
        // other service is refused here.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("균형조판 적용을 지원하지 않는 COM 서비스입니다.");

        // The client must send back the baseRevision it got from balance_plan, which proves it is
        // acting on the plan it actually saw.
        var expect = (string?)args?["expectedRevision"]
            ?? throw new ArgumentException("expectedRevision(balance_plan의 baseRevision)이 필요합니다.");

        if (!_balancePlans.TryGetValue(doc.Key, out var stored))
            throw new InvalidOperationException("이 문서의 balance_plan 결과가 없습니다. balance_plan을 먼저 부르세요.");

        // A stored revision that differs from the one the client sent means a newer balance_plan
        // has replaced the one the client read.
        if (stored.Revision != expect)
            throw new InvalidOperationException(
                $"REVISION_CONFLICT: 마지막 balance_plan은 {stored.Revision}입니다.");

        // planIds: 적용할 방안 id. 빈 배열·null을 구분한다(둘 다 넘어오며, 그때 동작이 다릅니다).
        //   null              → 인자를 넘기지 않음.
        //   []                → 명시적 빈 목록 — 어떤 방안도 적용하지 않음. 문서는 건드리지 않고
        //                       지금 점수만 돌려준다(요청을 어기지도 않으니 오류로 막지 않는다).
        //   ["plan-1", …]     → 그 방안들을 아래→위 순서로 적용.
        //   applicability:"machine" + planIds 없음 → 목록의 모든 방안을 같은 순서로.
        HashSet<string>? ids = (args?["planIds"] as JsonArray)?
            .Select(static n => (string?)n).OfType<string>().ToHashSet();

        // Flattens the actions of the given plans, in plan order, into one candidate so Evaluate
        // can compare two measurements. Only the anchor id is carried over; the other anchor
        // fields stay null.
        BalanceCandidate AsCandidate(IEnumerable<JsonObject> plans) => new(
            "apply", System.Array.Empty<string>(),
            plans.SelectMany(p => p["actions"]!.AsArray())
                .Select(a => new BalanceAction(
                    (string)a!["lever"]!,
                    new BalanceAnchor((string?)a["anchor"]?["id"], null, null, null),
                    a["value"]!.AsObject(),
                    null))
                .ToList(),
            "machine", 0d, "");

        // Only the exact string "machine" turns on automatic selection.
        var auto = (string?)args?["applicability"] == "machine";
        // An explicit planIds array, even an empty one, passes this check; only the absence of
        // both arguments is an error.
        if (ids == null && !auto)
            throw new ArgumentException("planIds 또는 applicability:\"machine\"을 주세요.");

        // When ids is null (machine mode) every stored plan is taken. For example, ids {"plan-2"}
        // keeps only the plan whose id is plan-2, and an empty set keeps none.
        var withIds = stored.Plans.Where(p => ids == null || ids.Contains((string)p["id"]!)).ToList();
        // All unknown ids are collected so a single error names every one of them.
        var missing = ids?.Where(i => !stored.Plans.Any(p => (string)p["id"]! == i)).ToList();
        if (missing is { Count: > 0 })
            throw new ArgumentException("없는 방안: " + string.Join(", ", missing));

        var profile = BalanceSpec.Profile("report-altatia");
        (var before, var issuesBefore) = ReadBalance(native, doc, stored.From, stored.To);

        // Re-deriving the revision from a fresh measurement catches edits made to the document
        // after balance_plan, even when the stored revision matched.
        var revision = BalanceCheck.Revision(before);
        if (revision != expect)
            throw new InvalidOperationException(
                $"REVISION_CONFLICT: 문서가 balance_plan 뒤에 바뀌었습니다(지금 {revision}). balance_plan을 다시 부르세요.");

        // 꼬리부터 올라가며 적용합니다.
        var (order, skipped) = BalanceApply.WithoutConflicts(BalanceApply.BottomUp(withIds));

        // atomic is on unless the client sends false.
        var atomic = (bool?)args?["atomic"] ?? true;  // 실패했거나 결과가 나쁘면 성공한 것까지 걷어 문서를 처음 상태로 둔다
        var undoProblems = new List<string>();        // 되돌리기로 못 걷거나 걷은 모양이 처음과 다른 곳

        if (!atomic)
        {
            // 방안마다 적용하고 다시 재어, 새 문제가 생긴 방안만 되돌립니다.
            var kept = new List<JsonObject>();
            var rejected = new JsonArray();
            // The baseline moves forward only when a plan is kept, so each plan is judged against
            // the state left by the plans kept before it.
            var (current, currentIssues) = (before, issuesBefore);
            foreach (var plan in order)
            {
                List<BalanceApply.Back> steps;
                try
                {
                    // ApplyPlan returns the undo steps for this one plan so it can be reverted on
                    // its own.
                    steps = new ApplyScope { server = this, native = native, doc = doc, undoProblems = undoProblems }.ApplyPlan(plan);
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException
                    or NotSupportedException or COMException)
                {
                    // An edit that throws marks the plan edit_failed with no issues, and the loop
                    // moves on to the next plan.
                    rejected.Add(RejectedPlanJson(plan, "edit_failed", ex.Message, System.Array.Empty<BalanceIssue>()));
                    continue;
                }

                var (measured, measuredIssues) = ReadBalance(native, doc, stored.From, stored.To);
                // Only issues this plan introduces relative to the current baseline count against
                // it.
                var newIssues = BalancePlanner.Evaluate(AsCandidate([plan]), current, currentIssues, measured, measuredIssues, profile).introduced;
                if (newIssues.Count > 0)
                {
                    // Undo runs on the STA thread, and anything it could not restore is kept for
                    // the warning.
                    undoProblems.AddRange(RunOnSta(() => BalanceApply.Undo(native, doc, steps), CellToolTimeoutMs));
                    rejected.Add(RejectedPlanJson(plan, "new_issues", null, newIssues));
                }
                else
                {
                    kept.Add(plan);
                    (current, currentIssues) = (measured, measuredIssues);
                }
            }

            // If every plan was rejected, the document has been undone, so it is measured again.
            // Otherwise the state measured after the last kept plan is used.
            var (after, afterIssues) = rejected.Count > 0 && kept.Count == 0
                ? ReadBalance(native, doc, stored.From, stored.To)
                : (current, currentIssues);

            // The plan is consumed here, so applying again needs a new balance_plan.
            _balancePlans.TryRemove(doc.Key, out _);
            var answer = BalanceCheck.Answer(after, profile, afterIssues, false, null);
            // The summary is stored so that later tool results can carry it through
            // WithBalanceLine.
            _balanceLast[doc.Key] = (string)answer["summary"]!;
            return new JsonObject
            {
                ["applied"]    = new JsonArray(kept.Select(p =>
                    (JsonNode)p["id"]!.DeepClone()).ToArray()),
                ["revision"]   = BalanceCheck.Revision(after),
                ["after"]      = new JsonObject
                {
                    ["penalty"] = answer["penalty"]!.DeepClone(),
                    ["summary"] = answer["summary"]!.DeepClone(),
                    ["issues"]  = answer["issues"]!.DeepClone()
                },
                ["rolledBack"] = rejected.Count == 0 ? null : rejected,
                ["skipped"] = skipped.Count == 0 ? null :
                    new JsonArray(skipped.Select(p => (JsonNode)new JsonObject
                        { ["planId"] = (string)p["id"]!, ["reason"] = "conflict" }).ToArray()),
                ["note"] = kept.Count > 0
                    ? "적용했습니다. 문서는 저장하지 않았습니다." : null,
                ["warning"] = undoProblems.Count == 0 ? null : string.Join(" / ", undoProblems)
            }.ToJsonString(_jsonOptsNoNulls);
        }

        // Steps are prepended. For example, actions A then B leave back as [B steps, A steps], so
        // undo reverses them from newest to oldest.
        var back = new List<BalanceApply.Back>();     // 되돌릴 짝패 — 바꾼 순서의 뒤집은 순서로 되걸린다
        JsonArray? rolledBack = null;
        var applied = new List<JsonObject>();
        string? failure = null;

        foreach (var p in order)
        {
            try
            {
                // Each action is applied separately, and its undo steps go to the front of back.
                foreach (var action in p["actions"]!.AsArray())
                    back.InsertRange(0, RunOnSta(() => BalanceApply.Apply(native, doc, action!.AsObject()), CellToolTimeoutMs));
                applied.Add(p);
            }
            catch (Exception e) when (e is InvalidOperationException or InvalidDataException or ArgumentException
                or NotSupportedException or COMException)
            {
                // The first failing plan stops the loop, and its id and message are kept.
                failure = $"{(string?)p["id"]}: {e.Message}";
                break;
            }
        }

        (var fresh, var issuesFresh) = ReadBalance(native, doc, stored.From, stored.To);
        // The plans applied so far are judged together against the measurement taken before any
        // edit.
        var freshIssues = BalancePlanner.Evaluate(AsCandidate(applied), before, issuesBefore, fresh, issuesFresh, profile).introduced;

        // In atomic mode, a single failure or any new issue undoes every applied edit.
        if (failure != null || freshIssues.Count > 0)
        {
            undoProblems.AddRange(RunOnSta(() => BalanceApply.Undo(native, doc, back), CellToolTimeoutMs));
            (fresh, issuesFresh) = ReadBalance(native, doc, stored.From, stored.To);
            // After a failure the failed plan and all later plans are reported as rolled back too,
            // because they are in order but not in applied. With new issues only the applied plans
            // are reported.
            var untried = failure != null ? order.Except(applied) : Enumerable.Empty<JsonObject>();
            rolledBack = new JsonArray(applied.Concat(untried).Select(p => (JsonNode)p["id"]!.DeepClone()).ToArray());
            // applied is cleared so the answer lists nothing as applied after a rollback.
            applied.Clear();
        }

        var rev = BalanceCheck.Revision(fresh);
        // Once rolled back, the layout should measure back to the expected revision. A different
        // value adds a warning asking the user to check the document in Hangul.
        var clean = rolledBack == null || rev == expect;
        _balancePlans.TryRemove(doc.Key, out _);   // 성공 여부와 무관
        var penaltyAfter = BalanceCheck.Answer(fresh, profile, issuesFresh, false, null);
        _balanceLast[doc.Key] = (string)penaltyAfter["summary"]!;
        return new JsonObject
        {
            ["applied"]    = new JsonArray(applied.Select(p =>
                (JsonNode)p["id"]!.DeepClone()).ToArray()),
            ["revision"]   = rev,
            ["after"]      = new JsonObject
            {
                ["penalty"] = penaltyAfter["penalty"]!.DeepClone(),
                ["summary"] = penaltyAfter["summary"]!.DeepClone(),
                ["issues"]  = penaltyAfter["issues"]!.DeepClone()
            },
            ["rolledBack"] = rolledBack,
            ["skipped"] = skipped.Count == 0 ? null :
                new JsonArray(skipped.Select(p => (JsonNode)new JsonObject
                    { ["planId"] = (string)p["id"]!, ["reason"] = "conflict" }).ToArray()),
            ["warning"] = clean && undoProblems.Count == 0 ? null
                : string.Join(" / ", undoProblems.Append(clean ? null
                    : $"되돌린 뒤 레이아웃이 처음과 다릅니다(처음 {expect}, 지금 {rev}). 한글에서 확인하세요.").OfType<string>()),
            ["note"] = applied.Count > 0
                ? "적용했습니다. 문서는 저장하지 않았습니다." : null
        }.ToJsonString(_jsonOptsNoNulls);
    }

    // 도구 결과에 마지막 balance_check 요약 한 줄을 붙입니다.
    // 저장·balance_check·check_report_layout·balance_apply 결과에는 붙이지 않습니다.
    private string WithBalanceLine(HwpDocumentInfo doc, string toolName, string resultJson)
    {
        // Closing a document drops its stored summary, and the result is returned unchanged.
        if (toolName == "close")
        {
            _balanceLast.TryRemove(doc.Key, out _);
            return resultJson;
        }
        // These tools return their own measurement or do not change layout, so no summary line is
        // added.
        if (toolName is "save" or "balance_check" or "check_report_layout" or "balance_apply")
            return resultJson;
        if (!_balanceLast.TryGetValue(doc.Key, out var summary))
            return resultJson;
        // Results that are not JSON objects are passed through untouched.
        if (JsonNode.Parse(resultJson) is not JsonObject obj)
            return resultJson;
        // The stored summary goes into a "balance" field with a note that it predates the edit and
        // needs a new balance_check.
        obj["balance"] = BalanceLine(summary);
        return obj.ToJsonString(_jsonOpts);
    }

    internal static string BalanceLine(string summary) => summary + " (balance_check, 편집 전 — 다시 부르면 갱신)";

    // ── set_cells: 표 칸 쓰기 (묶음) ──────────────────────────────────────────────
    string ExecSetCells(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 칸 쓰기를 지원하지 않는 COM 서비스입니다.");

        // Each call takes 1 to 200 cells.
        var cellsJson = arguments?["cells"] as JsonArray
            ?? throw new ArgumentException("cells([{tableIndex, cellIndex, expectedText, text}])를 주세요.");
        if (cellsJson.Count == 0 || cellsJson.Count > 200)
            throw new ArgumentException("cells는 1~200개입니다.");

        // Every entry needs all four fields, and an error names the entry's index. An empty cell
        // is expected as "".
        var cells = cellsJson.Select((n, i) => new CellEdit(
            (int?)n?["tableIndex"] ?? throw new ArgumentException($"cells[{i}].tableIndex를 주세요."),
            (int?)n?["cellIndex"] ?? throw new ArgumentException($"cells[{i}].cellIndex를 주세요."),
            (string?)n?["expectedText"] ?? throw new ArgumentException($"cells[{i}].expectedText를 주세요(빈 칸이면 빈 문자열)."),
            (string?)n?["text"] ?? throw new ArgumentException($"cells[{i}].text를 주세요.")))
            .ToList();
        // Two entries for the same table and cell are rejected. For example, two edits for table
        // 0, cell 3 fail here.
        if (cells.GroupBy(e => (e.Table, e.Cell)).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw new ArgumentException($"표 {dup.Key.Table} 칸 {dup.Key.Cell}이(가) 두 번 있습니다.");

        // A given color is parsed and turns off the answer-style option. Without a color,
        // AnswerStyleArg decides.
        var color = (string?)arguments?["color"] is { } c ? HwpComService.ParseColor(c) : (int?)null;
        var across = color is null && AnswerStyleArg(arguments);
        // set_cells never uses dry run and always writes.
        return WriteCellBatch(native, doc, cells, color, across, "set_cells", false);
    }

    // ── clear_cells: 표 칸 비우기 (dryRun 미리보기 → 적용) ──────────────────────
    // 칸 인덱스 또는 행·열 범위로 고른 칸의 글을 지웁니다. dryRun=true(기본)는 미리보기만 하고,
    // dryRun=false가 실제로 지웁니다. expectedText{"칸인덱스":"기대 글"}로 기대하는 글을 줄 수 있습니다.
    string ExecClearCells(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("표 칸 쓰기를 지원하지 않는 COM 서비스입니다.");

        var table = (int?)arguments?["tableIndex"] ?? throw new ArgumentException("tableIndex를 주세요.");
        var indexes = (arguments?["cellIndexes"] as JsonArray)?
            .Select(n => (int?)n ?? throw new ArgumentException("cellIndexes는 정수 배열입니다."))
            .ToList();
        var range = arguments?["range"] as JsonObject;
        // This holds exactly one of the two arguments: it throws when both are missing or both are
        // given.
        if (indexes == null == (range == null))
            throw new ArgumentException("cellIndexes와 range 중 하나만 주세요.");

        // dryRun defaults to true, so a call without it only shows a preview.
        var dryRun = (bool?)arguments?["dryRun"] ?? true;
        var expected = arguments?["expectedText"] as JsonObject;

        // The table lookup and cell picking run on the STA thread under FindReplaceTimeoutMs.
        var cells = RunOnSta(() =>
        {
            var t = _hwpService.GetTables(doc).FirstOrDefault(x => x.Index == table)
                ?? throw new ArgumentException($"표 {table}이(가) 없습니다(get_tables).");

            List<int> picked;
            if (indexes != null)
            {
                // Indexes outside 0 to Cells.Count-1 are reported together, along with the valid
                // range.
                var bad = indexes.Where(i => i < 0 || i >= t.Cells.Count).ToList();
                if (bad.Count > 0)
                    throw new ArgumentException($"표 {table}에 칸 {string.Join(", ", bad)}이(가) 없습니다(칸 0~{t.Cells.Count - 1}).");
                // Repeated indexes are merged, so the same cell is not cleared twice.
                picked = indexes.Distinct().ToList();
            }
            else
            {
                // Missing bounds default to the full width of a single row. For example,
                // {startRow:2} picks every cell whose Row is 2.
                var r0 = (int?)range!["startRow"] ?? throw new ArgumentException("range.startRow를 주세요.");
                var c0 = (int?)range["startCol"] ?? 0;
                var r1 = (int?)range["endRow"] ?? r0;
                var c1 = (int?)range["endCol"] ?? int.MaxValue;
                picked = t.Cells.Select((cell, i) => (cell, i))
                    .Where(x => x.cell.Row >= r0 && x.cell.Row <= r1 && x.cell.Col >= c0 && x.cell.Col <= c1)
                    .Select(x => x.i)
                    .ToList();
            }

            if (picked.Count == 0)
                throw new ArgumentException("비울 칸이 없습니다(range·cellIndexes 확인).");
            // The 200-cell cap matches set_cells and is checked after range selection.
            if (picked.Count > 200)
                throw new ArgumentException($"한 번에 200칸까지 비웁니다({picked.Count}칸).");

            // Each picked cell is set to "". Its expected text comes from expectedText keyed by
            // the index as a string, otherwise from the cell's current text, otherwise "".
            return picked.Select(i => new CellEdit(
                table, i, (string?)expected?[i.ToString()] ?? t.Cells[i].Text ?? "", "")).ToList();
        }, FindReplaceTimeoutMs);

        // Clearing never changes color or style, and dryRun decides whether WriteCellBatch only
        // previews the change.
        return WriteCellBatch(native, doc, cells, null, false, "clear_cells", dryRun);
    }
}
