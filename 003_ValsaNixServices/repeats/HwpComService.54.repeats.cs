// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.54.cs, lines 167-312: SetParagraphText through InsertToken/DeletedStyleMap/NanBoxRetype/BodyOddLayout (another generation, called by nothing; set_paragraph_text runs McpPipeServer.ExecSetParagraphText over MeasureParagraph and ReplaceStyled)

    public (ParagraphFit Fit, bool Doubtful, HangingIndentResult HangingIndent,
        ParagraphShapeChange ParaShape, IReadOnlyList<StyleFix> Styles) SetParagraphText(
            HwpDocumentInfo doc, int list, int paragraph, string expectedText, string text,
            int? maxLines = null, int? color = null, bool hangingIndent = false, bool colorHead = false,
            ParagraphShapeRequest? paraShape = null, bool answerStyle = true, bool keepCommon = false)
    {
        // CRLF is turned into LF first so that a Windows line break is caught by the newline check
        // below. A lone "\r" is not converted and passes that check.
        text = text.Replace("\r\n", "\n");
        if (text.Contains('\n'))
        {
            throw new ArgumentException(
                "text는 한 문단입니다(줄바꿈 없이). 여러 문단은 write_markdown이나 insert_after를 쓰세요.");
        }
        // Any UTF-16 surrogate is rejected, so characters outside the Basic Multilingual Plane
        // fail before any COM call is made.
        if (text.Any(char.IsSurrogate))
        {
            throw new ArgumentException("text has characters Hancom COM cannot insert");
        }
        // All COM work runs inside TraceCom, labelled with the document and list:paragraph. Its
        // tuple is passed back to the caller unchanged.
        var (fit, doubtful, hangingIndent2, paraStyle, forced) = TraceCom<(ParagraphFit, bool, HangingIndentResult, ParagraphShapeChange, List<StyleFix>)>($"SetParagraphText(doc={doc.DocumentId}, {list}:{paragraph})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

            GetActiveState(hwp);
            // Encode returns the text that is sent over COM, plus a list of counts. The restore
            // pass below treats each value that MarkerPositions reports as an index into that
            // list.
            var (comText, counts) = InsertToken.Encode(text);
            var deletedHash = DeletedStyleMap.HashText(GetText(doc, list, paragraph) ?? string.Empty);

            OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic dyn = hwp.hwp.hwp;
                // SetCellOrParaText returns null on success or a failure message. The message is
                // rethrown with the list and paragraph added.
                var fail = SetCellOrParaText(dyn, list, paragraph, comText);
                if (fail is not null)
                {
                    throw new InvalidOperationException(
                        $"(list={list}, para={paragraph}) {fail}");
                }

                // The restore pass runs only when Encode produced counts. The caret must first be
                // placed at offset 0 of the paragraph, or the pass stops with an error.
                if (counts.Count > 0)
                {
                    if (dyn.SetPos(list, paragraph, 0) is not bool moved || !moved)
                    {
                        throw new InvalidOperationException(
                            $"bullet long ASCII restore 캐럿을 {list}:{paragraph}에 둘 수 없습니다.");
                    }

                    // This is the number of pieces comText splits into at the marker. For example,
                    // two markers give three pieces, and the paragraph must read back as that many
                    // runs.
                    var expectedRuns = comText.Split(InsertToken.Marker).Length;
                    // Each pass takes the last marker reported, so an edit there does not shift
                    // the offsets of the markers before it. The loop ends once none are reported.
                    while (true)
                    {
                        var markersBefore = MarkerPositions(dyn, list, paragraph);
                        if (!markersBefore.Any())
                        {
                            break;
                        }

                        var missing = markersBefore.FirstOrDefault(position => position < 0 || position >= counts.Count, -1);
                        if (missing >= 0)
                        {
                            throw new InvalidOperationException(
                                $"bullet long ASCII restore plan missing index {missing}.");
                        }

                        var next = markersBefore.Last();
                        // ReplaceCharAt gets a length of 1 and a replacement count of 1 +
                        // counts[next]. For example, if counts[next] is 4, the call is
                        // ReplaceCharAt(dyn, 1, 5).
                        var expected = 1 + counts[next];
                        if (!MoveTo(dyn, next) || !ReplaceCharAt(dyn, 1, expected))
                        {
                            throw new InvalidOperationException(
                                $"bullet long ASCII restore failed at body char {next}.");
                        }

                        // If the marker positions are unchanged after a replace, the next pass
                        // would repeat the same step forever. Throwing here ends that loop.
                        var markersAfter = MarkerPositions(dyn, list, paragraph);
                        if (markersAfter.SequenceEqual(markersBefore))
                        {
                            throw new InvalidOperationException(
                                $"bullet long ASCII restore did not advance from body char {next}.");
                        }
                    }

                    var remaining = MarkerPositions(dyn, list, paragraph);
                    if (remaining.Any())
                    {
                        throw new InvalidOperationException(
                            $"bullet long ASCII restore left {remaining.Count} unresolved tokens.");
                    }

                    // As a final check, the runs read back must match expectedRuns, or the restore
                    // is reported as failed.
                    var restoredRuns = ReadParagraphRunsAt(dyn, list, paragraph);
                    if (restoredRuns.Count != expectedRuns)
                    {
                        throw new InvalidOperationException(
                            $"bullet long ASCII restore expected {expectedRuns} markers and runs, found {restoredRuns.Count}.");
                    }
                }
            });

            // ReadFit measures the paragraph after the edit. When the line box limits the result,
            // it returns at once with no retry attempted.
            var (resultFit, lineBoxLimited) = ReadFit(hwp, doc.DocumentId, list, paragraph, expectedText, text);
            if (lineBoxLimited)
            {
                return (resultFit, false, null, null, null);
            }

            if (maxLines is int max
                && LastLongRange() is BodyOddLayout.Range range && range.Lines > max)
            {
                Progress?.Invoke($"{doc.DocumentId} 문단 {list}:{paragraph}: 정답 {max}줄을 넘어 {range.Lines}줄 → 정답 크기·글꼴을 되돌림");
                var declineDryRun = false;
                var defers = NanBoxRetype.TryMeasureFence(
                    doc, list, paragraph, expectedText, text,
                    bypassLineBoxGuard: true,
                    dryRun: declineDryRun,
                    out _);
                // The fit is read again after TryMeasureFence. Any message it returns is appended
                // to Note after " · ", or becomes Note when there was none.
                resultFit = ReadFit(hwp, doc.DocumentId, list, paragraph, expectedText, text).Fit;
                if (defers is not null)
                {
                    resultFit = resultFit with
                    {
                        Note = resultFit.Note is { } r
                            ? $"{r} · {defers}"
                            : defers,
                    };
                }
            }

            // On this path the doubtful flag is false and the last three items are null.
            return (resultFit, false, null, null, null);
        });
        return (fit, doubtful, hangingIndent2, paraStyle, forced);
    }

