/*
 * Routes MCP tool calls for live document sessions and original-form sessions to their services
 * and shapes the replies. LiveTool passes each named tool to _liveDocuments with the session id
 * and fills in defaults for optional arguments. OriginalFormTool first looks up the session in
 * _originalForms by sessionId, then closes it, saves it, reads it or removes changes from it. A
 * save has two steps: BeginSave creates an execution record, and FinishSave then runs on the STA
 * queue. The record's id lets a caller find the outcome by polling after the wait runs out.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using ValsaNix.Models;
using ValsaNix.Services.Outline;

namespace ValsaNix.Services;

/// <summary>
/// live 문서 도구와 원본 서식(original_form) 도구의 처리.
///
/// 원본 서식 저장은 STA 작업자에서 한컴 COM으로 실행하고, 시간이 초과되면
/// 저장을 다시 하지 말고 original_form_results로 결과를 확인하도록 안내한다.
/// </summary>
public sealed partial class McpPipeServer : IDisposable
{
        private object? LiveTool(string name, JsonNode? args, string id)
        {
            // Optional flags get defaults here: authoredOnly is false and includeImages is true.
            // The three paths for authored_ranges may each be null. Any name not listed throws.
            return name switch
            {
                "document_status" => new { session = _liveDocuments.Status(id), ready = CanEditLive(id) },
                "authored_ranges" => _liveDocuments.AuthoredRanges(id, args?["importJobPath"]?.GetValue<string>(), args?["importManifestPath"]?.GetValue<string>(), args?["exportPath"]?.GetValue<string>()),
                "inspect_document_layout" => _liveDocuments.InspectLayout(id, args?["authoredOnly"]?.GetValue<bool>() ?? false, args?["includeImages"]?.GetValue<bool>() ?? true),
                "preview_document_rewrite" => PreviewRewrite(),
                "document_navigate" => LiveNavigate(),
                _ => throw new ArgumentException("Unknown live document tool")
            };

            LiveRewritePreview PreviewRewrite()
            {
                // paragraphIndex defaults to 0, while rangeId and replacement are required through
                // ArgString.
                var (ctx, current, candidate) = _liveDocuments.Preview(id, ArgString("rangeId"), args?["paragraphIndex"]?.GetValue<int>() ?? 0, ArgString("replacement"));
                // The fourth field is the change in line count: a 3-line current paragraph
                // replaced by a 5-line candidate gives 2, and a shorter candidate gives a negative
                // value.
                return new(ctx, current, candidate, candidate.LineCount - current.LineCount, false);
            }

            object LiveNavigate()
            {
                // tableIndex and cellIndex must be present or the call throws; paragraphIndex and
                // offset fall back to 0.
                _liveDocuments.Navigate(id, args?["tableIndex"]?.GetValue<int>() ?? throw new ArgumentException("Missing tableIndex"), args?["cellIndex"]?.GetValue<int>() ?? throw new ArgumentException("Missing cellIndex"), args?["paragraphIndex"]?.GetValue<int>() ?? 0, args?["offset"]?.GetValue<int>() ?? 0);
                return new { navigated = true };
            }

            string ArgString(string key) => args?[key]?.GetValue<string>() ?? throw new ArgumentException("Missing " + key);
        }

        private object? OriginalFormTool(string name, JsonNode? args)
        {
            string id = ArgString("sessionId");
            // Every form tool needs a sessionId that is already registered; an unknown id throws
            // before any action runs.
            var form = _originalForms.TryGetValue(id, out var value) ? value : throw new ArgumentException("Unknown original form: " + id);
            switch (name)
            {
                case "original_form_close":
                    // Closing is refused while any execution result is still in the running state,
                    // so a COM save in progress keeps its session and work directory.
                    if (form.Results().Any(e => e.State == "running"))
                    {
                        throw new InvalidOperationException("Execution is still running; inspect results before closing");
                    }
                    OriginalFormSession? removed;
                    var closed = _originalForms.TryRemove(id, out removed);

                    // The work directory is tracked apart from the session and is deleted only if
                    // one was registered for this id.
                    if (_originalFormWorkDirs.TryRemove(id, out var workDir))
                    {
                        TryDeleteDirectory(workDir);
                    }

                    return new { closed };

                case "original_form_save":
                    {
                        // This check comes before BeginSave, so no execution record is created
                        // when the STA queue is missing or no longer accepts work.
                        if (_staQueue is null || _staQueue.IsAddingCompleted)
                        {
                            throw new InvalidOperationException("STA executor is unavailable");
                        }
                        // changeIds must be a JSON array; a missing array or any null element
                        // throws, while an empty array is accepted.
                        var changeIds = args?["changeIds"]?.AsArray().Select(n => n?.GetValue<string>() ?? throw new ArgumentException("Invalid change ID")).ToArray() ?? throw new ArgumentException("Missing changeIds");
                        // This predicate is true only while sessionId still maps to this same form
                        // object. It turns false once a close removes the entry or another session
                        // takes the id. It is passed to the COM runner as its cancel argument.
                        var cancel = () => _originalForms.TryGetValue(id, out var current) && ReferenceEquals(current, form);
                        var execution = form.BeginSave(
                            ArgString("snapshotId"),
                            changeIds,
                            ArgString("outputPath"),
                            ArgString("variant"));
                        try
                        {
                            // RunOnSta waits up to 120 seconds. Each item the runner reports is
                            // recorded against execution.Id, which ties progress to the same
                            // record that is later polled through the results tool.
                            return RunOnSta(() => form.FinishSave(execution.Id,
                                () => new OriginalFormComRunner().Apply(execution.Job, msg => ComLog.Info(msg), false, cancel,
                                item => form.RecordItem(execution.Id, item))), timeoutMs: 120_000);
                        }
                        catch (TimeoutException)
                        {
                            // Only the wait has ended; the execution id is returned so the caller
                            // can poll instead of starting a second save.
                            return new { jobId = execution.Id, state = "pending", uncertain = true, warning = "COM may still be running. Poll original_form_results; do not replay this save." };
                        }
                    }
                case "original_form_read":
                    {
                        var snapshot = form.Read();
                        var tableIndex = args?["tableIndex"]?.GetValue<int>();
                        var kind = args?["kind"]?.GetValue<string>();
                        // view defaults to summary. view and kind are both checked before
                        // filtering, so a typo fails instead of quietly returning an empty list.
                        var view = args?["view"]?.GetValue<string>() ?? "summary";

                        if (view != "summary" && view != "full")
                        {
                            throw new ArgumentException($"Unknown view '{view}'; use summary or full");
                        }
                        if (kind is not null and not ("empty" or "choices" or "container" or "text"))
                        {
                            throw new ArgumentException($"Unknown kind '{kind}'; use empty, choices, container or text");
                        }

                        // Targets are filtered by tableIndex and by kind when each is given; for
                        // example, tableIndex 2 with kind text keeps only text targets in table 2.
                        List<OriginalFormTarget> targets = snapshot.Targets
                            .Where(t =>
                                (!tableIndex.HasValue || t.TableIndex == tableIndex.Value) &&
                                (kind is null || t.Kind == kind))
                            .ToList();

                        // In the full view, body paragraphs are dropped whenever either filter is
                        // set, and tables are narrowed by tableIndex only, never by kind.
                        if (view == "full")
                        {
                            return snapshot with
                            {
                                BodyParagraphs = tableIndex.HasValue || kind is not null
                                    ? new()
                                    : snapshot.BodyParagraphs,
                                Tables = snapshot.Tables
                                    .Where(t => !tableIndex.HasValue || t.Index == tableIndex.Value)
                                    .ToList(),
                                Targets = targets
                            };
                        }

                        // The summary counts describe the whole snapshot, not the filtered
                        // targets, so targetCount can be larger than the number of targets listed.
                        return new
                        {
                            snapshotId = snapshot.SnapshotId,
                            originalPath = snapshot.OriginalPath,
                            originalSha256 = snapshot.OriginalSha256,
                            comVerified = snapshot.ComVerified,
                            view,
                            tableCount = snapshot.Tables.Count,
                            targetCount = snapshot.Targets.Count,
                            bodyParagraphCount = snapshot.BodyParagraphs.Count,
                            addressingNote = "t{표}:c{칸} — stage의 targetId로 그대로 씁니다",
                            targets = targets.Select(t => SummaryTarget(t, snapshot.SnapshotId, 120))
                        };
                    }

                // Both tool names run the same removal, keyed by snapshotId and changeId.
                case "original_form_delete_change":
                case "original_form_remove":
                    form.Remove(ArgString("snapshotId"), ArgString("changeId"));
                    return new { ok = true };
                default:
                    throw new ArgumentException("Unknown original form tool");
            }

            // A required string argument throws with its key name when it is absent or null.
            string ArgString(string key) => args?[key]?.GetValue<string>() ?? throw new ArgumentException("Missing " + key);
        }
}
