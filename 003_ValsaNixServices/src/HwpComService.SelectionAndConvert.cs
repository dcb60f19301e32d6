/*
 * Reads the current selection's text, reports where the selected control is anchored, and saves a
 * document as HWPX. Each method first looks up the document's entry: the read throws if it is
 * missing, while the conversion returns null. The scan releases itself on every exit. The
 * conversion holds an input lock while it activates, saves and then looks up the new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Melnotor.Automation.JalveRa;
using ValsaNix.ViewModels;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static string ReadSelectedLayoutText(dynamic native)
    {
        if (!native.InitScan(0, 0xff, 0, 0, 0, 0, 0))
        {
            throw new InvalidOperationException("선택한 줄을 읽지 못했습니다.");
        }

        var text = new StringBuilder();
        try
        {
            string chunk = null;
            // The 128-call cap stops a scan that never reports its end from looping forever;
            // hitting the cap throws.
            for (int safety = 0; safety < 128; safety++)
            {
                var state = (int)native.GetText(out chunk);
                if (!string.IsNullOrEmpty(chunk))
                {
                    text.Append(chunk);
                }

                // A state of 1 or less ends the read, returning every chunk gathered, including
                // this call's.
                if (state <= 1)
                {
                    return text.ToString();
                }
            }

            throw new InvalidOperationException("선택한 줄의 읽기 범위를 확인하지 못했습니다.");
        }
        finally
        {
            // Releasing in finally ends the scan on return, on throw and when the cap is hit.
            native.ReleaseScan();
        }
    }
    public LayoutControlSelection ReadLayoutControlSelection(HwpDocumentInfo doc)
    {
        var entry = FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("한글 문서가 닫혔습니다.");
        EnsureStillActive(entry, doc.DocumentId);
        dynamic native = entry.hwp.hwp;
        dynamic selected = native.CurSelectedCtrl;

        if (selected == null)
        {
            return null; // 선택된 개체가 없으면 정상이다.
        }

        var pos = selected.GetAnchorPos(0);
        return new LayoutControlSelection(
            Convert.ToInt32(pos.Item("List")),
            Convert.ToInt32(pos.Item("Para")),
            Convert.ToInt32(pos.Item("Pos")),
            (string)selected.CtrlID);
    }
    public HwpDocumentInfo ConvertToHwpx(HwpDocumentInfo doc) => TraceCom(
        $"ConvertToHwpx({doc.FileName})",
        () =>
        {
            var entry = FindHwpForDocument(doc.Key);
            if (entry == null) return null;
            using var busy = HancomInputLock.Hold(
                AppProcessId(entry),
                "convert");
            // An empty directory falls back to the temp folder, so "a.hwp" becomes "a.hwpx" there.
            var dir = string.IsNullOrEmpty(doc.Directory)
                      ? Path.GetTempPath()
                      : doc.Directory;
            var baseName = Path.GetFileNameWithoutExtension(doc.FileName);
            var hwpxPath = Path.Combine(dir, baseName + ".hwpx");
            Activate(entry, doc.DocumentId);
            entry.hwp.SaveAs(hwpxPath, "HWPX", "");
            // The path match ignores case; if no open document matches, the result is null.
            return GetOpenDocuments().FirstOrDefault(d =>
                string.Equals(d.FullName, hwpxPath, StringComparison.OrdinalIgnoreCase));
        });
}
