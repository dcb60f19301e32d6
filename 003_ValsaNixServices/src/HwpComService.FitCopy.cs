/*
 * Finds where a table's cells can be written in an open document, reusing the cheapest binding
 * that still holds. BindForTable first trusts the binding and model remembered for the table when
 * its fingerprint and StillBoundTo check agree. Next it tries FromLastCopy, which rebinds against
 * the structure of the last HWPX snapshot kept per document. Only then does it call
 * BindForTableFresh, which takes a new snapshot. Each successful path records the model and
 * fingerprint with RememberFitModel, and new snapshots are stored with RememberFitCopy so later
 * calls can reuse them. Bindings are cached per document and table in _tableBindings, while
 * _cellBindings holds whole-body bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService
{
    /// <summary>
    /// 표 칸의 쓰기 자리를 찾는다. 기억해 둔 지문과 바인딩이 그대로면 그것을 다시 쓰고,
    /// 아니면 마지막 사본에서 찾으며, 그것도 안 되면 사본을 새로 떠 찾는다.
    /// </summary>
    private HwpComService.CellBinding? BindForTable(
        Melnotor.Automation.JalveRa.JalveRa hwp,
        object h,
        HwpDocumentInfo doc,
        int tableIndex,
        out HwpxLayoutModel model)
    {
        // A per-table binding takes priority over the document-wide one, and either can be checked
        // against the remembered model.
        var previous = _tableBindings.GetValueOrDefault((doc.Key, tableIndex))
                       ?? _cellBindings.GetValueOrDefault(doc.Key);
        var useFitCopy = false;
        var remembered = default((HwpxLayoutModel Model, string Fingerprint));
        if (previous != null && _fitModels.TryGetValue((doc.Key, tableIndex), out remembered))
        {
            var fresh = TableFingerprint(h, previous, tableIndex);
            // Both the fingerprint and the binding must still match. A changed table or a moved
            // anchor sends the call down to the copy-based paths.
            useFitCopy = fresh == remembered.Fingerprint
                         && StillBoundTo(h, previous, remembered.Model, tableIndex);
        }
        if (useFitCopy)
        {
            model = remembered.Model;
            return previous!;
        }

        var fromCopy = FromLastCopy(h, doc, tableIndex, out model, out var fingerprint);
        if (fromCopy != null)
        {
            RememberFitModel(doc.Key, tableIndex, model, fingerprint);
            return fromCopy;
        }

        var created = BindForTableFresh(hwp, h, doc, tableIndex, out model);
        // The fingerprint is taken from the new binding so the next call has something to compare
        // against.
        RememberFitModel(doc.Key, tableIndex, model, TableFingerprint(h, created, tableIndex));
        return created;
    }

    /// <summary>
    /// 마지막 사본의 모양과 경로를 문서별로 남긴다. <see cref="FromLastCopy"/>가 이것을 다시 쓴다.
    /// </summary>
    private void RememberFitCopy(
        HwpDocumentKey key,
        HwpxLayoutModel model,
        string path,
        OriginalFormSnapshot? structure = null)
    {
        // Only one copy is kept per document, so a later snapshot replaces the earlier one. A null
        // structure is read lazily by FromLastCopy.
        _fitCopies[key] = new FitCopy(model, path) { Structure = structure };
    }

    /// <summary>
    /// 가장 최근에 쓴 사본을 HWPX로 읽어 그 모양과 경로를 꺼낸다.
    /// </summary>
    private static HwpxLayoutModel ReadFitCopy(Melnotor.Automation.JalveRa.JalveRa hwp, HwpDocumentInfo doc, out string path)
    {
        var read = "";
        var model = ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_columns", p =>
        {
            read = p;
            return HwpxLayoutModel.Read(p);
        }, "HWPX", "lock:false");
        // read stays empty if the callback never runs, and path is then an empty string.
        path = read;
        return model;
    }

    /// <summary>마지막 사본의 구조로 표 칸의 쓰기 자리를 다시 찾는다. 칸 크기가 다르거나 읽지 못하면 null.</summary>
    private HwpComService.CellBinding? FromLastCopy(
        object h,
        HwpDocumentInfo doc,
        int tableIndex,
        out HwpxLayoutModel model,
        out string? fingerprint)
    {
        model = null!;
        fingerprint = null;
        // Nothing is reused when FitCopyReuse is false, when no copy was stored for the document,
        // or when the index falls outside the copy's tables.
        if (!FitCopyReuse || !_fitCopies.TryGetValue(doc.Key, out var copy)
            || tableIndex < 0 || tableIndex >= copy.Model.Tables.Count)
        {
            return null;
        }

        var spec = copy.Model.Tables[tableIndex];
        // Only top-level tables anchored in a body can be rebound this way. Nested or unanchored
        // tables return null, so BindForTable takes a fresh snapshot.
        if (spec is not { ParentTable: null, AnchorBody: var body and not null })
        {
            return null;
        }

        try
        {
            // The structure is read once from the saved file and kept on the copy for later calls.
            if (copy.Structure == null)
            {
                if (!File.Exists(copy.Path))
                {
                    return null;
                }
                copy.Structure = new OriginalFormReader().ReadStructure(copy.Path, false);
            }
            // A differing table count means the structure and the layout model no longer describe
            // the same tables, so the index cannot be trusted.
            if (copy.Structure.Tables.Count != copy.Model.Tables.Count)
            {
                return null;
            }

            // This is the table's ordinal among top-level tables in the same body. For example,
            // with tables A (body 0), B (nested) and C (body 0), only A counts for C at index 2,
            // giving 1.
            var bodyTable = copy.Model.Tables.Take(tableIndex)
                .Count(t => t.ParentTable is null && t.AnchorBody == body);
            var bound = OriginalFormComRunner.BindOneTable(
                h, copy.Structure.Tables[tableIndex], tableIndex, (body.Value, bodyTable), false);
            if (bound is not (var positions, { } anchor))
            {
                return null;
            }

            // The block XML at the anchor is compared with the copy's cell sizes. Its fingerprint
            // becomes the one remembered for the fit model.
            var (hwpml, fresh) = BlockXmlAndFingerprint(h, anchor.Item1, anchor.Item2, anchor.Item2);
            if (!SameCellSizes(hwpml, spec))
            {
                ComLog.Info($"FitTableColumns t{tableIndex}: 마지막 사본과 칸 크기가 달라 새 사본을 뜹니다.");
                return null;
            }
            // model and fingerprint are set only on success. Every null return leaves them null.
            model = copy.Model;
            fingerprint = fresh;
            var bind = new CellBinding
            {
                Snapshot = copy.Structure,
                Positions = positions.ToDictionary(c => (tableIndex, c.Key), c => c.Value),
                Anchors = new() { [tableIndex] = anchor },
            };
            // The binding is cached so that BindForTable finds it as the previous binding on the
            // next call.
            _tableBindings[(doc.Key, tableIndex)] = bind;
            return bind;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or XmlException or COMException or UndoRefusedException)
        {
            ComLog.Info($"FitTableColumns t{tableIndex}: 마지막 사본을 쓰지 못해 새 사본을 뜹니다({ex.GetType().Name}).");
            return null;
        }
    }

    /// <summary>블록 XML의 칸(행·열·너비·높이)이 표의 칸과 하나씩 맞는지 본다.</summary>
    internal static bool SameCellSizes(string hwpml, HwpxTable table)
    {
        // Without a TABLE element the block is not a table, so it cannot match.
        if (!hwpml.Contains("<TABLE", StringComparison.Ordinal))
        {
            return false;
        }
        // Block cells are counted as a multiset keyed by row, column, width and height, so
        // duplicate cells must occur the same number of times in both.
        var sizes = HwpmlCell.Matches(hwpml)
            .Select(m => (Row: ReadIntAttribute(m.Value, "RowAddr"), Col: ReadIntAttribute(m.Value, "ColAddr"),
                          W: ReadIntAttribute(m.Value, "Width"), H: ReadIntAttribute(m.Value, "Height")))
            .GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
        foreach (var cell in table.Cells)
        {
            var key = (cell.Row, cell.Col, cell.Width, cell.Height);
            // Each table cell uses up one matching block cell. For example, two block cells
            // (0,0,100,50) matched against one such table cell leave a count of 1, so the final
            // check fails.
            if (!sizes.TryGetValue(key, out var n) || n == 0)
            {
                return false;
            }
            sizes[key] = n - 1;
        }
        // Block cells left over after every table cell has been matched mean the table has grown.
        return sizes.Values.All(v => v == 0);
    }

    /// <summary>
    /// 사본을 새로 떠 표 칸의 쓰기 자리(<see cref="CellBinding"/>)를 찾는다.
    /// 기억해 둔 바인딩이 그대로면 다시 쓰고, 표 하나로 찾지 못하면 본문 전체를 바인딩한다.
    /// </summary>
    private HwpComService.CellBinding BindForTableFresh(
        Melnotor.Automation.JalveRa.JalveRa hwp,
        object h,
        HwpDocumentInfo doc,
        int tableIndex,
        out HwpxLayoutModel model)
    {
        HwpxLayoutModel? fresh = null;
        var path = "";
        HwpxLayoutModel read = null!;
        OriginalFormSnapshot structure = null!;
        // The layout model and the structure are read from the same snapshot file, so their table
        // indexes line up.
        ReadHwpxSnapshotFile(hwp, doc.DocumentId, "jalvera_columns", p =>
        {
            path = p;
            read = HwpxLayoutModel.Read(p);
            structure = new OriginalFormReader().ReadStructure(p, false);
            return 0;
        }, "HWPX", "lock:false");
        // The copy is stored before any binding is attempted, so FromLastCopy can reuse this
        // snapshot even if the binding below falls back.
        RememberFitCopy(doc.Key, read, path, structure);
        SharedCellSizesNote(read);

        // A remembered whole-body binding is tried first, then the per-table one. Each stale
        // binding is removed from its cache.
        if (_cellBindings.TryGetValue(doc.Key, out var old))
        {
            if (StillBoundTo(h, old, read, tableIndex))
            {
                model = read;
                return old;
            }
            _cellBindings.Remove(doc.Key);
        }
        if (_tableBindings.TryGetValue((doc.Key, tableIndex), out var oldTable))
        {
            if (StillBoundTo(h, oldTable, read, tableIndex))
            {
                model = read;
                return oldTable;
            }
            _tableBindings.Remove((doc.Key, tableIndex));
        }

        var bodyTable = tableIndex < read.Tables.Count ? read.Tables[tableIndex] : null;
        // pages is null for nested or unanchored tables, so BindOneTable gets no body position.
        // Otherwise the index counts earlier top-level tables in the same body, as in
        // FromLastCopy.
        var pages = bodyTable is { ParentTable: null, AnchorBody: not null }
            ? (body: bodyTable.AnchorBody!.Value,
                index: read.Tables.Take(tableIndex).Count(t => t.ParentTable is null && t.AnchorBody == bodyTable.AnchorBody))
            : ((int, int)?)null;
        // An index beyond the structure's tables skips straight to the whole-body fallback.
        var bound = tableIndex >= structure.Tables.Count
            ? null
            : OriginalFormComRunner.BindOneTable(h, structure.Tables[tableIndex], tableIndex, pages, true);
        if (bound is (var pos, { } anchor))
        {
            var bind = new CellBinding
            {
                Snapshot = structure,
                Positions = pos.ToDictionary(c => (tableIndex, c.Key), c => c.Value),
                Anchors = new() { [tableIndex] = anchor },
            };
            _tableBindings[(doc.Key, tableIndex)] = bind;
            model = read;
            return bind;
        }

        fresh = null;
        // The fallback binds the whole body through BindCells. The model returned is the one its
        // callback reads, not the snapshot read above.
        var cells = BindCells(hwp, doc.Key, p => fresh = HwpxLayoutModel.Read(p), null);
        SharedCellSizesNote(fresh!);
        model = fresh!;
        return cells;
    }
}
