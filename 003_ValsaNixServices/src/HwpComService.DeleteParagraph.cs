/*
 * Deletes one paragraph from an open document: finds the instance for doc.Key, passes the core
 * deletion to OnActiveDocument with the document id, then invalidates that key's cell bindings.
 */
using System;
using System.Runtime.InteropServices;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    public DeleteParagraphResult DeleteParagraph(HwpDocumentInfo doc, int list, int paragraph, string expectedText, bool pictures, bool objects)
    {
        // With no instance matching doc.Key, this throws before any deletion is attempted.
        var hwp = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
        var result = OnActiveDocument(hwp, doc.DocumentId, () =>
        {
            return DeleteParagraphCore(hwp.hwp.hwp, list, paragraph, expectedText, pictures, objects);
        });
        // Skipped if the deletion throws.
        InvalidateCellBindings(doc.Key);
        return result;
    }
}
