/*
 * Builds the JSON replies for the server's status query and its read-only text, structure and
 * style queries. ExecGetStatus combines the live Hancom document with the cached snapshot, runs
 * ValidateEditAccess to decide editability, and returns the tool names the caller may use. Text is
 * read either from the live document on the STA thread or from a saved file, which is converted to
 * HWPX in a temporary folder when needed. Both paths feed GetText, which returns plain text or
 * hands ranges, grep and saving to GetTextNumbered. Tables are passed in as a delegate, so they
 * are only read when the reply includes them.
 */
using System.Text.Json;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// Produces one of three reply shapes: no document and no snapshot gives a short
    /// documentOpen=false reply; a snapshot only gives file facts with live=false; a live document
    /// gives ids plus any snapshot metrics.
    /// </summary>
    private string ExecGetStatus(HwpDocumentInfo? doc)
    {
        // Snapshot and EditSession are read once into locals, so every field below comes from the
        // same pair of values rather than from repeated property reads.
        var snap = Snapshot;
        var session = EditSession;
        OnLog?.Invoke($"get_status 진단: hasDoc={doc is not null}, hasSnap={snap is not null}, doc={doc?.FileName ?? "null"}, snap={snap?.FileName ?? "null"}");

        // The reason text and the extra list_documents/open_document/select_document tools depend
        // only on whether a host document selector is wired in.
        if (doc is null && snap is null)
        {
            return JsonSerializer.Serialize(new
            {
                ok = true, documentOpen = false,
                server = RuntimeInfo,
                proxy = ProxyState(),
                inputLock = SessionInputLockState(),
                testBy = TestBy,
                hancom = HancomState(),
                reason = HostSelectDocument == null
                    ? "문서가 없습니다. create_document로 새 문서를 만들거나, BckHWP에서 파일을 선택하세요."
                    : "이 MCP 연결에 선택된 문서가 없습니다. list_documents 후 select_document 또는 open_document를 사용하세요.",
                allowedTools = new[] {
                    "create_document", "get_status", "edit_operation", "convert_file", "check_file",
                    "document_attach", "document_operation",
                    "inspect_layout", "preview_rewrite"
                }.Concat(HostSelectDocument != null ? new[] { "list_documents", "open_document", "select_document" } : Array.Empty<string>()).ToArray()
            }, _jsonOpts);
        }

        // Only a live document can be authorized, so a snapshot-only reply is always read-only.
        // The && short-circuits when doc is null, so authReason stays empty in that case.
        string authReason = "";
        bool authorized = doc is not null && ValidateEditAccess(doc, out authReason);

        object documentObj;
        // snap is non-null here because the early return already handled the case where both are
        // null. fileSizeKb uses integer division, so 1536 bytes reports as 1.
        if (doc is null)
        {
            documentObj = new
            {
                fileName = snap!.FileName ?? "",
                fullName = snap.FullPath ?? "",
                live = false,
                lastModified = snap.LastModified.ToString("yyyy-MM-dd HH:mm"),
                fileSizeKb = (int)(snap.FileSizeBytes / 1024),
                recentAccess = snap.RecentAccess?.Select(d => d.ToString("yyyy-MM-dd HH:mm")).ToArray(),
                snapshotReady = snap.State == SnapshotState.Ready,
                snapshotState = snap.State.ToString()?.ToUpperInvariant()
            };
        }
        else
        {
            // Snapshot fields are nullable here because a live document may have no snapshot yet.
            // snapshotReady is a lifted comparison, so it is false when snap is null, while the
            // other snapshot fields serialize as null.
            documentObj = new
            {
                documentId = doc.DocumentId,
                appProcessId = doc.AppProcessId,
                fileName = doc.FileName ?? "",
                fullName = doc.FullName ?? "",
                directory = doc.Directory ?? "",
                live = true,
                lastModified = snap?.LastModified.ToString("yyyy-MM-dd HH:mm"),
                fileSizeKb = snap is null ? (int?)null : (int)(snap.FileSizeBytes / 1024),
                recentAccess = snap?.RecentAccess?.Select(d => d.ToString("yyyy-MM-dd HH:mm")).ToArray(),
                liveModified = LiveModified(doc),
                snapshotReady = snap?.State == SnapshotState.Ready,
                snapshotState = snap?.State.ToString()?.ToUpperInvariant(),
                snapshotVersion = snap?.SnapshotVersion,
                snapshotCreatedAt = snap?.SnapshotCreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                pageCount = snap?.PageCount,
                tableCount = snap?.TableCount,
                imageCount = snap?.ImageCount,
                outline = snap?.Outline,
                firstParagraphPreview = snap?.FirstParagraphPreview,
            };
        }

        object editableObj;
        if (!authorized)
        {
            // The reason depends on the case: no live document gives FILE_NOT_OPEN_IN_HWP. A host
            // edit callback passes through ValidateEditAccess's own message. Otherwise a fixed
            // instruction to activate the session with the key button is shown, even if authReason
            // said something else.
            var reason = doc is null
                ? "파일이 한컴한글에서 열려 있지 않습니다. BckHWP 콤보박스에서 파일을 선택하거나, 한글에서 직접 여세요."
                : (HostCanEdit != null ? authReason : "이 파일을 편집하려면 BckHWP 창에서 🗝 버튼을 클릭해 편집 세션을 활성화해야 합니다.");
            editableObj = new
            {
                editable = false,
                code = doc is null ? "FILE_NOT_OPEN_IN_HWP" : "USER_ACTION_REQUIRED",
                reason = reason
            };
        }
        else
        {
            // When an edit session exists, the reported ids come from the session's locked
            // document, not from doc, so the caller edits whatever the session holds.
            editableObj = new
            {
                editable = true,
                documentId = session is not null ? session.LockedDocument.DocumentId : doc!.DocumentId,
                appProcessId = session is not null ? session.LockedDocument.AppProcessId : doc!.AppProcessId,
            };
        }

        // The authorized list adds the mutating tools (set_*, delete_*, insert_*, outline_apply
        // and similar) to the read-only set. Both lists are extended further when the reply is
        // built below.
        var allowedTools = authorized
            ? new[] { "create_document", "get_status", "edit_operation", "get_text", "get_structure", "get_styles", "get_tables", "get_table_borders", "get_sections", "get_page_numbers", "lock_input", "set_review_color", "get_section_operation", "get_cell_lines", "get_selection", "get_pictures", "get_review_items", "get_outline", "get_outline_numbering", "set_outline_numbering", "outline_plan", "outline_adjust", "outline_level_style", "outline_apply", "outline_restore", "outline_suggest", "outline_window", "reveal", "compare_documents", "get_document_layout", "get_page_layout", "check_report_layout", "balance_check", "balance_plan", "balance_apply", "set_header", "inspect_table_layout", "report_layout_issue", "get_paragraph_lines", "set_paragraph_text", "delete_paragraph", "set_picture_size", "replace_picture", "set_char_shape", "undo_last_edit", "delete_table_row", "insert_table_row", "insert_table_column", "delete_table_column", "delete_table", "fit_table_columns", "set_row_heights", "set_column_widths", "get_memos", "add_memo", "update_memo", "delete_memo", "apply_hanging_indent", "set_paragraph_shape", "set_paragraph_style", "insert_page_break", "copy_range", "insert_file", "get_table_borders", "set_table_borders", "set_picture_row", "get_captions", "set_caption", "get_paragraphs", "set_table_data", "set_cells", "clear_cells", "get_paragraph_shape", "render_page", "append_paragraph", "write_markdown", "insert_markdown", "write_text", "insert_after", "find_replace", "set_cell_text" }
            : new[] { "create_document", "get_status", "edit_operation", "get_text", "get_structure", "get_styles", "get_tables", "get_table_borders", "get_sections", "get_page_numbers", "lock_input", "set_review_color", "get_section_operation", "get_cell_lines", "get_selection", "get_pictures", "get_review_items", "get_outline", "get_outline_numbering", "outline_plan", "outline_suggest", "outline_window", "reveal", "compare_documents", "get_page_layout", "check_report_layout", "balance_check", "balance_plan", "inspect_table_layout", "get_memos", "get_paragraph_shape", "get_captions", "get_paragraphs", "render_page", "get_paragraph_lines", "get_document_layout", "inspect_rendered_layout" };

        // sessionPersist appears only when the service is HwpComService and owns this document's
        // window. sessionLingerMessage is filled only while _staRunning is null.
        return JsonSerializer.Serialize(new
        {
            ok = true,
            documentOpen = true,
            server = RuntimeInfo,
            proxy = ProxyState(),
            inputLock = SessionInputLockState(),
            reviewColor = doc is null ? null : ReviewColorOf(doc),
            testBy = TestBy,
            hancom = HancomState(),
            readOnly = !authorized,
            sessionPersist = doc is not null && _hwpService is HwpComService svc && svc.IsOwned(doc)
                ? new
                {
                    owned = true,
                    label = "BckHWP 전용 창",
                    note = "BckHWP 전용 한글에 연 문서라 사용자가 고쳐지는 모습을 볼 수 있지만, 도구 호출 사이에는 읽기 전용이라 직접 입력은 들어가지 않습니다. close하면 그 한글이 종료되고, 연결이 끊기면 사용자가 고칠 수 있게 풀립니다."
                }
                : null,
            sessionLingerMessage = _staRunning is null ? MultiDocumentWarning(doc) : null,
            document = documentObj,
            editability = editableObj,
            allowedTools = allowedTools
                .Concat(FileToolNames)
                .Concat(LiveToolNames)
                .Concat(new[] { "inspect_layout", "preview_rewrite", "get_layout_context" })
                .ToArray()
        }, _jsonOpts);
    }

    /// <summary>
    /// Two modes apply. When HostCanEdit is set, the document currently bound to the connection
    /// must have the same Key as current, and the host decides. Otherwise, when _requireAuth is
    /// off, everything is allowed. When it is on, an edit session must exist, lock the same Key
    /// and, if it recorded a path, match the bound document's full path. An empty errorReason
    /// always accompanies a true result.
    /// </summary>
    private bool ValidateEditAccess(HwpDocumentInfo current, out string errorReason)
    {
        if (HostCanEdit is not null)
        {
            var bound = _getDocument();
            if (bound is null || bound.Key != current.Key)
            {
                errorReason = "이 연결에 선택된 문서가 바뀌었습니다. list_documents 후 select_document로 다시 고르세요.";
                return false;
            }
            // HostEditRefusal takes priority; if it is unset or returns null, the fallback uses
            // HostCanEdit's boolean. An empty string means editing is allowed, so the length test
            // below is the result.
            var refusal = HostEditRefusal?.Invoke(bound) ?? (HostCanEdit(bound) ? "" : "다른 MCP 세션이 이 문서를 편집 중입니다.");
            errorReason = refusal;
            return errorReason.Length == 0;
        }

        if (!_requireAuth) { errorReason = string.Empty; return true; }

        var session = EditSession;

        if (session is null)
        {
            errorReason = "세션 없음 — 🗝 버튼으로 편집 세션을 활성화하세요";
            return false;
        }

        if (session.LockedDocument != current.Key)
        {
            errorReason = "세션-문서 불일치 — 문서가 교체되었습니다";
            return false;
        }

        var lockedPath = session.LockedDocumentPath;
        // The path check runs only when the session stored a non-blank path. It compares against
        // the document re-fetched from _getDocument, not against the current argument.
        if (lockedPath is not null && !string.IsNullOrWhiteSpace(lockedPath))
        {
            var currentDoc = _getDocument();
            if (currentDoc is null || string.IsNullOrWhiteSpace(currentDoc.FullName) ||
                !AuthoredRangeStore.SamePath(lockedPath, currentDoc.FullName))
            {
                errorReason = "세션-문서 경로 불일치";
                return false;
            }
        }

        errorReason = string.Empty;
        return true;
    }

    private string ExecGetText(HwpDocumentInfo doc, System.Text.Json.Nodes.JsonNode? arguments)
    {
        // Structure is read on the STA thread right away. The table read is wrapped in a delegate
        // with a larger limit, so it only runs if GetText decides the reply includes tables.
        return GetText(RunOnSta(() => GetStructureSafe(doc), 20000), () => RunOnSta(() => _hwpService.GetTables(doc), 60000), arguments);
    }

    private string ExecGetTextFromFile(System.Text.Json.Nodes.JsonNode? arguments)
    {
        // The path must be absolute and must exist before any format detection or conversion
        // happens.
        var path = (string?)arguments?["path"] ?? throw new ArgumentException("Missing path");
        if (!Path.IsPathRooted(path))
            throw new ArgumentException("path는 절대 경로입니다.");
        if (!File.Exists(path))
            throw new FileNotFoundException($"파일이 없습니다: {path}");
        var info = HancomFiles.Detect(path);
        string? tempDir = null;
        try
        {
            string hwpx = path;
            // HWPX files are parsed directly. HWP and HWPML files are first converted into a
            // uniquely named temporary folder. The timeout argument is clamped to 10–600 with a
            // default of 180, so 5 becomes 10 and 1000 becomes 600.
            if (info.Format == "HWPX")
            { /* read the saved file as-is; never load it into Hancom (don't disturb the user's open copy) */ }
            else if (info.Format is "HWP" or "HWPML")
            {
                tempDir = Path.Combine(Path.GetTempPath(), "BckHwpRead", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                hwpx = HancomFiles.Convert(path, "hwpx", Path.Combine(tempDir, "read.hwpx"),
                    true, Math.Clamp((int?)arguments?["timeoutSeconds"] ?? 180, 10, 600), "ms-print").Output;
            }
            else
                throw new ArgumentException($"한글 문서가 아닙니다({info.Detail}).");

            // The tables were already read with the file, so the delegate below just returns them
            // and does no further work.
            var (nodes, tables) = HwpComService.ReadHwpxFile(hwpx, Path.GetFileName(path));
            // GetText's JSON is parsed back into an object so source, format and the
            // unsaved-changes note can be added. It is then re-serialized with the options that
            // drop nulls.
            var body = System.Text.Json.Nodes.JsonNode.Parse(GetText(nodes, () => tables, arguments))!.AsObject();
            body["source"] = path;
            body["format"] = info.Format;
            body["note"] = "저장된 파일에서 읽었습니다(창을 열지 않음). 한글에 열린 같은 문서의 저장 안 된 수정은 담기지 않습니다.";
            return body.ToJsonString(_jsonOptsNoNulls);
        }
        finally
        {
            // The temporary folder is removed even when reading throws. Deletion errors are
            // swallowed, so they cannot replace the result or the original exception.
            if (tempDir is not null) try { Directory.Delete(tempDir, true); } catch {}
        }
    }

    /// <summary>
    /// Plain mode joins FullText from every paragraph of every section with newlines. Tables are
    /// included unless tables=false. Giving any of from, to, grep or saveTo, or setting
    /// paragraphs=true, switches to numbered mode instead.
    /// </summary>
    private string GetText(IReadOnlyList<HwpNode> nodes, Func<IReadOnlyList<HwpTableData>> readTables,
        System.Text.Json.Nodes.JsonNode? arguments)
    {
        var paragraphs = nodes.SelectMany(sec => sec.Children).Select(p => p.FullText ?? "").ToList();
        var from = (int?)arguments?["from"];
        var to = (int?)arguments?["to"];
        var grep = (string?)arguments?["grep"];
        var saveTo = (string?)arguments?["saveTo"];
        var wantsNumbered = from is not null || to is not null || grep is not null || saveTo is not null
                            || (bool?)arguments?["paragraphs"] == true;

        if (!wantsNumbered)
        {
            var text = string.Join("\n", paragraphs);
            if ((bool?)arguments?["tables"] == false)
                return JsonSerializer.Serialize(new { text, paragraphCount = paragraphs.Count }, _jsonOpts);
            var tables = readTables();
            var cells = tables.SelectMany(t => t.Cells.Where(c => !string.IsNullOrWhiteSpace(c.Text))
                .Select(c => new { table = t.Index, row = c.Row, col = c.Col, text = c.Text })).ToList();
            return JsonSerializer.Serialize(new { text, paragraphCount = paragraphs.Count, tableCount = tables.Count, tableCells = cells }, _jsonOpts);
        }
        // Numbered mode keeps only Body paragraphs and uses TextWithObjects, so paragraph numbers
        // count body paragraphs only and differ from plain mode's paragraphCount. Tables default
        // to included only when neither from nor to is given.
        var bodyParagraphs = nodes.SelectMany(sec => sec.Children).Where(p => p.Body).Select(p => p.TextWithObjects).ToList();
        return GetTextNumbered(readTables, bodyParagraphs, from, to, grep, saveTo, (bool?)arguments?["tables"] ?? (from is null && to is null));
    }

    private string GetTextNumbered(Func<IReadOnlyList<HwpTableData>> readTables, List<string> paragraphs,
        int? from, int? to, string? grep, string? saveTo, bool includeTables)
    {
        // The pattern is case-insensitive and culture-invariant, with a two-second match timeout.
        // It filters table cells as well as paragraphs, and an invalid pattern throws here.
        var regex = grep is null ? null
            : new System.Text.RegularExpressions.Regex(grep,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
        // Both bounds are clamped. With 10 paragraphs, from=8 and to=20 give start 8 and last 9,
        // so two entries. from=12 gives a count of max(0, 9-12+1)=0, so the list is empty. An
        // empty document gives last=-1 and no entries.
        int start = Math.Max(0, from ?? 0);
        int last = Math.Min(paragraphs.Count - 1, to ?? paragraphs.Count - 1);
        var matching = Enumerable.Range(start, Math.Max(0, last - start + 1))
            .Where(i => regex is null || regex.IsMatch(paragraphs[i]))
            .Select(i => new
            {
                para = i,
                text = paragraphs[i]
            }).ToList();
        // Blank cells are always skipped, and non-blank ones must also match grep when a pattern
        // is given.
        var tableCells = includeTables
            ? readTables().SelectMany(t => t.Cells.Where(c => !string.IsNullOrWhiteSpace(c.Text)
                    && (regex is null || regex.IsMatch(c.Text)))
                .Select(c => new { table = t.Index, row = c.Row, col = c.Col, text = c.Text })).ToList()
            : null;

        // Writes one line per match instead of returning the text. Newlines in paragraphs become
        // spaces, and newlines in cells become " / ", so each entry stays on a single
        // tab-separated line. The file is UTF-8 without a BOM, and its parent directory is created
        // first.
        if (saveTo is not null)
        {
            if (!Path.IsPathRooted(saveTo)) throw new ArgumentException("saveTo는 절대 경로입니다.");
            var sb = new System.Text.StringBuilder();
            foreach (var m in matching)
                sb.Append(m.para).Append('\t').Append(m.text.Replace("\r", " ").Replace("\n", " ")).Append('\n');
            foreach (var c in tableCells ?? new())
                sb.Append($"t{c.table}:r{c.row}c{c.col}").Append('\t').Append(c.text.Replace("\r", " ").Replace("\n", " / ")).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(saveTo)!);
            File.WriteAllText(saveTo, sb.ToString(), new System.Text.UTF8Encoding(false));
            return JsonSerializer.Serialize(new
            {
                saveTo,
                paragraphs = matching.Count,
                tableCells = tableCells?.Count,
                bytes = sb.Length,
                totalParagraphs = paragraphs.Count,
                format = "줄마다 「문단번호<탭>글」, 표 칸은 「t표:r행c열<탭>글」"
            }, _jsonOptsNoNulls);
        }
        // from and to echo the clamped bounds, not the raw arguments. A null grep or tableCells is
        // omitted by the no-nulls options.
        return JsonSerializer.Serialize(new
        {
            totalParagraphs = paragraphs.Count,
            from = start,
            to = last,
            grep,
            paragraphs = matching,
            tableCells
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// Returns every section with each paragraph's index, style, full text, font, size and
    /// alignment. The read runs on the STA thread with the same limit as the text read.
    /// </summary>
    private string ExecGetStructure(HwpDocumentInfo doc)
    {
        var sections = RunOnSta(() => GetStructureSafe(doc), 20000);
        return JsonSerializer.Serialize(sections.Select(sec => new
        {
            section = sec.Index,
            paragraphs = sec.Children.Select(p => new
            {
                p.Index,
                p.Style,
                text = p.FullText,
                p.Font,
                p.Pt,
                p.Align,
            }).ToList(),
        }).ToList(), _jsonOpts);
    }

    /// <summary>
    /// Flattens the style sheet, keeping paragraph and character shapes as null when a style lacks
    /// them. Line spacing gets a "%" suffix only when its type is "비율" and "pt" otherwise, so value
    /// 160 with type "비율" becomes "160%".
    /// </summary>
    private string ExecGetStyles(HwpDocumentInfo doc)
    {
        var styles = RunOnSta(() => _hwpService.GetStyleSheet(doc), 20000);
        return JsonSerializer.Serialize(styles.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            type = s.TypeName,
            paraShape = s.ParaShape is null ? null : new
            {
                hAlign = s.ParaShape.AlignH,
                marginLeft = s.ParaShape.MarginLeft,
                marginRight = s.ParaShape.MarginRight,
                firstIndent = s.ParaShape.IndentFirst,
                lineSpacing = $"{s.ParaShape.LineSpacingValue}{(s.ParaShape.LineSpacingType == "비율" ? "%" : "pt")}"
            },
            charShape = s.CharShape is null ? null : new
            {
                fontKo = s.CharShape.FontHangul,
                fontEn = s.CharShape.FontLatin,
                sizePt = s.CharShape.Pt,
                bold = s.CharShape.Bold,
                italic = s.CharShape.Italic,
                color = s.CharShape.TextColor
            }
        }).ToList(), _jsonOpts);
    }
}
