// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.11.cs, lines 191-244: SetCellText write through CapturePageAnchor/SnapshotStyle/InsertPlainStyled/FlushIndentLog/UndoBlock(snapshot,…) (another generation; the cell is now written by FormCellWrite.WriteCell, HwpComService.FormCellWrite)
            InCell(doc, tableIndex, cellIndex, (hwp, _, _) =>
            {
                var actual = (string)CellText(hwp);
                // The cell is written only if its current text still equals expectedText. On a
                // mismatch nothing is changed, the actual text is returned, and Applied ends up
                // false.
                if (actual != expectedText)
                {
                    rejected = true;
                    return actual;
                }
                // The page anchor and the style snapshot must both be taken before any insertion
                // so that they describe the state before the edit.
                undoBefore = CapturePageAnchor(hwp);
                var snapshot = SnapshotStyle(hwp);
                if (answerStyle)
                {
                    InsertPlainStyled(hwp, text);
                }
                else
                {
                    hwp.ResetPlainStyle();
                    hwp.InsertText(text);
                }
                if (color is { } c)
                {
                    // The colour is applied through the CharShape defaults, right after the text
                    // is inserted.
                    hwp.HAction.GetDefault("CharShape", 0);
                    hwp.ParameterSet.SetItem("TextColor", c);
                    hwp.HAction.Execute("CharShapeTextColor", hwp.ParameterSet, 0);
                }

                if (paraShape is not null)
                {
                    // Paragraph shaping takes precedence over a plain line fit. When maxLines is
                    // not given here, it defaults to 1.
                    fixes = ApplyParagraphShape(hwp, maxLines ?? 1, hangingIndent, paraShape);
                    // The indent log is flushed only when hanging indent was requested. The shape
                    // log is always flushed after shaping.
                    indents = hangingIndent ? FlushIndentLog(hwp) : null;
                    shapes = FlushShapeLog(hwp);
                }
                else if (maxLines is not null)
                {
                    fixes = [FitLines(hwp, maxLines.Value, hangingIndent)];
                }
                if (fixes?.Count > 0)
                {
                    // An undo block is produced only when at least one style fix was recorded.
                    undo = new UndoBlock(snapshot, true, DocumentPath(hwp));
                }
                return actual;
            }));

// ---- from src/HwpComService.11.cs, lines 184-189: SetCellText state of the other generation (IndentFix, ShapeFix, UndoBlock), now held by FormCellWrite
        var rejected = false;
        List<StyleFix>? fixes = null;
        List<IndentFix>? indents = null;
        List<ShapeFix>? shapes = null;
        (string Path, int Bytes)? undoBefore = null;
        UndoBlock? undo = null;
