/*
 * Opens a document copy through COM automation and maps each original table cell, keyed by table
 * index and cell index, to a Position in the opened document. OpenAndBind opens the copy and hands
 * it to Bind, retrying on transient RPC failures. Inspect wraps that on an STA thread and closes
 * and releases the COM object whatever happens. Bind collects body-anchored tables, reads their
 * cells and pairs each original table with an unused COM table. It resets and refills the static
 * CoveredCellLists and CoveredCellsDropped, so they describe only the latest Bind call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    // Opens the owned copy and binds its tables; a Hancom that dropped off RPC (server unavailable,
    // call failed, disconnected, server fault) is retried twice with a growing pause.
    internal static (object, Dictionary<(int, int), Position>) OpenAndBind(string copy, List<OriginalFormTable> tables, bool visible = false, Action? opened = null, IReadOnlySet<int>? onlyTables = null, List<string>? unpaired = null)
    {
        // The loop ends only by return or throw: attempts 0 and 1 may retry, and a failure on
        // attempt 2 falls to the general catch, so the copy is opened at most three times.
        for (int attempt = 0; ; attempt++)
        {
            object? hwp = null;
            try
            {
                hwp = OpenOwnedCopy(copy, visible);
                opened?.Invoke();
                // Cleared on every attempt so messages from a failed attempt do not pile up with
                // the next one's.
                unpaired?.Clear();
                return (hwp, Bind(hwp, tables, null, true, onlyTables, unpaired));
            }
            catch (COMException exception) when (attempt < 2 && (exception.HResult == unchecked((int)0x800706BA) || exception.HResult == unchecked((int)0x800706BE) || exception.HResult == unchecked((int)0x80010108) || exception.HResult == unchecked((int)0x80010105)))
            {
                ReleaseFailedOpen(hwp);
                // Pauses 800 ms after the first failure and 1600 ms after the second.
                Thread.Sleep(800 << attempt);
            }
            catch
            {
                ReleaseFailedOpen(hwp);
                throw;
            }
        }
    }

    internal static Dictionary<(int, int), (int, int, int)> Inspect(string copy, List<OriginalFormTable> tables)
    {
        // The dynamic COM calls below need a single-threaded apartment, so other threads are
        // rejected before anything is opened.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("COM requires STA");
        dynamic? hwp = null;
        try
        {
            var (openedHwp, map) = OpenAndBind(copy, tables);
            hwp = openedHwp;
            return map.ToDictionary(p => p.Key, p => (p.Value.List, p.Value.Para, p.Value.Offset));
        }
        finally
        {
            if (hwp != null)
            {
                try
                {
                    // Each teardown call's errors are swallowed so that FinalReleaseComObject
                    // still runs.
                    hwp.Clear(1);
                    hwp.Quit();
                }
                catch { }
                try { Marshal.FinalReleaseComObject(hwp); }
                catch { }
            }
        }
    }

    internal static Dictionary<(int, int), Position> Bind(dynamic hwp, List<OriginalFormTable> tables, Dictionary<int, (int, int, int)>? tableAnchors = null, bool verifyText = true, IReadOnlySet<int>? onlyTables = null, List<string>? unpaired = null)
    {
        var controls = new List<dynamic>();
        // Tables are found by walking the document's control chain from HeadCtrl through Next and
        // keeping controls whose CtrlID is tbl.
        for (dynamic ctrl = hwp.HeadCtrl; ctrl != null; ctrl = ctrl.Next)
        {
            if ((string)ctrl.CtrlID == "tbl")
                controls.Add(ctrl);
        }

        var masterLists = new Dictionary<int, bool>();
        // Anchors come from GetAnchorPos(0), and only those IsBodyAnchor accepts are kept; the
        // masterLists dictionary is shared by every check.
        List<(int, int, int)> anchors = controls
            .Select(c => ((int, int, int))Anchor(c.GetAnchorPos(0)))
            .Where(anchor => IsBodyAnchor(hwp, masterLists, anchor))
            .ToList();
        // The counts must match exactly, so a document with an extra or missing body table fails
        // before any cell is read.
        if (anchors.Count != tables.Count)
            throw new InvalidDataException($"COM table count {anchors.Count} != original {tables.Count}");

        int totalCells = tables.Sum(t => t.Cells.Count);
        List<List<(Position Pos, int Row, int Col, string Text)>> com = anchors.Select(_ => new List<(Position Pos, int Row, int Col, string Text)>()).ToList();
        // Cells whose anchor is not among the kept body anchors get index -1 and are discarded.
        foreach (var (pos, anchor, row, col, text) in ReadAllCells((object)hwp, totalCells, anchors, verifyText))
        {
            int k = anchors.IndexOf(anchor);
            if (k >= 0)
                com[k].Add((pos, row, col, text));
        }

        var used = new HashSet<int>();
        var map = new Dictionary<(int, int), Position>();
        CoveredCellLists.Clear();
        CoveredCellsDropped = false;
        foreach (OriginalFormTable table in tables.OrderBy(t => t.Index))
        {
            List<OriginalFormCell> cells = table.Cells.OrderBy(c => c.Index).ToList();
            List<OriginalFormCell> expected = cells;
            // The table's own index is tried first, then every other unused COM table; for table 2
            // with four COM tables and 0 used, the order is 2, 1, 3.
            List<int> order = new[] { table.Index }
                .Concat(Enumerable.Range(0, com.Count))
                .Where(i => i < com.Count && !used.Contains(i))
                .Distinct()
                .ToList();
            int paired = FindPairedTable(com, order, expected, verifyText);
            if (paired < 0 && BindDropsCoveredCells)
            {
                HashSet<int> covered = Covered(cells);
                if (covered != null && covered.Count > 0)
                {
                    expected = cells.Where(c => !covered.Contains(c.Index)).ToList();
                    paired = FindPairedTable(com, order, expected, verifyText);
                    if (paired < 0)
                        expected = cells;
                }
            }

            if (paired < 0)
            {
                var own = table.Index < com.Count ? com[table.Index] : new List<(Position Pos, int Row, int Col, string Text)>();
                string message;
                if (own.Count != expected.Count)
                {
                    message = $"Table {table.Index}: Hancom found {own.Count} cells, original {expected.Count}";
                }
                else
                {
                    // Finds the first mismatching cell, or -1; -1 with equal counts means its own
                    // COM table matched but was already taken by an earlier table.
                    int u = Enumerable.Range(0, expected.Count).FirstOrDefault(i => IsCellMismatch(own[i], expected[i], verifyText), -1);
                    message = u < 0
                        ? $"Table {table.Index}: its Hancom table was paired with another"
                        : $"Table {table.Index} cell {u}: original address/text mismatch (r{own[u].Row}c{own[u].Col} {CellText(own[u]).Length} / r{expected[u].Row}c{expected[u].Col} {expected[u].Text.Length})";
                }
                // A failure throws unless onlyTables is given and excludes this table, in which
                // case it is only recorded.
                if (onlyTables == null || onlyTables.Contains(table.Index))
                    throw new InvalidDataException(message);
                unpaired?.Add(message);
            }
            else
            {
                used.Add(paired);
                if (tableAnchors != null)
                    tableAnchors[table.Index] = anchors[paired];
                // Pairing relies on expected and the paired COM cells being in the same order, so
                // position w in one maps to position w in the other.
                for (int w = 0; w < expected.Count; w++)
                    map[(table.Index, expected[w].Index)] = com[paired][w].Pos;
                if (!ReferenceEquals(expected, cells))
                    CoveredCellsDropped = true;
                if (!ReferenceEquals(expected, cells) && com[paired].Count > 0)
                {
                    HashSet<int> lists = com[paired].Select(c => c.Pos.List).ToHashSet();
                    // Missing list numbers between the lowest and highest in the paired table are
                    // recorded; lists 5, 6 and 8 add 7.
                    for (int list = lists.Min(); list <= lists.Max(); list++)
                    {
                        if (!lists.Contains(list))
                            CoveredCellLists.Add(list);
                    }
                }
            }
        }
        return map;
    }

    /// <summary>
    /// True when any table in the last Bind paired only after its covered cells were dropped.
    /// </summary>
    public static bool CoveredCellsDropped { get; private set; }

    // Cells lying inside another cell's row/column span.
    private static HashSet<int> Covered(List<OriginalFormCell> cells)
    {
        var covered = new HashSet<int>();
        foreach (OriginalFormCell span in cells.Where(c => c.RowSpan > 1 || c.ColSpan > 1))
        {
            foreach (OriginalFormCell cell in cells)
            {
                // A cell at row 1, column 1 spanning two rows and two columns covers cells at
                // (1,2), (2,1) and (2,2), but not itself.
                if (cell.Index != span.Index && cell.Row >= span.Row && cell.Row < span.Row + span.RowSpan && cell.Col >= span.Col && cell.Col < span.Col + span.ColSpan)
                    covered.Add(cell.Index);
            }
        }
        return covered;
    }
}
