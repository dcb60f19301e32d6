/*
 * Inserts a batch of memos into the open document through the editor's automation object, checking
 * the result against document snapshots read before and after. Each request is first resolved to a
 * list, either directly or through a table cell binding. Its text is then found, selected,
 * compared with the requested text, and given a memo whose body is written in. After the loop,
 * each new memo in the later snapshot is paired with a request. On failure, an open memo is
 * closed, undo runs until the memo count matches, and the caret is placed back by LeaveCaret.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
private sealed partial class MemoInsert
{
internal IReadOnlyList<AddMemoResult> InsertMemos()
{
int caretList;
int caretPara;
int caretPos;
MemoInsertScope scope = new MemoInsertScope();
scope.insert = this;
// This earlier snapshot is the baseline for the count check and for IsNewMemo.
scope.before = ReadHwpxSnapshot<IReadOnlyList<HwpMemo>>(hwp, outer.doc.DocumentId, "jalvera_memo", ReadMemos);
List<int> cellsNeeded = outer.requests.Where(r => r.TableIndex != null)
		.Select(r => r.TableIndex!.Value)
		.Distinct()
		.ToList();
		// Cells are bound only when some request names a table. A request missing either
		// TableIndex or CellIndex falls back to its own List.
		CellBinding cellBinding = ((cellsNeeded.Count <= 0) ? null : outer.service.BindCells(hwp, outer.doc.Key, null, cellsNeeded));
		scope.lists = new int[outer.requests.Count];
		for (int i = 0; i < outer.requests.Count; i++)
		{
			MemoRequest memoRequest = outer.requests[i];
			if (memoRequest.TableIndex == null || memoRequest.CellIndex == null)
			{
				scope.lists[i] = memoRequest.List.Value;
				continue;
			}
			int table = memoRequest.TableIndex.Value;
			int cell = memoRequest.CellIndex.Value;
			if (!cellBinding.Positions.TryGetValue((table, cell), out var value))
			{
				throw new ArgumentException(Item(outer.requests, i) + $"표 {table} 칸 {cell}이(가) 없습니다(get_tables로 확인하세요).");
			}
			scope.lists[i] = value.List;
		}
		// Requests are processed by list, then by paragraphSelector, both descending. The last
		// entry of source is therefore the lowest-ordered request.
		List<int> source = Enumerable.Range(0, outer.requests.Count).OrderByDescending(scope.ListAt)
			.ThenByDescending(outer.paragraphSelector).ToList();
		scope.h = hwp.hwp.hwp;
		((dynamic)scope.h).GetPos(out caretList, out caretPara, out caretPos);
		// Memo controls counted in the live document, so a rollback can tell when undo has removed
		// every new memo.
		scope.memosBefore = MemoControls(scope.h).Count;
		ValueTuple<int, int, int>[] array2 = new ValueTuple<int, int, int>[outer.requests.Count];
		ValueTuple<int, int, int>? value2 = null;
		// Holds the request being processed, for BatchFailure. It is reset to -1 once the loop
		// finishes.
		int current = -1;
		int done = 0;
		try
		{
			foreach (int item in source)
			{
				current = item;
				MemoRequest memoRequest3 = outer.requests[item];
				int list2 = scope.lists[item];
				string text = Item(outer.requests, item);
				ValueTuple<int, int, int, int> valueTuple2 = LocateText(scope.h, list2, memoRequest3.Paragraph, memoRequest3.Find, memoRequest3.Occurrence);
				int item2 = valueTuple2.Item1;
				int item3 = valueTuple2.Item2;
				int item4 = valueTuple2.Item3;
				int item5 = valueTuple2.Item4;
				// A negative paragraph means no usable match. item5 is how many matches exist: 0
				// gives the not-found message, any other count gives the valid occurrence range,
				// e.g. 1~3.
				if (item2 < 0)
				{
					throw new ArgumentException(text + ((item5 == 0) ? ("\"" + Clip(memoRequest3.Find) + "\"이(가) 그곳에 없습니다. get_cell_lines·get_document_layout으로 글을 확인하세요.") : ($"\"{Clip(memoRequest3.Find)}\"은(는) 그곳에 {item5}번 있습니다. occurrence를 1~{item5}로 주세요.")));
				}
				((dynamic)scope.h).SetPos(list2, item2, item3);
				if (!(bool)((dynamic)scope.h).SelectText(item2, item3, item2, item4))
				{
					throw new InvalidOperationException($"{text}문단 {list2}:{item2}의 글을 고르지 못했습니다.");
				}
				string arg = (string)((dynamic)scope.h).GetTextFile("UNICODE", "saveblock") ?? "";
				// The selection is compared after normalising both sides, ignoring case. On a
				// mismatch the selection is cancelled first, so no memo is inserted.
				if (!string.Equals(OriginalFormJob.Normalize(arg), OriginalFormJob.Normalize(memoRequest3.Find), StringComparison.OrdinalIgnoreCase))
				{
					((dynamic)scope.h).HAction.Run("Cancel");
					throw new InvalidDataException($"{text}\"{Clip(memoRequest3.Find)}\"을(를) 고르려 했지만 \"{Clip(arg.Trim())}\"이(가) 골라졌습니다. 메모를 넣지 않았습니다.");
				}
				if (!(bool)((dynamic)scope.h).HAction.Run("InsertFieldMemo"))
				{
					((dynamic)scope.h).HAction.Run("Cancel");
					throw new InvalidOperationException(text + "한글이 메모 넣기(InsertFieldMemo)를 거절했습니다.");
				}
				int memoList;
				int memoPara;
				int memoPos;
				((dynamic)scope.h).GetPos(out memoList, out memoPara, out memoPos);
				// If the caret stays in the body list, the memo editor did not take focus.
				if (memoList == list2)
				{
					throw new InvalidOperationException(text + "메모를 넣었지만 커서가 메모 안으로 가지 않았습니다.");
				}
				WriteMemoListAndLeave(scope.h, outer.texts[item], list2);
				// Stored by the request's original index, not processing order, so results line up
				// with requests.
				array2[item] = new ValueTuple<int, int, int>(item2, item3, item4);
				done++;
			}
			current = -1;
			IReadOnlyList<HwpMemo> source2 = ReadHwpxSnapshot<IReadOnlyList<HwpMemo>>(hwp, outer.doc.DocumentId, "jalvera_memo", ReadMemos);
			// Exactly one memo must appear per request, e.g. 3 before plus 2 requests must give 5.
			if (source2.Count != scope.before.Count + outer.requests.Count)
			{
				throw new InvalidDataException($"메모를 넣었지만 사본에서 확인되지 않았습니다(메모 {scope.before.Count} → {source2.Count}개, 넣은 것 {outer.requests.Count}개).");
			}
			List<HwpMemo> pool = source2.Where(scope.IsNewMemo).ToList();
			AddMemoResult[] array3 = new AddMemoResult[outer.requests.Count];
			MemoRequestMatch match = new MemoRequestMatch();
			match.scope = scope;
			for (match.i = 0; match.i < outer.requests.Count; match.i++)
			{
				HwpMemo hwpMemo = pool.FirstOrDefault(match.IsRequestedMemo)
					?? throw new InvalidDataException(Item(outer.requests, match.i) + "메모를 넣었지만 사본에서 확인되지 않았습니다.");
				// Removing each matched memo stops two requests from claiming the same one.
				pool.Remove(hwpMemo);
				array3[match.i] = new AddMemoResult(hwpMemo, scope.lists[match.i], array2[match.i].Item1, array2[match.i].Item2, array2[match.i].Item3, source2.Count);
			}
			int item6 = source[source.Count - 1];
			// The caret target is set only on success. Otherwise value2 stays null when passed to
			// LeaveCaret.
			value2 = new ValueTuple<int, int, int>(scope.lists[item6], array2[item6].Item1, array2[item6].Item3);
			return array3;
		}
		catch (Exception ex)
		{
			try
			{
				if (IsInMemo(scope.h))
				{
					((dynamic)scope.h).HAction.Run("CloseEx");
				}
				if (MemoControls(scope.h).Count != scope.memosBefore)
				{
					// Undo is tried at most 2 × count + 4 times, e.g. 10 for 3 requests.
					UndoUntil(scope.h, new Func<bool>(scope.IsMemoCountRestored), "메모를 되돌리려 했지만 메모 수가 원래대로 돌아오지 않았습니다. 한글에서 확인하세요(Ctrl+Z).", 2 * outer.requests.Count + 4);
				}
			}
			catch (Exception ex2)
			{
				// A cleanup failure reports both messages and keeps the first error as inner
				// exception.
				throw new InvalidOperationException(ex2.Message + " (처음 오류: " + ex.Message + ")", ex);
			}
			// Batches are rethrown with a progress summary, keeping the exception's kind. A single
			// request rethrows unchanged.
			if (outer.requests.Count > 1)
			{
				string text2 = BatchFailure(outer.requests, scope.lists, current, done, ex.Message);
				Exception ex3 = (ex is ArgumentException) ? new ArgumentException(text2, ex) : (ex is InvalidDataException) ? new InvalidDataException(text2, ex) : new InvalidOperationException(text2, ex);
				throw ex3;
			}
			throw;
		}
		finally
		{
			LeaveCaret(scope.h, value2, new ValueTuple<int, int, int>(caretList, caretPara, caretPos));
		}
	}
	}
}
