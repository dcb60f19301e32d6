/*
 * Reads table structure and the style sheet from an open document by finding the automation
 * instance that holds it and parsing an HWPX snapshot through ReadHwpxSnapshot, with each public
 * call wrapped in TraceCom under a label naming the file. It also has helpers that run automation
 * actions to set or clear paragraph bullets and italic character shape. ParseTables numbers every
 * table across all sections before building cells, so nested tables and their parents can refer to
 * each other by that number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Runs the ParaNumberBullet action from its defaults with HeadingType 3 and the given bullet
    /// character; any exception is caught and ignored, so the caller gets no failure signal.
    /// </summary>
    private static void ApplyBullet(JalveRa hwp, int bulletChar)
    {
        try
        {
            dynamic act = hwp.hwp.CreateAction("ParaNumberBullet");
            dynamic pset = act.CreateSet();
            act.GetDefault(pset);
            pset.SetItem("HeadingType", 3);
            dynamic bullet = pset.CreateItemSet("Bullet", "BulletShape");
            bullet.SetItem("BulletChar", bulletChar);
            act.Execute(pset);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same action as ApplyBullet, but HeadingType 0 and no bullet shape; exceptions are swallowed.
    /// </summary>
    private static void RemoveBullet(JalveRa hwp)
    {
        try
        {
            dynamic act = hwp.hwp.CreateAction("ParaNumberBullet");
            dynamic pset = act.CreateSet();
            act.GetDefault(pset);
            pset.SetItem("HeadingType", 0);
            act.Execute(pset);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets or clears italic through the CharShape action, mapping true to 1 and false to 0;
    /// exceptions are swallowed.
    /// </summary>
    private static void ApplyItalic(JalveRa hwp, bool italic)
    {
        try
        {
            dynamic act = hwp.hwp.CreateAction("CharShape");
            dynamic pset = act.CreateSet();
            act.GetDefault(pset);
            pset.SetItem("Italic", italic ? 1 : 0);
            act.Execute(pset);
        }
        catch
        {
        }
    }

    public IReadOnlyList<HwpTableData> GetTables(Models.HwpDocumentInfo docInfo)
    {
        return TraceCom<IReadOnlyList<HwpTableData>>("GetTables(" + docInfo.FileName + ")", delegate
        {
            // If no automation instance holds this document, an empty list is returned instead of
            // reading a snapshot.
            Melnotor.Automation.JalveRa.JalveRa bckHwp = FindHwpForDocument(docInfo.Key);
            if ((object)bckHwp == null)
            {
                return Array.Empty<HwpTableData>();
            }

            return ReadHwpxSnapshot(bckHwp, docInfo.DocumentId, "bckhwp_tbl", ParseTables);
        });
    }

    /// <summary>
    /// A cell with no cellAddr element, or missing rowAddr or colAddr attributes, gets 0 for that
    /// coordinate.
    /// </summary>
    private static (int row, int col) CellAddress(XElement tc)
    {
        XElement addr = tc.Element(_ht + "cellAddr");
        return (
            (int?)addr?.Attribute("rowAddr") ?? 0,
            (int?)addr?.Attribute("colAddr") ?? 0);
    }

    private static IReadOnlyList<HwpTableData> ParseTables(ZipArchive zip)
    {
        var tables = new List<HwpTableData>();
        int tableIndex = 0;
        int sectionIndex = 0;
        // Reads section0.xml, section1.xml and so on, stopping at the first missing index, so any
        // section after a gap is never read.
        while (true)
        {
            ZipArchiveEntry entry = zip.GetEntry($"Contents/section{sectionIndex}.xml");
            if (entry == null)
            {
                break;
            }

            XDocument document;
            using (Stream stream = entry.Open())
            {
                document = XDocument.Load(stream);
            }
            // Ids are given to all tables in the section first, in document order with an outer
            // table before the tables inside it, because the loop below looks up ids of nested and
            // parent tables through this map.
            var ids = new Dictionary<XElement, int>();
            foreach (XElement tblElement in document.Descendants(_ht + "tbl"))
            {
                ids[tblElement] = tableIndex++;
            }
            foreach (var pair in ids)
            {
                XElement tbl = pair.Key;
                int tableId = pair.Value;
                int rows = (int?)tbl.Attribute("rowCnt") ?? 0;
                int cols = (int?)tbl.Attribute("colCnt") ?? 0;
                var cells = new List<HwpCellData>();
                foreach (XElement tc in tbl.Elements(_ht + "tr").Elements(_ht + "tc"))
                {
                    (int row, int col) tuple = CellAddress(tc);
                    int row = tuple.row;
                    int col = tuple.col;
                    XElement span = tc.Element(_ht + "cellSpan");
                    // A cell without cellSpan counts as spanning one row and one column.
                    int rowSpan = (int?)span?.Attribute("rowSpan") ?? 1;
                    int colSpan = (int?)span?.Attribute("colSpan") ?? 1;
                    var paras = tc.Elements(_ht + "subList").Elements(_ht + "p").Select(
                        delegate (XElement p)
                        {
                            // Keeps only text runs whose nearest enclosing table is this one, so
                            // nested-table text stays out, and skips runs under a fieldBegin
                            // between the run and its paragraph.
                            return string.Concat(from t in p.Descendants(_ht + "t")
                                                 where t.Ancestors(_ht + "tbl").First() == tbl && !t.Ancestors().TakeWhile((XElement a) => a != p).Any((XElement a) => a.Name == _ht + "fieldBegin")
                                                 select RunText(t));
                        }).ToList();
                    // Paragraphs are joined with newlines and the result trimmed, so paragraphs
                    // "A" and "B " give "A\nB".
                    string text = string.Join("\n", paras).Trim();
                    // Lists tables whose nearest enclosing cell is this cell; the list is passed
                    // as null when empty.
                    var nested = tc.Descendants(_ht + "tbl").Where(
                        (XElement n) =>
                            n.Ancestors(_ht + "tc").First() == tc).Select(
                        (XElement n) =>
                            ids[n]).ToList();
                    cells.Add(new HwpCellData(row, col, rowSpan, colSpan, text, nested.Count > 0 ? nested : null));
                }
                // A table inside a cell records the id of the table owning that cell and the
                // cell's address; a top-level table gets null for all three.
                XElement parentCell = tbl.Ancestors(_ht + "tc").FirstOrDefault();
                if (parentCell == null)
                {
                    tables.Add(new HwpTableData(tableId, rows, cols, cells, null, null, null));
                    continue;
                }
                (int row, int col) tuple2 = CellAddress(parentCell);
                int parentRow = tuple2.row;
                int parentCol = tuple2.col;
                tables.Add(new HwpTableData(tableId, rows, cols, cells, ids[parentCell.Ancestors(_ht + "tbl").First()], parentRow, parentCol));
            }
            sectionIndex++;
        }
        return tables;
    }

    /// <summary>
    /// 문서의 스타일시트를 읽는다.
    /// </summary>
    public IReadOnlyList<HwpStyleInfo> GetStyleSheet(Models.HwpDocumentInfo docInfo)
    {
        return TraceCom<IReadOnlyList<HwpStyleInfo>>("GetStyleSheet(" + docInfo.FileName + ")", delegate
        {
            // Follows the same lookup and snapshot path as GetTables, giving an empty list when no
            // instance holds the document.
            Melnotor.Automation.JalveRa.JalveRa bckHwp = FindHwpForDocument(docInfo.Key);
            if ((object)bckHwp == null)
            {
                return Array.Empty<HwpStyleInfo>();
            }

            return ReadHwpxSnapshot(bckHwp, docInfo.DocumentId, "bckhwp_style", ParseStyleSheet);
        });
    }
}
