// Left out of the build (see README): blocks of HwpComService.Caption.cs from another generation.

// ---- from src/HwpComService.Caption.cs, lines 189-304: SetCaption's body through the directed-verification archive machinery (about 40 members that exist nowhere, a CaptionChange(backup, verification) that does not match the record); SetCaption now runs ChangeCaptionOnDocument (HwpComService.ChangeCaption), the COM path that returns CaptionChange(Kind, Index, List, Before, After, Status) { Undo }
        {
            if (EffectiveMethod() == EditMethod.DirectXml)
            {
                DirectXmlSetCaption(doc, kind, index, title, keepNumber, expectedText);
                return new CaptionChange(CaptureUndoBackup(),
                    LastVerification ?? BuildVerification(doc, "set_caption", null,
                        new { index, title, keepNumber }));
            }
            var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException(
                    "열린 한컴한글 문서를 찾을 수 없습니다.");
            VerifyHwpDocument(hwp, doc);
            OpenInLiveSession(Uri.UnescapeDataString(doc.Key), doc.SourcePath ?? "");
            var range = hwp.GetText(out object liveText);
            // The text is read from the live document, and a result other than 1 is treated as a
            // failed read. The caption is edited only when that live text still equals the
            // snapshot text the caller saw.
            if (1L != range)
                throw new InvalidOperationException(
                    $"라이브 문서 읽기 실패 (range={range}) — 연 것이 스냅샷이 아니다.");
            if (!string.Equals((string)liveText, expectedText, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "라이브 캡션 내용이 스냅샷과 다릅니다 — 문서가 바뀌었다. 새로고침하세요.");

            var nth = Nth(kind, index);
            var captionRange = kind == "picture"
                ? RemoveOrAppendCaption(nth, true, "")
                : RemoveOrAppendCaption(nth, false, "");
            DirectedVerification? directedPlan = null;
            try
            {
                if (!nth.SelectCtrlFront())
                    throw new InvalidOperationException("라이브 개체 이동 실패");
                var selected = FindCaptionRange(kind);
                // For tables, when no range is found at the control, the range returned by
                // RemoveOrAppendCaption is used instead. Pictures never take this fallback.
                if (selected.Count == 0 && kind != "picture")
                    selected = [captionRange];
                if (selected.Count != 1)
                    throw new InvalidOperationException(
                        $"라이브 캡션 경계 검증 실패 — 영역 {selected.Count}개");
                var bounds = RangeBounds(captionRange);
                // The selected range and the computed caption range must agree exactly before any
                // text is written, so only the intended caption is edited.
                if (bounds.Select != selected[0].Select || bounds.Start != selected[0].Start
                    || bounds.End != selected[0].End)
                    throw new InvalidOperationException("라이브 캡션 경계 검증 실패");
                if (selected[0].Control is null)
                    throw new InvalidOperationException("라이브 그림 캡션 검증 실패");
                SetCaptionTitle(selected[0].Control!, selected[0], kind, title, keepNumber, true);
                var picture = SelectedPictureGeometry();
                if (1L != hwp.GetText(out object editedLive))
                    throw new InvalidOperationException("라이브 캡션 확인 실패");
                VerifyMutationInvariants(kind, ExpectedSet(kind, index, title, keepNumber),
                    ExpectedEdit(kind, index, title, keepNumber),
                    expectedText, (string)editedLive, picture?.WidthMm, picture?.HeightMm);
                using var originalPackage = ExtractKeys(hwp, ArchiveKeysRequest);
                var originalPdf = RenderPreviewPages(hwp, "pdf");
                string editedPackage = ExtractKeys(hwp, ArchiveKeysRequest);
                // The resource and list archive IDs must be the same after the edit. A caption
                // change is not supposed to add or renumber resources.
                if (ManifestSignature(originalPackage) != ManifestSignature(editedPackage))
                    throw new InvalidOperationException("리소스 표/목록 아카이브 ID가 달라졌습니다.");
                var originalPages = ReadPackagePages(originalPackage, originalPdf);
                if (kind != "picture")
                {
                    var mode = ParseUse(); if (mode == UseMode.Auto) mode = UseMode.Basic;
                    using var session = DirectedVerifyFile.Prepare(AcquireDirectedFile());
                    session.CandidatePath = null;
                    WaitIfAutomationPaused();
                    BeginDirectedPreviewBackup();
                    bool groupVerificationCommitted = false;
                    // The Auto mode has already been mapped to Basic. Only InPlace uses the tag
                    // lookup; every other mode proves the owning table through the selection.
                    directedPlan = mode == UseMode.InPlace
                        ? PrepareInPlaceAcceptChange(session, t => FindOwnerTableByTag(t, kind, index))
                        : D2_PrepareSelectionAcceptChange(session,
                            sel => ProveOwnerTableSelection(sel, kind, index));
                    try
                    {
                    var directedVerification = AcceptChange(hwp, session, directedPlan);
                    using var backedPackage = ExtractKeys(hwp, ArchiveKeysRequest);
                    if (ManifestSignature(backedPackage) != ManifestSignature(editedPackage))
                        throw new InvalidOperationException("라이브 캡션 아카이브 ID 확인 실패");
                    var pages = ReadPackagePages(backedPackage, directedVerification.Pdf!);
                    // The base archive ID is reused only when the backed-up package has the same
                    // fingerprint as the plan's base package. Otherwise the empty ID is used.
                    OutgoingArchiveId reusable =
                        new PackageFingerprint(directedPlan.BasePackage).Equals(
                            new PackageFingerprint(backedPackage))
                        ? directedPlan.BaseArchiveId with { Verification = null }
                        : OutgoingArchiveId.Empty with { Verification = null };
                    VerifyGroupArchiveMutation(kind, "set_caption", originalPackage,
                        originalPages, editedPackage, pages,
                        ExpectedEdit(kind, index, title, keepNumber),
                        BounceMode, Path.Combine(directedPlan.BackupDir, "set_caption.docx"), reusable);
                    groupVerificationCommitted = true;
                    return new CaptionChange(CaptureUndoBackup(), directedVerification);
                    }
                    finally
                    {
                        // Any exception before the commit flag is set removes the prepared
                        // directed acceptance.
                        if (!groupVerificationCommitted) CleanupDirectedAccept(directedPlan);
                    }
                }
                RecordVerification(BuildVerification(doc, "set_caption", null,
                    new { index, title, keepNumber }));
                return new CaptionChange(CaptureUndoBackup(), LastVerification!);
            }
            finally
            {
                // The live document is closed here only when no directed plan was created. Once a
                // plan exists, the directed acceptance path handles cleanup.
                if (directedPlan is null) CloseLiveDocument(hwp);
            }
        });

