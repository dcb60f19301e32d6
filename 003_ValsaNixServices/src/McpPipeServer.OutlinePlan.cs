/*
 * Handles two groups of tool calls for the pipe server: original-form sessions, and outline
 * planning for an open document. An `original_form_open` call builds a session from a file and
 * stores it in `_originalForms`. A `.hwp` input is first converted into a fresh work directory,
 * which `_originalFormWorkDirs` records under the same session id. Every other original-form call
 * looks up that session by `sessionId` and either calls it directly or goes through
 * `OriginalFormTool`. `ExecOutlinePlan` analyses the document, builds the plan and suggestion
 * requests, and merges in the suggestions stored for that document. It then either writes the
 * table to a file and returns a summary, or returns the whole plan as JSON.
 */
using System.Text;
using System.Net.Http;
using ValsaNix.Models;
using ValsaNix.Services.Outline;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Takes two paths: `original_form_open` creates a session, and every other name must supply a
    /// known `sessionId`. Both paths return a serialized JSON string.
    /// </summary>
    private string ExecOriginalForm(string name, JsonNode? args)
    {
        if (name == "original_form_open")
        {
            // The limit of 8 is checked before any file work, so an over-limit call never converts
            // or reads anything.
            if (_originalForms.Count >= 8)
                throw new InvalidOperationException("Close an existing original form session first (limit 8)");

            var path = ReqArg(args, "path");
            string? sourcePath = null, sourceSha256 = null;
            string? workDir = null;
            // Only a `.hwp` extension (any letter case) is converted. Other paths are read as
            // given, so `sourcePath` and `sourceSha256` stay null in the returned metadata.
            if (string.Equals(Path.GetExtension(path), ".hwp", StringComparison.OrdinalIgnoreCase))
            {
                SweepOriginalFormWorkDirs();
                sourcePath = Path.GetFullPath(path);
                // The GUID in `N` format is 32 hex digits with no hyphens, which gives each
                // conversion its own directory under `OriginalFormWorkRoot`.
                workDir = Path.Combine(OriginalFormWorkRoot, Guid.NewGuid().ToString("N"));
                // On success, `path` is replaced by the converted file, so the reader below reads
                // the conversion output. On failure, the new directory is removed and the original
                // exception is rethrown.
                try
                {
                    (path, sourceSha256) = RunOnSta(() =>
                        OriginalFormComRunner.ConvertToHwpx(sourcePath, workDir), 120000);
                }
                catch
                {
                    TryDeleteDirectory(workDir);
                    throw;
                }
            }
            OriginalFormSnapshot snapshot;
            try
            {
                // The read uses the same 120000 ms limit as the conversion. It runs on either the
                // original path or the converted one.
                snapshot = RunOnSta(() => new OriginalFormReader().Read(path), 120000);
            }
            catch
            {
                // `workDir` is non-null only after a conversion, so a failed read of a directly
                // opened file deletes nothing.
                if (workDir != null) TryDeleteDirectory(workDir);
                throw;
            }
            var session = new OriginalFormSession(snapshot);
            // The work directory is stored under the session id, so later calls can find it from
            // that id alone.
            _originalForms[session.Id] = session;
            if (workDir != null) _originalFormWorkDirs[session.Id] = workDir;
            object meta = new
            {
                session.Id, snapshotId = snapshot.SnapshotId,
                originalPath = snapshot.OriginalPath, originalSha256 = snapshot.OriginalSha256,
                sourcePath, sourceSha256,
                tableCount = snapshot.Tables.Count, targetCount = snapshot.Targets.Count,
                snapshot.ComVerified
            };
            return JsonSerializer.Serialize(meta, _jsonOpts);
        }

        // The session is looked up before the tool name is dispatched. A call with an unknown name
        // and a bad `sessionId` therefore reports the session error.
        var sessionId = ReqArg(args, "sessionId");
        if (!_originalForms.TryGetValue(sessionId, out var form))
            throw new ArgumentException("Unknown or expired original form session");

        // Read, save, remove and close go through `OriginalFormTool`. Results, list, stage and
        // prepare call the session object directly.
        object result = name switch
        {
            "original_form_read" => OriginalFormTool(name, args)!,
            "original_form_results" => form.Results(),
            "original_form_save" => OriginalFormTool(name, args)!,
            "original_form_stage" => form.Stage(
                ReqArg(args, "snapshotId"), ReqArg(args, "targetId"), ReqArg(args, "mode"),
                ReqArg(args, "expectedText"),
                (string?)args?["text"], (string?)args?["selectedChoice"],
                (string?)args?["find"], (int?)args?["occurrence"], (int?)args?["blank"], (string?)args?["replacement"]),
            "original_form_list" => form.List(),
            "original_form_remove" => OriginalFormTool(name, args)!,
            "original_form_prepare" => form.Prepare(
                ReqArg(args, "snapshotId"),
                args?["changeIds"]?.AsArray().Select(n => (n?.GetValue<string>()) ?? throw new ArgumentException("Invalid change ID")).ToArray()
                    ?? throw new ArgumentException("Missing changeIds"),
                ReqArg(args, "outputPath"), ReqArg(args, "variant")),
            "original_form_close" => OriginalFormTool(name, args)!,
            _ => throw new ArgumentException("Unknown tool: " + name)
        };
        // Whatever the branch returns is serialized with `_jsonOpts`, so null properties are
        // handled by those options.
        return JsonSerializer.Serialize(result, _jsonOpts);
    }

    /// <summary>
    /// Gives the key for the per-document suggestion store. It uses `FullName`, or `Key` as text
    /// when `FullName` is null or empty.
    /// </summary>
    private static string SuggestionDoc(HwpDocumentInfo doc) =>
        string.IsNullOrEmpty(doc.FullName) ? doc.Key.ToString() : doc.FullName;

    /// <summary>
    /// Declares the schemas for five outline tools. The Korean descriptions are the text clients
    /// receive, so editing them changes what callers are told.
    /// </summary>
    private static object[] OutlineTools() =>
    [
        ToolSchema("outline_plan",
            "개요 일반화 계획(전후 비교표): 개요 판정(get_outline과 같은 규칙, 문서에 기록된 조정 포함)으로 제목마다 전(번호·규칙 수준·스타일·크기·굵기·앞 공백)과 후(수준·수준별 대표 모양·번호 처리), 근거(rule·confidence·flags), 바뀌는 칸(changes)을 줍니다. confidence < 0.70이거나 flags가 있는 제목은 review로 따로 표시(적용 기본값에서 빠짐). suggestionRequests는 LLM 제안이 필요한 제목의 요청(스펙 형식, requestKey) — 제안을 만들어 outline_suggest로 넘기고 사용자에게 보인 뒤, 받아들이면 outline_adjust(source:\"llm-suggestion\", requestKey). saveTo(.json 또는 .csv 절대 경로)를 주면 표를 파일로 쓰고 응답에는 요약만. planId는 문서가 바뀌면 달라집니다. 문서는 바꾸지 않습니다.",
            new
            {
                type = "object",
                properties = new
                {
                    onlyChanges = new { type = "boolean", description = "바뀌는 칸이 있는 줄만 (기본 false)" },
                    onlyReview = new { type = "boolean", description = "review(확인 필요) 줄만 (기본 false)" },
                    saveTo = new { type = "string", description = "표를 이 파일(절대 경로, .json·.csv)에 씀" }
                }
            }),
        ToolSchema("outline_adjust",
            "개요 조정(사용자 결정)을 문서에 기록합니다(문서 정보 「설명」 끝에 melnotor:outline 줄, 본문은 그대로). 다시 판정할 때 규칙보다 앞섭니다(OL060, 제안을 받아들인 것은 OL061). op: promote(한 수준 위로)·demote(아래로)·notHeading(개요 아님)·heading(개요로, level 필수)·setLevel(level로)·clear(이 문단의 조정 기록을 모두 지움). subtree:true(promote·demote)면 그 아래 제목도 같이. paragraph는 get_outline·outline_plan의 본문 문단 번호(list 0), expectedText는 그 문단 글의 일부(번호가 밀렸을 때 잘못 기록하지 않게). 응답에 그 문단의 새 판정·수준 요약·경고(level-skip). 저장은 하지 않습니다.",
            new
            {
                type = "object",
                required = new[] { "paragraph", "op" },
                properties = new
                {
                    paragraph = new { type = "integer", description = "본문 문단 번호(list 0)" },
                    expectedText = new { type = "string", description = "그 문단 글에 들어 있어야 할 글" },
                    op = new
                    {
                        type = "string",
                        @enum = new[] { "promote", "demote", "notHeading", "heading", "setLevel", "clear", "undo" },
                        description = "undo: 이 문단의 마지막 조정 기록 하나만 지움(한 단계 되돌리기)"
                    },
                    level = new { type = "integer", description = "heading·setLevel의 수준(1~9)" },
                    subtree = new { type = "boolean", description = "promote·demote: 아래 제목도 같은 만큼 (기본 false)" },
                    source = new { type = "string", @enum = new[] { "manual", "llm-suggestion" }, description = "기본 manual" },
                    requestKey = new { type = "string", description = "source가 llm-suggestion이면 받아들인 제안의 requestKey" },
                    by = new { type = "string", @enum = new[] { "user", "agent" }, description = "누가 정했나(기본 user)" }
                }
            }),
        ToolSchema("outline_level_style",
            "개요 수준 하나의 대표 모양(일반화 계획이 그 수준 제목에 맞출 모양)을 바꿉니다. 기본은 그 수준 제목들의 최빈 모양이고, 준 칸만 바꿉니다(예: 4수준을 굵게 → { level: 4, bold: true }). 문서 정보 「설명」에 melnotor:outline-style 줄로 기록(본문은 그대로, 저장해야 남음). clear:true면 그 수준을 최빈 모양으로 되돌립니다. 판정·수준은 바뀌지 않고, outline_plan의 후 모양·changes·style-mismatch가 새 대표로 다시 매겨집니다.",
            new
            {
                type = "object",
                required = new[] { "level" },
                properties = new
                {
                    level = new { type = "integer", description = "수준(1~9)" },
                    styleName = new { type = "string", description = "스타일 이름" },
                    face = new { type = "string", description = "글꼴 이름(한글)" },
                    sizePt = new { type = "number", description = "글자 크기(pt)" },
                    bold = new { type = "boolean" },
                    markerKind = new
                    {
                        type = "string",
                        @enum = OutlineJudge.Ladder,
                        description = "이 수준 대표 번호 꼴(일반화가 번호 글자를 이 꼴로 맞춤): decimal-dot 1. · decimal-paren 1) · paren-decimal (1) · hangul-dot 가. · circled ① · hangul-paren 가) · paren-hangul (가) · circled-hangul ㉮ · latin-dot A. — 다른 수준과 겹치면 notices에 marker-collision"
                    },
                    clear = new { type = "boolean", description = "기록을 지우고 최빈 모양으로" },
                    by = new { type = "string", @enum = new[] { "user", "agent" }, description = "기본 user" }
                }
            }),
        ToolSchema("outline_window",
            "JalveRa 앱에 이 문서의 개요 창을 띄웁니다(사용자가 보며 고르는 표: 줄마다 전·후 수준과 모양, 근거, LLM 제안; 줄을 누르면 한글에서 그 문단으로 감; 올리기·내리기·개요 아님·수준 지정·제안대로·대표 모양 바꾸기). 창에서 한 조정도 outline_adjust·outline_level_style과 같은 기록입니다. 앱이 꺼져 있으면 켭니다. 문서는 바꾸지 않습니다.",
            new { type = "object", properties = new { } }),
        ToolSchema("outline_suggest",
            "outline_plan·get_outline의 suggestionRequests 하나에 대한 제안(에이전트가 만든 것)을 MelnotorHWP에 둡니다 — 개요 창과 outline_plan에 보입니다. 판정은 바꾸지 않습니다(받아들이면 outline_adjust). status:\"rejected\"로 사용자가 거절한 제안을 표시합니다. 제안은 MelnotorHWP가 켜져 있는 동안 문서마다 남습니다.",
            new
            {
                type = "object",
                required = new[] { "requestKey" },
                properties = new
                {
                    requestKey = new { type = "string" },
                    heading = new { type = "boolean" },
                    level = new { type = "integer" },
                    reason = new { type = "string", description = "한 줄 이유" },
                    status = new { type = "string", @enum = new[] { "suggested", "rejected" }, description = "기본 suggested" }
                }
            })
    ];

    /// <summary>
    /// Builds the outline plan for `doc` without changing it. The result is either returned inline
    /// or written to `saveTo` with a short summary returned.
    /// </summary>
    private string ExecOutlinePlan(HwpDocumentInfo doc, JsonNode? arguments)
    {
        // Only `HwpComService` provides `AnalyzeOutline` and `BodyParagraphPages`. Any other
        // service is rejected before work starts.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("개요 계획을 지원하지 않는 COM 서비스입니다.");

        // The analysis returns five parts. All five feed `OutlinePlanner.Plan`, while suggestion
        // requests use only `features` and `judged`.
        var (features, places, judged, overrides, levelStyles) =
            RunOnSta(() => native.AnalyzeOutline(doc), FindReplaceTimeoutMs);
        var plan = OutlinePlanner.Plan(features, places, judged, overrides, levelStyles);
        var requests = OutlinePlanner.SuggestionRequests(features, judged);

        // `GetOrAdd` creates an empty store the first time a document is planned, so later
        // suggestion lookups for that key always find a dictionary.
        var stored = _outlineSuggestions.GetOrAdd(SuggestionDoc(doc),
            _ => new ConcurrentDictionary<string, OutlineSuggestion>());
        // A stored suggestion whose `requestKey` is not among the current requests is reported
        // with status `stale` instead of its own `Status`.
        var current = requests.Select(r => (string)r["requestKey"]!).ToHashSet();
        var suggestions = stored.Values.Select(s => new
        {
            s.ParagraphId, s.RequestKey, s.IsHeading, s.Level, s.Reason,
            status = current.Contains(s.RequestKey) ? s.Status : "stale"
        }).ToList();

        // Missing flags default to false. With both set, only rows that have changes and are also
        // marked for review remain.
        var onlyChanges = (bool?)arguments?["onlyChanges"] ?? false;
        var onlyReview = (bool?)arguments?["onlyReview"] ?? false;
        // The filters apply only to `rows`. The counts built later from `plan.Rows` and
        // `plan.Review` still cover the whole plan.
        var rows = plan.Rows
            .Where(r => (!onlyChanges || r.Changes.Count > 0) && (!onlyReview || r.Review))
            .ToList();

        try
        {
            // Page numbers are fetched only for the rows that survived filtering. `Item1` becomes
            // `Page` and `Item2` becomes `DisplayPage`, and rows missing from the result are kept
            // unchanged.
            var pages = RunOnSta(() => native.BodyParagraphPages(doc, rows.Select(r => r.Paragraph)), FindReplaceTimeoutMs);
            rows = rows
                .Select(r => pages.TryGetValue(r.Paragraph, out var p) ? r with { Page = p.Item1, DisplayPage = p.Item2 } : r)
                .ToList();
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            // page numbers are optional; the plan is returned without them
        }

        var saveTo = (string?)arguments?["saveTo"];
        if (saveTo != null)
        {
            // A relative path is rejected before any directory is created.
            if (!Path.IsPathRooted(saveTo))
                throw new ArgumentException("saveTo는 절대 경로입니다.");
            // Creates the parent directory if it is missing. If it already exists, this has no
            // effect.
            Directory.CreateDirectory(Path.GetDirectoryName(saveTo)!);
            // Only a `.csv` ending (any letter case) produces CSV. Any other ending, or no
            // extension at all, produces JSON.
            if (saveTo.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // The header names 19 columns. `OutlinePlanCsvLine` has to emit its fields in the
                // same order, or values land under the wrong headings.
                var lines = new List<string>
                {
                    "id,paragraph,marker,levelBefore,levelAfter,rule,confidence,flags,styleBefore,sizeBefore,boldBefore,leadingSpaces,styleAfter,sizeAfter,boldAfter,numbering,changes,review,text"
                };
                lines.AddRange(rows.Select(r => OutlinePlanCsvLine(r)));
                // `UTF8Encoding(true)` writes a byte order mark, so readers that check for one
                // detect UTF-8 and display the Korean text correctly.
                File.WriteAllLines(saveTo, lines, new UTF8Encoding(true));
            }
            else
            {
                // The file uses `_jsonOpts`, not the no-nulls options used for responses. It
                // always carries the filtered rows together with all requests and suggestions.
                File.WriteAllText(saveTo, JsonSerializer.Serialize(new
                {
                    plan.PlanId, plan.RulesVersion, plan.Levels, rows, plan.Notices,
                    plan.UnresolvedOverrides, plan.Warnings,
                    suggestionRequests = requests, suggestions
                }, _jsonOpts));
            }
            // `rowCount` and `changedCount` count the filtered rows, while `reviewCount` comes
            // from the whole plan. For example, with `onlyChanges`, 40 plan rows of which 12
            // changed, and 5 review rows, the result is rowCount 12, changedCount 12, reviewCount
            // 5.
            return JsonSerializer.Serialize(new
            {
                savedTo = saveTo, plan.PlanId, rowCount = rows.Count, reviewCount = plan.Review.Count,
                changedCount = rows.Count(r => r.Changes.Count > 0)
            }, _jsonOptsNoNulls);
        }

        // The summary counts the unfiltered plan, and `headings` counts rows with a non-null
        // `LevelAfter`. Empty unresolved overrides, warnings, requests and suggestions are passed
        // as null rather than as empty lists.
        return JsonSerializer.Serialize(new
        {
            plan.PlanId, plan.RulesVersion, plan.Levels,
            summary = new
            {
                headings = plan.Rows.Count(r => r.LevelAfter != null),
                changed = plan.Rows.Count(r => r.Changes.Count > 0),
                review = plan.Review.Count,
                overrides = overrides.Count
            },
            rows, plan.Notices,
            unresolvedOverrides = plan.UnresolvedOverrides.Count > 0 ? plan.UnresolvedOverrides : null,
            warnings = plan.Warnings.Count > 0 ? plan.Warnings : null,
            suggestionRequests = requests.Count > 0 ? requests : null,
            suggestions = suggestions.Count > 0 ? suggestions : null
        }, _jsonOptsNoNulls);
    }
}
