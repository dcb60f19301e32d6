/*
 * Applies an outline plan to an HWP document through the COM service, undoes such an apply from a
 * stored checkpoint, and reads outline numbering per section. The apply path first analyses the
 * document again and rebuilds the plan, then refuses to go on unless the plan ID matches the one
 * the caller saw. It turns the plan rows into edits, runs them on the STA thread, and then
 * analyses the document again to check each applied field. Restore needs a checkpoint that apply
 * stored in the shared _outlineCheckpoints map for the same document, and it can be used only
 * once.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Application = System.Windows.Application;
using ValsaNix.Models;
using ValsaNix.Services.Outline;

namespace ValsaNix.Services;

/// <summary>
/// Named Pipe-based MCP API server.
/// Gateway sends JSON-RPC requests over Named Pipes, this server handles them.
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
    private string ExecOutlineApply(HwpDocumentInfo doc, JsonNode arguments)
    {
        // Only the concrete HwpComService supports outline edits, so any other implementation
        // fails here before the document is read.
        var native = _hwpService as HwpComService
            ?? throw new NotSupportedException("개요 적용을 지원하지 않는 COM 서비스입니다.");
        // planId는 그대로 가져온다 — 계산하지 않는다. 적용도 이 계획으로만 움직인다.
        var planId = arguments?["planId"]?.GetValue<string>()
            ?? throw new ArgumentException("'planId' argument is required");
        // When ids is absent, every row is a candidate; when it is present, only the listed rows
        // are.
        var ids = (arguments?["ids"] as JsonArray)?.Select(x => (string)x!).ToHashSet();
        // Rows flagged for review are applied only when named in include; a missing include
        // becomes an empty set, so all review rows are held back.
        var include    = (arguments?["include"] as JsonArray)?.Select(x => (string)x!).ToHashSet()
                         ?? new HashSet<string>();

        // 계산은 계획이 돌아오기 전에 끝낸다
        var (features, anchors, analysis, overrides, dissolved) = RunOnSta(
            () => native.AnalyzeOutline(doc),
            FindReplaceTimeoutMs);
        // 읽기 때와 같은 모양으로 만든다.
        var plan = OutlinePlanner.Plan(features, anchors, analysis, overrides, dissolved);
        // The plan is recomputed from the current document, so any change since outline_plan gives
        // a different PlanId and nothing is edited.
        if (plan.PlanId != planId)
            throw new InvalidOperationException(
                $"plan-changed: 계획이 바뀌었습니다(지금 {plan.PlanId}). outline_plan으로 다시 " +
                "보고 적용하세요.");

        // --- 스타일 이름을 COM 조작에 넘길 ID로 풀어 둔다 ---
        // 이 문서에 없는 스타일 이름은 새로 만들지 않고 건너뛴다(skipped에 기록).
        var styles = RunOnSta(() => native.ParagraphStyles(doc), FindReplaceTimeoutMs);
        _ = features.ToDictionary(b => b.Id);
        var edits = new List<OutlineEdit>();
        var skipped = new List<object>();   // {id, field, reason}
        // Each row passes the filters in order; the first one that fails decides whether the row
        // is dropped silently or recorded in skipped.
        foreach (var row in plan.Rows)
        {
            // Rows with no target level or no listed changes produce no edit and no skip entry.
            if (row.LevelAfter == null || row.Changes.Count == 0) continue;
            if (ids != null && !ids.Contains(row.Id)) continue;
            // A held-back review row is reported only when the caller asked for it by id;
            // otherwise it is dropped silently.
            if (row.Review && !include.Contains(row.Id))
            {
                if (ids?.Contains(row.Id) == true) skipped.Add(new { id = row.Id, field = "row", reason = "review" });
                continue;
            }
            // A row whose anchor has a From value is reported as not-body and gets no edit; the
            // indexer assumes every plan row has an anchor.
            if (anchors[row.Id].From != null)
            { skipped.Add(new { id = row.Id, field = "row", reason = "not-body" }); continue; }

            // A skipped marker is only recorded here; the row still goes on to its style and
            // numbering edits.
            if (row.Marker?.Skipped is { } skip)
                skipped.Add(new { id = row.Id, field = "marker", reason = skip });

            int? styleId = null;
            // Style names resolve by exact match against the document's own styles. A missing name
            // is recorded and leaves styleId null, but size, bold or face changes can still be
            // applied.
            if (row.Changes.Contains("style") && row.StyleAfter?.StyleName is { } name)
            {
                var styleEntry = styles.FirstOrDefault(s => s.Name == name);
                styleId = styleEntry?.Id;
                if (styleId == null)
                    skipped.Add(new { id = row.Id, field = "style", reason = "style-missing" });
            }
            // Only bold, size and face are filled in the request; the other null arguments leave
            // those properties untouched.
            var charShape = (styleId.HasValue ||
                row.Changes.Any(c => c is "size" or "bold" or "face")) && row.StyleAfter is { } st
                ? new CharShapeRequest(null, st.Bold, null, null, null, null, null, st.SizePt, st.Face)
                : null;

            var leadingSpaces = row.Changes.Contains("leadingSpaces");
            // An edit is queued only when there is work to do; any numbering value other than
            // "keep" forces an edit, and the label is passed only for "toAuto".
            if (row.Marker?.To != null || styleId.HasValue || charShape != null || leadingSpaces || !(row.Numbering == "keep"))
                edits.Add(new OutlineEdit(row.Id, row.Paragraph, row.Marker?.From, row.Marker?.To, leadingSpaces, styleId, charShape)
                { Level = row.LevelAfter!.Value, Numbering = row.Numbering, NumberLabel = row.Numbering == "toAuto" ? row.MarkerLabel : null });
        }
        // Nothing was sent to COM, so no checkpoint is created and the reply has no checkpoint
        // field.
        if (edits.Count == 0)
            return JsonSerializer.Serialize(new { changed = 0, skipped,
                message = "적용할 줄이 없습니다." }, _jsonOptsNoNulls);

        // The signature is taken from the analysis made before the edits and is kept for restore
        // to compare against.
        var before = OutlineSignature(features, analysis);

        // The timeout grows with the number of edits.
        var (results, checkpointBlocks) = RunOnSta(() => native.ApplyOutlineEdits(doc, edits),
            OutlineApplyTimeoutMs(edits.Count));
        // 되돌릴 블록이 있을 때만 체크포인트를 남긴다.
        string? checkpoint = null;
        // No checkpoint is stored when nothing recorded undo blocks, so checkpoint is then
        // omitted from the reply.
        if (checkpointBlocks.Count > 0)
        {
            // The ID is "olc-" plus the first 10 hex digits of a new GUID, for example
            // "olc-3f2a9c01bd". It is held only in memory.
            checkpoint = "olc-" + Guid.NewGuid().ToString("N")[..10];
            _outlineCheckpoints[checkpoint] = new OutlineApplyCheckpoint(
                checkpoint, SuggestionDoc(doc), planId, checkpointBlocks, before, DateTime.Now);
        }
        // Skips reported by COM for single fields are added after the ones found during planning.
        foreach (var r in results)
            foreach (var (field, reason) in r.Skipped)
                skipped.Add(new { id = r.Id, field, reason });

        // --- 읽는 쪽으로 돌려 적용됐는지 확인한다 ---
        var (featuresAfter, anchorsAfter, analysisAfter, overridesAfter, dissolvedAfter) = RunOnSta(
            () => native.AnalyzeOutline(doc),
            FindReplaceTimeoutMs);
        // The new analysis is keyed by paragraph id; duplicate ids would throw here.
        var byIdAfter = featuresAfter.ToDictionary(b => b.Id);
        var decisions = analysisAfter.Paragraphs.ToDictionary(d => d.Id);
        var rowsById = plan.Rows.ToDictionary(r => r.Id);
        var mismatches = new List<object>();   // {id, field, expected, actual}

        // Expected values come from the plan row made before the apply, and only results with at
        // least one applied field are checked.
        foreach (var res in results.Where(x => x.Applied.Count > 0))
        {
            var b = rowsById[res.Id];
            // A paragraph that no longer appears in the new analysis is recorded once, and its
            // other checks are skipped.
            if (!byIdAfter.TryGetValue(res.Id, out var fb) || !decisions.TryGetValue(res.Id, out var d))
            { mismatches.Add(new { id = res.Id, field = "paragraph", expected = "있음", actual = "없음" }); continue; }

            // object.Equals compares boxed values, so int 2 equals int 2 and null equals null.
            void Check(string field, object? expected, object? actual)
            {
                if (!Equals(expected, actual))
                    mismatches.Add(new { id = res.Id, field, expected, actual });
            }

            // A paragraph that is not a heading reads as level null, so a row with LevelAfter 2
            // then counts as a mismatch.
            Check("level", b.LevelAfter, d.IsHeading ? d.Level : null);
            // 자동 번호로 바꾸는 줄은 마커가 번호에 함께 가므로 마커 생김새를 따로 검산하지 않는다.
            if (res.Applied.Contains("marker") && b.Numbering != "toAuto")
                Check("marker", b.Marker?.To, d.Marker?.Text.Trim());
            if (res.Applied.Contains("numbering"))
            {
                // Switching to automatic numbering expects HeadType OUTLINE; any other applied
                // numbering change expects NONE.
                Check("numbering", b.Numbering == "toAuto" ? "OUTLINE" : "NONE", fb.HeadType);
                Check("numberLabel", res.NumberLabelExpected, res.NumberLabelActual);
                // HeadLevel counts from zero, so a row with LevelAfter 3 expects HeadLevel 2.
                if (b.Numbering == "toAuto")
                    Check("headLevel", b.LevelAfter - 1, fb.HeadLevel);
            }
            if (res.Applied.Contains("leadingSpaces"))
                Check("leadingSpaces", 0, fb.LeadingSpaces);
            if (res.Applied.Contains("style"))
                Check("style", b.StyleAfter?.StyleName, fb.StyleName);
            if (res.Applied.Contains("charShape"))
            {
                // Only the properties the plan actually sets are checked.
                if (b.StyleAfter?.SizePt is { } sz) Check("size", sz, fb.SizePt);
                if (b.StyleAfter?.Bold is { } bd) Check("bold", bd, fb.Bold);
                if (b.StyleAfter?.Face is { } face) Check("face", face, fb.Face);
            }
        }

        // --- 적용 뒤 계획이 어떻게 보일지(비교용) ---
        var planAfter = OutlinePlanner.Plan(featuresAfter, anchorsAfter, analysisAfter, overridesAfter, dissolvedAfter);

        // Attempted counts queued edits and applied counts results with any applied field.
        // StillPending counts non-review rows that still have changes in the plan rebuilt after
        // the apply.
        return JsonSerializer.Serialize(new
        {
            checkpoint,   // 쓰려면 outline_restore { checkpoint }
            applied = results.Count(x => x.Applied.Count > 0),
            attempted = edits.Count,
            appliedByField = results.SelectMany(x => x.Applied)
                .GroupBy(f => f).ToDictionary(g => g.Key, g => g.Count()),
            skipped = skipped.Count > 0 ? skipped : null,
            mismatches,
            planIdAfter = planAfter.PlanId,
            stillPending = planAfter.Rows.Count(r => r.Changes.Count > 0 && !r.Review),
            message = "사용자 창은 저장하지 않았습니다. 되돌리려면 outline_restore { checkpoint }.",
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// outline_apply가 돌려준 체크포인트로 되돌리기 — 적용 전 상태로 복원하고 서명으로 확인한다.
    /// 저장은 하지 않는다.
    /// </summary>
    private string ExecOutlineRestore(HwpDocumentInfo doc, JsonNode arguments)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("개요 되돌리기를 지원하지 않는 COM 서비스입니다.");
        var checkpoint = arguments?["checkpoint"]?.GetValue<string>()
            ?? throw new ArgumentException("'checkpoint' argument is required");
        // The checkpoint must exist and belong to the same document key that was stored when it
        // was created.
        if (!_outlineCheckpoints.TryGetValue(checkpoint, out var cp) || cp.Doc != SuggestionDoc(doc))
            throw new ArgumentException(
                $"체크포인트 {checkpoint}이(가) 이 문서에 없습니다(MelnotorHWP를 다시 켰으면 사라짐).");
        // A checkpoint can be restored only once.
        if (cp.Restored) throw new InvalidOperationException($"체크포인트 {checkpoint}은(는) 이미 되돌렸습니다.");
        // IHwpComService에는 RestoreOutlineCheckpoint가 없으므로 native(HwpComService)로 호출한다.
        List<(int Cell, bool Cleared)> restored;
        // When COM refuses the undo, the error keeps its reason and nothing is marked as restored.
        try { restored = RunOnSta(() => native.RestoreOutlineCheckpoint(doc, cp.Blocks), OutlineApplyTimeoutMs(cp.Blocks.Count)); }
        catch (UndoRefusedException ex)
        {
            // 거부는 폴백하지 않고 그대로 돌려보낸다.
            throw new InvalidOperationException($"{ex.Reason}: {ex.Message} 아무것도 되돌리지 않았습니다.");
        }
        // The flag is set only after a successful restore, so a refused restore can be tried
        // again.
        cp.Restored = true;

        // 되돌린 결과가 적용 전 상태인지 확인
        var (features, _, analysis, _, _) = RunOnSta(
            () => native.AnalyzeOutline(doc),
            FindReplaceTimeoutMs);
        // The union of keys means paragraphs added or removed also count as mismatches; a missing
        // key compares as the default value.
        var after = OutlineSignature(features, analysis);
        var mismatched = cp.Before.Keys.Union(after.Keys)
            .Where(k => cp.Before.GetValueOrDefault(k) != after.GetValueOrDefault(k)).ToList();

        return JsonSerializer.Serialize(new
        {
            restored = restored.Count,
            sameAsBefore = mismatched.Count == 0,
            mismatched = mismatched.Count > 0 ? mismatched : null,
            message = "적용 전으로 되돌렸습니다(사용자 창은 저장하지 않음)."
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// 문서의 개요 번호 모양을 구역별로 읽는다.
    /// </summary>
    private string ExecGetOutlineNumbering(HwpDocumentInfo doc)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("개요 번호 모양 읽기를 지원하지 않는 COM 서비스입니다.");
        // One entry comes back for each section, with its numbering levels and paragraph count.
        var sections = RunOnSta(() => native.GetOutlineNumbering(doc), CellToolTimeoutMs);
        // The section with the most paragraphs sets the main shape; with equal counts, MaxBy picks
        // the first.
        var main = sections.MaxBy(s => s.Paragraphs)!;
        return JsonSerializer.Serialize(new
        {
            section = main.Section,            // 기본 모양(문단이 가장 많은 구역)
            levels = main.Levels,
            allSections = sections.Count > 1   // 구역이 둘 이상이면
                ? sections.Select(s => new
                {
                    section = s.Section, paragraph = s.Paragraph, paragraphs = s.Paragraphs,
                    levels = NumberingSignature(s.Levels) == NumberingSignature(main.Levels) ? null : s.Levels,
                    sameAsMain = NumberingSignature(s.Levels) == NumberingSignature(main.Levels) ? (bool?)true : null,
                }).ToList()
                : null,
        }, _jsonOptsNoNulls);
    }
}