// ---- from src/HwpComService.54.cs, lines 23-79: WithMemoTexts over ParagraphInfo.BlockStart/BlockEnd/Index/MemoText and HwpMemo.BodyStart/BodyEnd (another generation, called by nothing; memos are read by get_memos through ReadMemos)
    /// <summary>메모를 전용 <c>jalvera_memo</c> 스냅샷에서 읽어 ParagraphInfo에 붙인다.</summary>
    private IReadOnlyList<ParagraphInfo> WithMemoTexts(
        JalveRa hwp, HwpDocumentInfo doc, IReadOnlyList<ParagraphInfo> rows)
    {
        // Memos come from a snapshot named "jalvera_memo".
        IReadOnlyList<HwpMemo> memos;
        try
        {
            memos = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_memo", ReadMemos);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
            or COMException or XmlException)
        {
            // A snapshot failure of one of the four listed exception types leaves the rows
            // unchanged. Any other exception type propagates to the caller.
            return rows;
        }

        // The used set lets each memo attach to at most one row. ToList runs the selector over the
        // rows in order, so the earliest matching row claims the memo.
        var used = new HashSet<HwpMemo>();
        return rows.Select(row =>
        {
            // Blocks are checked from BlockStart to BlockEnd inclusive. The first block with any
            // unused hits decides the row's memo text, and later blocks are not checked.
            for (var b = row.BlockStart; b <= row.BlockEnd; b++)
            {
                // A memo matches when the block lies within BodyStart..BodyEnd inclusive and the
                // memo's Paragraph is null or equals row.Index.
                var hits = memos.Where(m =>
                        m.BodyStart <= b && b <= m.BodyEnd
                        && !used.Contains(m)
                        && (m.Paragraph is null || m.Paragraph == row.Index))
                    .ToList();
                if (hits.Count == 0)
                {
                    continue;
                }

                foreach (var memo in hits)
                {
                    used.Add(memo);
                }

                // Hits are joined with a blank line between them. When the author is not blank, it
                // is put first in brackets; for example, author "A" and text "fix" give
                // "[A]\nfix".
                return row with
                {
                    MemoText = string.Join("\n\n", hits
                        .Select(m => string.IsNullOrWhiteSpace(m.Author)
                            ? m.Text
                            : $"[{m.Author}]\n{m.Text}")),
                };
            }

            // A row with no matching memo is returned as it is, with MemoText not set here.
            return row;
        }).ToList();
    }
