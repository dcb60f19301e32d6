/*
 * Drives the HWP application over COM to insert pictures with optional captions, write text and
 * markdown, save documents, report whether a document is modified, and close documents. Each
 * public operation runs inside TraceCom, finds the HWP instance from the document key with
 * FindHwpForDocument, and then aims at the document by its ID, either through OnActiveDocument or
 * through Activate plus FindDocument. Saving and closing hold HancomInputLock on the application
 * process while they make their COM calls. A save to an explicit path is then checked by reading
 * the file's first four bytes.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Walks the document collection from the last index down and closes only documents that have
    /// no path and are unmodified. The loop stops once one document is left, so at least one stays
    /// open. With three blank documents it closes index 2, then index 1, then sees a count of 1 and
    /// stops. Going downward keeps the lower indexes valid after each close.
    /// </summary>
    private static void CloseEmptyDocuments(dynamic native)
    {
        try
        {
            dynamic docs = native.XHwpDocuments;
            int count = (int)docs.Count - 1;
            while (count >= 0 && (int)docs.Count > 1)
            {
                dynamic doc = docs.Item(count);
                // MelnotorHWP가 수정하거나 파일 경로가 있는 문서는 절대로 닫지 않습니다.
                if (string.IsNullOrEmpty((string)doc.FullName) && (int)doc.Modified == 0)
                    doc.Close(false);
                count--;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures are only logged, so callers continue. OutOfMemoryException is the one
            // exception that still propagates.
            ComLog.Warn($"MelnotorHWP가 띄운 한글의 빈 문서를 닫지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// Any COM failure returns false, so a document whose state can't be read is treated as not
    /// blank.
    /// </summary>
    private static bool IsBlankDocument(dynamic native)
    {
        try
        {
            dynamic doc = native.XHwpDocuments.Active_XHwpDocument;
            return string.IsNullOrEmpty((string)doc.FullName) && (int)doc.Modified == 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    public (PicturePlacement Placement, (int List, string Text)? Caption) InsertImage(
        HwpDocumentInfo doc,
        string imagePath,
        double widthMm = 0,
        double heightMm = 0,
        bool embedded = true,
        string? fit = null,
        PictureTarget? target = null,
        string? caption = null)
    {
        // The path is resolved and checked before any COM work, so a missing file fails without
        // touching the document.
        string absPath = Path.GetFullPath(imagePath);
        if (!File.Exists(absPath))
            throw new FileNotFoundException($"이미지 파일을 찾을 수 없습니다: {absPath}");

        return TraceCom($"InsertImage({Path.GetFileName(imagePath)})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");

            (int List, string Text)? captioned = null;
            // captioned is set from inside this delegate through the closure, and both results are
            // returned together at the end.
            PicturePlacement placement = OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                object native = hwp.hwp.hwp;
                (object ctrl, PicturePlacement p) = PlacePicture(
                    native, absPath, embedded, widthMm, heightMm, fit, target, caption != null);
                // The caption goes on before WithJournal, so the fingerprint it records includes it.
                if (caption != null) captioned = AttachCaption(native, ctrl, caption);
                return WithJournal(native, ctrl, p, target != null);
            });

            // 표 셀에 이미지를 넣었으면 캐시된 셀 바인딩을 버린다.
            if (target != null)
                InvalidateCellBindings(doc.Key);

            return (placement, captioned);
        });
    }

    /// <summary>
    /// Selects the placed picture, attaches a caption to it (numbered automatically) and types
    /// <paramref name="caption"/> after the number. Returns the caption's list and its text.
    /// </summary>
    private static (int List, string Text) AttachCaption(object hwp, object picture, string caption)
    {
        dynamic h = hwp;
        // Moving to the picture's anchor and calling FindCtrl selects the picture, so
        // ShapeObjAttachCaption applies to it and not to whatever was selected before.
        var (anchorList, anchorPara, anchorPos) = OriginalFormComRunner.Anchor((object)((dynamic)picture).GetAnchorPos(0));
        h.SetPos(anchorList, anchorPara, anchorPos);
        h.FindCtrl();
        if (!(bool)h.HAction.Run("ShapeObjAttachCaption"))
            throw new InvalidOperationException("그림은 넣었지만 한글이 캡션을 넣지 않았습니다(ShapeObjAttachCaption).");
        int list, para, pos;
        h.GetPos(out list, out para, out pos);
        // The caption is a list of its own; staying in the anchor's list means the caret never
        // entered it, and the text would land in the body.
        if (list == anchorList)
            throw new InvalidOperationException("그림은 넣었지만 캡션으로 들어가지 못했습니다.");
        // Moving to the paragraph end places the typed text after the automatic caption number.
        h.HAction.Run("MoveParaEnd");
        OriginalFormComRunner.InsertText(hwp, caption);
        // The text is read back from paragraph 0 of the caption list, so it includes the number as
        // well as the typed caption.
        string text = ParagraphText(hwp, list, 0, out _, out _);
        // A failure of CloseEx is ignored, because the caption is already in place and the caret
        // is repositioned next.
        try { h.HAction.Run("CloseEx"); } catch { }
        // The caret goes back to the end of the picture's paragraph.
        h.SetPos(anchorList, anchorPara, anchorPos);
        h.HAction.Run("MoveParaEnd");
        return (list, text);
    }

    public void WriteText(HwpDocumentInfo doc, string text, int numEnter = 0)
    {
        TraceCom($"WriteText({text.Length}ch, enter={numEnter})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
            // The delegate returns true only because OnActiveDocument needs a result.
            OnActiveDocument(hwp, doc.DocumentId, () => { hwp.WriteText(text, numEnter); return true; });
        });
    }

    public string SaveDocument(HwpDocumentInfo doc, string? path = null)
    {
        return TraceCom($"SaveDocument({doc.FileName}, path={path ?? "(현재)"})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
            // The lock is held for the whole save, including activation and the edit-mode restore.
            using var inputLock = HancomInputLock.Hold(AppProcessId(hwp), "save");
            Activate(hwp, doc.DocumentId);
            HwpDocument hwpDoc = FindDocument(hwp, doc.DocumentId)
                             ?? throw new InvalidOperationException($"문서 {doc.DocumentId}을(를) 찾을 수 없습니다.");

            // The edit mode is recorded here and put back in finally if saving changed it, even
            // when the save throws.
            int editMode = (int)hwpDoc.EditMode;
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    path = Path.GetFullPath(path);
                    // An unsupported extension throws here, before SaveAs is called.
                    string format = SaveFormat(path);
                    // IHwpObject.SaveAs(경로, "HWPX"|"HWP"|"PDF")로 포맷을 지정해 저장한다.
                    if (!hwp.hwp.SaveAs(path, format, ""))
                        throw new IOException($"{format} 저장에 실패했습니다: {path}");
                    VerifySavedFormat(path, format);
                    return path;
                }
                // Without a path, the document is saved to its own file. A document that has never
                // been saved has no path and is rejected.
                string current = hwpDoc.FullName ?? "";
                if (string.IsNullOrEmpty(current))
                    throw new ArgumentException("저장한 적 없는 새 문서입니다. path를 주세요.");
                if (!(bool)hwpDoc.Save(false))
                    throw new IOException($"저장에 실패했습니다: {current}");
                return current;
            }
            finally
            {
                if ((int)hwpDoc.EditMode != editMode) hwpDoc.EditMode = editMode;
            }
        });
    }

    public bool IsDocumentModified(HwpDocumentInfo doc) => TraceCom(
        $"IsDocumentModified({doc.FileName})", () =>
    {
        var hwp = FindHwpForDocument(doc.Key)
                  ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        var target = FindDocument(hwp, doc.DocumentId)
                         ?? throw new InvalidOperationException("문서 ID가 일치하지 않습니다.");
        // Any nonzero Modified value counts as modified.
        return (int)target.Modified != 0;
    });

    public CloseOutcome CloseDocument(HwpDocumentInfo doc, bool save = false, bool keepApp = false)
    {
        return TraceCom($"CloseDocument({doc.FileName}, save={save})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
            // Saving happens before this method takes its own lock. SaveDocument uses the
            // document's current path, so a new, never-saved document throws here.
            if (save) SaveDocument(doc);

            using var inputLock = HancomInputLock.Hold(AppProcessId(hwp), "close");
            Activate(hwp, doc.DocumentId);
            // The count is taken before closing so the check below can tell whether other
            // documents were open.
            int countBefore = hwp.Documents.Count;
            hwp.Documents.Active_XHwpDocument.Close(false);
            var target = FindDocument(hwp, doc.DocumentId);
            // A document still found after Close is a failure unless it was the only one open and
            // is also unmodified and pathless.
            if (target != null && (countBefore > 1 || (int)target.Modified != 0 || !string.IsNullOrEmpty(target.FullName)))
                throw new InvalidOperationException($"문서 {doc.FileName}을(를) 닫지 못했습니다.");
            // The lock is released before QuitOwnedIfDone, which may shut down the application.
            inputLock.Dispose();

            return QuitOwnedIfDone(hwp, doc.AppProcessId, keepApp);
        });
    }

    /// <summary>경로 확장자로 저장 포맷을 제한한다: .hwpx → HWPX, .hwp → HWP, .pdf → PDF.</summary>
    public static string SaveFormat(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".hwpx" => "HWPX",
        ".hwp" => "HWP",
        ".pdf" => "PDF",
        var ext => throw new ArgumentException($"지원하지 않는 저장 확장자입니다: '{ext}' (.hwp, .hwpx, .pdf만 지원)")
    };

    /// <summary>
    /// 저장 결과의 실제 바이트 형식을 매직바이트로 검증한다(HWPX=ZIP PK, HWP=CFB, PDF=%PDF).
    /// </summary>
    internal static void VerifySavedFormat(string path, string format)
    {
        // Any format other than HWPX or HWP gets the PDF header. SaveFormat only produces these
        // three values.
        byte[] expected = format switch
        {
            "HWPX" => [0x50, 0x4B, 0x03, 0x04],
            "HWP" => [0xD0, 0xCF, 0x11, 0xE0],
            _ => [0x25, 0x50, 0x44, 0x46], // PDF: %PDF
        };
        var actual = new byte[4];
        int read;
        // The sharing flags let the file be opened while the HWP application still has it open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            read = fs.ReadAtLeast(actual, actual.Length, throwOnEndOfStream: false);
        // A file shorter than four bytes also fails, and the message shows only the bytes that
        // were read.
        if (read < actual.Length || !actual.AsSpan().SequenceEqual(expected))
            throw new InvalidDataException(
                $"{format} 형식으로 저장되지 않았습니다: {path} (파일 머리 {Convert.ToHexString(actual, 0, read)})");
    }

    /// <summary>
    /// Only the trace label is built here: it adds the end flag and the S:P paragraph when given.
    /// WriteMarkdownCore does the writing.
    /// </summary>
    public int WriteMarkdown(
        HwpDocumentInfo doc,
        string markdown,
        bool atDocumentEnd = false,
        (int S, int P)? afterParagraph = null) => TraceCom(
        $"WriteMarkdown({doc.FileName}, {markdown.Length}ch{(atDocumentEnd ? ", end" : "")}" +
        $"{(afterParagraph is { } a ? $", after {a.S}:{a.P}" : "")})",
        () => WriteMarkdownCore(doc, markdown, atDocumentEnd, afterParagraph));
}
