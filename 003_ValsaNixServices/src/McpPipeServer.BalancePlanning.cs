/*
 * Builds balance-layout plans for one document. It audits the live document on the STA thread,
 * turns that audit into a balance case and checks the profile's rules to get issues, then asks the
 * planner for candidate fixes. Each candidate inside the budget is simulated on a saved working
 * copy and re-checked, and it becomes a plan only when BalancePlanner.Evaluate accepts it;
 * everything else goes to the review list with a reason. Accepted machine plans are then simulated
 * together as a bundle, losing members over up to three rounds. The plans, revision and page range
 * are stored in _balancePlans under the document key, and the JSON result omits nulls.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

// 균형조판 방안 — 후보마다 작업 사본에서 시뮬레이션해 검증된 것만 방안으로 낸다.

public sealed partial class McpPipeServer
{
    private string ExecBalancePlan(HwpDocumentInfo doc, JsonNode? args)
    {
        // Only the native COM service can audit, save copies and gather balance facts, so any
        // other service is refused before arguments are read.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("균형조판 방안을 지원하지 않는 COM 서비스입니다.");
        // Both camelCase and snake_case names are accepted; when both are present the camelCase
        // value wins.
        int? fromPage = args?["fromPage"] is { } fp ? (int?)fp : (args?["from_page"] is { } fp2 ? (int?)fp2 : null);
        int? toPage = args?["toPage"] is { } tp ? (int?)tp : (args?["to_page"] is { } tp2 ? (int?)tp2 : null);
        string profileId = (string?)args?["profile"] ?? "report-altatia";
        var profile = BalanceSpec.Profile(profileId)
            ?? throw new ArgumentException($"프로필 「{profileId}」이(가) 없습니다: {string.Join(", ", BalanceSpec.Profiles)}");
        int maxSims = (int?)args?["budget"]?["maxCandidates"] ?? 12;
        // A missing seconds value makes the product null, so the default applies; for example,
        // seconds 30 gives 30000 ms.
        int maxMs = (int?)args?["budget"]?["seconds"] * 1000 ?? 60000;
        int maxPlans = (int?)args?["maxPlansPerIssue"] ?? 3;
        // The result is null when the argument is absent or not an array, and non-string entries
        // are dropped.
        var issueIds = (args?["issueIds"] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToHashSet();
        var levers = (args?["levers"] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToHashSet();
        var sw = Stopwatch.StartNew();
        // Starts empty and is handed to both BalanceCaseExport.From and BalanceTextTargets.For.
        var page = new Dictionary<string, IReadOnlyList<int>>();
        // The layout audit gets its own 180-second timeout; the outline, table and fact reads use
        // the find/replace timeout.
        var audit = RunOnSta(() => native.AuditLayout(doc), 180000);
        var outline = RunOnSta(() => native.GetOutline(doc), FindReplaceTimeoutMs);
        var tables = RunOnSta(() => native.TableSummaries(doc), FindReplaceTimeoutMs);
        var textFacts = RunOnSta(() => native.BalanceFacts(doc), FindReplaceTimeoutMs);
        var bcase = BalanceCaseExport.From(audit, outline, tables, profileId,
            BalanceSpec.Version, null, fromPage, toPage, textFacts, page);
        var issues0 = BalanceRules.Check(bcase, profile);
        // The revision is derived from the case itself, so a caller holding a revision from an
        // earlier check can be held to the same document state.
        string revision = BalanceCheck.Revision(bcase);
        string? baseRev = (string?)args?["revision"];
        // A missing or empty revision skips the conflict check.
        if (baseRev is { Length: > 0 } && baseRev != revision)
            throw new InvalidOperationException($"REVISION_CONFLICT: 문서가 바뀌었습니다(지금 {revision}). balance_check를 다시 부르세요.");
        var candidates = BalancePlanner.Candidates(bcase, issues0, profile, issueIds, levers);
        var reviewItems = new List<JsonObject>();
        // Only issues that have no candidate and whose code is a text-target code are reported as
        // no_candidate; other uncovered issues are not listed here.
        foreach (var i in issues0.Where(i => !candidates.Any(c => c.IssueIds.Contains(i.Id))).ToList()
                     .Where(i => BalancePlanner.TextTargetIssueCodes.Contains(i.Code)))
            reviewItems.Add(new JsonObject { ["issueId"] = i.Id, ["code"] = i.Code, ["reason"] = "no_candidate" });
        // Candidates past maxCandidates are never simulated and are listed as over budget. With
        // the default of 12 and 15 candidates, the last 3 are reported.
        var tried = candidates.Take(maxSims).ToList();
        foreach (var c in candidates.Skip(maxSims))
            reviewItems.Add(new JsonObject { ["issueId"] = c.IssueIds[0], ["reason"] = "budget", ["candidate"] = c.Id });
        var evaluated = new List<JsonObject>();
        var bundles = new JsonArray();
        JsonObject? bundleRejected = null;
        long copyReadMs = 0, simMs = 0, bundleBuildMs = 0;
        // With nothing to try, no copy is made and all three timings stay zero.
        if (tried.Count > 0)
        {
            // 작업 사본 하나를 떴다가(COM 스레드) → 판수집 → 후보마다 사본을 되뜨려 판을 건다 → 지운다.
            var workdir = Path.Combine(Path.GetTempPath(), "BckHwpBalancePlan", Guid.NewGuid().ToString("N"));
            // A GUID folder keeps concurrent calls from sharing a working copy.
            Directory.CreateDirectory(workdir);
            try
            {
                string copy = Path.Combine(workdir, "copy.hwpx");
                RunOnSta(() => { native.SaveBalanceCopy(doc, copy); return true; }, FindReplaceTimeoutMs);
                // The simulation gets whatever remains of the overall time budget after the audit
                // and save. If those already ran past the seconds budget, the budget is zero.
                int simBudget = (int)Math.Max(0, maxMs - sw.ElapsedMilliseconds);
                var result = BalanceSimulation.Run(new BalanceSimulation.Request(copy, simBudget,
                        tried.Select(c => new BalanceSimulation.CandidateRequest(c.Id,
                            c.Actions.Select(a => a.ToJson()).ToList())).ToList(), null, false),
                    Path.Combine(workdir, "sim"), null);
                // A failure of the whole simulation aborts the call, whereas a failure of a single
                // candidate only becomes a review item below.
                if (result.Error is not null)
                    throw new InvalidOperationException($"시뮬레이션 실패: {result.Error}");
                copyReadMs = result.BaseMs;
                // 범위를 지정하지 않았고 사본의 기준 판이 있으면 그 판을 기준으로 점수·판정을 낸다.
                bool wholeDoc = fromPage is null && toPage is null && result.Base is not null;
                // When no range was given, both the before and after cases come from the
                // simulation; with a range, the original export and its issues serve as the
                // baseline.
                var mcase = wholeDoc
                    ? result.Base! with { RulesVersion = BalanceSpec.Version, Profile = profileId }
                    : bcase;
                var before = wholeDoc ? BalanceRules.Check(mcase, profile) : issues0;
                foreach (var c in tried)
                {
                    var m = result.Results.FirstOrDefault(r => r.Id == c.Id);
                    // A candidate with no result is marked budget if the simulation reports it
                    // over budget, and error otherwise.
                    if (m is null)
                    {
                        reviewItems.Add(new JsonObject { ["issueId"] = c.IssueIds[0],
                            ["reason"] = result.OverBudget.Contains(c.Id) ? "budget" : "error",
                            ["candidate"] = c.Id });
                        continue;
                    }
                    simMs += m.Ms;
                    if (m.Case is null)
                    {
                        reviewItems.Add(new JsonObject { ["issueId"] = c.IssueIds[0], ["reason"] = "error",
                            ["candidate"] = c.Id, ["detail"] = m.Error });
                        continue;
                    }
                    // Stamping the rules version and profile makes the after-case carry the same
                    // labels as the baseline before the rules run.
                    var mafter = m.Case with { RulesVersion = BalanceSpec.Version, Profile = profileId };
                    var after = BalanceRules.Check(mafter, profile);
                    var (plan, reason, fresh) = BalancePlanner.Evaluate(c, mcase, before, mafter, after, profile);
                    if (plan is not null) evaluated.Add(plan);
                    else
                    {
                        // At most five new issues are attached to a rejection.
                        var rej = new JsonObject { ["issueId"] = c.IssueIds[0], ["reason"] = reason,
                            ["candidate"] = c.Id, ["note"] = c.Note,
                            ["newIssues"] = fresh.Count == 0 ? null : new JsonArray(
                                fresh.Take(5).Select(i => (JsonNode)new JsonObject { ["code"] = i.Code, ["severity"] = i.Severity,
                                    ["page"] = i.Page, ["anchor"] = JsonSerializer.SerializeToNode(i.Anchor, BalanceCase.Json),
                                    ["message"] = i.Message }).ToArray()) };
                        reviewItems.Add(rej);
                    }
                }
                // The bundle starts from machine-applicable plans only, keeping the first plan in
                // Order for each leading issue id, then passes through BottomUp and
                // WithoutConflicts; the second part of that result is ignored.
                var (together, _) = BalanceApply.WithoutConflicts(BalanceApply.BottomUp(evaluated
                    .Where(p => (string)p["applicability"]! == "machine")
                    .GroupBy(p => (string)p["issueIds"]![0]!)
                    .Select(g => BalancePlanner.Order(g).First())));
                var byId = tried.ToDictionary(c => c.Id);
                // Each anchor id maps to the page of the first block carrying it.
                var pageOfAnchor = mcase.Blocks.Where(b => b.Anchor.Id is not null)
                    .GroupBy(b => b.Anchor.Id!).ToDictionary(g => g.Key, g => g.First().Page);
                // 두 수술 방안 이상은 적용한 사본에서부터 판을 다시 건다(적응형).
                var swb = Stopwatch.StartNew();
                // The loop runs at most three rounds and needs at least two members; round zero
                // runs even when the time budget is already spent.
                for (int round = 0; round < 3 && together.Count >= 2; round++)
                {
                    if (round > 0 && sw.ElapsedMilliseconds > maxMs)
                        break;
                    var members = together.Select(p => byId[(string)p["id"]!]).ToList();
                    // Bundle ids are b01, b02 and b03 by round.
                    var bundle = new BalanceCandidate($"b{round + 1:00}",
                        members.SelectMany(c => c.IssueIds).ToList(),
                        members.SelectMany(c => c.Actions).ToList(),
                        "machine", members.Sum(c => c.EditCost),
                        $"방안 {members.Count}개 함께");
                    // This run passes a budget of 1 and true as its last flag, unlike the
                    // per-candidate run.
                    var bres = BalanceSimulation.Run(new BalanceSimulation.Request(copy, 1,
                            [new BalanceSimulation.CandidateRequest(bundle.Id, bundle.Actions.Select(a => a.ToJson()).ToList())], null, true),
                        Path.Combine(workdir, bundle.Id), null);
                    var bm = bres.Results.FirstOrDefault()?.Case;
                    // The ??= keeps only the first rejection, so later rounds never overwrite it.
                    if (bm is null) { bundleRejected ??= new JsonObject { ["planIds"] = BalancePlan.Ids(together),
                        ["reason"] = "error", ["detail"] = bres.Error ?? bres.Results.FirstOrDefault()?.Error }; break; }
                    var bafter = bm with { RulesVersion = BalanceSpec.Version, Profile = profileId };
                    var bafterIssues = BalanceRules.Check(bafter, profile);
                    var (bplan, bwhy, bfresh) = BalancePlanner.Evaluate(bundle, mcase, before, bafter, bafterIssues, profile);
                    // The first bundle that Evaluate accepts is recorded and ends the loop.
                    if (bplan is not null)
                    {
                        bundles.Add(new JsonObject { ["planIds"] = BalancePlan.Ids(together),
                            ["penaltyAfter"] = bplan["penaltyAfter"]!.DeepClone(), ["pagesAfter"] = bplan["pagesAfter"]!.DeepClone(),
                            ["applicability"] = "machine", ["verification"] = "simulated", ["tries"] = round + 1 });
                        break;
                    }
                    bundleRejected ??= new JsonObject { ["planIds"] = BalancePlan.Ids(together), ["reason"] = bwhy,
                        ["newIssues"] = bfresh.Count == 0 ? null : new JsonArray(bfresh.Take(5).Select(i => (JsonNode)new JsonObject
                        { ["code"] = i.Code, ["page"] = i.Page, ["anchor"] = JsonSerializer.SerializeToNode(i.Anchor, BalanceCase.Json), ["message"] = i.Message }).ToArray()) };
                    // 번들은 한 방안이라도 안 받으면 못 간다. 새 이슈나 남은 대표 이슈가
                    // 자기 이슈의 페이지에 걸린 방안은 빼고 다시 묶는다.
                    var shownAfter = bafterIssues.Where(i => i.Representative).ToList();
                    // A member is dropped when a new issue, or a representative issue still
                    // present, has an anchor on a page that one of its own issues occupied before.
                    var drop = members.Where(c =>
                    {
                        var pages = before.Where(i => c.IssueIds.Contains(i.Id)).Select(i => i.Page).ToHashSet();
                        return bfresh.Concat(shownAfter).Any(i => i.Anchor.Id is { } anchorId
                            && pageOfAnchor.TryGetValue(anchorId, out var anchorPage) && pages.Contains(anchorPage));
                    }).Select(c => c.Id).ToHashSet();
                    // When no member or every member would be dropped, the single plan with the
                    // smallest penalty gain is removed instead, with ties going to the higher edit
                    // cost. For example, gains of 6 and 1 drop the plan that gained 1.
                    if (drop.Count == 0 || drop.Count == members.Count)
                        drop = new HashSet<string> { (string)together.OrderBy(p => (double)p["penaltyBefore"]! - (double)p["penaltyAfter"]!)
                            .ThenByDescending(p => (double)p["editCost"]!).First()["id"]! };
                    // Fewer than two survivors end the loop on its next check.
                    together = together.Where(p => !drop.Contains((string)p["id"]!)).ToList();
                }
                bundleBuildMs = swb.ElapsedMilliseconds;
            }
            finally { try { Directory.Delete(workdir, recursive: true); } catch { } }
        }
        // Each leading issue id keeps up to maxPlans plans in Order; with the default of 3, a
        // fourth accepted plan for the same issue is left out.
        var plans = evaluated.GroupBy(p => (string)p["issueIds"]![0]!)
            .SelectMany(g => BalancePlanner.Order(g).Take(maxPlans)).ToList();
        // Any review item whose issue got at least one plan is left out of unresolved, so a
        // rejected candidate is hidden when another candidate for the same issue succeeded.
        var planned = plans.Select(p => (string)p["issueIds"]![0]!).ToHashSet();
        // The revision and page range are stored together with the plans, so the saved plans stay
        // tied to the document state and range they were built from.
        _balancePlans[doc.Key] = (revision, plans, fromPage, toPage);
        return new JsonObject
        {
            ["rulesVersion"] = BalanceSpec.Version,
            ["baseRevision"] = revision,
            ["profile"] = profile.Id,
            ["layoutEngine"] = "hwp-outline",
            ["summary"] = BalanceCheck.Summary(issues0),
            ["plans"] = new JsonArray(plans.Select(p => (JsonNode?)p).ToArray()),
            ["bundles"] = bundles,
            ["bundleRejected"] = bundleRejected,
            ["unresolved"] = new JsonArray(reviewItems.Where(u => !planned.Contains((string)u["issueId"]!))
                .Select(u => (JsonNode?)u).ToArray()),
            ["textTargets"] = new JsonArray(BalanceTextTargets.For(bcase, issues0, page, profile).Select(t => (JsonNode)t).ToArray()),
            ["timing"] = new JsonObject { ["totalMs"] = sw.ElapsedMilliseconds, ["simulations"] = tried.Count,
                ["copyReadMs"] = copyReadMs, ["simulationMs"] = simMs, ["bundleMs"] = bundleBuildMs },
        }.ToJsonString(_jsonOptsNoNulls);
    }
}
