namespace ValsaNix.Services;

/// <summary>The list of every cell of a skeleton, found by one ordered sweep over its tables and checked against HWP's cursor.</summary>
/// <remarks>
/// Top-level tables anchored in the body are walked in anchor order, each nested table right after the list of the cell that owns it,
/// and tables without an anchor last. A cell's list is the first unused list whose cursor address names the cell and, where an owner
/// is given, whose parent position is that owner. A search that finds nothing yields no result.
/// </remarks>
internal static class CellListsByOrder
{
    private const int MoveParentList = 24;
    private const int LookAhead = 48;

    public static bool DeferRunCheck { get; set; } = true;
    public static bool PastMasterPages { get; set; } = true;
    public static bool PastSectionMasterPages { get; set; } = true;

    public static bool Enabled => Environment.GetEnvironmentVariable("BCKHWP_CELL_ORDER") != "0";

    public static Result? Find(object hwp, HwpxLayoutModel model)
    {
        // The cursor is saved before probing and restored even when the search fails, because
        // every probe moves it.
        LayoutCom.GetPos(hwp, out var l, out var p, out var c);
        try { return new Finder(hwp, model).Run(); }
        catch (Miss) { return null; }
        finally { try { LayoutCom.SetPos(hwp, l, p, c); } catch { } }
    }

    /// <param name="Probes">Cursor probes (address and owner checks) the search made.</param>
    public sealed record Result(Dictionary<(int Table, int Cell), int> Lists, int Probes);

    private sealed class Miss : Exception;

    /// <summary>Assigns each cell its list by walking the tables in layout order and checking candidates against HWP's cursor.</summary>
    private sealed class Finder(object h, HwpxLayoutModel model)
    {
        private readonly Dictionary<(int Table, int Cell), int> _lists = [];
        private readonly HashSet<int> _used = [];
        private int _probes, _last;
        /// <summary>Lists committed to a hypothesis but not yet settled against HWP's own layout.</summary>
        private (HwpxTable Table, List<HwpxCell> Cells, int List)? _pending;
        private bool _sectionStart;

        public Result Run()
        {
            var nested = model.Tables.Where(t => t.ParentTable is int).ToLookup(t => (t.ParentTable!.Value, t.ParentCell!.Value));
            var floating = model.Tables.Where(t => t.ParentTable is null && t.AnchorBody is int)
                .OrderBy(t => t.AnchorBody).ThenBy(t => t.Index).ToList();
            var s1 = 1;
            var section = -1;
            foreach (var table in floating)
            {
                // A section's tables lie after the previous section's master-page content, which HWP lays out first.
                _sectionStart = section >= 0 && table.Section != section && PastSectionMasterPages;
                section = table.Section;
                // Top-level anchored tables are owned by list 0 at their body anchor paragraph,
                // and each search starts one past the list where the previous table ended.
                s1 = Table(table, s1, nested, (0, table.AnchorBody!.Value)) + 1;
            }
            _sectionStart = false;
            Settle();
            // Top-level tables without an anchor, found by their first cell's address.
            foreach (var table in model.Tables.Where(t => t.ParentTable is null && t.AnchorBody is null).OrderBy(t => t.Index))
            {
                // The search range grows with the highest list taken so far; with no match, the
                // whole result is abandoned.
                var from = Enumerable.Range(1, _last + LookAhead).FirstOrDefault(l => !_used.Contains(l) && Address(l) == First(table), -1);
                if (from < 0) throw new Miss();
                Table(table, from, nested, owner: null);
                Settle();
            }
            return new(_lists, _probes);
        }

        private int Table(HwpxTable table, int from, ILookup<(int Table, int Cell), HwpxTable> nested, (int Table, int Cell)? owner)
        {
            var cells = table.Cells.OrderBy(c => c.Index).ToList();
            if (cells.Count == 0) throw new Miss();
            var next = Seek(from, Name(cells[0]), owner);
            var i = 0;
            while (true)
            {
                // A run of cells owning no table is checked by its last cell only.
                var last = i;
                while (last < cells.Count - 1 && !nested[(table.Index, cells[last].Index)].Any()) last++;
                // The trailing run is deferred only when it has more than one cell and its last
                // cell owns no table; otherwise nothing would follow it to confirm the guess.
                if (last > i && DeferRunCheck && last == cells.Count - 1 && !nested[(table.Index, cells[last].Index)].Any())
                {
                    // The table's trailing run is committed as a hypothesis and settled later.
                    for (var k = i; k <= last; k++) Take(table, cells[k], next + k - i);
                    _pending = (table, cells.GetRange(i, last - i + 1), next);
                }
                else if (last > i && Address(next + last - i) == Name(cells[last])) for (var k = i; k <= last; k++) Take(table, cells[k], next + k - i);
                else
                {
                    Take(table, cells[i], next);
                    for (var k = i + 1; k <= last; k++)
                    {
                        next = Seek(next + 1, Name(cells[k]), owner: null);
                        Take(table, cells[k], next);
                    }
                }
                var list = _lists[(table.Index, cells[last].Index)];
                foreach (var nt in nested[(table.Index, cells[last].Index)].OrderBy(t => t.AnchorParagraph).ThenBy(t => t.Index))
                    list = Table(nt, list + 1, nested, (_lists[(table.Index, cells[last].Index)], nt.AnchorParagraph)); // Nested tables follow the parent list immediately, in anchor-paragraph order.
                if (last == cells.Count - 1) return list;
                i = last + 1;
                // The next run starts after the last list used, including any lists taken by
                // nested tables.
                next = Seek(list + 1, Name(cells[i]), owner: null);
            }
        }

