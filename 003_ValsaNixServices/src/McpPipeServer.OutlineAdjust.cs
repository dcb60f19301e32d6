/*
 * Handles the outline tools of the pipe server. Heading judgements and per-level representative
 * styles are written into the document's description field, the outline window is opened in a
 * companion app, and model suggestions are queued. Each document handler runs the outline analysis
 * on the STA thread, changes the description through the COM service, then analyses again so the
 * reply shows the state after the write. The per-document suggestion queue in _outlineSuggestions
 * is filled by ExecOutlineSuggest and marked accepted by ExecOutlineAdjust, keyed by requestKey.
 * OutlineSignature condenses an analysis into comparable strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using ValsaNix.Models;
using ValsaNix.Services.Outline;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// outline_adjust — 개요·제목 판단 고정(사용자 조정·채택된 제안). 본문은 건드리지 않고
    /// 문서 정보 「설명」에 기록만 한다.
    /// </summary>
    private string ExecOutlineAdjust(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // Only the concrete COM service can analyse outlines and edit the description, so any
        // other service implementation is rejected before any argument is read.
        var native = _hwpService as HwpComService
            ?? throw new NotSupportedException("개요 조정을 지원하지 않는 COM 서비스입니다.");
        var paragraph = (int?)arguments?["paragraph"]
            ?? throw new ArgumentException("'paragraph' argument is required");
        var op = (string?)arguments?["op"]
            ?? throw new ArgumentException("'op' argument is required");
        var level = (int?)arguments?["level"];
        // Level is checked only for heading and setLevel; a missing level fails the range pattern
        // too, so setLevel with no level or with level 0 throws, while other ops ignore level.
        if (op is "heading" or "setLevel" && level is not (>= 1 and <= 9))
            throw new ArgumentException("heading·setLevel에는 level(1~9)이 필요합니다.");
        var source = (string?)arguments?["source"] ?? "manual";
        var requestKey = (string?)arguments?["requestKey"];
        // An adjustment sourced from a model suggestion must carry its key, so the matching queue
        // entry can be marked accepted after the write.
        if (source == "llm-suggestion" && requestKey == null)
            throw new ArgumentException("source가 llm-suggestion이면 requestKey를 주세요.");
        // expectedText가 같이 오면 그 글이 지금 문단에 들어 있는지 본다 —
        // 맞지 않으면 다시 계획하도록 거절
        var expectedText = (string?)arguments?["expectedText"];
        var subtree = (bool?)arguments?["subtree"] ?? false;
        var (blocks, places, _, _, _) = RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs);
        // Only the block whose place has this paragraph index and no From value is matched, so the
        // caller's index refers to the body paragraph itself.
        var block = blocks.FirstOrDefault(b => b.Kind == "paragraph" && places[b.Id].Paragraph == paragraph && places[b.Id].From == null)
            ?? throw new ArgumentException($"본문 문단 {paragraph}에 글이 없습니다(get_outline·outline_plan의 paragraph를 주세요).");
        // The check is an ordinal substring match after trimming, so an expectedText of " Intro "
        // passes for a paragraph reading "1. Intro and scope".
        if (expectedText != null && block.Text.IndexOf(expectedText.Trim(), StringComparison.Ordinal) < 0)
            throw new ArgumentException($"본문 문단 {paragraph}의 글이 expectedText와 다릅니다 — 번호가 밀렸을 수 있으니 outline_plan으로 다시 확인하세요.");
        // Records are keyed by the paragraph fingerprint, so a paragraph with no fingerprint
        // cannot take a record.
        var fp = block.Fingerprint ?? throw new ArgumentException("빈 문단은 조정할 수 없습니다.");
        // Level is stored only for heading and setLevel, and null for every other op; the
        // timestamp is local time to the second, and "by" defaults to "user".
        var rec = new OutlineOverride(fp, block.Id, op, op is "heading" or "setLevel" ? level : null, subtree, source, requestKey,
            (string?)arguments?["by"] ?? "user", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        // clear drops every record for the fingerprint and undo drops only the last one; any other
        // op string, known or not, is appended as a new record.
        RunOnSta(() => native.ChangeDocumentDescription(doc, d => op switch
        {
            "clear" => OutlineRecords.Remove(d, fp),
            "undo" => OutlineRecords.RemoveLast(d, fp),
            _ => OutlineRecords.Append(d, rec),
        }), CellToolTimeoutMs);
        // An unknown document or key is skipped without error; the record is replaced through
        // `with` rather than changed in place.
        if (requestKey != null && _outlineSuggestions.TryGetValue(SuggestionDoc(doc), out var outlineQueue)
            && outlineQueue.TryGetValue(requestKey, out var o))
            outlineQueue[requestKey] = o with { Status = "accepted" };
        // The second analysis reads the record just written, so decision shows the effective
        // judgement; it is null if the block id is no longer found.
        var (_, _, after, overrides, _) = RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs);
        var decision = after.Paragraphs.FirstOrDefault(d => d.Id == block.Id);
        // _jsonOptsNoNulls drops null members, so a clear reply carries cleared but no record, and
        // an undo reply carries undone.
        return JsonSerializer.Serialize(new
        {
            record = op is "clear" or "undo" ? null : OutlineRecords.Format(rec),
            cleared = op == "clear" ? (bool?)true : null,
            undone = op == "undo" ? (bool?)true : null,
            paragraph,
            decision,
            levels = after.Levels,
            overrides = overrides.Count,
            warnings = after.Warnings.Count > 0 ? after.Warnings : null,
            unresolvedOverrides = after.UnresolvedOverrides.Count > 0 ? after.UnresolvedOverrides : null,
            note = "문서 정보 「설명」에 기록했습니다(본문은 그대로). 저장해야 문서에 남습니다.",
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// outline_level_style — 수준 대표 모양 기록(clear면 삭제).
    /// </summary>
    private string ExecOutlineLevelStyle(HwpDocumentInfo doc, JsonNode? arguments)
    {
        var native = _hwpService as HwpComService
            ?? throw new NotSupportedException("개요 대표 모양을 지원하지 않는 COM 서비스입니다.");
        var level = (int?)arguments?["level"]
            ?? throw new ArgumentException("'level' argument is required");
        if (level is < 1 or > 9) throw new ArgumentException("level은 1~9입니다.");
        var clear = (bool?)arguments?["clear"] ?? false;
        var markerKind = (string?)arguments?["markerKind"];
        if (markerKind != null && !OutlineJudge.Ladder.Contains(markerKind))
            throw new ArgumentException($"markerKind는 {string.Join("·", OutlineJudge.Ladder)} 가운데 하나입니다.");
        // 기존 기록을 기본값으로 — styleName만 바꾸는 호출이 face·sizePt를 잃지 않게
        var prev = RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs).Item5
            .LastOrDefault(r => r.Level == level);
        // Each field falls back to the previous record; if the previous record had face F and size
        // 12 and the call gives only bold:true, the new record keeps F and 12 and sets bold.
        var rec = new OutlineLevelStyleRecord(level,
            (string?)arguments?["styleName"] ?? prev?.StyleName,
            (string?)arguments?["face"] ?? prev?.Face,
            (double?)arguments?["sizePt"] ?? prev?.SizePt,
            (bool?)arguments?["bold"] ?? prev?.Bold,
            (string?)arguments?["by"] ?? "user",
            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))
        { MarkerKind = markerKind ?? prev?.MarkerKind };
        // This check reads the raw arguments, not the merged record, so fields inherited from the
        // previous record do not count as changes.
        if (!clear && arguments?["styleName"] == null && arguments?["face"] == null
            && arguments?["sizePt"] == null && arguments?["bold"] == null && markerKind == null)
            throw new ArgumentException("바꿀 칸(styleName·face·sizePt·bold·markerKind)을 하나 이상 주거나 clear:true를 주세요.");
        // With clear the merged record is unused and only this level's style records are removed.
        RunOnSta(() => native.ChangeDocumentDescription(doc,
            d => clear ? OutlineRecords.RemoveLevelStyle(d, level) : OutlineRecords.AppendLevelStyle(d, rec)), CellToolTimeoutMs);
        // 다시 분석해 이 수준의 계획을 돌려준다
        var (blocks, places, after, overrides, levelStyles) = RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs);
        // The plan is rebuilt from the fresh analysis, so it reflects the style just written;
        // lvlPlan is null if the planner reports no entry for this level.
        var plan = OutlinePlanner.Plan(blocks, places, after, overrides, levelStyles);
        var lvlPlan = plan.Levels.FirstOrDefault(l => l.Level == level);
        // Only rows that end at this level and have at least one change are counted.
        var changeCount = plan.Rows.Count(row => row.LevelAfter == level && row.Changes.Count > 0);
        // Collision notices are found by substring, so any notice text containing
        // "marker-collision" is reported.
        var collisions = plan.Notices.Where(n => n.Contains("marker-collision")).ToList();
        return JsonSerializer.Serialize(new
        {
            levelStyle = clear ? null : OutlineRecords.FormatLevelStyle(rec),
            cleared = clear ? (bool?)true : null,
            level = lvlPlan,
            planId = plan.PlanId,
            markerChanges = changeCount,
            collisions = collisions.Count > 0 ? collisions : null,
            note = "문서 정보 「설명」에 기록했습니다(본문은 그대로). 저장해야 문서에 남습니다.",
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// outline_window — JalveRa 앱에 개요 창을 띄우게 한다. 앱에 닿지
    /// 않으면 앱을 실행한 뒤 다시 보낸다.
    /// </summary>
    private string ExecOutlineWindow(HwpDocumentInfo doc)
    {
        var request = new JsonObject
        {
            ["command"] = "outline",
            ["args"] = new JsonArray { doc.DocumentId.ToString(), doc.AppProcessId.ToString() },
        };
        // The first attempt waits 3 seconds; a null reply means the app did not answer.
        var resp = AppControl.Send(request, 3000);
        if (resp == null)
        {
            // The executable is looked for only in the base directory of the running process.
            var exe = Path.Combine(AppContext.BaseDirectory, "MelnotorHWP-App.exe");
            if (!File.Exists(exe))
                throw new InvalidOperationException("JalveRa 앱(MelnotorHWP-App.exe)을 찾지 못했습니다 — 앱을 켠 뒤 다시 부르세요.");
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            // After launching, up to 30 retries each sleep 500 ms and wait up to 1 s, so the loop
            // runs about 15 s at least and about 45 s at most before giving up.
            for (var i = 0; i < 30 && resp == null; i++)
            {
                Thread.Sleep(500);
                resp = AppControl.Send(request, 1000);
            }
        }
        if (resp == null)
            throw new InvalidOperationException("JalveRa 앱이 응답하지 않습니다 — 앱을 켠 뒤 다시 부르세요.");
        // Only an explicit ok:true counts as success; a missing or false flag throws with the
        // app's error text when it has one.
        if ((bool?)resp["ok"] != true)
            throw new InvalidOperationException((string?)resp["error"] ?? "개요 창을 띄우지 못했습니다.");
        return JsonSerializer.Serialize(new
        {
            opened = true,
            document = (string?)resp["document"],
            note = "JalveRa 앱에 개요 창을 띄웠습니다. 사용자가 창에서 조정하면 문서 정보 「설명」에 기록됩니다(저장해야 남음).",
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// suggest_outline — SLM 판단 제안(정책상 제안만; 채택은 outline_adjust로)
    /// </summary>
    private string ExecOutlineSuggest(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // The key is required even for rejection, since rejection targets an existing queue entry.
        var key = (string?)arguments?["requestKey"]
            ?? throw new ArgumentException("'requestKey' argument is required");
        var status = (string?)arguments?["status"] ?? "suggested";
        // A document's queue is created on first use, so rejection on a new document fails below
        // rather than on a missing queue.
        var queue = _outlineSuggestions.GetOrAdd(SuggestionDoc(doc), _ => new ConcurrentDictionary<string, OutlineSuggestion>());
        // Rejection only changes the status of the stored suggestion and returns before any COM
        // access or analysis.
        if (status == "rejected")
        {
            if (!queue.TryGetValue(key, out var oldSuggestion))
                throw new ArgumentException("그 requestKey의 제안이 없습니다.");
            queue[key] = oldSuggestion with { Status = "rejected" };
            return JsonSerializer.Serialize(new { requestKey = key, status = "rejected" }, _jsonOptsNoNulls);
        }
        var native = _hwpService as HwpComService
            ?? throw new NotSupportedException("개요 제안을 지원하지 않는 COM 서비스입니다.");
        var (blocks, _, result, _, _) = RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs);
        // The key must appear among the requests derived from the current analysis, so a key from
        // before an edit that changed the paragraphs is refused.
        var request = OutlinePlanner.SuggestionRequests(blocks, result)
            .FirstOrDefault(r => (string?)r["requestKey"] == key)
            ?? throw new ArgumentException("지금 문서에 그 requestKey의 요청이 없습니다(문서가 바뀌었으면 outline_plan으로 다시 받으세요).");
        var isHeading = (bool?)arguments?["heading"]
            ?? throw new ArgumentException("'heading' argument is required");
        var level = (int?)arguments?["level"];
        // Level is required only for a heading suggestion; a non-heading suggestion stores a null
        // level.
        if (isHeading && level is not (>= 1 and <= 9))
            throw new ArgumentException("개요로 제안하면 level(1~9)이 필요합니다.");
        // The paragraph id comes from the matched request, not from the caller's arguments.
        var suggestion = new OutlineSuggestion(key, (string)request["paragraph"]!["id"]!,
            isHeading, isHeading ? level : null,
            (string?)arguments?["reason"] ?? "", "suggested");
        // A new suggestion overwrites any earlier entry under the same key, including a rejected
        // or accepted one.
        queue[key] = suggestion;
        return JsonSerializer.Serialize(new
        {
            suggestion,
            note = "제안만 두었습니다. 사용자가 받아들이면 outline_adjust { op: setLevel 또는 notHeading, source: \"llm-suggestion\", requestKey }.",
        }, _jsonOptsNoNulls);
    }

    // outline_apply·outline_restore의 tools/list 조각
    private static object[] OutlineApplyTools() => new object[]
    {
        ToolSchema("outline_apply", "outline_plan의 계획을 문서에 적용합니다(개요 일반화): 번호 글자(marker.to), 수준 대표 모양(스타일·크기·굵기·글꼴), 앞 공백. review 줄은 include에 넣은 것만. 번호는 문단 첫 글자가 marker.from과 같을 때만 바꾸고 다르면 skipped(marker-changed). 적용 전 바꿀 문단을 모두 읽어 체크포인트를 만들고(못 만들면 적용 안 함), 적용하는 동안 사용자 입력을 막고, 사용자 창은 저장하지 않습니다. 적용 뒤 다시 읽어 계획과 다른 칸을 mismatches[]{id, field, plan, actual}로 보고합니다(자동으로 되돌리지 않음). 응답의 checkpoint로 outline_restore 하면 통째로 되돌립니다. 번호 방식(toAuto·toManual)도 바꿉니다. 자동 번호는 별도 한글 사본에서 친 번호와 같음을 확인한 경우만 적용하고, 다르면 numbering-mismatch로 줄 전체를 건너뜁니다.", new
    {
        type = "object",
        required = new[] { "planId" },
        properties = new
        {
            planId = new { type = "string", description = "outline_plan의 planId — 그새 조정·대표 모양이 바뀌었으면 거절(다시 계획)" },
            ids = new { type = "array", items = new { type = "string" }, description = "이 줄만(생략하면 review 아닌 바뀌는 줄 모두)" },
            include = new { type = "array", items = new { type = "string" }, description = "넣을 review 줄 id" },
        },
    }),
    ToolSchema("outline_restore", "outline_apply 한 번을 통째로 되돌립니다(그 적용의 checkpoint). 적용 뒤 그 문단을 다시 고쳤으면 아무것도 바꾸지 않고 거절합니다. 되돌린 뒤 다시 읽어 적용 전 판정·모양과 같은지(sameAsBefore) 알립니다.", new
    {
        type = "object",
        required = new[] { "checkpoint" },
        properties = new { checkpoint = new { type = "string" } },
    })
    };

    // 적용·되돌리기의 한도 — 기본 60초에 문단마다 3초
    private static int OutlineApplyTimeoutMs(int paragraphs) => 60000 + 3000 * paragraphs;

    // 개요·번호가 있는 문단마다 판정과 모양을 한 줄로 묶은 시그니처
    private static Dictionary<string, string> OutlineSignature(List<OutlineFeature> blocks, OutlineResult result)
    {
        // Block ids must be unique, or ToDictionary throws; every decision id is expected to have
        // a block in this lookup.
        var features = blocks.ToDictionary(b => b.Id);
        // Only headings and paragraphs with a marker are included, so plain body text never
        // appears in a signature.
        return result.Paragraphs.Where(d => d.IsHeading || d.Marker is not null).ToDictionary(d => d.Id, d =>
        {
            var f = features[d.Id];
            // Two analyses give the same string for a paragraph only when judgement, level,
            // trimmed text, leading spaces, style, size, bold, face and head type and level all
            // match; trimming means edge whitespace in the text alone does not count as a
            // difference.
            return $"{d.IsHeading}|{d.Level}|{f.Text.Trim()}|{f.LeadingSpaces}|{f.StyleName}|{f.SizePt}|{f.Bold}|{f.Face}|{f.HeadType}|{f.HeadLevel}";
        });
    }

}
