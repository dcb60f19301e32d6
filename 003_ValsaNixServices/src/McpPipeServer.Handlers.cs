/*
 * Tool handlers for the pipe server. Each one reads its JSON arguments, checks them, runs the
 * Hancom work through RunOnSta with a timeout, and returns a serialized JSON object; most drop
 * null fields through _jsonOptsNoNulls. Tools that need more than the general service require
 * _hwpService to be an HwpComService and throw NotSupportedException otherwise. Edits that change
 * the document are recorded in the edit journal, and the resulting editId is returned for
 * undo_last_edit. lock_input shares state with the rest of the server: the pause fields, the
 * session input lock fields guarded by _sessionLockGate, and the idle timer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
/// 도구 목록에 있는데 처리기가 없던 도구: create_document·edit_operation·lock_input·save·close·
/// set_char_shape·replace_picture·set_picture_size·insert_image·insert_file·append_paragraph·
/// inspect_rendered_layout·get_document_layout.
/// </summary>
public sealed partial class McpPipeServer
{
    /// <summary>
    /// Creation runs on the STA thread with a 60-second limit. A null result becomes an
    /// InvalidOperationException.
    /// </summary>
    private string ExecCreateDocument()
    {
        var created = RunOnSta(() => _hwpService.CreateDocument(), 60000)
            ?? throw new InvalidOperationException("새 문서를 만들지 못했습니다. 한컴한글이 설치되어 있는지 확인하세요.");
        // 만든 문서를 이 연결의 작업 문서로 삼는다(호스트는 세션 선택, 패널은 선택 목록).
        _onDocumentCreated?.Invoke(created);
        return JsonSerializer.Serialize(new
        {
            created = true,
            document = new { documentId = created.DocumentId, appProcessId = created.AppProcessId, fileName = created.FileName, fullName = created.FullName },
        }, _jsonOpts);
    }

    /// <summary>
    /// Returns the stored record of an earlier edit operation, looked up by the required
    /// operationId.
    /// </summary>
    private string ExecEditOperation(JsonNode args)
    {
        var id = (string?)args["operationId"] ?? throw new ArgumentException("Missing 'operationId'");
        return JsonSerializer.Serialize(_editOperations.Get(id), _jsonOpts);
    }

    /// <summary>
    /// lock_input: 도구 사이에도 사용자 입력을 막거나(on) 푼다(off). 전용 창이면 off는 사용자에게 넘기고
    /// on은 되찾는다. userEdits는 사용자가 멈춤 뒤 고치고 이어서를 누른 다음의 선택.
    /// </summary>
    private string ExecLockInput(HwpDocumentInfo doc, JsonNode args)
    {
        // Resolving a user pause takes priority over on/off. Once userEdits is given, the lock is
        // not touched at all.
        if ((string?)args["userEdits"] is { } choice)
        {
            if (choice is not ("continue" or "replan"))
                throw new ArgumentException("userEdits는 \"continue\" 또는 \"replan\"입니다.");
            // This is valid only while a user interrupt exists and the user has already pressed
            // resume. Any other state is refused.
            if (_userInterrupt is null || !_pauseResumed)
                throw new InvalidOperationException("사용자가 [▶ 이어서]를 누른 뒤에만 userEdits를 고릅니다(get_status·편집 응답의 userNotice).");
            // The pause changes are captured before the fields are cleared, so they can still be
            // returned. _interruptTold is set so that the interrupt is treated as reported.
            var edits = _pauseChanges;
            _userInterrupt = null; _pauseResumed = false; _pauseChanges = null; _interruptTold = true;
            // A pause held on a Hancom process (pid > 0) is dropped, and the pid is reset to 0 so
            // the pause is not dropped twice.
            if (_pausePid > 0) { HancomInputLock.DropPause(_pausePid, ClientLabel); _pausePid = 0; }
            return JsonSerializer.Serialize(new
            {
                userEdits = choice,
                changes = edits,
                note = choice == "replan"
                    ? "문서를 다시 읽고(get_text·get_tables 등) 새로 계획한 뒤 편집하세요."
                    : "남은 작업을 이어 가세요. 사용자가 고친 곳은 되돌리거나 덮어쓰지 마세요.",
            }, _jsonOptsNoNulls);
        }

        var pid = doc.AppProcessId;
        // Non-null only when the service is an HwpComService and that service owns this document's
        // window. Only such a window can be handed to the user or taken back.
        var owned = _hwpService is HwpComService owner && owner.IsOwned(doc) ? (HwpComService)_hwpService : null;
        // A missing "on" means true, so only an explicit false releases the lock.
        if (!((bool?)args["on"] ?? true))
        {
            // Both the session lock and any app-level lock on the process are released. The reply
            // reports released as true if either one freed something.
            var released = ReleaseSessionInputLock();
            var freed = HancomInputLock.ReleaseApp(pid);
            // 진행 중인 읽기는 다음 줄에서 멈춘다(편집은 중간에 끊지 않음).
            var running = _staRunning;
            // Cancel is requested only when no reason is set yet, so an earlier cancel reason is
            // kept.
            if (running is not null && running.CancelReason is null) running.RequestCancel("lock_input {on:false}");
            object? handed = null;
            if (owned is not null)
            {
                // With no STA work running, the handover runs now with a 180-second limit. On
                // timeout or InvalidOperationException the failure is only logged and handedToUser
                // stays null.
                if (running is null)
                {
                    try { handed = RunOnSta(() => owned.HandToUser(doc), 180000); }
                    catch (Exception ex) when (ex is TimeoutException or InvalidOperationException) { ComLog.Warn("사용자에게 넘기기를 마치지 못했습니다: " + ex.Message); }
                }
                else
                {
                    // 한글 작업이 끝나지 않았으면 그 뒤에 넘긴다 — 이 응답은 기다리지 않는다.
                    Task.Run(() =>
                    {
                        try { RunOnSta(() => owned.HandToUser(doc), 180000); }
                        catch (Exception ex) { ComLog.Warn("사용자에게 넘기기를 마치지 못했습니다: " + ex.Message); }
                    });
                    // The handover is queued behind the running work on a background task. The
                    // reply reports "pending" instead of a result.
                    handed = "pending";
                }
            }
            return JsonSerializer.Serialize(new
            {
                locked = false,
                released = released || freed,
                process = pid,
                cancelRequested = running is not null ? running.Tool : null,
                handedToUser = handed,
                note = handed is not null ? "전용 창을 사용자에게 넘겼습니다. 다시 고칠 때는 lock_input {on:true}." : null,
            }, _jsonOptsNoNulls);
        }

        // The lock length defaults to 5 minutes and is clamped into [0.5, MaxSessionLockMinutes].
        // For example, 0.1 becomes 0.5.
        var minutes = Math.Clamp((double?)args["minutes"] ?? 5, 0.5, MaxSessionLockMinutes);
        // This is null when there is no owned window or the window is not currently with the user.
        // Otherwise it holds the result of taking the window back, run with a 20-second limit.
        var takenBack = owned is not null && owned.IsHandedToUser(doc)
            ? RunOnSta(() => owned.TakeBackFromUser(doc), 20000)
            : (bool?)null;
        // The gate keeps the lock object, its expiry and its process consistent with
        // CheckSessionIdle, which runs on the timer thread.
        lock (_sessionLockGate)
        {
            // Any earlier session lock is disposed before the new one replaces it, so only one
            // hold exists per session. Errors from an already released lock are ignored.
            try { _sessionInputLock?.Dispose(); } catch { /* already gone */ }
            // The expiry time is recorded next to the hold so that the reply can report it.
            _sessionInputLock = HancomInputLock.Hold(pid, "lock_input", TimeSpan.FromMinutes(minutes), ClientLabel);
            _sessionLockUntilUtc = DateTime.UtcNow.AddMinutes(minutes);
            _sessionLockProcess = pid;
            // 호출이 끊긴 채 오래 두지 않도록 쉬는 시간을 본다(CheckSessionIdle).
            _sessionIdleTimer ??= new Timer(_ => CheckSessionIdle(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }
        return JsonSerializer.Serialize(new
        {
            locked = true,
            process = pid,
            minutes,
            until = _sessionLockUntilUtc.ToLocalTime().ToString("HH:mm:ss"),
            takenBack,
            note = $"끝나면 lock_input {{on:false}}. {HancomInputLock.Span(SessionIdleRelease)} 동안 도구 호출이 없어도 풀립니다.",
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// An empty or missing path leaves path null, and SaveDocument is then called with null.
    /// </summary>
    private string ExecSave(HwpDocumentInfo doc, JsonNode args)
    {
        var path = (string?)args["path"];
        string? createdDirectory = null;
        // next_version cannot be combined with path. It needs a document that has already been
        // saved, and it refuses to overwrite an existing file.
        if ((bool?)args["next_version"] == true)
        {
            if (!string.IsNullOrEmpty(path)) throw new ArgumentException("path와 next_version 중 하나만 주세요.");
            if (string.IsNullOrEmpty(doc.FullName)) throw new ArgumentException("저장한 적 없는 새 문서입니다. path를 주세요.");
            path = NextVersionPath(doc.FullName);
            if (File.Exists(path)) throw new IOException("다음 판 파일이 이미 있습니다: " + path);
        }
        if (!string.IsNullOrEmpty(path))
        {
            // Only one missing folder level is created. Saving to C:\a\b\x.hwpx creates b when
            // C:\a exists, but fails when C:\a is also missing.
            path = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir))
            {
                if (!Directory.Exists(Path.GetDirectoryName(dir)))
                    throw new DirectoryNotFoundException("directory-not-found: 저장할 폴더의 윗 폴더가 없습니다: " + dir);
                Directory.CreateDirectory(dir);
                createdDirectory = dir;
            }
        }
        // The timeout is the document's open timeout plus 30 seconds. The returned string is the
        // path that was actually written.
        var saved = RunOnSta(() => _hwpService.SaveDocument(doc, path), OpenTimeoutMs(doc.FullName) + 30000);
        // A PDF is an export, so the working document keeps its path and exported:true is
        // reported.
        var pdf = saved.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        HwpDocumentInfo? moved = null;
        // The paths are compared case-insensitively. A different hwp or hwpx path means a save-as,
        // so the moved document is sent to the host selection and to the path-changed listeners.
        if (!pdf && !string.Equals(saved, doc.FullName, StringComparison.OrdinalIgnoreCase))
        {
            // 다른 이름으로 저장한 hwp·hwpx가 이제 작업 문서다.
            moved = doc with { FullName = saved, FileName = Path.GetFileName(saved), Directory = Path.GetDirectoryName(saved) ?? "" };
            HostSelectDocument?.Invoke(moved);
            OnDocumentPathChanged?.Invoke(moved);
        }
        return JsonSerializer.Serialize(new
        {
            saved = true,
            path = saved,
            format = Path.GetExtension(saved).TrimStart('.').ToLowerInvariant(),
            exported = pdf ? true : (bool?)null,
            createdDirectory,
            documentPathChanged = moved is null ? null : new { from = doc.FullName, to = moved.FullName },
        }, _jsonOptsNoNulls);
    }

    /// <summary>이름의 마지막 숫자(6·8자리 날짜는 빼고)를 하나 올린 경로. 숫자가 없으면 _002를 붙인다.</summary>
    internal static string NextVersionPath(string fullName)
    {
        // Example: plan_07.hwpx becomes plan_08.hwpx, and memo.hwp becomes memo_002.hwp.
        var dir = Path.GetDirectoryName(fullName) ?? "";
        var stem = Path.GetFileNameWithoutExtension(fullName);
        var ext = Path.GetExtension(fullName);
        // The last run of digits is used unless it is exactly 6 or 8 digits long. In v9_123456 the
        // 123456 is skipped and 9 becomes 10.
        var number = Regex.Matches(stem, "[0-9]+").LastOrDefault(m => m.Length is not (6 or 8));
        // The incremented number is left-padded to the old width, so 009 becomes 010. PadLeft
        // never shortens, so 99 becomes 100.
        var next = number is null
            ? stem + "_002"
            : stem[..number.Index] + (long.Parse(number.Value) + 1).ToString().PadLeft(number.Length, '0') + stem[(number.Index + number.Length)..];
        return Path.Combine(dir, next + ext);
    }

    /// <summary>
    /// save and discard both default to false, and giving both is refused.
    /// </summary>
    private string ExecClose(HwpDocumentInfo doc, JsonNode args)
    {
        var save = (bool?)args["save"] ?? false;
        var discard = (bool?)args["discard"] ?? false;
        if (save && discard) throw new ArgumentException("save와 discard 중 하나만 주세요.");
        // With neither flag set, a modified document is not closed. The check itself runs on the
        // STA thread with a 20-second limit.
        if (!save && !discard && RunOnSta(() => _hwpService.IsDocumentModified(doc), 20000))
            throw new InvalidOperationException("저장 안 한 수정이 있어 닫지 않았습니다. 저장하려면 save:true, 버리려면(사용자 확인 뒤) discard:true를 주세요.");
        var outcome = RunOnSta(() => _hwpService.CloseDocument(doc, save, keepApp: (bool?)args["quitHancom"] ?? false), OpenTimeoutMs(doc.FullName) + 30000);
        // After closing, the opened-document record and the edit journal are forgotten, and the
        // host's edit hold is released, so none of them refers to the closed document.
        ForgetOpened(doc);
        ForgetJournal(doc, "close");
        HostReleaseEdit?.Invoke(doc);
        return JsonSerializer.Serialize(new
        {
            closed = true,
            saved = save ? true : (bool?)null,
            discarded = discard ? true : (bool?)null,
            document = doc.FileName,
            appQuit = outcome.AppClosed,
            app = outcome.Note,
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// A cells array, sent for target "selection" blocks, switches the tool to per-cell mode. In
    /// that mode list, paragraph and range arguments are ignored.
    /// </summary>
    private string ExecSetCharShape(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("글자 모양 바꾸기를 지원하지 않는 COM 서비스입니다.");
        // A missing or unparsable charShape is refused before any COM call is made.
        var shape = ParseCharShape(args["charShape"]) ?? throw new ArgumentException("charShape를 주세요(예: { color:\"#000000\" }).");
        // target:"selection"의 칸 블록: 칸마다 그 칸 글 전체.
        if (args["cells"] is JsonArray cells)
        {
            var rows = new List<object>();
            foreach (var c in cells)
            {
                var list = (int?)c?["list"] ?? throw new ArgumentException("cells[].list가 필요합니다.");
                // Each cell is shaped from paragraph 0 to the end of its list. The journal entry
                // spans 0 to r.Paragraphs - 1, so a cell of 3 paragraphs is recorded as 0 to 2.
                var r = RunOnSta(() => native.SetCharShape(doc, list, 0, null, null, null, shape, null, toListEnd: true), CellToolTimeoutMs);
                rows.Add(new
                {
                    tableIndex = (int?)c?["tableIndex"], cellIndex = (int?)c?["cellIndex"], address = (string?)c?["address"],
                    list, paragraphs = r.Paragraphs, editId = JournalCharShape(doc, list, 0, r.Paragraphs - 1, r, shape),
                });
            }
            return JsonSerializer.Serialize(new { applied = true, cells = rows, charShape = ReportCharShape(shape, args["charShape"]) }, _jsonOptsNoNulls);
        }
        var l = (int?)args["list"] ?? throw new ArgumentException("'list' argument is required");
        var p = (int?)args["paragraph"] ?? throw new ArgumentException("'paragraph' argument is required");
        var to = (int?)args["toParagraph"];
        // The range is inclusive and at most 80 paragraphs long. For paragraph 10, toParagraph 89
        // is accepted and 90 is refused, as are values below 10.
        if (to is { } t && (t < p || t - p >= 80)) throw new ArgumentException("toParagraph는 paragraph부터 80문단 안입니다.");
        var start = (int?)args["start"];
        var end = (int?)args["end"];
        // start, end and expectedText are passed through as given. When toParagraph is null, the
        // journal records paragraph as both ends.
        var result = RunOnSta(() => native.SetCharShape(doc, l, p, to, start, end, shape, (string?)args["expectedText"]), CellToolTimeoutMs);
        return JsonSerializer.Serialize(new
        {
            applied = true,
            list = l, paragraph = p, toParagraph = to,
            paragraphs = result.Paragraphs,
            page = result.Page, displayPage = result.DisplayPage,
            from = result.From, to = result.To,
            charShape = ReportCharShape(shape, args["charShape"]),
            editId = JournalCharShape(doc, l, p, to ?? p, result, shape),
        }, _jsonOptsNoNulls);
    }

    /// <summary>그림 자리 응답: 한글에서 다시 읽은 크기·쓸 수 있는 폭·쪽·문단.</summary>
    private static object PicturePlacementJson(PicturePlacement p) => new
    {
        width_mm = p.WidthMm, height_mm = p.HeightMm,
        requested = p.RequestedWidthMm is null && p.RequestedHeightMm is null ? null : new { width_mm = p.RequestedWidthMm, height_mm = p.RequestedHeightMm },
        pixels = p.PixelWidth is null ? null : new { width = p.PixelWidth, height = p.PixelHeight },
        available = p.AvailableWidthMm is null ? null : new { width_mm = p.AvailableWidthMm, height_mm = p.AvailableHeightMm, basis = p.AvailableBasis },
        fit = p.Fit, fitted = p.Fitted ? true : (bool?)null,
        list = p.List, paragraph = p.Paragraph, picture = p.PictureIndex,
        page = p.Page, displayPage = p.DisplayPage,
        previous = p.PreviousWidthMm is null ? null : new { width_mm = p.PreviousWidthMm, height_mm = p.PreviousHeightMm },
        warning = p.Warning,
    };

    /// <summary>
    /// The replaced paragraph is wrapped in an undo block. The predicate _ =&gt; true means every
    /// replacement is journaled.
    /// </summary>
    private string ExecReplacePicture(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("그림 바꾸기를 지원하지 않는 COM 서비스입니다.");
        var list = (int?)args["list"] ?? throw new ArgumentException("'list' argument is required");
        var paragraph = (int?)args["paragraph"] ?? throw new ArgumentException("'paragraph' argument is required");
        // The path is echoed back as a full path, but it is passed to ReplacePicture as given.
        // size defaults to "width".
        var path = RequiredPath(args);
        // 그림을 바꾼 문단은 되돌리기 블록으로 기록한다(undo_last_edit).
        var (placed, undoBlock) = WithUndoBlock(native, doc, list, paragraph, paragraph,
            () => native.ReplacePicture(doc, list, paragraph, (int?)args["picture"], path, (string?)args["size"] ?? "width"), _ => true, CellToolTimeoutMs);
        return JsonSerializer.Serialize(new { replaced = true, path = Path.GetFullPath(path), picture = PicturePlacementJson(placed), editId = JournalBlock(doc, "replace_picture", undoBlock!) }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// A missing width or height is passed as 0, and fit defaults to "none". The journal entry is
    /// built from the placement that Hancom reads back.
    /// </summary>
    private string ExecSetPictureSize(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("그림 크기 바꾸기를 지원하지 않는 COM 서비스입니다.");
        var list = (int?)args["list"] ?? throw new ArgumentException("'list' argument is required");
        var paragraph = (int?)args["paragraph"] ?? throw new ArgumentException("'paragraph' argument is required");
        var placed = RunOnSta(() => native.ResizePicture(doc, list, paragraph, (int?)args["picture"],
            (double?)args["width_mm"] ?? 0, (double?)args["height_mm"] ?? 0, (string?)args["fit"] ?? "none"), CellToolTimeoutMs);
        return JsonSerializer.Serialize(new { resized = true, picture = PicturePlacementJson(placed), editId = JournalPictureSize(doc, placed), warning = placed.Warning }, _jsonOptsNoNulls);
    }

    private string ExecInsertImage(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("그림 넣기를 지원하지 않는 COM 서비스입니다.");
        var path = RequiredPath(args);
        // An empty caption string is treated the same as no caption.
        var caption = (string?)args["caption"] is { Length: > 0 } title ? title : null;
        PictureTarget? target = null;
        int? align = null;
        // Giving either list or paragraph requires both. With neither, no target is sent and
        // InsertImage picks the position.
        if (args["paragraph"] is not null || args["list"] is not null)
        {
            var list = (int?)args["list"] ?? throw new ArgumentException("list와 paragraph를 함께 주세요.");
            var paragraph = (int?)args["paragraph"] ?? throw new ArgumentException("list와 paragraph를 함께 주세요.");
            var keepShape = (bool?)args["keepShape"] ?? false;
            // keepShape skips alignment and keeps margins. Otherwise the picture is aligned
            // (center by default) and the paragraph margins are zeroed.
            align = keepShape ? null : ParagraphShapeRequest.AlignCode((string?)args["align"] ?? "center");
            target = new PictureTarget(list, paragraph, (string?)args["expectedText"], align, ZeroMargins: !keepShape);
        }
        // embed defaults to true. The caption result, when present, reports its own list and text.
        var (placed, captioned) = RunOnSta(() => native.InsertImage(doc, path, (double?)args["width_mm"] ?? 0, (double?)args["height_mm"] ?? 0,
            (bool?)args["embed"] ?? true, (string?)args["fit"], target, caption), CellToolTimeoutMs);
        return JsonSerializer.Serialize(new
        {
            inserted = true,
            path = Path.GetFullPath(path),
            picture = PicturePlacementJson(placed),
            warning = placed.Warning,
            caption = captioned is { } c ? new { list = c.List, text = c.Text } : null,
            editId = JournalInsertedPicture(doc, placed, path, align),
        }, _jsonOptsNoNulls);
    }

    /// <summary>
    /// content must be non-empty. It is written as Markdown at the end of the document.
    /// </summary>
    private string ExecAppendParagraph(HwpDocumentInfo doc, JsonNode args)
    {
        var content = (string?)args["content"];
        if (string.IsNullOrEmpty(content)) throw new ArgumentException("'content' argument is required");
        // The styles are read in the same STA call as the write, so they describe this write. They
        // are null when the service is not an HwpComService.
        var (inserted, styles) = RunOnSta(
            () => (_hwpService.WriteMarkdown(doc, content, atDocumentEnd: true),
                   (_hwpService as HwpComService)?.LastMarkdownStyles), 20000);
        return JsonSerializer.Serialize(new { success = true, chars = inserted, styles = MarkdownStylesJson(styles) }, _jsonOpts);
    }

    /// <summary>insert_file: 다른 파일의 본문을 넣고, 새로 생긴 표·그림을 원본과 짝지어 알린다.</summary>
    private string ExecInsertFile(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("파일 끼워 넣기를 지원하지 않는 COM 서비스입니다.");
        // The source is made a full path and must exist. Its detected format decides whether range
        // cutting is allowed.
        var source = Path.GetFullPath(RequiredPath(args));
        if (!File.Exists(source)) throw new FileNotFoundException("넣을 파일이 없습니다: " + source);
        var hwpx = string.Equals(HancomFiles.Detect(source).Format, "HWPX", StringComparison.OrdinalIgnoreCase);
        // after may be null or "end", which both mean the end of the document, a numeric string,
        // or a number. Any other string is refused.
        int? after = args["after"] switch
        {
            null => null,
            JsonValue v when v.TryGetValue<string>(out var s) => s == "end" ? null : int.TryParse(s, out var n) ? n : throw new ArgumentException("after는 문단 번호 또는 \"end\"입니다."),
            var v => (int?)v,
        };
        int? from = (int?)args["from"], to = (int?)args["to"];
        var strip = (bool?)args["picturesRemoved"] ?? false;
        var keepSection = (bool?)args["keepSection"] ?? false;
        var state = new InsertFileState
        {
            server = this, doc = doc, native = native, insert = source, after = after,
            newPage = (bool?)args["newPage"] ?? true, keepSection = keepSection, keepStyle = (bool?)args["keepShape"] ?? true,
            sourcePictures = [],
        };
        string? work = null;
        HwpxRange.Part? part = null;
        try
        {
            // from, to and picturesRemoved work on a cut copy of the source. The copy goes into a
            // GUID-named temporary folder, which the finally block deletes.
            if (from is not null || to is not null || strip)
            {
                if (!hwpx) throw new ArgumentException("from·to·picturesRemoved는 hwpx 원본에서만 됩니다.");
                work = Path.Combine(Path.GetTempPath(), "BckHwpInsertFile", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                // Open ends become 0 and int.MaxValue, so giving only from=5 copies from 5 to the
                // end. The copy replaces the source for insertion.
                part = HwpxRange.Cut(source, from ?? 0, to ?? int.MaxValue, Path.Combine(work, Path.GetFileNameWithoutExtension(source) + ".hwpx"), strip);
                state.insert = part.Path;
                state.sourceFirst = part.FirstTable;
            }
            // For HWPX sources, keepSection reads the first section page from the file actually
            // inserted. Picture paths come from the original, using the same from/to.
            if (hwpx)
            {
                if (keepSection) state.page = HwpxRange.FirstSectionPage(state.insert).Page;
                if (!strip) state.sourcePictures = HwpxRange.PicturesOf(source, from, to);
            }
            // The insert runs with a 180-second limit. Tables and pictures are then filtered to
            // the ones this insert created.
            var (r, _, summaries, pictures) = RunOnSta(state.Insert, 180000);
            state.r = r;
            // The new table indices are stored on the state before the picture filter and the row
            // builders are called.
            var newTables = summaries?.Where(state.IsNewTable).ToList() ?? [];
            state.addedTables = newTables.Select(t => t.Index).ToHashSet();
            var newPictures = pictures?.Where(state.IsNewPicture).ToList() ?? [];
            // 그림 수가 원본과 같을 때만 k번째 그림을 원본 k번째 파일과 짝짓는다.
            state.paired = state.sourcePictures.Count > 0 && newPictures.Count == state.sourcePictures.Count;
            return JsonSerializer.Serialize(new
            {
                inserted = true,
                source,
                newFrom = r.NewFrom, newTo = r.NewTo, list = 0,
                section = r.Section,
                pageSetup = r.PageSetup,
                tables = newTables.Select(state.ToTableRow).Select(t => new { source = t.sourceIndex, to = t.index, t.rows, t.columns, t.page }).ToList(),
                pictures = newPictures.Select(state.ToPictureRow).Select(pr => new { list = pr.List, paragraph = pr.Paragraph, picture = pr.Picture, tableIndex = pr.TableIndex, cellIndex = pr.CellIndex, page = pr.Page, width_mm = pr.WidthMm, height_mm = pr.HeightMm, sourceFile = pr.Source }).ToList(),
                picturesRemoved = part?.PicturesRemoved,
                paragraphsBefore = r.ParagraphsBefore, paragraphsAfter = r.ParagraphsAfter,
                pagesBefore = r.PagesBefore, pagesAfter = r.PagesAfter,
                sectionsBefore = r.SectionsBefore, sectionsAfter = r.SectionsAfter,
                firstText = r.FirstText, lastText = r.LastText,
                note = r.Note, info = r.Info,
            }, _jsonOptsNoNulls);
        }
        finally
        {
            // The temporary folder is removed whether the insert succeeded or threw.
            if (work != null) TryDeleteDirectory(work);
        }
    }

    private string ExecInspectRenderedLayout(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("한컴한글 화면 줄 검사를 지원하지 않는 COM 서비스입니다.");
        // maxLines defaults to 200 and is clamped into [1, 1000]. The three start arguments let a
        // caller continue from a given line.
        var maxLines = Math.Clamp((int?)args["maxLines"] ?? 200, 1, 1000);
        var report = RunOnSta(() => native.InspectRenderedLayout(doc, maxLines, (bool?)args["includeText"] ?? true,
            (int?)args["startListId"], (int?)args["startParaId"], (int?)args["startLineIndex"]), 180000);
        return JsonSerializer.Serialize(report, _jsonOptsNoNulls);
    }

    /// <summary>get_document_layout: 모든 문단(본문·표 칸)의 한글 줄 수와 용지·여백.</summary>
    private string ExecGetDocumentLayout(HwpDocumentInfo doc, JsonNode args)
    {
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("문서 배치 읽기를 지원하지 않는 COM 서비스입니다.");
        var runs = (bool?)args["runs"] ?? false;
        var empty = (bool?)args["emptyParagraphs"] ?? false;
        // The audit runs with a 180-second limit. verify defaults to false.
        var report = RunOnSta(() => native.AuditLayout(doc, (bool?)args["verify"] ?? false), 180000);
        // The report is compared with this document's stored baseline. When the baseline is reset,
        // changes is omitted and a note says the baseline was set.
        var (reset, changes) = _layoutBaseline.Compare(doc.Key, report, (bool?)args["new"] ?? false);
        // The overflow watch is refreshed from the same outline, so later checks use this read.
        _overflowWatch.FromOutline(doc.Key, report.Outline);
        return JsonSerializer.Serialize(new
        {
            document = report.Document,
            pages = report.Pages.Select(p => new
            {
                section = p.Section, widthMm = p.WidthMm, heightMm = p.HeightMm, landscape = p.Landscape,
                leftMm = p.LeftMm, rightMm = p.RightMm, topMm = p.TopMm, bottomMm = p.BottomMm, textWidthMm = p.TextWidthMm,
            }),
            pageCount = report.Outline.Count > 0 ? report.Outline.Count : (int?)null,
            tables = report.Tables,
            lines = report.Lines,
            matched = report.Matched, mismatched = report.Mismatched, notRead = report.NotRead,
            paragraphs = report.Items.Where(i => empty || i.Text.Trim().Length > 0).Select(i => new
            {
                list = i.ComList, para = i.ComParagraph,
                location = i.Location, tableIndex = i.TableIndex, cellIndex = i.CellIndex, cell = i.Cell,
                text = i.Text,
                lineCount = i.LineCount, lastLineFill = i.LastLineFill, estimatedLines = i.EstimatedLines,
                shortLastLine = i.ShortLastLine ? true : (bool?)null,
                tailOnNextPage = i.TailOnNextPage ? true : (bool?)null,
                lines = runs ? i.Lines.Select(l => new { page = l.Page, text = l.Text }) : null,
                note = i.Note,
            }),
            baseline = reset ? "이번 결과를 기준으로 두었습니다. 편집 뒤 다시 부르면 changes에 바뀐 곳이 나옵니다." : null,
            changes = reset || changes.Count == 0 ? null : changes,
        }, _jsonOptsNoNulls);
    }
    /// <summary>
    /// set_paragraph_text: 한 문단의 글을 바꾸고 한글이 나눈 줄 수를 돌려준다(HwpComService.FitParagraph).
    /// 지금 글이 expectedText와 같을 때만 쓰고, maxLines를 넘으면 되돌린 뒤 applied=false.
    /// </summary>
    private string ExecSetParagraphText(HwpDocumentInfo doc, JsonNode args)
    {
        // expectedText is required, not optional, so the text can only be replaced after the
        // caller has read it.
        if (_hwpService is not HwpComService native)
            throw new NotSupportedException("문단 글 바꾸기를 지원하지 않는 COM 서비스입니다.");
        var list = (int?)args["list"] ?? throw new ArgumentException("'list' argument is required");
        var paragraph = (int?)args["paragraph"] ?? throw new ArgumentException("'paragraph' argument is required");
        var expected = (string?)args["expectedText"] ?? throw new ArgumentException("'expectedText' argument is required");
        var text = (string?)args["text"] ?? throw new ArgumentException("'text' argument is required");
        // A color is parsed from the argument. The answer style is used only when no color is
        // given, and the hanging indent is on unless indent is "none".
        var color = (string?)args["color"] is { } c ? HwpComService.ParseColor(c) : (int?)null;
        // 쓴 문단은 되돌리기 블록으로 기록한다(undo_last_edit).
        var (r, undoBlock) = WithUndoBlock(native, doc, list, paragraph, paragraph, () => native.SetParagraphText(doc, list, paragraph, text, color,
            colorHead: (string?)args["colorScope"] == "all", maxLines: (int?)args["maxLines"],
            answerStyle: color is null && AnswerStyleArg(args), keepCommon: (bool?)args["keepCommon"] ?? false,
            hangingIndent: (string?)args["indent"] != "none", paraShape: ParagraphShapeRequest.FromAlign((string?)args["align"]),
            expectedText: expected), x => x.Applied, CellToolTimeoutMs);
        // When the text is not applied, the text Hancom read is returned, no editId is produced,
        // and the note gives the line count that exceeded maxLines.
        return JsonSerializer.Serialize(new
        {
            applied = r.Applied,
            list, paragraph,
            lineCount = r.Fit.LineCount, lastLineFill = r.Fit.LastLineFill, estimatedLines = r.Fit.EstimatedLines,
            spareLines = r.Fit.SpareLines, shortLastLine = r.Fit.ShortLastLine,
            text = r.Applied ? null : r.Fit.Text,
            hangingIndent = r.HangingIndent,
            paragraphShape = ReportAlign((string?)args["align"], r.ParaShape is null ? null : [r.ParaShape]),
            styleApplied = r.Styles,
            editId = r.Applied ? JournalBlock(doc, "set_paragraph_text", undoBlock!) : null,
            note = r.Applied ? null : $"새 글이 {r.Fit.LineCount}줄이라 maxLines {(int?)args["maxLines"]}을 넘어 쓰지 않고 되돌렸습니다. 줄여서 다시 부르세요.",
        }, _jsonOptsNoNulls);
    }

    /// <summary>문서 구조: 저장본(HWPX)에서 먼저 읽고, 안 되면 COM으로 읽는다(COM의 오류는 호출자에게).</summary>
    private IReadOnlyList<HwpNode> GetStructureSafe(HwpDocumentInfo doc)
    {
        // Any exception from the HWPX read falls back to COM. A COM failure is not caught here.
        try { return _hwpService.GetDocumentStructure(doc, StructureDataSource.Hwpx); }
        catch { return _hwpService.GetDocumentStructure(doc, StructureDataSource.Com); }
    }
    /// <summary>
    /// 칸 예측(get_page_layout의 spareLines)이 set_cell_text 결과와 어긋났으면 그 칸을 row-height 사례로 남긴다.
    /// STA 큐 뒤에 넣어 이 호출은 기다리지 않는다(report_layout_issue와 같은 AuditLayout 사례 저장).
    /// </summary>
    private void QueuePredictionCase(HwpComService native, HwpDocumentInfo doc, CellTextResult written, object applied)
    {
        // Nothing is queued in a test session or when the STA queue is missing or closed. A close
        // that happens after this check is absorbed by the InvalidOperationException catch below.
        if (_testSession || _staQueue == null || _staQueue.IsAddingCompleted) return;
        var note = "칸 줄 예측이 빗나감(자동): " + JsonSerializer.Serialize(applied, _jsonOpts);
        // The case is filed as row-height for the cell that was written. The note carries the
        // serialized values that were applied.
        var report = new LayoutCaseStore.Report("row-height", null, written.TableIndex, written.CellIndex, null, null, null, null, note);
        try
        {
            // A failure of the queued audit is only traced, so a failed case never reaches the
            // tool caller.
            _staQueue.Add(Tracked(() =>
            {
                try { native.AuditLayout(doc, false, false, report); }
                catch (Exception ex) { ComLog.Trace($"prediction case skipped: {ex.GetType().Name}"); }
            }));
        }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// find_replace의 실제 바꾸기(STA 안에서): 범위 안 맞는 곳을 세고 expectedCount를 확인한 뒤 ReplaceStyled로
    /// 바꾼다(StyledReplaceState.Replace). 바꾼 결과·센 수·메모 때문에 건너뛴 곳·메모 안 수를 돌려준다.
    /// </summary>
    private (StyledReplaceResult Result, int Counted, int SkippedOther, int? InMemos) ExecFindReplaceStyledCore(
        HwpComService native, HwpDocumentInfo doc, string find, string? replacement, CharShapeRequest shape,
        int? table, int? cell, int? expectedCount, JsonNode? arguments, int? scopeList, int? scopePara)
    {
        // All inputs go onto one state object, and Replace performs the counting, the
        // expectedCount check and the replacement.
        var state = new StyledReplaceState
        {
            server = this, native = native, doc = doc, find = find, replacement = replacement!, shape = shape,
            table = table, cell = cell, expectedCount = expectedCount, arguments = arguments!,
            scopeList = scopeList, scopePara = scopePara,
        };
        // The results are read back from the state's fields after Replace returns.
        state.Replace();
        return (state.result, state.counted, state.skippedOther, state.inMemos);
    }
}