// ---- from src/HwpComService.Caption.cs, lines 307-340: InsertImageWithCaption, called by nothing, through the in-place archive machinery that exists nowhere; pictures are placed by InsertImage (HwpComService.SaveAndClose)
    /// <summary>그림을 캡션과 함께 넣거나, 지정한 그림을 바꾼다.</summary>
    public (int? NumberBefore, string Text, string Caption, PicturePlacement Picture)
        InsertImageWithCaption(HwpDocumentInfo doc, string imagePath,
            double widthMm, double heightMm, bool embedded, string caption,
            string? fit = null, PictureTarget? target = null)
    {
        if (caption.Contains('\n') || caption.Contains('\r') || caption.Any(char.IsSurrogate))
            throw new ArgumentException("caption은 한 줄 글입니다.");
        var absPath = Path.GetFullPath(imagePath);
        if (!File.Exists(absPath)) throw new FileNotFoundException("이미지 파일을 찾을 수 없습니다: " + absPath);
        return TraceCom($"InsertImageWithCaption({Path.GetFileName(imagePath)})", () =>
        {
            CheckPictureUseInPlace(ParseUse(), target is null ? "picture_insert" : "picture_replace",
                target);
            // Inserting a new picture needs no in-place archive context. Only replacing an
            // existing target does.
            if (target is null) return InsertImageWithCaptionCore(doc, absPath, widthMm, heightMm,
                embedded, caption, fit, null);
            bool groupVerificationCommitted = false;
            var inPlaceContext = BeginInPlaceArchiveReplacement();
            try
            {
                return EditPictureWithRollback(doc, target, "picture_replace",
                    () => InsertImageWithCaptionCore(doc, absPath, widthMm, heightMm, embedded,
                        caption, fit, target),
                    r => groupVerificationCommitted = r.Item4.Verification?.Status == "pass");
            }
            finally
            {
                if (!groupVerificationCommitted) CleanupInPlaceArchiveReplacement(inPlaceContext);
                else FinalizeInPlaceArchiveReplacement(inPlaceContext);
            }
        });
    }
