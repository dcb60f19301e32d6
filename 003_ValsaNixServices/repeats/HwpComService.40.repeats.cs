// Left out of the build (see README): blocks of another generation of the code.

// ---- from src/HwpComService.40.cs, lines 272-293: DeleteMemo through WithHwpApp/OriginalFormJob.LoadForCom/SerializeThroughCom (another generation; DeleteMemo now runs DeleteMemoInDocument, HwpComService.DeleteMemo)
            () => WithHwpApp(hwp =>
            {
                var saved = OriginalFormJob.LoadForCom(hwp, doc.FilePath);
                var memos = ListMemos(hwp);
                var memo = MemoToChange(memos, number, expectedText);

                var (list, para, pos) = MemoAt(hwp, saved.MemoCount, number, memo);
                // HAction.HSet.MemoDelete=1 경로를 Run으로 직접 부른다.
                dynamic act = ((dynamic)hwp).HAction; dynamic set = ((dynamic)hwp).HParameterSet.HDeleteMemo;
                set.Clear(3); set.HSet.SetItem("MemoDelete", 1);
                act.Run("MemoDelete");

                // Success is judged by recounting the memo controls after the delete, since the
                // Run call itself reports nothing.
                bool gone = MemoControls(hwp).Count == memos.Count - 1;
                var result = OriginalFormJob.SerializeThroughCom(hwp, doc.FilePath);
                var help = result.Outcome.AutomationOutputOk && !gone
                    ? $"find에 \"{JalveRa.Search.Normalize2.SearchText(memo.Text)}\"를 넣고 occurrence={JalveRa.Search.MemoWords.OccurrenceOf((dynamic)hwp, memo.AnchorText, toEnd: true)}로 다시 실행하세요."
                    : "표/쪽 메모빈칸쳐리가 HWP 한글 2024 LE를 지우면 돌아오지 않는 값입니다. " +
                      "걸러진 까닭(문서29 과 같은 자리인지)을 report에 남겨 두었습니다.";
                return new DeleteMemoResult(result.Outcome, result.Binding, memo.Number, memo.Text, memo.AnchorText, help);
            }));

// ---- from src/HwpComService.40.cs, lines 61-118: AddMemos through WithHwpApp/OriginalFormJob.LoadForCom/SerializeThroughCom (another generation; AddMemos now runs AddMemoState.AddMemos, HwpComService.MemoInsertStates/.InsertMemos)
            () => WithHwpApp(hwp =>
            {
                OriginalFormJob.LoadForCom(hwp, doc.FilePath);

                // 1단계: 칸 식별자로 문단 번호(list)를 구한다. 같은 칸은 한 번만 구한다.
                var lists = new int[requests.Count];
                // The key is the (tableIndex, cellIndex) pair, so several memos on one cell
                // resolve its list only once. The paragraph given with the first request for that
                // cell decides the result for all of them.
                var byCell = new Dictionary<(int, int), int>();
                for (int i = 0; i < requests.Count; i++)
                {
                    var (tableIndex, cellIndex, list, paragraph, _, _, _) = requests[i];
                    if (list is not null) { lists[i] = list.Value; continue; }
                    // The checks before the COM call guarantee that tableIndex and cellIndex are
                    // both set whenever list is null. The checks do not cover paragraph, which
                    // this line reads with a null-forgiving operator.
                    var cell = (tableIndex!.Value, cellIndex!.Value);
                    if (!byCell.TryGetValue(cell, out int resolved))
                        byCell[cell] = resolved = ResolveCellList(
                            hwp, tableIndex.Value, cellIndex.Value, paragraph!.Value);
                    lists[i] = resolved;
                }

                // 2단계: 본문 자리를 기억해 두고 뒤 문단부터 넣는다.
                hwp.GetPos(out int bodyList, out int bodyPara, out int bodyPos);
                // Memos go in from the highest list number down, so an insert never shifts the
                // list numbers still waiting to be used. Requests that share a list keep no
                // particular order relative to each other.
                var order = Enumerable.Range(0, requests.Count).OrderByDescending(i => lists[i]);
                foreach (int i in order)
                {
                    // Every request leaves the top-level end first, so a cursor left inside a memo
                    // or cell by the previous insert cannot carry over into the next SetPos.
                    if (!hwp.MovePos(23)) // moveTopLevelEnd()
                    {
                        throw new InvalidOperationException("최상위 끝으로 이동하지 못했습니다.");
                    }

                    hwp.SetPos(lists[i], 0, 0);
                    var occurrence = requests[i].Occurrence;
                    bool found = occurrence <= 1
                        ? hwp.MoveToField(requests[i].Find, true, true, false)
                        : MoveToOccurrence(hwp, requests[i].Find, occurrence);
                    // The field move only places the cursor. Find then has to select the text
                    // itself, because InsertFieldMemo attaches the memo to the current selection.
                    if (!found || !((dynamic)hwp).Find(requests[i].Find, false, true))
                        throw new InvalidOperationException("메모를 붙일 문단을 찾지 못했습니다.");

                    ((dynamic)hwp).HAction.GetDefault("InsertFieldMemo", ((dynamic)hwp).HParameterSet.HInsertFieldMemo.HSet);
                    ((dynamic)hwp).HAction.Execute("InsertFieldMemo", ((dynamic)hwp).HParameterSet.HInsertFieldMemo.HSet);
                    WriteMemoListAndLeave(hwp, texts[i], bodyList);
                }

                // 3단계: 메모가 붙은 채 문서를 출력 프로세스로 넘긴다.
                hwp.SetPos(bodyList, bodyPara, bodyPos);
                return OriginalFormJob.SerializeThroughCom(hwp, doc.FilePath);
            }));
