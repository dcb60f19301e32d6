using System.Linq;

using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>
///     Remembers what an outline, or the last set_cell_text, said about a table cell's spare lines.
///     After the next set_cell_text on that cell it compares that against whether the cell's height
///     actually grew, and reports when the two disagree.
///     Kept per document, so two open documents never share a prediction.
/// </summary>
public sealed class CellPredictions
{
    /// <summary>
    ///     A prediction older than this is not checked.
    /// </summary>
    public static readonly System.TimeSpan MaxAge = System.TimeSpan.FromMinutes(10);

    /// <summary>
    ///     Height increase, in HWP units, beyond which a cell counts as having grown.
    /// </summary>
    public const int Grew = 20;

    private readonly System.Func<System.DateTime> _now;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.ValueTuple<HwpDocumentKey, int, int>,
        Prediction> _cells = new();

    /// <summary>
    ///     When a case note was last allowed for each document.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<HwpDocumentKey, System.DateTime> _lastCase = new();

    public CellPredictions(System.Func<System.DateTime>? now = null)
    {
        // Injectable clock so age and rate limits can be driven by a fixed time.
        _now = now ?? (() => System.DateTime.Now);
    }

    /// <summary>
    ///     Records the spare lines the outline gives for each table cell, replacing whatever was
    ///     predicted for this document before.
    /// </summary>
    public void FromOutline(HwpDocumentKey doc, System.Collections.Generic.IReadOnlyList<PageOutline> outline)
    {
        // Clearing first means cells missing from the new outline keep no old prediction.
        Forget(doc);
        var at = _now();
        var cells = outline
            .SelectMany(p => p.Blocks.Where(b => b.Kind == "표" && b.Location.StartsWith("표 "))
                .Select(b => (Page: p, Block: b)))
            .SelectMany(x => x.Block.Cells.Select(c => (
                Table: int.TryParse(x.Block.Location[2..], out var t) ? t : -1,
                Cell: c,
                Tall: c.Height > x.Page.BodyHeight + 0.5)))
            .Where(x => x.Table >= 0)
            .GroupBy(x => (x.Table, x.Cell.CellIndex));
        foreach (var e in cells)
        {
            // A cell taller than the page body is not a size to compare against, and a cell seen
            // more than once gives no single answer.
            if (e.Count() > 1 || e.First().Tall || e.First().Cell.SpareLines is not { } spare) continue;
            _cells[(doc, e.Key.Table, e.Key.CellIndex)] =
                new Prediction(e.First().Cell.Lines, spare, Row(e.First().Cell.Address), "outline", at);
        }
    }

    /// <summary>
    ///     Drop what is predicted for one document.
    /// </summary>
    public void Forget(HwpDocumentKey doc)
    {
        foreach (var key in _cells.Keys.Where(k => k.Item1 == doc).ToList()) _cells.TryRemove(key, out _);
    }

    /// <summary>
    ///     Compares a set_cell_text result with what was predicted for that cell. Returns a case note
    ///     when the height moved the other way than the prediction said, otherwise null. Predictions
    ///     for the rest of the row are dropped, and the result becomes the cell's new prediction.
    /// </summary>
    public object? Check(HwpDocumentKey doc, CellTextResult written)
    {
        object? result = null;
        // The prediction is removed whether or not it is checked, so a stale or unapplied write
        // never leaves it to be compared again later.
        if (_cells.TryRemove((doc, written.TableIndex, written.CellIndex), out var predicted)
            && _now() - predicted.At < MaxAge
            && written.Applied
            && written.HeightBefore is { } before && written.HeightAfter is { } after)
        {
            var spent = written.LineCount - predicted.Lines;
            var grew = after - before > Grew;
            // Only a miss of half a line or more counts, and only when growth disagrees with
            // whether the new lines exceeded the spare ones; e.g. 3 predicted lines, 1.0 spare, 5
            // written gives spent 2, so the row should grow.
            if (System.Math.Abs(spent - predicted.Spare) >= 0.5 && grew != spent > predicted.Spare)
                result = new
                {
                    source = predicted.Source,
                    table = written.TableIndex,
                    cell = written.CellIndex,
                    address = written.Address,
                    lines = predicted.Lines,
                    newLineCount = written.LineCount,
                    spare = predicted.Spare,
                    heightBeforeMm = Mm(before),
                    heightAfterMm = Mm(after),
                    expected = spent > predicted.Spare ? "행이 늘어남" : "칸 안에 들어감",
                    observed = grew ? "행이 늘어남" : "칸 안에 들어감"
                };
        }

        // Writing one cell can change the height of its whole row, so every prediction for that
        // row of the same table is dropped, including this cell's.
        if (Row(written.Address) is { } row)
            foreach (var key in _cells
                         .Where(c => c.Key.Item1 == doc && c.Key.Item2 == written.TableIndex &&
                                     c.Value.Row == row)
                         .Select(c => c.Key).ToList())
                _cells.TryRemove(key, out _);

        // Recorded after the row is cleared, so the new prediction for this cell survives the
        // sweep.
        if (written.Applied && written.SpareLines is { } spareNow)
            _cells[(doc, written.TableIndex, written.CellIndex)] =
                new Prediction(written.LineCount, spareNow, Row(written.Address), "set_cell_text", _now());

        return result;
    }

    /// <summary>Allows at most one case note per document every five minutes.</summary>
    public bool MayKeepCase(HwpDocumentKey doc)
    {
        var now = _now();
        // The time is stored only when a note is allowed, so repeated refusals do not push the
        // window forward.
        if (_lastCase.TryGetValue(doc, out var when) && now - when < System.TimeSpan.FromMinutes(5)) return false;
        _lastCase[doc] = now;
        return true;
    }

    private static int? Row(string address)
    {
        var letters = address.TakeWhile(char.IsLetter).Count();
        // Row is the digits after the leading letters, so "B12" gives 12; an address with no
        // letters or a non-numeric tail gives null and clears no row.
        return letters > 0 && int.TryParse(address[letters..], out var n) ? n : null;
    }

    private static double Mm(int hwpunit)
    {
        // 7200 HWP units per inch, so 7200 units is 25.4 mm.
        return System.Math.Round(hwpunit * 25.4 / 7200, 1);
    }

    /// <summary>What was said about one cell, kept until something checks it against a set_cell_text.</summary>
    public sealed record Prediction(int Lines, double Spare, int? Row, string Source, System.DateTime At);
}
