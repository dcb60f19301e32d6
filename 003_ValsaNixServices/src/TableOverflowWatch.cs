using System.Collections.Concurrent;
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>Remembers no-split tables whose rendered page is known.</summary>
public sealed class TableOverflowWatch
{
    public sealed record Place(int Page, double Bottom, double BodyEnd,
    double PaperEnd, string Kind, DateTime At);

    /// <summary>An edit mine will return long before this. A stale place must not
    /// keep warning after many unrelated page breaks in one app run.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<(HwpDocumentKey, int), Place> _tables = new();
    private readonly Func<DateTime> _now;

    public TableOverflowWatch(Func<DateTime> now = null)
    {
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>Read-only audits see the current document. Unknown tables are removed:
    /// a made-up page/bottom is worse than no warning.</summary>
    public void FromOutline(HwpDocumentKey doc, IReadOnlyList<PageOutline> outline)
    {
        // Drops every entry for this document before refilling, so a table missing from the new
        // outline leaves no stale place behind.
        foreach (var k in _tables.Keys.Where(k => k.Item1 == doc).ToList())
        {
            _tables.TryRemove(k, out _);
        }
        var now = _now();
        foreach (var count in outline)
        {
            foreach (var block in count.Blocks)
            {
                // Only a table that does not split is recorded: inline, or with page break NONE,
                // and lying on a single page.
                if (block.TablePlacement is not { } table || !(table.TreatAsChar
                    || table.PageBreak == "NONE")
                    || table.FirstPage != table.LastPage)
                {
                    continue;
                }
                // Bottom is block.Top plus block.Height. BodyEnd is the body top plus the body
                // height, and PaperEnd is the page height.
                _tables[(doc, table.TableIndex)] = new Place(count.Page,
                    block.Top + block.Height, count.BodyTop + count.BodyHeight, count.Height,
                    table.TreatAsChar ? "inline-table-no-split" : "table-no-split", now);
            }
        }
    }

    /// <returns>Before and after when this is a no-split table and the exact
    /// position delta is known. A matching table attribute alone is not enough:
    /// separate nested tables both count as TableControl 0 on the same page.</returns>
    public (Place Before, Place After)? Moved(HwpDocumentKey doc, int table,
        double byMm)
    {
        // An entry older than MaxAge gives no result, but it stays stored until the next
        // FromOutline for that document.
        if (!_tables.TryGetValue((doc, table), out var old)
        || _now() - old.At > MaxAge)
        {
            return null;
        }
        // Shifts only Bottom and keeps the original time stamp, so repeated moves still age out
        // after MaxAge from the last audit.
        var moved = old with { Bottom = old.Bottom + byMm };
        _tables[(doc, table)] = moved;
        return (old, moved);
    }
}
