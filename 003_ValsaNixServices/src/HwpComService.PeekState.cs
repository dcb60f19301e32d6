/*
 * Reads a snapshot of the caret position and current page from the editor instance that holds a
 * document, and selects a whole paragraph in it. Both methods find the instance by the document
 * key and act only when that document is the active one. Reading returns null on COM, binding or
 * cast failures. Selecting runs inside TraceCom under an input lock and throws
 * InvalidOperationException when a step cannot be confirmed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
	public PeekState? ReadPeekState(HwpDocumentInfo doc)
	{
		try
		{
			if (FindHwpForDocument(doc.Key) is not { } instance) return null;
			int activeDocumentID = (int)instance.Documents.Active_XHwpDocument.DocumentID;
			// Another document is in front, so only its ID is reported, flagged false, which lets
			// callers tell "not active" apart from "unreachable" (null).
			if (activeDocumentID != doc.DocumentId) return new PeekState(false, activeDocumentID, 0, 0, 0, 0, 0, 0L);

			dynamic hwp = instance.hwp.hwp;
			int list = default, paragraph = default, character = default;
			hwp.GetPos(ref list, ref paragraph, ref character);
			// CurrentPage is zero-based; adding 1 makes it one-based, and GetPageText below takes
			// it back as currentPage - 1.
			int currentPage = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
			int pageCount = (int)hwp.PageCount;
			string pageText = "";
			// The page text only feeds the fingerprint, so a failure here leaves it empty rather
			// than discarding the position already read.
			try
			{
				pageText = (string)hwp.GetPageText(currentPage - 1, 0) ?? "";
			}
			catch
			{
			}

			return new PeekState(true, activeDocumentID, list, paragraph, character, currentPage, pageCount, PeekState.Fingerprint(pageText));
		}
		catch (Exception exception) when (exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
		{
			return null;
		}
	}

	public void SelectLayoutParagraph(HwpDocumentInfo doc, int list, int paragraph)
	{
		TraceCom(nameof(SelectLayoutParagraph), () =>
		{
			var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("한글 문서가 닫혔습니다.");
			// The lock is held until the lambda ends, covering every caret move below.
			using var inputLock = HancomInputLock.Hold(AppProcessId(hwp), "layout-navigation");
			if ((int)hwp.Documents.Active_XHwpDocument.DocumentID != doc.DocumentId) throw new InvalidOperationException("다른 문서가 앞에 있습니다.");
			dynamic hwpDocument = hwp.hwp.hwp;
			if (!(bool)hwpDocument.SetPos(list, paragraph, 0)) throw new InvalidOperationException("문단 위치를 찾지 못했습니다.");
			// After MoveParaEnd the character offset equals the paragraph length; for example, a
			// 12-character paragraph gives 12 and selects offsets 0 to 12.
			hwpDocument.HAction.Run("MoveParaEnd");
			int currentList = default, currentParagraph = default, character = default;
			hwpDocument.GetPos(ref currentList, ref currentParagraph, ref character);
			// Confirms the action stayed inside the requested paragraph before anything is
			// selected.
			if (currentList != list || currentParagraph != paragraph) throw new InvalidOperationException("문단 위치가 달라졌습니다.");
			if (character > 0)
			{
				hwpDocument.SelectText(paragraph, 0, paragraph, character);
			}
			else
			{
				// For an empty paragraph there is nothing to select, so the caret goes back to its
				// start.
				hwpDocument.SetPos(list, paragraph, 0);
			}
		});
	}
}
