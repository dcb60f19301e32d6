using System.IO.Compression;
using System.Xml.Linq;

namespace ValsaNix.Services;

/// <summary>정밀 위치용 PDF: 사본을 숨은 한글에서 인쇄하거나 열린 문서를 PDF로 저장하고, 그 글자로 줄을 다듬는다.</summary>
public static partial class DocumentLayoutAudit
{
    /// <summary>사본 인쇄를 기다리는 시간(초).</summary>
    const int PrintSeconds = 120;

    /// <summary>
    /// 사본(HWPX)을 숨은 한글에서 Microsoft Print to PDF로 인쇄한다. 인쇄 설정은 사본에서만 한 쪽 100 %로
    /// 되돌린다. 사본이 없거나 인쇄하지 못하면 false(열린 문서로 다시 한다).
    /// </summary>
    public static bool PrintCopyToPdf(string? copy, string pdf)
    {
        if (copy is null || !File.Exists(copy)) return false;
        try
        {
            ResetPrintSetup(copy);
            if (DropMissingDocumentLink) DropDocumentLink(copy);
            HiddenPdfConversion.Run(copy, "HWPX", pdf, "ms-print", PrintSeconds);
            return File.Exists(pdf);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ComLog.Warn($"사본을 PDF로 인쇄하지 못해 열린 문서로 저장합니다: {exception.Message}");
            return false;
        }
    }

    /// <summary>열린 문서를 PDF로 저장한다. 저장으로 바뀐 문서의 수정 표시는 되돌린다.</summary>
    public static void PrintToPdf(object hwp, string pdf)
    {
        dynamic h = hwp;
        dynamic document = h.XHwpDocuments.Active_XHwpDocument;
        int modified = (int)document.Modified;
        try
        {
            if (!LayoutCom.Step("SaveAs:PDF", () => (bool)h.SaveAs(pdf, "PDF", "")))
                throw new IOException("열린 문서를 PDF로 저장하지 못했습니다: " + pdf);
        }
        finally
        {
            if ((int)document.Modified != modified) document.Modified = modified;
        }
    }

    /// <summary>
    /// PDF의 글자로 쪽윤곽의 줄을 다듬는다(<see cref="PdfPrecisePlacement"/>). 읽지 못하면 쪽윤곽은 그대로 두고
    /// 까닭을 PdfError에 남긴다.
    /// </summary>
    public static LayoutAuditReport WithPdf(LayoutAuditReport audit, string pdf)
    {
        try
        {
            var (outline, total, found) = PdfPrecisePlacement.Apply(audit.Outline, pdf);
            return audit with
            {
                Outline = outline,
                PdfPath = pdf,
                PreciseLines = found,
                Timings = audit.Timings + $" · PDF 줄 {found}/{total}",
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return audit with { PdfError = exception.Message };
        }
    }

    /// <summary>
    /// HWPX 사본의 인쇄 설정(settings.xml의 인쇄 방식·배율)을 한 쪽씩 100 %로 되돌린다.
    /// 모아 찍기나 배율이 남아 있으면 PDF의 쪽이 문서의 쪽과 어긋난다.
    /// </summary>
    public static void ResetPrintSetup(string copy)
    {
        Rewrite(copy, "settings.xml", xml =>
        {
            bool changed = false;
            // HwpxLayoutModel이 읽는 항목(ConfigItem)과, 같은 항목의 config-item 꼴.
            foreach (var item in xml.Descendants().Where(e => e.Name.LocalName is "ConfigItem" or "config-item"))
            {
                string? want = (string?)item.Attribute("name") switch
                {
                    "PrintMethod" => "0",
                    "ZoomX" or "ZoomY" => "100",
                    _ => null,
                };
                if (want is null || item.Value == want) continue;
                item.Value = want;
                changed = true;
            }
            return changed;
        });
    }

    /// <summary>
    /// 사본의 연결 문서(header.xml의 linkinfo)가 가리키는 파일이 사본 자리에서 없으면 그 연결을 뗀다.
    /// 없는 문서를 이어받으려는 숨은 한글이 쪽 번호를 잘못 매기거나 창을 띄우지 않게 한다.
    /// </summary>
    public static void DropDocumentLink(string copy)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(copy)) ?? "";
        Rewrite(copy, "Contents/header.xml", xml =>
        {
            bool changed = false;
            foreach (var link in xml.Descendants().Where(e => e.Name.LocalName == "linkinfo"))
            {
                string path = (string?)link.Attribute("path") ?? "";
                if (path.Length == 0 || File.Exists(Path.Combine(folder, path))) continue;
                link.SetAttributeValue("path", "");
                link.SetAttributeValue("pageInherit", "0");
                link.SetAttributeValue("footnoteInherit", "0");
                changed = true;
            }
            return changed;
        });
    }

    /// <summary>HWPX 안 XML 한 조각을 고쳐 다시 쓴다. 조각이 없거나 고친 것이 없으면 그대로 둔다.</summary>
    static void Rewrite(string hwpx, string part, Func<XDocument, bool> change)
    {
        using var zip = ZipFile.Open(hwpx, ZipArchiveMode.Update);
        var entry = zip.GetEntry(part);
        if (entry is null) return;
        XDocument xml;
        using (var input = entry.Open()) xml = XDocument.Load(input, LoadOptions.PreserveWhitespace);
        if (!change(xml)) return;
        entry.Delete();
        using var output = zip.CreateEntry(part, CompressionLevel.Optimal).Open();
        xml.Save(output, SaveOptions.DisableFormatting);
    }
}
