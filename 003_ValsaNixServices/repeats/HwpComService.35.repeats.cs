// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.35.cs, lines 166-310: InsertAfter body through LockDocument/MarkerPositionAt/InsertAfterTypingText/SwinSize/SwinColor (another generation; InsertAfter now runs the InsertAfter core of HwpComService.InsertAfter)
            {
                dynamic acton = hwp.hwp.hwp;
                acton.GetPos(out int beforeList, out int beforePara, out int beforePos);
                var byParagraph = new Dictionary<int, string>();
                if (!scope.IsEmpty)
                {
                    byParagraph[scope.ParagraphKey()] = content;
                }
                else
                {
                    foreach (var match in FindMatches(doc, marker))
                    {
                        // Two matches in one paragraph would both insert after the same paragraph
                        // end, so this is rejected rather than silently doubling the text.
                        if (byParagraph.ContainsKey(match.X)) throw new InvalidOperationException(
                            $"문단 {match.X}에 글이 {count}곳 있습니다(pages[].matches[] 참고) — 넣을 곳을 옮겨 다시 부르세요.");
                        byParagraph[match.X] = content;
                    }
                }

                var positions = new List<(int L, int P)>();
                LockDocument();
                try
                {
                    // Paragraphs are handled from the highest index down, so inserting lines below
                    // one marker does not shift the indexes of markers still waiting above it.
                    foreach (var (at, raw) in byParagraph.OrderByDescending(x => x.Key))
                    {
                        var (list, paragraph) = MarkerPositionAt(hwp, at);
                        positions.Add((list, paragraph));
                        int linesBefore = ScopedFitReader.ReadLines(hwp, list, paragraph).Count;
                        // Paragraph counts per list are recorded only when no undo capture is
                        // supplied; CheckInserted and the undo-until check rely on them.
                        var listsBefore = captureUndoBefore?.Invoke(list, paragraph) == null ? ListParagraphCounts(hwp) : null;
                        int end = ParagraphEnd(hwp, list, paragraph);

                        acton.SetPos(list, paragraph, end);
                        int firstLineCount;
                        if (specs is { Count: > 0 })
                        {
                            var linesAll = content.Split('\n');
                            // k is the number of lines the first spec covers, kept between 1 and
                            // the number of lines available; for example, Count 3 with 5 lines
                            // takes the first 3 and leaves 2 for later specs.
                            int k = Math.Min(Math.Max(1, specs[0].Count), linesAll.Length);
                            string[] rest = linesAll.Skip(k).ToArray();
                            content = k >= linesAll.Length ? content : string.Join("\n", linesAll.Take(k));
                            specs = rest.Length > 0 ? specs.Skip(k).ToList() : null;
                            firstLineCount = k;
                        }
                        else
                        {
                            firstLineCount = 1 + content.Count(c => c == '\n');
                        }

                        InsertAfterTypingText(hwp, list, end, raw);
                        acton.GetPos(out int tyL, out int tyP, out int tyA);
                        int typedEnd = tyP;
                        var found = new List<(int L, int P, int Start, int Count)> { (list, paragraph + 0, end, firstLineCount) };
                        var numbering = HangingIndentResult.BlockNumbering(doc, list, raw, hangingIndent);

                        if (listsBefore != null)
                        {
                            CheckHangingIndentUndoOne(hwp, listsBefore, raw, scope);
                            // The undo loop stops once the list's last paragraph index equals the
                            // paragraph the caret reached after typing.
                            UndoUntil(hwp, () => LastParagraph(hwp, list) == typedEnd,
                                $"PartInserter: 문단 {list}의 비교(원래 {listsBefore[list]}-1+{1+content.Count(c=>c=='\n')}<{typedEnd}) 문단 {typedEnd}자리 문단 수를 「Ctrl+Z」로 되돌림");
                        }

                        // Inserting several lines is grouped into one undo block so a single undo
                        // step can remove them together.
                        if (lines.Length > 1) ComOpenUndo(44);
                        for (int i = 1; i < lines.Length; i++)
                        {
                            acton.SetPos(list, paragraph + i, ParagraphEnd(hwp, list, paragraph + i));
                            if (specs is { Count: > 0 } && specs[0].Count > 1)
                            {
                                acton.InsertText("\r\n\r");
                                int n = specs[0].Count;
                                string ext = string.Concat(Enumerable.Repeat(lines[i] + "\r\n", n - 1)) + lines[i];
                                InsertAfterTypingText(hwp, list, paragraph + i, ext);
                            }
                            else
                            {
                                acton.InsertText("\r\n" + lines[i]+"\r");
                            }

                            found.Add((list, paragraph + i, ParagraphEnd(hwp, list, paragraph + i), 1));
                            if (specs is { Count: > 0 }) specs = specs.Skip(1).ToList();
                        }

                        CheckInserted(hwp, found, lines, listsBefore);

                        var results = positions.Select((item, i) => new InsertedParagraph(item.L, item.P, lines[i])).ToList();
                        var hanging = new List<HangingIndentResult>();
                        if (numbering != null)
                        {
                            for (int i = 0; i <= found.Count - 1; i++)
                            {
                                // The numbering target counts from the inserted paragraph plus the
                                // block's first number, its lift, and the line's position within
                                // the block.
                                int target = found[i].P + numbering.Value.First + numbering.Value.Lift + i;
                                hanging.Add(IndentResultForInsertedLine(hwp, found[i].L, found[i].P, target, numbering.Value.Prefix));
                            }
                        }

                        foreach (var item in found.Select((f, i) => (f, i)).ToList())
                        {
                            // Since lines[i].Length is never negative, this skips only empty
                            // lines, which have no characters to size or color.
                            if (item.f.Start >= item.f.Start + lines[item.i].Length) continue;
                            if (specs != null && specs.Count > item.i && specs[item.i] is { } spec && spec.Size.HasValue)
                                SwinSize(hwp, item.f.L, item.f.P, item.f.Start, spec.Size.Value);
                            if (color.HasValue && colorHead)
                                SwinColor(hwp, item.f.L, item.f.P, item.f.Start, color.Value);
                        }
                        for (int i = 0; i < lines.Length; i++)
                        {
                            // A line gets the extra indent when its spec asks for bold, or when
                            // the raw text starts with a circled number from ① to ⑳.
                            if (!((specs != null && specs.Count > i && specs[i] is { } s2 && s2.Bold) || (raw.TrimStart() is [var first, ..] && first is >= '①' and <= '⑳')))
                        {
                            continue;
                        }

                        InsertLineSpec spec = specs != null && specs.Count > i ? specs[i] : null;
                        if (spec?.Bold == false) continue;
                        IndentResultForInsertedLine(hwp, list, paragraph + i, found[i].Start);
                        }

                        return new InsertAfterResult(found.Count, hanging, results);
                    }

                    return new InsertAfterResult(0, Array.Empty<HangingIndentResult>(), Array.Empty<InsertedParagraph>());
                }
                finally
                {
                    // The unlock happens only when something was queued, and the caret always goes
                    // back to where the user left it, even if an exception occurs.
                    if (byParagraph.Count > 0) UnlockDocument();
                    LeaveCaret(acton, null, (beforeList, beforePara, beforePos));
                }
            });
