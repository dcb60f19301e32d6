/*
 * Plans new column widths for a table from the text in its cells. Cells turns the layout model
 * into FitCell and FitParagraph records: word widths, per-character edges, margins, nested objects
 * and, in forms, row height floors. Plan takes those records and works out a minimum and a natural
 * width for each column. It then refines two starting layouts through Climb, Unwrap, Settle, Steps
 * and a second Climb, and can even out groups of columns afterwards. Every candidate is scored by
 * Measure, which simulates line breaking with LineStarts and is ranked by Better. The static
 * CharacterCut flag changes how LineStarts breaks overlong words for every caller at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNix.Services;

// Decides column widths for an HWPX table from the text it holds — so that no
// column is left so wide that its neighbours fall into the narrow band where a
// Korean word breaks one syllable per line, and none is left so narrow that its
// own words break that way.

namespace ValsaNix.Services
{
    public static class TableColumnFit
    {
        // About one millimetre in HWP units (1/7200 inch).
        public const int Step = 283;

        // The narrowest width given to a column that holds text (14 pt).
        private const int Narrowest = 1400;

        /// <summary>
        /// When true, LineStarts breaks a word wider than the line at the character boundaries
        /// stored in the paragraph's Edges. When false, it cuts by width alone and estimates the
        /// character position. The field is static and writable, so a change affects every later
        /// measurement in the process.
        /// </summary>
        internal static bool CharacterCut = true;

        /// <summary>
        /// Returns the current and planned widths, the kept-column mask, and the heights and line
        /// counts before and after. If the caller gives no total and the plan neither groups
        /// columns nor strictly beats the current layout, the current widths are returned
        /// unchanged. Columns listed in keep, and columns with only empty cells over them, are
        /// never resized.
        /// </summary>
        public static ColumnFitPlan Plan(int cols, int[] current, IReadOnlyList<FitCell> cells, int? total = null,
            IReadOnlyCollection<int> keep = null, FitOptions options = null)
        {
            options ??= FitOptions.Default;
            if (options.AllowHeaderWrap)
            {
                // Turning header cells into body cells here means a header that wraps adds nothing
                // to the penalty that RowHeightsCost charges for header lines.
                cells = cells.Select(c => c.Header ? c with { Header = false } : c).ToList();
            }

            int width = total ?? current.Sum();

            // A column stays as it is when asked to, or when every cell over it is empty.
            var kept = new bool[cols];
            for (int c = 0; c < cols; c++)
            {
                // All is true over an empty sequence, so a column that no cell covers is also kept
                // at its current width.
                kept[c] = (keep != null && keep.Contains(c))
                    || cells.Where(x => x.Col <= c && c < x.Col + x.ColSpan).All(x => x.Empty);
            }

            var min = new int[cols];
            var natural = new int[cols];
            var single = new bool[cols];
            foreach (FitCell cell in cells.Where(x => x.ColSpan == 1 && x.Col < cols))
            {
                single[cell.Col] = true;
                // min is the widest single word plus its indent, so a narrower column would cut
                // that word. natural is the width that fits the whole paragraph on one line. Both
                // take the maximum over all single-span cells in the column.
                min[cell.Col] = Math.Max(min[cell.Col], Need(cell, Longest));
                natural[cell.Col] = Math.Max(natural[cell.Col], Need(cell, OneLine));
            }
            for (int c = 0; c < cols; c++)
            {
                // A column that has a single-span cell gets at least Narrowest. A column covered
                // only by spanning cells starts at the smaller of its current width and Narrowest;
                // Spread below raises it only as far as its spans need.
                min[c] = single[c] ? Math.Max(min[c], Narrowest) : Math.Min(current[c], Narrowest);
            }
            // Spanning cells are handled after single-span ones, so Spread only adds what the
            // spanned columns still lack together. Empty spanning cells are skipped.
            foreach (FitCell cell in cells.Where(x => x.ColSpan > 1 && !x.Empty))
            {
                Spread(min, cell, Need(cell, Longest), cols);
                Spread(natural, cell, Need(cell, OneLine), cols);
            }
            for (int c = 0; c < cols; c++)
            {
                // Keeps natural at or above min, so natural[c] - min[c] used as stretch below is
                // never negative.
                natural[c] = Math.Max(natural[c], min[c]);
            }

            int fixedWidth = Enumerable.Range(0, cols).Where(c => kept[c]).Sum(c => current[c]);
            List<int> free = Enumerable.Range(0, cols).Where(c => !kept[c]).ToList();
            int room = width - fixedWidth;
            string[] reasons = Enumerable.Range(0, cols).Select(c => kept[c] ? "fixed" : "word").ToArray();

            // The raised floors are applied all or nothing. If the free columns' raised floors
            // together exceed the room, every floor stays as it was.
            if (options.ValueRoom)
            {
                int[] values = TableFitRoles.ValueFloors(cols, cells);
                int[] raised = Enumerable.Range(0, cols)
                    .Select(c => kept[c] ? min[c] : Math.Max(min[c], values[c]))
                    .ToArray();
                if (free.Sum(c => raised[c]) <= room)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (raised[c] > min[c])
                        {
                            min[c] = raised[c];
                            natural[c] = Math.Max(natural[c], min[c]);
                            reasons[c] = "value";
                        }
                    }
                }
            }

            FitCost before = Measure(current, cells);
            // With no column free to move, or no room left for the free columns, the current
            // widths come back with equal before and after costs, and Floors and EqualGroups are
            // left unset.
            if (free.Count == 0 || room <= 0)
            {
                return new ColumnFitPlan(current, current, kept, before.Height, before.Height, before.Lines, before.Lines);
            }

            // Two starting points: the current widths scaled to the room, and the
            // room shared out by how much text each column wants.
            var starts = new List<int[]>();
            int[] scaled = (int[])current.Clone();
            int freeWidth = free.Sum(c => current[c]);
            foreach (int c in free)
            {
                // The product is computed in long to avoid overflow. For example, free widths of
                // 3000 and 1000 with 8000 room become 6000 and 2000. If the free widths add up to
                // zero, the room is shared equally.
                scaled[c] = freeWidth == 0 ? room / free.Count : (int)((long)current[c] * room / freeWidth);
            }
            starts.Add(scaled);

            // This start is only tried when every free column can reach its minimum. If all
            // natural widths fit, each column gets its natural width, and Settle later hands out
            // what is left. Otherwise each column gets its minimum plus a share of the spare room
            // in proportion to its stretch. Example: min 2000 and 1000, natural 6000 and 2000,
            // room 5000: spare is 2000 and stretch is 5000, giving 3600 and 1400.
            if (room >= free.Sum(c => min[c]))
            {
                int[] byText = (int[])current.Clone();
                int stretch = free.Sum(c => natural[c] - min[c]);
                int spare = room - free.Sum(c => min[c]);
                foreach (int c in free)
                {
                    byText[c] = free.Sum(x => natural[x]) <= room
                        ? natural[c]
                        : min[c] + (stretch == 0 ? spare / free.Count : (int)((long)spare * (natural[c] - min[c]) / stretch));
                }
                starts.Add(byText);
            }

            int[] best = null;
            FitCost bestCost = default;
            // Climb, Unwrap and Settle change the start array in place; Steps returns a new array.
            // Every later Climb move is a whole multiple of Step, so the stepped widths keep their
            // step offsets from the current widths.
            foreach (int[] start in starts)
            {
                Climb(start, free, min, cells);
                Unwrap(start, free, min, natural, cells);
                Settle(start, free, min, natural, cells, room);
                int[] stepped = Steps(start, current, free, width, min, cells);
                Climb(stepped, free, min, cells);
                FitCost cost = Measure(stepped, cells);
                // Better is strict, so when two starts tie, the one tried first (the scaled start)
                // is kept.
                if (best == null || Better(cost, bestCost))
                {
                    best = stepped;
                    bestCost = cost;
                }
            }

            List<IReadOnlyList<int>> equalGroups = null;
            IReadOnlyList<IReadOnlyList<int>> requested = options.Groups;
            // Requested groups keep only those with at least two columns, all in range. Each
            // column becomes a one-column item, and the group's body is taken to start at row 0.
            // Without requested groups, automatic groups are used only when AutoGroups is set.
            List<(List<TableFitRoles.Item> Items, int FirstBody)> groups = requested != null && requested.Count > 0
                ? requested
                    .Where(g => g.Count >= 2 && g.All(c => c >= 0 && c < cols))
                    .Select(g => (g.Order().Select(c => new TableFitRoles.Item(c, c + 1)).ToList(), 0))
                    .ToList()
                : options.AutoGroups
                    ? TableFitRoles.Groups(cols, cells)
                    : new List<(List<TableFitRoles.Item>, int)>();

            if (groups.Count > 0 && best != null)
            {
                // The tallest line height among all paragraphs sets how much total height evening
                // out a group may add.
                int lineHeight = cells.SelectMany(c => c.Paragraphs).Select(p => p.LineHeight).DefaultIfEmpty(0).Max();
                int firstBody = groups.Min(g => g.FirstBody);
                int[] plain = best;
                (int[] Widths, FitCost Cost)? chosen = null;
                // A candidate from Equalize is accepted only if no body cell (at or below the
                // earliest first-body row, not a header) gets more lines than under the plain
                // plan, the total height rises by at most one line, and the penalty does not rise.
                // Among accepted candidates, Better picks one.
                foreach (int[] even in TableFitRoles.Equalize(plain, min, groups.Select(g => g.Items), current, kept))
                {
                    FitCost cost = Measure(even, cells);
                    bool longer = cells
                        .Where(c => c.Row >= firstBody && !c.Header)
                        .Any(c => CellLines(c, even) > CellLines(c, plain));
                    if (!longer && cost.Height <= bestCost.Height + lineHeight && cost.Penalty <= bestCost.Penalty)
                    {
                        if (chosen == null || Better(cost, chosen.Value.Cost))
                        {
                            chosen = (even, cost);
                        }
                    }
                }
                if (chosen is { } pick)
                {
                    best = pick.Widths;
                    bestCost = pick.Cost;
                    // Each group is reported as the column indexes its items cover, from Start up
                    // to but not including End.
                    equalGroups = groups
                        .Select(g => (IReadOnlyList<int>)g.Items
                            .SelectMany(a => Enumerable.Range(a.Start, a.End - a.Start))
                            .ToList())
                        .ToList();
                }
            }

            // With an explicit total, the plan is returned even if it is no better, since the
            // widths have to add up to that total.
            if (!total.HasValue && equalGroups == null && !Better(bestCost, before))
            {
                best = current;
                bestCost = before;
            }

            // A kept column reports its current width as its floor with the reason "fixed". The
            // other columns report min together with "word" or "value".
            return new ColumnFitPlan(current, best, kept, before.Height, bestCost.Height, before.Lines, bestCost.Lines)
            {
                Floors = Enumerable.Range(0, cols).Select(c => (kept[c] ? current[c] : min[c], reasons[c])).ToList(),
                EqualGroups = equalGroups,
            };
        }

        /// <summary>
        /// Compares costs in order: total height first, then bad-break penalty, then line count.
        /// Equal costs return false.
        /// </summary>
        private static bool Better(FitCost a, FitCost b)
        {
            return a.Height < b.Height
                || (a.Height == b.Height && (a.Penalty < b.Penalty || (a.Penalty == b.Penalty && a.Lines < b.Lines)));
        }

        private static int Longest(FitParagraph p)
        {
            // The later-line indent counts only when the paragraph has more than one word, because
            // a single word always sits on the first line.
            return p.LongestWord + Math.Max(p.FirstIndent, p.Words.Count > 1 ? p.LaterIndent : 0);
        }

        private static int OneLine(FitParagraph p)
        {
            return p.Full + p.FirstIndent;
        }

        /// <summary>
        /// Takes the widest paragraph under the chosen measure, adds its Extra and the cell's
        /// horizontal padding, lets a wider embedded object win, and subtracts Skew. A cell drawn
        /// wider than its grid columns therefore needs that much less grid width. With no
        /// paragraphs, the text part counts as 0.
        /// </summary>
        private static int Need(FitCell cell, Func<FitParagraph, int> text)
        {
            int paragraphs = cell.Paragraphs.Count == 0 ? 0 : cell.Paragraphs.Max(p => p.Extra + text(p));
            return Math.Max(cell.Objects, cell.Pad + paragraphs) - cell.Skew;
        }

        /// <summary>
        /// Shares a shortfall equally over the spanned columns, rounding each share up. Example:
        /// need 5000 over two columns of 1000 gives missing 3000 and +1500 each; missing 3001 gives
        /// +1501 each. Columns past cols are left out.
        /// </summary>
        private static void Spread(int[] widths, FitCell cell, int need, int cols)
        {
            List<int> span = Enumerable.Range(cell.Col, cell.ColSpan).Where(c => c < cols).ToList();
            int missing = need - span.Sum(c => widths[c]);
            if (missing > 0)
            {
                foreach (int c in span)
                {
                    widths[c] += (missing + span.Count - 1) / span.Count;
                }
            }
        }

        // Rounds each free column to whole steps from its current width, then
        // trims or widens so the table keeps its total width.
        private static int[] Steps(int[] widths, int[] current, List<int> free, int width, int[] min, IReadOnlyList<FitCell> cells)
        {
            int[] after = (int[])widths.Clone();
            foreach (int c in free)
            {
                // Math.Ceiling moves both directions toward the wider side. Example: current 5000
                // with target 5400 gives a change of +400, rounded up to 2 steps, so 5566. A
                // target of 4600 gives -400, which rounds to -1 step, so 4717.
                after[c] = current[c] + (int)Math.Ceiling((widths[c] - current[c]) / (double)Step) * Step;
            }

            // Counts the whole steps by which the rounded widths exceed the table width. Each pass
            // then removes one step from the column whose loss costs least, and among equal costs
            // the widest such column. A column already at its minimum cannot give, and the loop
            // stops early when no column can.
            int over = (int)Math.Round((after.Sum() - width) / (double)Step);
            for (; over > 0; over--)
            {
                int pick = free
                    .Where(c => after[c] - Step >= min[c])
                    .Select(c =>
                    {
                        after[c] -= Step;
                        FitCost cost = Measure(after, cells);
                        after[c] += Step;
                        return (Col: c, Cost: cost);
                    })
                    .OrderBy(x => x.Cost.Height)
                    .ThenBy(x => x.Cost.Penalty)
                    .ThenBy(x => x.Cost.Lines)
                    .ThenByDescending(x => after[x.Col])
                    .Select(x => x.Col)
                    .DefaultIfEmpty(-1)
                    .First();
                if (pick < 0)
                {
                    break;
                }
                after[pick] -= Step;
            }

            if (over < 0)
            {
                // When the rounded widths fall short, the widest free column takes up the whole
                // shortfall.
                after[free.OrderByDescending(c => after[c]).First()] -= over * Step;
            }
            return after;
        }

        // Moves width between pairs of free columns while that lowers the cost,
        // in ever smaller moves.
        private static void Climb(int[] widths, List<int> free, int[] min, IReadOnlyList<FitCell> cells)
        {
            // Each trial is compared with the latest accepted cost, so gains build up within a
            // pass.
            FitCost cost = Measure(widths, cells);
            // Move sizes run from 32 steps down to 1 step. Each size repeats full passes over
            // every ordered pair of free columns until a pass brings no gain, with at most 200
            // passes per size.
            foreach (int move in new[] { 32, 16, 8, 4, 2, 1 }.Select(k => k * Step))
            {
                for (int round = 0; round < 200; round++)
                {
                    bool improved = false;
                    foreach (int to in free)
                    {
                        foreach (int from in free)
                        {
                            // A donor may not drop below its minimum, and a receiver has no upper
                            // limit. Every move is a transfer, so the free columns' total never
                            // changes.
                            if (to == from || widths[from] - move < min[from])
                            {
                                continue;
                            }
                            widths[from] -= move;
                            widths[to] += move;
                            FitCost trial = Measure(widths, cells);
                            if (Better(trial, cost))
                            {
                                cost = trial;
                                improved = true;
                            }
                            else
                            {
                                widths[from] += move;
                                widths[to] -= move;
                            }
                        }
                    }
                    if (!improved)
                    {
                        break;
                    }
                }
            }
        }

        // Widens a column just enough to save a line, taking the width from one
        // other column or from the columns with the most slack.
        private static void Unwrap(int[] widths, List<int> free, int[] min, int[] natural, IReadOnlyList<FitCell> cells)
        {
            // Runs at most 50 rounds. Each round tries, for every free column still narrower than
            // its natural width, the smallest widening that saves a line. It then applies the
            // single best trial found that round; a round with no gain ends the loop.
            FitCost best = Measure(widths, cells);
            for (int round = 0; round < 50; round++)
            {
                int[] chosen = null;

                // best is shared across all trials in the round, so a later candidate must also
                // beat every earlier one to replace chosen.
                void Try(int[] candidate)
                {
                    FitCost cost = Measure(candidate, cells);
                    if (Better(cost, best))
                    {
                        best = cost;
                        chosen = (int[])candidate.Clone();
                    }
                }

                foreach (int c in free.Where(x => widths[x] < natural[x]))
                {
                    int was = widths[c];
                    int low = widths[c];
                    int high = natural[c];
                    widths[c] = high;
                    // Tests the full natural width first. If even that saves no line, the column
                    // is skipped.
                    bool helps = Measure(widths, cells).Lines < best.Lines;
                    if (helps)
                    {
                        // Binary search for the narrowest width that still saves a line, stopping
                        // within 141 units (about half a step); high always holds a width that
                        // saves one.
                        while (high - low > 141)
                        {
                            int mid = (low + high) / 2;
                            widths[c] = mid;
                            if (Measure(widths, cells).Lines < best.Lines)
                            {
                                high = mid;
                            }
                            else
                            {
                                low = mid;
                            }
                        }
                    }
                    widths[c] = was;
                    if (!helps)
                    {
                        continue;
                    }

                    // Rounds the needed widening up to whole steps. Example: was 5000 and high
                    // 5300 need 300, which becomes (300 + 282) / 283 = 2 steps, so delta is 566.
                    int delta = (high - was + Step - 1) / Step * Step;
                    // First option: take the whole delta from one other column, provided it stays
                    // at or above its minimum.
                    foreach (int other in free.Where(x => x != c && widths[x] - delta >= min[x]))
                    {
                        int[] pair = (int[])widths.Clone();
                        pair[c] += delta;
                        pair[other] -= delta;
                        Try(pair);
                    }

                    int[] spread = (int[])widths.Clone();
                    int left = delta;
                    // Second option: gather the delta from the other columns in order of most
                    // slack. Each slack is measured alone against the current widths and is a
                    // whole number of steps, like delta, so left can reach exactly zero. The
                    // result is tried only if the delta is fully covered.
                    foreach (var (other, slack) in free
                        .Where(x => x != c)
                        .Select(x => (Col: x, Room: Slack(widths, x, min[x], cells)))
                        .OrderByDescending(x => x.Room))
                    {
                        int take = Math.Min(slack, left);
                        spread[other] -= take;
                        left -= take;
                        if (left == 0)
                        {
                            break;
                        }
                    }
                    if (left == 0)
                    {
                        spread[c] += delta;
                        Try(spread);
                    }
                }

                if (chosen == null)
                {
                    break;
                }
                // Applies the round's best candidate before the next round looks for further line
                // savings.
                chosen.CopyTo(widths, 0);
            }
        }

        // How much a column can give up, in whole steps, without making the table worse.
        private static int Slack(int[] widths, int c, int min, IReadOnlyList<FitCell> cells)
        {
            // Binary search over k whole steps, from 0 to (width - min) / Step, for the largest
            // cut at which the current cost is not strictly better than the trial. Example: width
            // 5000 and min 3000 allow up to 7 steps.
            FitCost cost = Measure(widths, cells);
            int[] trial = (int[])widths.Clone();
            int low = 0;
            int high = Math.Max(0, (widths[c] - min) / Step);
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                trial[c] = widths[c] - mid * Step;
                if (Better(cost, Measure(trial, cells)))
                {
                    high = mid - 1;
                }
                else
                {
                    low = mid;
                }
            }
            return low * Step;
        }

        // Shrinks each free column as far as it goes at no cost, then shares the
        // room left over by natural width.
        private static void Settle(int[] widths, List<int> free, int[] min, int[] natural, IReadOnlyList<FitCell> cells, int room)
        {
            // cost is measured once before the loop. Each column's search is therefore judged
            // against the starting layout, not against the columns already shrunk.
            FitCost cost = Measure(widths, cells);
            foreach (int c in free)
            {
                int low = min[c];
                int high = widths[c];
                // Narrows toward the minimum while height, penalty and lines all stay no worse,
                // stopping within 141 units. The column ends at high, the narrowest width found to
                // cost nothing.
                while (high - low > 141)
                {
                    int mid = (low + high) / 2;
                    int was = widths[c];
                    widths[c] = mid;
                    FitCost trial = Measure(widths, cells);
                    bool same = trial.Height <= cost.Height && trial.Penalty <= cost.Penalty && trial.Lines <= cost.Lines;
                    widths[c] = was;
                    if (same)
                    {
                        high = mid;
                    }
                    else
                    {
                        low = mid;
                    }
                }
                widths[c] = high;
            }

            // The spare room is shared in proportion to natural width. Integer division can leave
            // a few units unassigned. A negative spare shrinks the columns in the same
            // proportions, and Math.Max guards against a zero total weight.
            int spare = room - free.Sum(c => widths[c]);
            long weight = free.Sum(c => (long)natural[c]);
            foreach (int c in free)
            {
                widths[c] += (int)((long)spare * natural[c] / Math.Max(1L, weight));
            }
        }

        /// <summary>
        /// A row's line count is the largest count among its single-row cells. Spanning cells, and
        /// cells in rows at or past rows, are ignored.
        /// </summary>
        public static int[] RowLineCounts(int[] widths, IReadOnlyList<FitCell> cells, int rows)
        {
            int[] counts = new int[rows];
            foreach (FitCell cell in cells.Where(c => c.RowSpan == 1 && c.Row < rows))
            {
                counts[cell.Row] = Math.Max(counts[cell.Row], CellLines(cell, widths));
            }
            return counts;
        }

        /// <summary>
        /// A paragraph with a fixed laid-out height counts its recorded lines, at least 1. Any
        /// other paragraph is broken at the cell's inner width minus its Extra.
        /// </summary>
        public static int CellLines(FitCell cell, int[] widths)
        {
            return cell.Paragraphs.Sum(p => p.FixedHeight > 0
                ? Math.Max(1, p.FixedLines)
                : Lines(p, cell.Inner(widths) - p.Extra));
        }

        /// <summary>
        /// Row floors are always applied here, so a form row kept tall by Cells never appears to
        /// get shorter.
        /// </summary>
        public static FitCost Measure(int[] widths, IReadOnlyList<FitCell> cells)
        {
            var (heights, lines, penalty) = RowHeightsCost(widths, cells, true);
            return new FitCost(heights.Sum(), penalty, lines);
        }

        /// <summary>
        /// Cells calls this with floors off to get the heights that the text alone needs.
        /// </summary>
        public static (int[], int) RowHeights(int[] widths, IReadOnlyList<FitCell> cells, bool floors = true)
        {
            var (heights, lines, _) = RowHeightsCost(widths, cells, floors);
            return (heights, lines);
        }

        /// <summary>
        /// The row count is the furthest row that any cell reaches. Spanning cells are held back
        /// until all single-row heights are known.
        /// </summary>
        private static (int[], int, int) RowHeightsCost(int[] widths, IReadOnlyList<FitCell> cells, bool floors)
        {
            int rows = cells.Count == 0 ? 0 : cells.Max(c => c.Row + c.RowSpan);
            int[] rowHeight = new int[rows];
            int lines = 0;
            int penalty = 0;
            var spanning = new List<(FitCell Cell, int Height)>();

            foreach (FitCell cell in cells)
            {
                int inner = cell.Inner(widths);
                int height = cell.PadV;
                int cellLines = 0;
                foreach (FitParagraph p in cell.Paragraphs)
                {
                    if (p.FixedHeight > 0)
                    {
                        cellLines += Math.Max(1, p.FixedLines);
                        height += p.FixedHeight;
                    }
                    else
                    {
                        List<(int, int)> starts = LineStarts(p, inner - p.Extra);
                        cellLines += starts.Count;
                        height += starts.Count * p.LineHeight;
                        // Every text paragraph adds its bad breaks to the penalty, whether or not
                        // it sits in a header.
                        penalty += BadBreaks(p, starts);
                    }
                }
                if (cell.Paragraphs.Count > 0)
                {
                    // Cells builds LineHeight from the line size plus its spacing, so the last
                    // paragraph's trailing spacing is taken off the cell's height.
                    height -= cell.Paragraphs[cell.Paragraphs.Count - 1].Spacing;
                }
                if (cell.Header)
                {
                    // A header adds one penalty point for each line beyond one per paragraph, so
                    // any wrap in a header costs extra.
                    penalty += Math.Max(0, cellLines - cell.Paragraphs.Count);
                }
                if (cell.ObjectHeight > 0)
                {
                    // An embedded object or picture keeps the cell at least as tall as the object
                    // plus the vertical padding.
                    height = Math.Max(height, cell.PadV + cell.ObjectHeight);
                }
                lines += cellLines;

                if (cell.RowSpan == 1)
                {
                    rowHeight[cell.Row] = Math.Max(rowHeight[cell.Row], Math.Max(height, floors ? cell.Floor : 0));
                }
                else
                {
                    spanning.Add((cell, height));
                }
            }

            // When a spanning cell needs more than its rows add up to, the last spanned row takes
            // the difference. Example: rows of 800 and 900 under a cell needing 2000 grow the
            // second row by 300.
            foreach (var (span, height) in spanning)
            {
                int last = Math.Min(span.Row + span.RowSpan, rows) - 1;
                int sum = Enumerable.Range(span.Row, last - span.Row + 1).Sum(i => rowHeight[i]);
                if (height > sum)
                {
                    rowHeight[last] += height - sum;
                }
            }

            return (rowHeight, lines, penalty);
        }

        /// <summary>
        /// Counts the lines that begin inside a word (a character offset above zero), plus one when
        /// the last line is a lone tail. A paragraph on one line costs nothing.
        /// </summary>
        public static int BadBreaks(FitParagraph p, List<(int, int)> starts)
        {
            if (starts.Count < 2)
            {
                return 0;
            }
            int cuts = starts.Count(s => s.Item2 > 0);
            return HasLoneTail(p, starts) ? cuts + 1 : cuts;
        }

        public static bool HasLoneTail(FitParagraph p, List<(int, int)> starts)
        {
            if (starts.Count < 2)
            {
                return false;
            }
            IReadOnlyList<string> units = p.Units;
            if (units == null)
            {
                return false;
            }

            // The last line is inside a word if it starts partway through a unit, or if the unit
            // before it ends without whitespace. The second case covers paragraphs split into
            // one-character units.
            var (unit, into) = starts[starts.Count - 1];
            bool inWord;
            if (into > 0)
            {
                inWord = true;
            }
            else if (unit > 0)
            {
                string previous = units[unit - 1];
                inWord = !char.IsWhiteSpace(previous[previous.Length - 1]);
            }
            else
            {
                inWord = false;
            }

            // The last line holds one word when no unit from its start up to the second-to-last
            // ends in whitespace. A trailing space on the final unit does not count.
            bool oneWord = !units.Skip(unit).Take(units.Count - unit - 1).Any(u => char.IsWhiteSpace(u[u.Length - 1]));
            string rest = string.Concat(units.Skip(unit));
            return IsLoneTail(rest.Substring(Math.Min(into, rest.Length)).TrimEnd(), inWord, oneWord);
        }

        public static HashSet<(int, int)> TailCells(IReadOnlyList<FitCell> cells, int[] widths)
        {
            return cells
                .Where(c => c.Paragraphs.Any(p => p.FixedHeight == 0 && HasLoneTail(p, LineStarts(p, c.Inner(widths) - p.Extra))))
                .Select(c => (c.Row, c.Col))
                .ToHashSet();
        }

        /// <summary>
        /// A tail is lone when it is one or two characters with no letter or digit, such as a stray
        /// full stop. It is also lone when it is a fragment of up to four characters that continues
        /// a word and is the only word on the line. The same three characters as a whole word on a
        /// new line do not count.
        /// </summary>
        public static bool IsLoneTail(string tail, bool inWord, bool oneWord)
        {
            if (tail.Length == 0)
            {
                return false;
            }
            if (tail.Length <= 2 && tail.All(c => !char.IsLetterOrDigit(c)))
            {
                return true;
            }
            return inWord && oneWord && tail.Length <= 4;
        }

        public static int Lines(FitParagraph p, int width)
        {
            return LineStarts(p, width).Count;
        }

        // Where each line starts: the word, and how many characters into it.
        public static List<(int, int)> LineStarts(FitParagraph p, int width)
        {
            var starts = new List<(int, int)> { (0, 0) };
            if (p.Words.Count == 0)
            {
                return starts;
            }

            // The first line loses the first-line indent but keeps at least one unit of room.
            int first = Math.Max(1, width - p.FirstIndent);
            // Later lines lose the later indent, unless that would leave less than a quarter of
            // the width; then they use the full width. Example: width 4000 and indent 3200 leave
            // 800, which is under 1000, so later lines get 4000.
            int later = width - p.LaterIndent < width / 4 ? Math.Max(1, width) : width - p.LaterIndent;
            int lines = 1;
            int Room() => lines == 1 ? first : later;

            int used = 0;
            int gaps = 0;
            for (int w = 0; w < p.Words.Count; w++)
            {
                var (size, gap) = p.Words[w];
                // A word wraps only when something is already on the line. Condense percent of the
                // spaces gathered on the line may be squeezed. Example: used 3800 including a 200
                // gap, size 400, Condense 50: 3800 + 400 - 100 = 4100 is over a room of 4000, so
                // the word wraps.
                if (used > 0 && used + size - gaps * p.Condense / 100 > Room())
                {
                    lines++;
                    used = 0;
                    gaps = 0;
                    starts.Add((w, 0));
                }

                int rest = size;
                int[] edges = CharacterCut ? p.Edges?[w] : null;
                // Needs at least two characters. From the current character, the loop takes as
                // many as fit in the room, always at least one, and records the next line's start
                // at that character index. It repeats until the remainder fits or only one
                // character is left.
                if (edges != null && edges.Length > 2 && size > Room())
                {
                    int from = 0;
                    int last = edges.Length - 1;
                    while (edges[last] - edges[from] > Room() && from < last - 1)
                    {
                        int to = from + 1;
                        while (to < last && edges[to + 1] - edges[from] <= Room())
                        {
                            to++;
                        }
                        from = to;
                        lines++;
                        gaps = 0;
                        starts.Add((w, from));
                    }
                    // rest becomes the width of the word's final piece, which stays on the current
                    // line.
                    rest = edges[last] - edges[from];
                }

                // Any part still wider than the room is chopped by width alone, and the character
                // offset is estimated from the width used so far, clamped to 1 to count - 1.
                // Example: size 9000, room 4000 and 6 characters: rest 5000 gives offset 3; rest
                // 1000 gives offset 5.
                while (rest > Room())
                {
                    rest -= Room();
                    lines++;
                    gaps = 0;
                    int count = p.Units?[w].Length ?? 1;
                    int into = (int)Math.Round((double)(count * (size - rest)) / Math.Max(1, size));
                    starts.Add((w, Math.Clamp(into, 1, Math.Max(1, count - 1))));
                }

                // The line carries the word's last piece plus its trailing gap. gaps records how
                // much of that space Condense may squeeze.
                used += rest;
                used += gap;
                gaps += gap;
            }
            return starts;
        }

        /// <summary>
        /// Converts each line start into a character position in the joined units text, by
        /// measuring the prefix up to the start. Math.Max keeps a slice from going negative.
        /// Without Units, every line comes out empty.
        /// </summary>
        public static List<string> LineTexts(FitParagraph p, int width)
        {
            IReadOnlyList<string> units = p.Units ?? Array.Empty<string>();

            string Upto(int unit, int into)
            {
                string head = string.Concat(units.Take(unit));
                return head + (unit < units.Count ? units[unit].Substring(0, Math.Min(into, units[unit].Length)) : "");
            }

            List<(int, int)> starts = LineStarts(p, width);
            string all = string.Concat(units);
            var texts = new List<string>();
            for (int i = 0; i < starts.Count; i++)
            {
                int from = Upto(starts[i].Item1, starts[i].Item2).Length;
                int to = i + 1 < starts.Count ? Upto(starts[i + 1].Item1, starts[i + 1].Item2).Length : all.Length;
                texts.Add(all.Substring(from, Math.Max(from, to) - from));
            }
            return texts;
        }

        public static int TypicalSlack(IEnumerable<int> slacks)
        {
            // Returns the median of the slacks with negatives treated as zero, and the upper
            // median for an even count. Example: -200, 100, 900, 400 sort to 0, 100, 400, 900,
            // giving 400.
            List<int> sorted = slacks.Select(x => Math.Max(0, x)).Order().ToList();
            return sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
        }

        public static bool IsForm(IReadOnlyList<FitCell> cells)
        {
            // A table with any empty cell counts as a form, and only forms get row floors in
            // Cells.
            return cells.Any(c => c.Empty);
        }

        public static List<FitCell> Cells(HwpxLayoutModel model, HwpxTable table)
        {
            var fit = new List<FitCell>();
            // grid holds the table's width per column. It is used both for Skew and for measuring
            // form rows.
            int[] grid = PageOutlineBuilder.Sizes(table.Cols, table.Cells.Select(c => (c.Col, c.ColSpan, c.Width)), table.Width, false);

            foreach (HwpxCell cell in table.Cells)
            {
                List<HwpxLayoutParagraph> paragraphs = model.Paragraphs
                    .Where(p => p.TableIndex == table.Index && p.CellIndex == cell.Index)
                    .ToList();

                // The widest nested table in this cell, including its outer margins, or the widest
                // picture. The cell's side margins are added so that the value compares with Pad
                // plus text in Need.
                int objects = model.Tables
                    .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index)
                    .Select(t => t.Width + t.OutMarginLeft + t.OutMarginRight)
                    .DefaultIfEmpty(0)
                    .Max();
                objects = Math.Max(objects, cell.Pictures.Select(p => p.Width).DefaultIfEmpty(0).Max());
                if (objects > 0)
                {
                    objects += cell.MarginLeft + cell.MarginRight;
                }

                int inner = cell.Width - cell.MarginLeft - cell.MarginRight;
                var fitParagraphs = new List<FitParagraph>();
                foreach (HwpxLayoutParagraph para in paragraphs)
                {
                    HwpxLineSeg first = para.Lines.Count > 0 ? para.Lines[0] : null;
                    // Line height is the first line's size plus its spacing, or 1600 when the
                    // paragraph has no line segments.
                    int lineHeight = first == null ? 1600 : first.VertSize + first.Spacing;
                    // Extra is the part of the inner width that the first line did not use: the
                    // right-hand gap plus the left offset plus HeadWidth. Example: inner 10000,
                    // HorzPos 500, HorzSize 9000 give 500 + 500 = 1000.
                    int extra = Math.Max(0, first == null || first.HorzSize <= 0 ? 0 : inner - first.HorzSize - first.HorzPos)
                        + Math.Max(0, first?.HorzPos ?? 0);
                    extra += para.HeadWidth;

                    var (words, units, edges) = Words(model, para);
                    HwpxLineSeg last = para.Lines.Count > 0 ? para.Lines[para.Lines.Count - 1] : null;
                    // A paragraph holding a layout object keeps its laid-out height, from the top
                    // of the first line to the bottom of the last including spacing. Line breaking
                    // is then skipped for it.
                    int fixedHeight = para.HasLayoutObject && first != null && last != null
                        ? last.VertPos + last.VertSize + last.Spacing - first.VertPos
                        : 0;

                    fitParagraphs.Add(new FitParagraph(words, extra, lineHeight,
                        model.Indents.GetValueOrDefault(para.ParaShapeId),
                        model.Condense.GetValueOrDefault(para.ParaShapeId))
                    {
                        Units = units,
                        Edges = edges,
                        Spacing = last?.Spacing ?? 0,
                        FixedHeight = fixedHeight,
                        FixedLines = para.Lines.Count,
                    });
                }

                int span = Math.Max(1, cell.ColSpan);
                int gridWidth = Enumerable.Range(cell.Col, span).Where(i => i < grid.Length).Sum(i => grid[i]);
                // Skew is how much wider the cell is drawn than its grid columns, and it is
                // dropped when it exceeds half the grid width. Example: grid 4000 and cell 4300
                // give 300; a cell of 7000 gives 3000, which is over 2000, so 0.
                int skew = cell.Width - gridWidth;
                if (Math.Abs(skew) * 2 > gridWidth)
                {
                    skew = 0;
                }

                // Object height is the tallest nested table including vertical margins, or the
                // tallest picture; a picture that is not inline adds its positive vertical offset.
                int objectHeight = Math.Max(
                    model.Tables
                        .Where(t => t.ParentTable == table.Index && t.ParentCell == cell.Index)
                        .Select(t => HwpComService.Tall(t) + t.OutMarginTop + t.OutMarginBottom)
                        .DefaultIfEmpty(0)
                        .Max(),
                    cell.Pictures
                        .Select(p => (p.Inline ? 0 : Math.Max(0, p.VertOffset)) + p.Height)
                        .DefaultIfEmpty(0)
                        .Max());

                fit.Add(new FitCell(cell.Row, cell.Col, Math.Max(1, cell.RowSpan), span,
                    cell.MarginLeft + cell.MarginRight, cell.MarginTop + cell.MarginBottom,
                    fitParagraphs, objects, skew)
                {
                    ObjectHeight = objectHeight,
                    Text = string.Join(" ", paragraphs.Select(p => p.Text.Replace("\uFEFF", "").Trim())).Trim(),
                    Header = cell.Header || (table.RepeatHeader && cell.Row == 0),
                });
            }

            if (!IsForm(fit))
            {
                return fit;
            }

            // In a form, a row drawn much taller than its text needs keeps that height.
            int[] need = RowHeights(grid, fit, false).Item1;

            int RowHeight(int r) => table.Cells
                .Where(c => c.Row == r && c.RowSpan <= 1)
                .Select(c => c.Height)
                .DefaultIfEmpty(0)
                .Max();

            // The typical slack is the median of how much taller each row is drawn than its text
            // needs.
            int slack = TypicalSlack(Enumerable.Range(0, need.Length).Select(r => RowHeight(r) - need[r]));
            for (int r = 0; r < need.Length; r++)
            {
                int height = RowHeight(r);
                // A row drawn more than 566 units (about two steps) beyond the typical slack gets
                // its drawn height as a floor on each of its single-row cells. Example: needs of
                // 2000, 2000, 2000 drawn as 2300, 2300, 5000 give slack 300, and only the third
                // row, 3000 over, gets a floor of 5000.
                if (height - need[r] > slack + 566)
                {
                    for (int i = 0; i < fit.Count; i++)
                    {
                        if (fit[i].Row == r && fit[i].RowSpan == 1)
                        {
                            fit[i] = fit[i] with { Floor = height };
                        }
                    }
                }
            }
            return fit;
        }

        private static (List<(int, int)>, List<string>, List<int[]>) Words(HwpxLayoutModel model, HwpxLayoutParagraph p)
        {
            var words = new List<(int, int)>();
            var units = new List<string>();
            var edges = new List<int[]>();
            string text = p.Text.Replace("\uFEFF", "");
            // offset is the number of U+FEFF characters removed. ShapeAt adds it to indices in the
            // stripped text when looking up character shapes.
            int offset = p.Text.Length - text.Length;
            // An empty or all-space paragraph, or a model without character shapes, yields no
            // words; LineStarts then returns a single start.
            if (string.IsNullOrWhiteSpace(text) || model.CharShapes.Count == 0)
            {
                return (words, units, edges);
            }

            HwpxCharShape ShapeAt(int at)
            {
                // The shape id is looked up at the index, clamped to the last id. A missing id
                // falls back to the model's first character shape.
                if (p.CharShapeIds.Count > 0
                    && model.CharShapes.TryGetValue(p.CharShapeIds[Math.Min(at, p.CharShapeIds.Count - 1)], out HwpxCharShape shape))
                {
                    return shape;
                }
                return model.CharShapes.Values.First();
            }

            int Advance(int from, int to) =>
                HancomTextWidth.Width(text.Substring(from, to - from), k => ShapeAt(offset + from + k), false);

            bool IsLatin(int at) => HancomTextWidth.LangOf(text[at]) == "latin";

            // When the paragraph shape is listed, each non-Latin character becomes its own word,
            // so a line may wrap between any two of them. Latin runs stay whole words.
            bool byCharacter = model.HangulByCharacter.Contains(p.ParaShapeId);
            int i = 0;
            while (i < text.Length)
            {
                int start = i;
                if (text[i] == ' ')
                {
                    while (i < text.Length && text[i] == ' ')
                    {
                        i++;
                    }
                }
                else if (byCharacter && !IsLatin(i))
                {
                    i++;
                }
                else
                {
                    while (i < text.Length && text[i] != ' ' && (!byCharacter || IsLatin(i)))
                    {
                        i++;
                    }
                }
                int end = i;

                // A run of spaces becomes the trailing gap of the word before it and is appended
                // to that word's unit. Leading spaces become a word of their own width, with zero
                // gap and a one-element edges array.
                if (text[start] == ' ')
                {
                    int space = Advance(start, end);
                    if (words.Count > 0)
                    {
                        int lastWord = words.Count - 1;
                        words[lastWord] = (words[lastWord].Item1, words[lastWord].Item2 + space);
                        units[units.Count - 1] = units[units.Count - 1] + text.Substring(start, end - start);
                    }
                    else
                    {
                        words.Add((space, 0));
                        units.Add(text.Substring(start, end - start));
                        edges.Add(new int[1]);
                    }
                }
                else
                {
                    // edges holds the running advance at each character boundary, one more entry
                    // than there are characters. A surrogate pair is measured at its high half,
                    // and the low half adds nothing, so the offsets still match the characters in
                    // units.
                    int[] edge = new int[end - start + 1];
                    for (int n = start; n < end; n++)
                    {
                        int next = char.IsHighSurrogate(text[n]) && n + 1 < end ? n + 2 : n + 1;
                        edge[n - start + 1] = edge[n - start] + (char.IsLowSurrogate(text[n]) ? 0 : Advance(n, next));
                    }
                    words.Add((edge[edge.Length - 1], 0));
                    units.Add(text.Substring(start, end - start));
                    edges.Add(edge);
                }
            }
            return (words, units, edges);
        }
    }
}
