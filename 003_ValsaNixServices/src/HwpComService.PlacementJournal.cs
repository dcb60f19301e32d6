using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ValsaNix.Models;
using Microsoft.CSharp.RuntimeBinder;

using Tools = Melnotor.Automation.JalveRa;
namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    #region WithJournal

    /// <summary>
    /// Journal: attach the placement identity, which is the picture's index among the pictures anchored on the
    /// same paragraph plus that paragraph's fingerprint. The caret is saved first and restored afterwards.
    /// </summary>
    internal static PicturePlacement WithJournal(dynamic hwp, dynamic ctrl, PicturePlacement placement, bool newParagraph)
    {
        if (placement.List is not { } list || placement.Paragraph is not { } para)
            return placement;
        // The caret is saved before any lookup so the finally block can always put it back.
        int slist, spara, spos;
        hwp.GetPos(out slist, out spara, out spos);
        try
        {
            (int, int, int) anchor = OriginalFormComRunner.Anchor(ctrl.GetAnchorPos(0));
            List<dynamic> onPara = ControlsAnchoredAt(hwp, list, para);
            // Only pictures are counted, so the index is the picture's position among picture
            // controls on this paragraph, matched by anchor. No match gives -1, stored as null.
            int index = onPara.Where(IsPicture).ToList()
                              .FindIndex(c => OriginalFormComRunner.Anchor((object)c.GetAnchorPos(0)) == anchor);
            return placement with { PictureIndex = index >= 0 ? index : null, NewParagraph = newParagraph,
                                    Fingerprint = BlockFingerprint(hwp, list, para, para) };
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or UndoRefusedException)
        {
            return placement;   // detection only; the placement itself already ran
        }
        finally
        {
            // Restore failures are swallowed so they cannot replace the placement being returned.
            try { hwp.SetPos(slist, spara, spos); } catch (COMException) { }
        }
    }

    #endregion
    #region ReadCaretPlace

    public CaretPlace? ReadCaretPlace(HwpDocumentInfo doc)
    {
        try
        {
            var h = FindHwpForDocument(doc.Key);
            // Returns null when no window is found or another document is active.
            if (h == null || (int)h.Documents.Active_XHwpDocument.DocumentID != doc.DocumentId)
                return null;
            dynamic hwp = h.hwp.hwp;
            int list, para, pos;
            hwp.GetPos(out list, out para, out pos);   // logical pos first
            hwp.KeyIndicator(out pos, out int _, out int _, out int _, out int _, out int _, out short _, out string caption);

            // Only a caption of the form "(...)" yields a line; the text inside the parentheses is kept as is.
            var close = (caption ?? "").IndexOf(')');
            // For example, "(12)" gives "12". Any caption not starting with '(' and holding a ')'
            // gives null.
            var line = caption is { Length: > 2 } && caption[0] == '(' && close > 1 ? caption[1..close] : null;

            // CurrentPage is zero-based, so 0 is reported as page 1.
            int page = (int)hwp.XHwpDocuments.Active_XHwpDocument.XHwpDocumentInfo.CurrentPage + 1;
            bool selecting = false;
            try
            {
                // If reading the selection mode fails, selecting stays false rather than failing
                // the whole read.
                selecting = (int)hwp.SelectionMode != 0;
            }
            catch
            {
            }
            // A line counts only in a nonzero list and with a parsed caption.
            return new CaretPlace(page, list != 0 && line != null, line, selecting, list, para);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException)
        {
            return null;
        }
    }

    #endregion
}
