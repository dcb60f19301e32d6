using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNix.Models;
using ValsaNix.Services.Balance;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>방금 편집을 되돌립니다. <paramref name="editId"/>가 없으면 자신이 방금 한 편집(이 도구 빼고)을 되돌립니다.</summary>
    private string ExecUndoLastEdit(HwpDocumentInfo doc, JsonNode? arguments)
    {
        if (_hwpService is not HwpComService native)
        {
            throw new NotSupportedException("되돌리기를 지원하지 않는 COM 서비스입니다.");
        }
        var wanted = (string?)arguments?["editId"];
        List<EditJournalEntry> entries;
        lock (_journalGate) entries = _journal.TryGetValue(doc.Key, out var list) ? list.ToList() : new List<EditJournalEntry>();
        var entry = wanted == null
            ? entries.LastOrDefault(e => e.UndoneBy == null && e.Tool != "undo_last_edit")
            : entries.FirstOrDefault(e => e.EditId == wanted);

        string? cleared;
        lock (_journalGate) cleared = _journalCleared.GetValueOrDefault(doc.Key);
        if (entry == null && cleared != null)
        {
            return Refused(wanted, "not_found", $"{cleared} 편집이 문단을 넣거나 지울 수 있어 되돌리기 기록을 비웠습니다(비슷한 문단에 잘못 되돌리지 않으려고). 넣은 문단은 delete_paragraph로 지우세요(write_markdown·insert_markdown·여러 곳 insert_after 등이 넣은 것). 한글에서 Ctrl+Z는 됩니다.");
        }
        if (entry == null)
        {
            return Refused(wanted, "not_found",
                wanted == null
                    ? "이 문서에서 되돌릴 도구 편집이 없습니다. 되돌리기는 이 MelnotorHWP가 켜진 뒤의 칸 글·문단 글·문단 모양·글자 모양·캡션·그림 넣기·그림 크기·그림 바꾸기·insert_after·delete_paragraph 편집만 기록합니다(최근 20개). 다른 도구로 넣은 문단은 delete_paragraph로 지우세요."
                    : $"편집 {wanted}이(가) 기록에 없습니다(오래되었거나 MelnotorHWP가 다시 시작됨). editId 없이 부르면 마지막 편집을 되돌립니다.");
        }
        var undone = entry.UndoneBy;
        if (undone != null) // 이미 되돌린 것을 다시 되돌리면 다시 하기가 됩니다 — 같은 자리의 뒷 편집에 관한 일과 다른 메시지
        {
            return Refused(entry.EditId, "already_undone", $"편집 {entry.EditId}은(는) 이미 되돌렸습니다({undone}). 그것을 다시 되돌리면(editId {undone}) 다시 하기가 됩니다.");
        }

        // 같은 곳을 뒤에 다시 고쳤으면 되돌리지 않습니다.
        var after = entries.SkipWhile(e => e != entry).Skip(1)
            .FirstOrDefault(e => e.UndoneBy == null && e.Tool != "undo_last_edit" && e.List == entry.List && e.First <= entry.Last && entry.First <= e.Last);
        if (after != null)
        {
            return Refused(entry.EditId, "changed_since", $"같은 곳을 뒤에 고친 편집 {after.EditId}({after.Tool})이 있습니다. 그것을 먼저 되돌리세요.");
        }

        EditJournalEntry? undoLog;
        object undoOut;
        try
        {
            switch (entry.Kind)
            {
                case "picture-size":
                {
                    var restored = RunOnSta(() => native.UndoPictureSize(doc, entry.List, entry.First, entry.Picture, entry.Width, entry.Height, entry.Fingerprint), CellToolTimeoutMs);
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "picture-size", entry.List, entry.First, entry.First, restored, DateTime.Now)
                              { Picture = entry.Picture, Width = entry.AfterWidth, Height = entry.AfterHeight, AfterWidth = entry.Width, AfterHeight = entry.Height };
                    undoOut = new { undid = "그림 크기", list = entry.List, para = entry.First, picture = entry.Picture, width = Math.Round(entry.Width, 1), height = Math.Round(entry.Height, 1) };
                    break;
                }
                case "char-shape":
                {
                    var restored = RunOnSta(() => native.UndoCharShape(doc, entry.List, entry.First, entry.Last, entry.From, entry.To, entry.Previous, entry.Fingerprint), CellToolTimeoutMs);
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "char-shape", entry.List, entry.First, entry.Last, restored, DateTime.Now)
                              // 되돌리기의 되돌리기는 그것 자체를 모양을 넣었던 것(Applied)으로 되돌립니다
                              { From = entry.From, To = entry.To, Previous = entry.Applied, Applied = entry.Previous };
                    undoOut = new { undid = "글자 모양", list = entry.List, para = entry.First, to = entry.Last == entry.First ? (int?)null : entry.Last };
                    break;
                }
                case "picture-inserted":
                {
                    // 넣을 때 그 줄을 새로 만들었으면 줄 자체를 치웁니다.
                    var (list, para, now, restored) = RunOnSta(() => native.UndoInsertPicture(doc, entry.List, entry.First, entry.Picture, entry.NewParagraph, entry.Fingerprint), CellToolTimeoutMs);
                    if (now < 0)
                    {
                        lock (_journalGate) if (_journal.TryGetValue(doc.Key, out var jl)) Shift(jl, entry.List, entry.First + 1, -1);
                    }
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "picture-removed", list, para, para, restored, DateTime.Now)
                              { Path = entry.Path, Width = entry.Width, Height = entry.Height, Pos = now, Align = entry.Align };
                    undoOut = new { undid = "넣은 그림 지움", list = entry.List, para = entry.First,
                                    paragraphRemoved = now < 0 ? true : (bool?)null };
                    break;
                }
                case "picture-removed":
                {
                    var placed = RunOnSta(() => native.RedoInsertPicture(doc, entry.Path, entry.List, entry.First, entry.Pos, entry.Width, entry.Height, entry.Align, entry.Fingerprint), CellToolTimeoutMs);
                    if (placed.List == null || placed.Paragraph == null || placed.PictureIndex == null || placed.Fingerprint == null)
                    {
                        throw new InvalidOperationException("그림을 다시 넣었지만 자리를 읽지 못해 다음 되돌리기는 할 수 없습니다.");
                    }
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "picture-inserted", placed.List.Value, placed.Paragraph.Value, placed.Paragraph.Value, placed.Fingerprint, DateTime.Now)
                              { Picture = placed.PictureIndex.Value, NewParagraph = placed.NewParagraph,
                                Path = entry.Path, Width = entry.Width, Height = entry.Height, Align = entry.Align };
                    undoOut = new { undid = "그림 다시 넣음", list = placed.List.Value, para = placed.Paragraph.Value, placement = PicturePlacementJson(placed) };
                    break;
                }
                case "block":
                {
                    var (now, restored, plan) = RunOnSta(() => native.UndoBlock(doc, entry.List, entry.First, entry.Last, entry.Xml, entry.Fingerprint), CellToolTimeoutMs);
                    if (now != entry.Last)
                    {
                        lock (_journalGate) if (_journal.TryGetValue(doc.Key, out var jl)) Shift(jl, entry.List, entry.Last + 1, now - entry.Last);
                    }
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "block", entry.List, entry.First, now, restored, DateTime.Now) { Xml = plan };
                    var original = entry.Tool == "undo_last_edit" ? (entry.UndoesTool ?? entry.Tool) : entry.Tool;
                    undoOut = new { undid = BlockWhat(original), list = entry.List, para = entry.First, to = now == entry.First ? (int?)null : now };
                    break;
                }
                case "paragraph-deleted":
                {
                    var (replacement, invalidated) = RunOnSta(() => native.UndoDeletedParagraph(doc, entry.List, entry.Pos, entry.Span, entry.Fingerprint), CellToolTimeoutMs);
                    lock (_journalGate) if (_journal.TryGetValue(doc.Key, out var jl)) Shift(jl, entry.List, entry.Pos, 1);
                    undoLog = new EditJournalEntry(NewEditId(), "undo_last_edit", "paragraph-restored", entry.List, Math.Max(0, entry.Pos - 1), entry.Pos, invalidated, DateTime.Now)
                              { Pos = entry.Pos, Text = replacement, Objects = entry.Objects };
                    undoOut = new { undid = "지운 문단 되살림", list = entry.List, para = entry.Pos };
                    break;
                }
                case "paragraph-restored":
                {
                    var replacement = entry.Text ?? "";
                    var current = RunOnSta(() => native.Fingerprint(doc, entry.List, entry.First, entry.Last), CellToolTimeoutMs);
                    if (current != entry.Fingerprint)
                    {
                        return Refused(entry.EditId, "changed_since", $"문단 {entry.List}:{entry.First}~{entry.Last}이(가) 되살린 뒤에 다시 바뀌었습니다. 덮어쓰지 않으려고 다시 지우지 않았습니다.");
                    }
                    var (_, redoLog) = DeleteParagraphWithUndo(native, doc, entry.List, entry.Pos, replacement, entry.Objects, entry.Objects, "undo_last_edit");
                    if (redoLog == null)
                    {
                        ForgetJournal(doc, "undo_last_edit");
                        return JsonSerializer.Serialize(new { editId = entry.EditId, undone = entry.Tool, scope = "all", status = "ok", undid = new { undid = "문단 다시 지움", list = entry.List, para = entry.Pos }, note = "지운 내용을 읽지 못해 이 다시 하기는 되돌릴 수 없습니다." }, _jsonOptsNoNulls);
                    }
                    undoLog = redoLog;
                    undoOut = new { undid = "문단 다시 지움", list = entry.List, para = entry.Pos };
                    break;
                }
                default:
                    return Refused(entry.EditId, "unsupported", "이 편집은 되돌릴 수 없습니다.");
            }
        }
        catch (UndoRefusedException ex)
        {
            return Refused(entry.EditId, ex.Reason, ex.Message);
        }

        // 되돌리기의 되돌리기 — 복원한 편집도 기록해 두어, 그것을 한 번 더 되돌리면 다시 하기가 됩니다.
        undoLog = undoLog with { };
        if (entry.Tool == "undo_last_edit" && entry.UndoesTool != null)
        {
            undoLog = undoLog with { Tool = entry.UndoesTool, UndoesTool = null };
        }
        else
        {
            undoLog = undoLog with { UndoesTool = entry.Tool };
        }

        var recorded = Journal(doc, undoLog);
        lock (_journalGate)
        {
            if (_journal.TryGetValue(doc.Key, out var jl))
            {
                var index = jl.FindIndex(e => e.EditId == entry.EditId);
                if (index >= 0)
                {
                    jl[index] = jl[index] with { UndoneBy = recorded ?? "undo" };
                }
            }
        }

        var message = recorded == null ? null : $"다시 하려면 undo_last_edit {{ editId: \"{recorded}\" }}";
        return JsonSerializer.Serialize(new { editId = entry.EditId, undone = entry.Tool, scope = "all", status = "ok", redoEditId = recorded, undid = undoOut, note = message }, _jsonOptsNoNulls);
    }

    private static string Refused(string? editId, string reason, string message)
        => JsonSerializer.Serialize(new { editId, undone = "none", reason, note = message }, _jsonOptsNoNulls);

    internal static JsonObject RejectedPlanJson(JsonObject p, string reason, string detail, IReadOnlyList<BalanceIssue> fresh)
        => new()
        {
            ["planId"] = (string?)p["id"],
            ["reason"] = reason,
            ["detail"] = detail,
            ["newIssues"] = fresh.Count == 0 ? null : new JsonArray(fresh.Take(5).Select(i => (JsonNode)new JsonObject
            {
                ["code"] = i.Code,
                ["page"] = i.Page,
                ["anchor"] = JsonSerializer.SerializeToNode(i.Anchor, BalanceCase.Json),
                ["message"] = i.Message,
            }).ToArray()),
        };

    internal static object? OtherColorsJson(ColorScan scan)
    {
        if (scan.Runs != 0 || scan.OtherColors.Count <= 0)
        {
            return null;
        }
        return scan.OtherColors.Select(c => new { color = c.Item1, count = c.Item2 });
    }

    internal static int? WarningPage(object warning)
        => JsonSerializer.SerializeToNode(warning)?["page"] is JsonValue value && value.TryGetValue<int>(out var page) ? page : null;

    internal static object OutlineLineJson(OutlineLine l)
        => new
        {
            baseline = Math.Round(l.Baseline, 1),
            left = Math.Round(l.Left, 1),
            width = Math.Round(l.Width, 1),
            exact = l.Exact,
            boxLeft = Math.Round(l.BoxLeft, 1),
            textLeft = Math.Round(l.Left, 1),
            inkOffset = l.Exact || !(l.InkOffset > 0d) ? (bool?)null : true,
            leadingSpaces = l.LeadingSpaces <= 0 ? (int?)null : l.LeadingSpaces,
            spaceRuns = l.SpaceRuns.Count > 0 ? l.SpaceRuns.Select(s => new { start = s.Item1, length = s.Item2 }) : null,
        };

    internal static object? SpaceRunsJson(IEnumerable<OutlineLine> lines)
    {
        var found = lines
            .Where(l => l.LeadingSpaces > 0 || l.SpaceRuns.Count > 0)
            .Select(l => new { line = l.SourceLine, leadingSpaces = l.LeadingSpaces, spaceRuns = l.SpaceRuns.Select(s => new { start = s.Item1, length = s.Item2 }) })
            .ToList();
        return found.Count != 0 ? found : null;
    }

    internal static int? AsInt(JsonNode? n)
        => n is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    internal static string? AsTrimmedString(JsonNode? n)
        => n is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : null;

    internal static double? AsDouble(JsonNode? n, string name)
    {
        if (n == null)
        {
            return null;
        }
        var text = AsTrimmedString(n);
        if (text == null)
        {
            return n.GetValue<double>();
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            throw new ArgumentException(name + "은(는) 숫자입니다: \"" + text + "\"");
        }
        return number;
    }

    internal static MemoRequest ParseMemoRequest(JsonNode? item, string at)
        => new MemoRequest(
            (int?)item?["tableIndex"],
            (int?)item?["cellIndex"],
            (int?)item?["list"],
            (int?)item?["paragraph"],
            (string?)item?["find"] ?? throw new ArgumentException("'" + at + "find' argument is required"),
            (int?)item?["occurrence"] ?? 1,
            (string?)item?["text"] ?? throw new ArgumentException("'" + at + "text' argument is required"));

    internal static string? StatusOf(object o)
        => (string?)JsonSerializer.SerializeToNode(o)!["status"];

    internal static int? MemoMatchCount(HwpTextMatches found)
    {
        var count = found.Matches.Count(m => m.Where == "memo");
        return count > 0 ? count : null;
    }

    internal static bool LooksLikeDate(string d)
    {
        switch (d.Length)
        {
            case 6:
            {
                var month = int.Parse(d.Substring(2, 2));
                if (month < 1 || month > 12)
                {
                    return false;
                }
                var day = int.Parse(d.Substring(4, 2));
                return day >= 1 && day <= 31;
            }
            case 8:
            {
                var century = d.Substring(0, 2);
                if (century != "19" && century != "20")
                {
                    return false;
                }
                var month = int.Parse(d.Substring(4, 2));
                if (month < 1 || month > 12)
                {
                    return false;
                }
                var day = int.Parse(d.Substring(6, 2));
                return day >= 1 && day <= 31;
            }
            default:
                return false;
        }
    }

    private static void CollectTouched(JsonNode? n, ICollection<(int, int)> cells, ICollection<int> tables, ICollection<int> body, string tool)
    {
        if (ToInt(n?["tableIndex"]) is int table)
        {
            if (ToInt(n?["cellIndex"]) is int cell)
            {
                cells.Add((table, cell));
                return;
            }
            if (n?["col"] != null || tool != "find_replace")
            {
                tables.Add(table);
            }
            return;
        }
        if (ToInt(n?["list"]) == 0 && (ToInt(n?["para"]) ?? ToInt(n?["paragraph"])) is int para)
        {
            for (var p = para; p <= Math.Max(para, ToInt(n?["endPara"]) ?? para); p++)
            {
                body.Add(p);
            }
        }
    }

    internal static double HwpUnitToMm(int hwpUnit)
        => Math.Round(hwpUnit * 25.4 / 7200d, 1);

    internal static object Tool(string name, string description, string[] required, params (string, string)[] properties)
        => ToolSchema(name, description, new
        {
            type = "object",
            additionalProperties = false,
            required,
            properties = properties.ToDictionary(
                p => p.Item1,
                p => p.Item2 == "array"
                    ? (object)new { type = "array", items = new { type = "string" } }
                    : new { type = p.Item2 }),
        });

    internal static object ImageContent(string path)
        => new { type = "image", mimeType = "image/png", data = Convert.ToBase64String(File.ReadAllBytes(path)) };

    internal static object OriginalFormTool(string name, string description, string[] required, params (string, string)[] fields)
        => ToolSchema(name, description, new
        {
            type = "object",
            additionalProperties = false,
            required,
            properties = fields.ToDictionary(
                f => f.Item1,
                f =>
                {
                    object schema;
                    if (f.Item2 == "array")
                    {
                        schema = new { type = "array", items = new { type = "string" } };
                    }
                    else if (f.Item2.StartsWith("enum:"))
                    {
                        schema = new { type = "string", @enum = f.Item2.Substring(5).Split('|') };
                    }
                    else
                    {
                        schema = new { type = f.Item2 };
                    }
                    return schema;
                }),
        });

    internal static string CsvField(object? v)
    {
        var text = v?.ToString() ?? "";
        if (text.IndexOfAny(new[] { ',', '"', '\n' }) < 0)
        {
            return text;
        }
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    internal static string NumberingSignature(IReadOnlyList<OutlineNumberingLevel> levels)
        => string.Join("|", levels.Select(l => $"{l.Format}/{l.NumberType}/{l.Start}"));

    internal static object? BlockSummary(OutlineBlock? b)
    {
        if (b == null)
        {
            return null;
        }
        var (list, para) = BlockPlace(b);
        var text = b.Kind == "문단" ? b.Text : HeadingText(b) ?? b.Text;
        return new
        {
            kind = b.Kind,
            location = b.Location,
            list,
            para,
            lines = b.Lines,
            text = text.Length > 40 ? text.Substring(0, 40) + "…" : text,
        };
    }

    private sealed partial record CellEdit;
}
