/*
 * Builds per-document lists of tables and text boxes for an open Hancom Hangul document, each
 * public call wrapped in TraceCom and run on the matching Hancom connection through
 * OnActiveDocument. Table structure is parsed from a hwpx snapshot's section XML, and page numbers
 * are then read from Hancom by moving the caret to each table's paragraph. Every caret move
 * restores the saved position afterwards. TextBoxHost maps a list number back to the anchor of its
 * enclosing gso control.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;

using Melnotor.Automation.JalveRa;

using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// ① (원본서식) 표 목록 — 사이드바 "표 선택·원본 미리보기" 용.
    ///
    /// 표는 원본문서 hwpx(Contents/section*.xml 의 tbl)에서 읽고, 문단 번호가 있는 표는
    /// 한컴에서 그 문단으로 커서를 옮겨 몇 페이지에 있는지 구한다. 커서는 끝나면 되돌린다.
    /// </summary>
    public IReadOnlyList<TableSummary> TableSummaries(HwpDocumentInfo doc) => TraceCom($"TableSummaries(doc={doc.DocumentId})", () =>
    {
        var osConn = FindHwpForDocument(doc.Key)
            ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

        // The snapshot is parsed before entering the active-document block, so the XML walk does
        // not hold the Hancom document while it runs.
        var hwpxTables = ReadHwpxSnapshot(osConn, doc.DocumentId, "jalvera_tables", ReadTableSummaries);

        return OnActiveDocument(osConn, doc.DocumentId, () =>
        {
            var hwp = osConn.hwp.hwp;
            hwp.GetPos(out int savedList, out int savedPara, out int savedPos);
            try
            {
                return hwpxTables
                    .Select(t => t.Paragraph is { } p && hwp.SetPos(0, p, 0) ? t with { Page = HancomPage.Sheet(hwp), DisplayPage = HancomPage.Display(hwp) } : t)
                    .ToList();
            }
            finally
            {
                // Runs in finally, so the caret is restored even if a page lookup throws partway
                // through.
                LeaveCaret(hwp, null, (savedList, savedPara, savedPos));
            }
        });
    });

    // 원본 문서 hwpx(Contents/section*.xml)에서 표 목록을 읽는다. 문단 번호는 섹션을 건너 이어 세고,
    // 이름은 표가 든 문단의 글자(비었으면 앞의 글자 있는 문단), 머리 문구는 HeadingLine 에 맞는 마지막 문단이다.
    private static List<TableSummary> ReadTableSummaries(System.IO.Compression.ZipArchive zip)
    {
        var tables = new List<TableSummary>();
        // paraSeq offsets paragraph numbers across sections: if section0 has 12 paragraphs, a
        // table in section1's third paragraph gets 12 + 2 = 14.
        int tableSeq = 0, paraSeq = 0;
        string? lastHeadingText = null;
        // Stops at the first missing section index, so sections after a gap are never read.
        for (int i = 0; ; i++)
        {
            var entry = zip.GetEntry($"Contents/section{i}.xml");
            if (entry is null)
            {
                break;
            }
            XDocument xml;
            using (var stream = entry.Open())
            {
                xml = XDocument.Load(stream);
            }
            var paragraphs = xml.Root?.Elements(_ht + "p").ToList() ?? new List<XElement>();
            string? prevNonEmpty = null;
            for (int pi = 0; pi < paragraphs.Count; pi++)
            {
                var p = paragraphs[pi];
                // Only the paragraph's direct run/t text counts, so text inside table cells is not
                // part of it.
                var text = string.Concat(p.Elements(_ht + "run").SelectMany(r => r.Elements(_ht + "t")).Select(t => t.Value)).Trim();
                // Descendants also yields tables nested inside this paragraph's tables; they get
                // the same paragraph number and the nested flag.
                foreach (var tbl in p.Descendants(_ht + "tbl"))
                {
                    int rows = (int?)tbl.Attribute("rowCnt") ?? 0, cols = (int?)tbl.Attribute("colCnt") ?? 0;
                    bool nested = tbl.Ancestors(_ht + "tbl").Any();
                    string? where = tbl.Ancestors().Any(a => a.Name.LocalName is "header" or "footer") ? "header/footer" : null;
                    // prevNonEmpty resets per section, while lastHeadingText carries over section
                    // boundaries.
                    var fieldText = text.Length > 0 ? text : prevNonEmpty;
                    tables.Add(new TableSummary(tableSeq++, rows, cols, paraSeq + pi, HwpComService.Clip(fieldText), HwpComService.Clip(lastHeadingText), nested, where));
                }
                if (text.Length > 0)
                {
                    prevNonEmpty = text;
                    // A heading must both match HeadingLine and be at most 60 characters.
                    if (HeadingLine.IsMatch(text) && text.Length <= 60)
                    {
                        lastHeadingText = text;
                    }
                }
            }
            paraSeq += paragraphs.Count;
        }
        return tables;
    }

    public IReadOnlyList<HostedTextBox> TextBoxesIn(HwpDocumentInfo doc, int from, int to) =>
        TraceCom($"TextBoxesIn(doc={doc.DocumentId}, 0:{from}~{to})", () =>
    {
        var osConn = FindHwpForDocument(doc.Key)
            ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");

        return OnActiveDocument(osConn, doc.DocumentId, () =>
        {
            var hwp = osConn.hwp.hwp;
            hwp.GetPos(out int savedList, out int savedPara, out int savedPos);
            try
            {
                return ScanTextBoxes(hwp, from, to);
            }
            finally
            {
                // Restore failures are swallowed so they never replace the scan result or its
                // exception.
                try { hwp.SetPos(savedList, savedPara, savedPos); } catch { }
            }
        });
    });

    /// <summary>
    /// ④ 목록 <paramref name="list"/> 를 담은 글상자(gso)의 앵커 위치 — (앵커 목록, 앵커 문단, 본문 문단).
    /// 앵커가 본문(목록 0)이면 앵커 문단이 곧 본문 문단이다. 글상자가 아니거나 위치를 못 구하면 null.
    /// </summary>
    internal static (int, int, int)? TextBoxHost(dynamic h, int list)
    {
        try
        {
            if (!(bool)h.SetPos(list, 0, 0)) return null;
            h.GetPos(out int afterList, out int afterPara, out int afterPos);
            // SetPos can report success yet land elsewhere, so the reported list must equal the
            // requested one.
            if (afterList != list) return null;
            var ctrl = h.ParentCtrl;
            if (ctrl == null || (string)ctrl.CtrlID != "gso") return null;
            var anchor = OriginalFormComRunner.Anchor((object)ctrl.GetAnchorPos(0));
            // An anchor outside the body is mapped to its body paragraph by BodyParagraphOf; a
            // null there makes the whole result null.
            int? para = anchor.Item1 == 0 ? (int?)anchor.Item2 : BodyParagraphOf(h, anchor.Item1);
            return para is { } hostPara ? (anchor.Item1, anchor.Item2, hostPara) : null;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { return null; }
    }
}