        private void Take(HwpxTable table, HwpxCell cell, int list)
        {
            // A list belongs to one cell only.
            if (!_used.Add(list)) throw new Miss();
            _lists[(table.Index, cell.Index)] = list;
            _last = Math.Max(_last, list);
        }

        /// <summary>Settles a pending hypothesis: a run whose last list names its last cell keeps its lists; otherwise every cell after the first is searched again.</summary>
        private void Settle()
        {
            if (!_pending.HasValue) return;
            var (table, cells, next) = _pending.Value;
            _pending = null;
            if (Address(next + cells.Count - 1) == Name(cells[^1])) return;
            // The first cell keeps its list because it was found by search; only the guessed cells
            // that follow it are released and searched again.
            foreach (var c in cells.Skip(1)) { _used.Remove(_lists[(table.Index, c.Index)]); _lists.Remove((table.Index, c.Index)); }
            // The high-water mark is recomputed so lookahead windows are measured from what is
            // still committed, or from zero when nothing is.
            _last = _used.DefaultIfEmpty(0).Max();
            var l = next;
            foreach (var c in cells.Skip(1)) { l = Seek(l + 1, Name(c), owner: null); Take(table, c, l); }
        }

        /// <summary>The first unused list from <paramref name="from"/> whose address names the cell and, if an owner is given, whose parent position is that owner.</summary>
        /// <remarks>A pending hypothesis is confirmed when the owned cell lies right after its run; otherwise it is settled first and the search resumes past the committed lists.</remarks>
        private int Seek(int from, string name, (int Table, int Cell)? owner)
        {
            if (_pending.HasValue)
            {
                var (ptable, pcells, pnext) = _pending.Value;
                // The owned cell found right after the pending run confirms the run.
                if (owner is { } o && from == pnext + pcells.Count && !_used.Contains(from) && Address(from) == name && Owner(o))
                {
                    _pending = null;
                    return from;
                }
                Settle();
                // Settling can take lists past the requested start again, so the search resumes
                // after the highest committed list to avoid colliding with them.
                from = Math.Max(from, _last + 1);
            }
            // The first search, and a new section's first owned one, also look past the master-page lists.
            var window = LookAhead + (PastMasterPages && _lists.Count == 0 || _sectionStart && owner is not null ? model.MasterPageLists : 0);
            if (owner is not null) _sectionStart = false;
            for (var l = from; l < from + window; l++)
            {
                if (_used.Contains(l) || Address(l) != name) continue;
                if (owner is { } want && !Owner(want)) continue; // The list must sit at the owner's position.
                return l;
            }
            throw new Miss();
        }

        /// <summary>Whether the parent position of the list at the cursor is the owner's list and paragraph.</summary>
        private bool Owner((int List, int Paragraph) owner)
        {
            _probes++;
            LayoutCom.MovePos(h, MoveParentList, 0, 0); // Parent list
            LayoutCom.GetPos(h, out var list, out var para, out _);
            return list == owner.List && para == owner.Paragraph;
        }

        private string Address(int list)
        {
            _probes++;
            LayoutCom.SetPos(h, list, 0, 0);
            LayoutCom.GetPos(h, out var got, out _, out _);
            // HWP may put the cursor on a different list when the requested one does not exist;
            // that list is treated as having no name.
            if (got != list) return null; // Not a list — probing must not park the cursor on another cell.
            LayoutCom.KeyIndicator(h, out _, out _, out _, out _, out _, out _, out _, out var text);
            // The indicator text is read as "(name)..." and the name is what lies between the
            // opening parenthesis and the first closing one; text that is null, shorter than three
            // characters or not of that form gives no name, and such a list never matches a cell.
            var i = (text ?? "").IndexOf(')');
            return text is { Length: > 2 } && text[0] == '(' && i > 1 ? text.Substring(1, i - 1) : null;
        }

        private string First(HwpxTable table) => Name(table.Cells.OrderBy(c => c.Index).First());
        private static string Name(HwpxCell cell)
        {
            var col = "";
            // Builds the spreadsheet-style column letters from the zero-based column with
            // bijective base 26, so column 0 is "A", 25 is "Z", 26 is "AA" and 27 is "AB"; the row
            // is shown one-based, so column 27, row 4 gives "AB5".
            for (var c = cell.Col + 1; c > 0; c = (c - 1) / 26)
            {
                col = (char)('A' + (c - 1) % 26) + col;
            }
            return col + (cell.Row + 1);
        }
    }
}
