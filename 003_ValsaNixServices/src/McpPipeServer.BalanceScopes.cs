/*
 * Holds small scope classes that bundle the native document service, a document handle and
 * per-call state for the balance workflow. BalanceRead.BuildCase gathers the layout audit,
 * outline, table summaries and balance facts, turns them into a case with BalanceCaseExport.From,
 * and checks that case with BalanceRules.Check. PlanScope filters issues and caps the plans in
 * each group; TrialScope maps plan JSON to candidates and reuses PlanScope's native service and
 * document; RegressionScope uses TrialScope's earlier issues and anchor pages to decide which
 * candidates to drop. ApplyScope applies the selected plans one action at a time, records undo
 * steps and rechecks the document. The Step and Plan undo and action scopes each wrap one Apply or
 * Undo call against their ApplyScope's service and document.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    private sealed partial class BalanceRead
    {
        /// <summary>
        /// Returns the exported case together with the issues the rules found for the current
        /// profile; the four reads run one after another through server.RunOnSta.
        /// </summary>
        internal (ValsaNix.Services.Balance.BalanceCase,
                List<ValsaNix.Services.Balance.BalanceIssue>) BuildCase()
        {
            // clear before every export so evidence from a closed
            // document can never linger
            lineChars.Clear();
            // The audit gets a fixed 180000 timeout, while the other three reads use the server's
            // FindReplaceTimeoutMs.
            var auditV = server.RunOnSta(() => native.AuditLayout(doc), 180000);
            // remembered for the *_plan tools' page/line rendering
            lastReport = auditV;
            var outlineV = server.RunOnSta(() => native.GetOutline(doc),
                server.FindReplaceTimeoutMs);
            var tablesV = server.RunOnSta(() => native.TableSummaries(doc),
                server.FindReplaceTimeoutMs);

            var factsV = server.RunOnSta(() => native.BalanceFacts(doc),
                server.FindReplaceTimeoutMs);
            // The page range from/to and the freshly cleared lineChars go into the export, so
            // lineChars holds only what this export adds.
            var bcase = ValsaNix.Services.Balance.BalanceCaseExport.From(auditV, outlineV, tablesV, id,
                ValsaNix.Services.Balance.BalanceSpec.Version, facts: factsV, fromPage: from, toPage: to,
                lineChars: lineChars);
            return (bcase, ValsaNix.Services.Balance.BalanceRules.Check(bcase, profile));
        }

        /// <summary>
        /// Calls the native service directly rather than through RunOnSta, unlike BuildCase.
        /// </summary>
        internal LayoutAuditReport AuditLayout()
        {
            return native.AuditLayout(doc);
        }

        internal System.Collections.Generic.List<OutlineHeading> GetOutline()
        {
            return native.GetOutline(doc);
        }

        internal IReadOnlyList<TableSummary> GetTableSummaries()
        {
            return native.TableSummaries(doc);
        }

        internal ValsaNix.Services.Balance.BalanceSourceFacts GetBalanceFacts()
        {
            return native.BalanceFacts(doc);
        }

        /// <summary>
        /// True when the issue's code is in this read's codes set.
        /// </summary>
        internal bool HasCode(ValsaNix.Services.Balance.BalanceIssue i)
        {
            return codes.Contains(i.Code);
        }
    }

    /// <summary>
    /// Deletes one paragraph by index using the linked BalanceRead's service and document, so scope
    /// must be set before DeleteParagraph is called.
    /// </summary>
    private sealed class DeleteScope
    {
        public int para;
        public McpPipeServer.BalanceRead scope;

        public DeleteScope() { }

        internal DeleteParagraphResult DeleteParagraph()
        {
            return scope.native.DeleteParagraph(scope.doc, 0, para, "", false, false);
        }
    }

    private sealed class PlanScope
    {
        public HwpComService native;
        public HwpDocumentInfo doc;
        public HashSet<string> issueIds;
        public List<ValsaNix.Services.Balance.BalanceCandidate> candidates;
        public int maxPlans;
        public HashSet<string> planned;
        public Func<ValsaNix.Services.Balance.BalanceIssue, bool> issueFilter;

        public PlanScope() { }

        internal LayoutAuditReport AuditLayout()
        {
            return native.AuditLayout(doc);
        }

        internal System.Collections.Generic.List<OutlineHeading> GetOutline()
        {
            return native.GetOutline(doc);
        }

        internal IReadOnlyList<TableSummary> GetTableSummaries()
        {
            return native.TableSummaries(doc);
        }

        internal ValsaNix.Services.Balance.BalanceSourceFacts GetBalanceFacts()
        {
            return native.BalanceFacts(doc);
        }

        /// <summary>
        /// Plannable means a representative issue whose code is not BL002; a null issueIds admits
        /// every such issue, while a non-null set admits only the ids it lists, so an empty set
        /// admits none.
        /// </summary>
        internal bool IsPlannable(ValsaNix.Services.Balance.BalanceIssue i)
        {
            return i.Representative && i.Code != "BL002"
            && (issueIds == null || issueIds.Contains(i.Id));
        }

        /// <summary>
        /// True when no candidate lists this issue's id; with an empty candidate list every issue
        /// counts as uncovered.
        /// </summary>
        internal bool IsUncovered(ValsaNix.Services.Balance.BalanceIssue i)
        {
            return candidates.All(c => !c.IssueIds.Contains(i.Id));
        }

        /// <summary>
        /// Orders the group with BalancePlanner.Order and keeps the first maxPlans; a maxPlans of
        /// zero or less yields no plans.
        /// </summary>
        internal IEnumerable<JsonObject> TopPlans(IGrouping<string, JsonObject> g)
        {
            return ValsaNix.Services.Balance.BalancePlanner.Order(g).Take(maxPlans);
        }

        internal bool IsUnplanned(JsonObject u)
        {
            // A plan whose issueId is not in the planned set is still unplanned.
            return !planned.Contains((string)u["issueId"]);
        }
    }

    private sealed class TrialScope
    {
        public string copy;
        public Dictionary<string, ValsaNix.Services.Balance.BalanceCandidate> byId;
        public List<JsonObject> together;
        public List<ValsaNix.Services.Balance.BalanceIssue> beforeIssues;
        public Dictionary<string, int> pageOfAnchor;
        public McpPipeServer.PlanScope plan;
        public Func<JsonObject, ValsaNix.Services.Balance.BalanceCandidate> candidateOf;
        public Func<string, ValsaNix.Services.Balance.BalanceIssue> beforeIssueOf;

        public TrialScope() { }

        /// <summary>
        /// Writes the plan's document to the copy target and returns true unconditionally; a failed
        /// save surfaces only as an exception from the native call.
        /// </summary>
        internal bool SaveCopy()
        {
            plan.native.SaveBalanceCopy(plan.doc, copy);
            return true;
        }

        internal ValsaNix.Services.Balance.BalanceCandidate FindCandidate(JsonObject p)
        {
            // Throws KeyNotFoundException when the plan's id is not a key of byId.
            return byId[(string)p["id"]];
        }

        internal JsonArray TogetherIds()
        {
            // Builds a JSON array of the ids of the plans in together, keeping list order.
            return new JsonArray(together.Select(p
            => (JsonNode)(string)p["id"]).ToArray());
        }
    }

    private sealed class CandidateMatch
    {
        public ValsaNix.Services.Balance.BalanceCandidate c;

        public CandidateMatch() { }

        /// <summary>
        /// Matches a simulation result to this candidate by Id alone.
        /// </summary>
        internal bool IsSameCandidate(ValsaNix.Services.Balance.BalanceSimulation.Result x)
        {
            return x.Id == c.Id;
        }
    }

    private sealed class RegressionScope
    {
        public List<ValsaNix.Services.Balance.BalanceIssue> shownAfter;
        public ValsaNix.Services.Balance.BalanceCandidate bundle;
        public IReadOnlyList<ValsaNix.Services.Balance.BalanceIssue> bfresh;
        public HashSet<string> drop;
        public McpPipeServer.TrialScope trial;

        public RegressionScope() { }

        /// <summary>
        /// For each issue the candidate targets, finds the matching earlier issue and reports a
        /// recurrence when a shown-after issue has the same code and an anchor equal to the earlier
        /// anchor mapped through the bundle by MapId.
        /// </summary>
        internal bool RecursAfter(ValsaNix.Services.Balance.BalanceCandidate c)
        {
            // The lookup is created once and stored on the trial with ??=, so later
            // RegressionScopes sharing this trial reuse it; ids with no earlier issue map to null
            // and are skipped below.
            var beforeOf = c.IssueIds.Select(trial.beforeIssueOf ??= i => trial.beforeIssues.FirstOrDefault(x
            => x.Id == i));
            {
                return beforeOf.Any(i => i != null && shownAfter.Any(a
                => a.Code == i.Code
                && a.Anchor.Id == ValsaNix.Services.Balance.BalancePlanner.MapId(
                    i.Anchor.Id, bundle)));
            }
        }

        /// <summary>
        /// True when any action's anchor has a known page and some fresh issue lies within one page
        /// of it; for example, an anchor on page 5 matches fresh issues on pages 4, 5 or 6 but not
        /// on page 7.
        /// </summary>
        internal bool NearFreshIssue(ValsaNix.Services.Balance.BalanceCandidate c)
        {
            return c.Actions.Any(a
            =>
            {
                string k = a.Anchor.Id;
                int pg;
                // Actions with a null anchor id, or an anchor missing from pageOfAnchor, never
                // count.
                return k != null && trial.pageOfAnchor.TryGetValue(k, out pg)
                && bfresh.Any(f => Math.Abs(f.Page - pg) <= 1);
            });
        }

        /// <summary>
        /// A candidate regresses if its issues recur after the trial or a new issue appears next to
        /// one of its edits.
        /// </summary>
        internal bool IsRegressed(ValsaNix.Services.Balance.BalanceCandidate c)
        {
            return RecursAfter(c) || NearFreshIssue(c);
        }

        internal bool IsKept(JsonObject p)
        {
            return !drop.Contains((string)p["id"]);
        }
    }

    private sealed class ApplyScope
    {
        public HashSet<string> ids;
        public (string, List<JsonObject>) stored;
        public McpPipeServer server;
        public HwpComService native;
        public HwpDocumentInfo doc;
        public ValsaNix.Services.Balance.BalanceProfile profile;
        public List<string> undoProblems;
        public List<ValsaNix.Services.Balance.BalanceApply.Back> back;
        public string failure;
        public IReadOnlyList<ValsaNix.Services.Balance.BalanceIssue> fresh;

        public ApplyScope() { }

        /// <summary>
        /// Explicit ids win: a non-null set selects exactly the listed plans, and an empty set
        /// selects none. Without ids, a plan is selected only when applicability is "machine" and
        /// verification is "simulated" or "authoritative".
        /// </summary>
        internal bool IsSelected(JsonObject p)
        {
            return ids != null
            ? ids.Contains((string)p["id"])
            : (string)p["applicability"] == "machine"
                && ((string)p["verification"] == "simulated"
                || (string)p["verification"] == "authoritative");
        }

        /// <summary>
        /// True when no stored plan carries the id i.
        /// </summary>
        internal bool IsMissing(string i)
        {
            return stored.Item2.All(p => (string)p["id"] != i);
        }

        /// <summary>
        /// Same reads and rule check as BuildCase, but with a fixed case id, no page range and no
        /// lineChars, and it does not update any remembered report.
        /// </summary>
        internal (ValsaNix.Services.Balance.BalanceCase,
                List<ValsaNix.Services.Balance.BalanceIssue>) Recheck()
        {
            var auditV = server.RunOnSta(() => native.AuditLayout(doc), 180000);
            var outlineV = server.RunOnSta(() => native.GetOutline(doc),
                server.FindReplaceTimeoutMs);
            var tablesV = server.RunOnSta(() => native.TableSummaries(doc),
                server.FindReplaceTimeoutMs);
            var factsV = server.RunOnSta(() => native.BalanceFacts(doc),
                server.FindReplaceTimeoutMs);
            var bcase = ValsaNix.Services.Balance.BalanceCaseExport.From(auditV, outlineV, tablesV, "report-altatia",
                ValsaNix.Services.Balance.BalanceSpec.Version, facts: factsV);
            return (bcase, ValsaNix.Services.Balance.BalanceRules.Check(bcase, profile));
        }

        internal LayoutAuditReport AuditLayout()
        {
            return native.AuditLayout(doc);
        }

        internal List<OutlineHeading> GetOutline()
        {
            return native.GetOutline(doc);
        }

        internal IReadOnlyList<TableSummary> GetTableSummaries()
        {
            return native.TableSummaries(doc);
        }

        internal ValsaNix.Services.Balance.BalanceSourceFacts GetBalanceFacts()
        {
            return native.BalanceFacts(doc);
        }

        /// <summary>
        /// Applies each action on the STA thread and puts that action's undo steps at the front, so
        /// the list runs from the newest edit back to the oldest while each action's own steps keep
        /// their order.
        /// </summary>
        internal List<ValsaNix.Services.Balance.BalanceApply.Back> ApplyPlan(JsonObject plan)
        {
            var steps = new List<ValsaNix.Services.Balance.BalanceApply.Back>();
            try
            {
                foreach (JsonNode action in plan["actions"].AsArray())
                {
                    steps.InsertRange(0, server.RunOnSta(
                        () => ValsaNix.Services.Balance.BalanceApply.Apply(native, doc, action.AsObject()),
                        server.CellToolTimeoutMs));
                }
                return steps;
            }
            catch (Exception)
            {
                // An edit failed after others applied: undo the applied
                // steps and stop.
                undoProblems.AddRange(server.RunOnSta(
                    () => ValsaNix.Services.Balance.BalanceApply.Undo(native, doc, steps),
                    server.CellToolTimeoutMs));
                // Rethrows the original exception after the partial undo, so the caller still sees
                // the failure; any undo messages are already in undoProblems.
                throw;
            }
        }

        /// <summary>
        /// Undoes every step recorded in back, calling the native service directly rather than
        /// through RunOnSta.
        /// </summary>
        internal List<string> UndoAll()
        {
            return ValsaNix.Services.Balance.BalanceApply.Undo(native, doc, back);
        }

        /// <summary>
        /// The rejection reason is edit_failed when a failure message was recorded, otherwise
        /// new_issues, and it carries the failure text and the fresh issues.
        /// </summary>
        internal JsonNode Rejection(JsonObject p)
        {
            return RejectedPlanJson(p, failure != null ? "edit_failed" : "new_issues",
                failure, fresh);
        }
    }

    /// <summary>
    /// Undoes a given list of steps with the owning ApplyScope's service and document.
    /// </summary>
    private sealed class StepUndoScope
    {
        public List<ValsaNix.Services.Balance.BalanceApply.Back> steps;
        public McpPipeServer.ApplyScope apply;

        public StepUndoScope() { }

        internal List<string> Undo()
        {
            return ValsaNix.Services.Balance.BalanceApply.Undo(apply.native, apply.doc, steps);
        }
    }

    /// <summary>
    /// Applies one action through the ApplyScope reached via undo.apply and returns that action's
    /// undo steps.
    /// </summary>
    private sealed class StepActionScope
    {
        public JsonNode action;
        public McpPipeServer.StepUndoScope undo;

        public StepActionScope() { }

        internal List<ValsaNix.Services.Balance.BalanceApply.Back> Apply()
        {
            return ValsaNix.Services.Balance.BalanceApply.Apply(
                undo.apply.native, undo.apply.doc, action.AsObject());
        }
    }

    private sealed class PlanUndoScope
    {
        public List<ValsaNix.Services.Balance.BalanceApply.Back> steps;
        public McpPipeServer.ApplyScope apply;

        public PlanUndoScope() { }

        internal List<string> Undo()
        {
            return ValsaNix.Services.Balance.BalanceApply.Undo(apply.native, apply.doc, steps);
        }
    }

    private sealed class PlanActionScope
    {
        public JsonNode action;
        public McpPipeServer.ApplyScope apply;

        public PlanActionScope() { }

        internal List<ValsaNix.Services.Balance.BalanceApply.Back> Apply()
        {
            return ValsaNix.Services.Balance.BalanceApply.Apply(
                apply.native, apply.doc, action.AsObject());
        }
    }

    /// <summary>
    /// These fields are static, so a delegate stored here is shared by every server instance and
    /// thread; each stays null until something assigns it.
    /// </summary>
    private static class LambdaCache
    {
        public static Func<OutlineLine, object> outlineLineProjection;
        public static Func<char, bool> charFilter;
        public static Func<HwpTextMatch, object> textMatchProjection;
        public static Func<ParagraphShapeChange, object> shapeChangeProjection;
        public static Action<string> stringAction;
        public static Func<object, string> objectToString;
        public static Func<string, int> stringToInt;
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields; copying the struct copies the set references,
    /// so copies share the same sets.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CellToolScope
    {
        public HashSet<(int, int)> cells;
        public string tool;
        public HashSet<int> tables;
        public HashSet<int> body;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct OutlineEditScope
    {
        public OutlineEditResult x;
    }
}
