/*
 * Finds text in open documents and reads memos out of the saved document package. Matches counted
 * in a saved snapshot become a scan plan: the lists to visit and, per list, the paragraphs that
 * hold matches. A cached cell binding is reused only while each cell of the requested table still
 * gives the same anchor, and the caret is put back after that check. Memos come from each
 * section's XML, with their own text, the text they cover and where they sit.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;
using Docnet.Core;
using Docnet.Core.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Body matches share list 0, and their limits are absolute paragraph numbers: with offsets [0,
    /// 12], a match in section 1, paragraph 3 gives 15. Cell matches use the list saved for their
    /// cell, visited in table and cell order.
    /// </summary>
    private static ScanPlan PlanScan(IReadOnlyList<HwpTextMatch> matches, int[] bodyOffsets, CellBinding binding)
    {
        var lists = new List<int>();
        var limits = new Dictionary<int, SortedSet<int>>();
        var body = matches.Where(m => m.Where == "body").ToList();
        if (body.Count > 0)
        {
            lists.Add(0);
            // Paragraph limits are kept only when every body match has a known paragraph and its
            // section's first paragraph is known; otherwise the list is scanned with no limit.
            if (body.All(m => m.Paragraph >= 0 && m.Section < bodyOffsets.Length))
                limits[0] = new SortedSet<int>(body.Select(m => bodyOffsets[m.Section] + m.Paragraph!.Value));
        }
        foreach (var g in matches.Where(m => m.Where != "body").GroupBy(m => (m.Table, m.Cell)).OrderBy(g => g.Key))
        {
            // Matches outside a table cell (memo, other) and cells without a saved position are
            // skipped, and a list already added is not scanned twice.
            if (g.Key is not (int table, int cell) || !binding.Positions.TryGetValue((table, cell), out var pos) || lists.Contains(pos.List))
                continue;
            lists.Add(pos.List);
            if (g.All(m => m.Paragraph >= 0))
                limits[pos.List] = new SortedSet<int>(g.Select(m => m.Paragraph!.Value));
        }
        return new ScanPlan(lists, limits);
    }

    private (CellBinding Binding, ScanPlan? Plan) BindForFind(JalveRa hwp, HwpDocumentKey document, string find, int? table = null)
    {
        IReadOnlyList<HwpTextMatch>? counted = null;
        var offsets = Array.Empty<int>();
        // Matches are counted from a snapshot only when the document has memo controls, so without
        // memos counted stays null and no plan is returned.
        var memoMode = MemoControls(hwp.hwp.hwp).Count > 0;
        CellBinding binding;
        if (table is { } owner && _cellBindings.TryGetValue(document, out var cached) && StillBound(hwp, cached, owner))
        {
            binding = cached;
            // The cached binding is kept, but the matches must still be counted from a fresh
            // snapshot to fill counted and offsets.
            if (memoMode)
                ReadHwpxSnapshotFile<int>(hwp, document.DocumentId, "jalvera_find",
                    s => { var c = CountMatchesInPackage(s, find); offsets = c.Offsets; return (counted = c.Counted.Matches).Count; }, "HWPX", "lock:false");
        }
        else
        {
            // The callback runs during binding and fills counted and offsets. Passing the table
            // limits the binding to that table.
            binding = BindCells(hwp, document, memoMode ? s => { var c = CountMatchesInPackage(s, find); offsets = c.Offsets; counted = c.Counted.Matches; } : null,
                table is { } t ? new[] { t } : null);
        }
        // A plan is built only if some match lies in a memo; otherwise the caller gets a null
        // plan.
        if (counted != null && counted.All(m => m.Where != "memo"))
            counted = null;
        return (binding, counted == null ? null : PlanScan(counted, offsets, binding));
    }

    private static bool StillBound(JalveRa hwp, CellBinding binding, int table)
    {
        // A table with no stored anchor counts as unbound.
        if (!binding.Anchors.TryGetValue(table, out var anchor)) return false;
        dynamic h = hwp.hwp;
        int list, para, pos;
        // The caret is saved here so the finally block can restore it after CellAnchor moves
        // through the cells.
        h.GetPos(out list, out para, out pos);
        try
        {
            var cells = binding.Snapshot.Targets.Where(x => x.TableIndex == table).ToList();
            // Every target cell of the table needs a saved position whose anchor equals the stored
            // one; a table with no target cells is not bound.
            return cells.Count > 0 && cells.All(c =>
                binding.Positions.TryGetValue((c.TableIndex, c.CellIndex), out var p) &&
                CellAnchor(h, p.List, c.Row, c.Col) == anchor);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return false; }
        finally { try { h.SetPos(list, para, pos); } catch { } }
    }

    public static IReadOnlyList<HwpMemo> ReadMemos(ZipArchive zip)
    {
        var list = new List<HwpMemo>();
        var ordinal = 0;
        // Sections are read as section0, section1 and so on until one is missing. Table numbers
        // keep counting across sections.
        for (var section = 0; ; section++)
        {
            var entry = zip.GetEntry($"Contents/section{section}.xml");
            if (entry == null) break;
            XDocument doc;
            using (var s = entry.Open()) doc = XDocument.Load(s);
            var tblOrd = new Dictionary<XElement, int>();
            foreach (var t in doc.Descendants(_ht + "tbl")) tblOrd[t] = ordinal++;
            var pOrd = new Dictionary<XElement, int>();
            var body = doc.Root;
            if (body != null)
                foreach (var p in body.Elements(_ht + "p")) pOrd[p] = pOrd.Count;
            foreach (var begin in doc.Descendants(_ht + "fieldBegin")
                         .Where(b => (string?)b.Attribute("type") == "MEMO"))
            {
                var sub = begin.Element(_ht + "subList");
                // Each memo paragraph becomes one line, and a memo without a subList has empty
                // content.
                var content = sub == null ? "" : string.Join("\n", sub.Elements(_ht + "p").Select(MemoParagraphText));
                var p = begin.Ancestors(_ht + "p").First();
                var parent = p.Parent!;
                // The begin id links the field to its fieldEnd through beginIDRef, and it is the
                // fallback memo id.
                var end = (string?)begin.Attribute("id") ?? "";
                // Text after the field, up to its fieldEnd — in parent order.
                var sb = new StringBuilder();
                var seen = false;
                XElement? lastP = null;
                foreach (var n in parent.DescendantNodes())
                {
                    // Nodes before the field begin are skipped, including the begin's own memo
                    // subtree.
                    if (!seen) { if (n == begin) seen = true; continue; }
                    if (n is XElement e && e.Name == _ht + "fieldEnd" && (string?)e.Attribute("beginIDRef") == end) break;
                    if (n is XText x && x.Parent?.Name == _ht + "t")
                    {
                        var xp = x.Ancestors(_ht + "p").First();
                        // Text in paragraphs nested deeper, such as inside a table in the same
                        // paragraph, is left out.
                        if (xp.Parent != parent) continue;
                        if (lastP != null && xp != lastP) sb.Append('\n');
                        lastP = xp;
                        sb.Append(x.Value);
                    }
                }
                var loc = Locate(p, section, tblOrd, pOrd);
                // Memos are numbered from 1 in reading order across all sections.
                list.Add(new HwpMemo(list.Count + 1, (string?)begin.Attribute("ID") ?? end,
                    (string?)begin.Attribute("Author"), (string?)begin.Attribute("CreateDateTime"),
                    content, sb.ToString(), loc.Where, section, loc.Paragraph, loc.Table, loc.Cell, loc.Row, loc.Col));
            }
        }
        return list;
    }

    /// <summary>
    /// Text in nested paragraphs is left out. Line breaks become newlines, tabs become tabs, and
    /// other inline elements add nothing.
    /// </summary>
    private static string MemoParagraphText(XElement p) =>
        string.Concat(p.Descendants(_ht + "t")
            .Where(t => t.Ancestors(_ht + "p").First() == p)
            .SelectMany(t => t.Nodes())
            .Select(n => n switch
            {
                XText x => x.Value,
                XElement e when e.Name == _ht + "lineBreak" => "\n",
                XElement e when e.Name == _ht + "tab" => "\t",
                _ => ""
            }));

    /// <summary>
    /// The value is read as 7200 units per inch, then turned into millimetres rounded to 0.1: 3600
    /// gives 12.7.
    /// </summary>
    private static double HwpMm(object value) => Math.Round(Convert.ToInt32(value) * 25.4 / 7200, 1);
}
