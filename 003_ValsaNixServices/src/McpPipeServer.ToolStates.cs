/*
 * Holds the per-call state objects behind McpPipeServer's document tools: inserting lines after a
 * marker, color search and restyle, paragraph and table edits, border and column layout, styled
 * find-and-replace, file insertion, handing the document to and from the user, and live-document
 * attach. Each object's public fields are filled by the caller first. Its internal methods then
 * forward those fields to HwpComService or to the server, so a method reads whatever the fields
 * hold at the moment it is called. Some classes cache a delegate field on first use and reuse it
 * on later calls. The three records carry result rows built from the tool output.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class McpPipeServer : IDisposable
{
    /// <summary>
    /// One row of a replace preview: the location fields of a StyledChange plus an optional context
    /// snippet, built by ReplacePreviewState.WithContext and filtered by
    /// ReplacePreviewState.Matches.
    /// </summary>
    private sealed record ChangeRow(string @where, int list, int paragraph, int start, int end, int? table, int? cell, int? hostList, int? hostParagraph, string context);

    /// <summary>
    /// Pairs a table's position in the inserted source (sourceIndex = sourceFirst + k) with its
    /// index and size in the target document.
    /// </summary>
    private sealed record TableRow(int sourceIndex, int index, int rows, int columns, int? page);

    /// <summary>
    /// Describes a picture found after a file insert; Source is the paired source picture's file,
    /// or null when pictures could not be paired.
    /// </summary>
    private sealed record PictureRow(int List, int Paragraph, int Picture, int? TableIndex, int? CellIndex, int? Page, double? WidthMm, double? HeightMm, string Source);

    private sealed partial class InsertAfterFormat
    {
        /// <summary>
        /// Builds per-line specs only when the insert is styled or per-line arguments were given;
        /// otherwise lines stays null and native.InsertAfter receives only the raw content and the
        /// shared formatting flags.
        /// </summary>
        internal InsertAfterResult Insert()
        {
            IReadOnlyList<InsertLineSpec> list = null;
            if (styled || insertAfter.lineArgs != null)
            {
                // Paragraph styles are read from the document only for styled inserts; otherwise
                // the list is empty, so the style-shape merge further down never finds a match.
                IReadOnlyList<HwpStyleInfo> styles = ((!styled) ? Array.Empty<HwpStyleInfo>() : insertAfter.native.ParagraphStyles(insertAfter.doc));
                JsonNode jsonNode = insertAfter.arguments?["style"];
                // The top-level "style" argument resolves to a single style id that becomes the
                // default for every line without its own style.
                int? all = ((jsonNode != null) ? new int?(McpPipeServer.ResolveStyleArg(styles, jsonNode).Id) : ((int?)null));
                // CRLF is replaced before lone CR, so "a\r\nb\rc" becomes "a\nb\nc" and splits
                // into three lines; replacing CR first would turn each CRLF into two newlines and
                // add a blank line.
                string s = insertAfter.content.Replace("\r\n", "\n").Replace('\r', '\n');
                // Without per-line arguments, one leading and one trailing newline are trimmed, so
                // "\nA\nB\n" yields the lines A and B; with lineArgs the text is left as given, so
                // line i keeps lining up with lineArgs[i].
                if (insertAfter.lineArgs == null && s.StartsWith('\n'))
                {
                    s = s[1..];
                }

                if (insertAfter.lineArgs == null && s.EndsWith('\n'))
                {
                    s = s[..^1];
                }

                list = s.Split('\n').Select((string text, int i) =>
                {
                    // A line's own style argument overrides the document-wide default resolved
                    // above.
                    JsonNode lineStyle = insertAfter.lineArgs?[i]?["style"];
                    int? style = lineStyle != null ? new int?(McpPipeServer.ResolveStyleArg(styles, lineStyle).Id) : all;
                    // A shape request that reports IsEmpty is treated the same as no request.
                    ParagraphShapeRequest shape = (lineShapes?[i] is { IsEmpty: false } paragraphShapeRequest) ? paragraphShapeRequest : null;
                    // If the chosen style carries a paragraph shape, StyleShape combines it with
                    // the line's explicit shape, and the combined request replaces the explicit
                    // one.
                    if (style is int sid && styles.FirstOrDefault((HwpStyleInfo x) => x.Id == sid)?.ParaShape is { } m)
                    {
                        shape = McpPipeServer.StyleShape(m, shape);
                    }

                    return new InsertLineSpec(text, style, shape);
                }).ToList();
            }

            // The state fields are copied into locals and passed in one call; lines is null
            // whenever the line-spec step was skipped.
            HwpComService native = insertAfter.native;
            HwpDocumentInfo doc = insertAfter.doc;
            string marker = insertAfter.marker;
            InsertScope scope = insertAfter.scope;
            string content = insertAfter.content;
            bool hanging = this.hanging;
            int? color = this.color;
            bool colorHead = this.colorHead;
            ParagraphShapeRequest paraShape = this.paraShape;
            bool answerStyle = this.answerStyle;
            IReadOnlyList<InsertLineSpec> lines = list;
            // The capture delegate is cached on insertAfter, so a repeated Insert on the same state reuses
            // one closure. It records the undo "before" image of a single paragraph.
            Func<int, int, UndoBlockBefore> captureBefore = insertAfter.captureBefore ?? (insertAfter.captureBefore = (int list, int para) => insertAfter.native.CaptureUndoBefore(insertAfter.doc, list, para, para));
            InsertAfterResult insertAfterResult = native.InsertAfter(doc, marker, scope, content, hanging, color, colorHead, paraShape, answerStyle, lines, captureBefore);
            // An undo "after" image is taken only when exactly one insert happened and a
            // before-image exists. In every other case, including zero or several inserts,
            // insertAfter.undo is reset to null.
            insertAfter.undo = (insertAfterResult.Inserted == 1 && insertAfterResult.UndoBefore is { } undoBefore) ? insertAfter.native.CaptureUndoAfter(insertAfter.doc, undoBefore) : null;
            return insertAfterResult;
        }
    }

    /// <summary>
    /// Drives a color restyle: ScanBefore and ScanAfter run the same FindColor search on the color
    /// string, so their results can be compared around ReplaceShape. ReplaceShape itself matches on
    /// the integer findBgr, so both fields must be set.
    /// </summary>
    private sealed class ColorState
    {
        public HwpComService native;

        public HwpDocumentInfo doc;

        public string color;

        /// <summary>
        /// Caps how many places ListPlaces returns; zero or a negative value yields an empty
        /// listing.
        /// </summary>
        public int limit;

        public int findBgr;

        public CharShapeRequest shape;

        internal ColorScan ScanBefore()
        {
            return this.native.FindColor(this.doc, this.color);
        }

        /// <summary>
        /// Returns a deferred query of anonymous rows with lowercase names, so the scan's Places
        /// are only enumerated when the result is read.
        /// </summary>
        internal object ListPlaces(ColorScan scan)
        {
            return from p in scan.Places.Take(this.limit)
                   select new { @where = p.Where, list = p.List, paragraph = p.Paragraph, tableIndex = p.TableIndex, cellIndex = p.CellIndex, text = p.Text };
        }

        internal bool ReplaceShape()
        {
            return this.native.ReplaceColorShape(this.doc, this.findBgr, this.shape);
        }

        internal ColorScan ScanAfter()
        {
            return this.native.FindColor(this.doc, this.color);
        }
    }

    private sealed class DeleteParagraphState
    {
        public HwpComService native;

        public HwpDocumentInfo doc;

        public int list;

        public int paragraph;

        public string expected;

        public bool pictures;

        public bool objects;

        /// <summary>
        /// The span is read before the delete because the paragraph no longer exists afterwards.
        /// When a span was read, a single paragraph at the index DeletionGuard derives from the
        /// deleted one is fingerprinted.
        /// </summary>
        internal (DeleteParagraphResult deletion, DeletedSpan removed, string mergedFingerprint) Delete()
        {
            DeletedSpan deletedSpan = this.native.ReadDeletedSpan(this.doc, this.list, this.paragraph);
            DeleteParagraphResult item = this.native.DeleteParagraph(this.doc, this.list, this.paragraph, this.expected, this.pictures, this.objects);
            int num = HwpComService.DeletionGuard(this.paragraph);
            string item2 = null;
            if (deletedSpan != null)
            {
                try
                {
                    // Argument and invalid-operation failures while fingerprinting leave
                    // mergedFingerprint null without undoing the delete; any other exception
                    // propagates.
                    item2 = this.native.Fingerprint(this.doc, this.list, num, num);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                }
            }

            return (deletion: item, removed: deletedSpan, mergedFingerprint: item2);
        }
    }

    private sealed class TableLinesState
    {
        public JsonNode arguments;

        public HwpComService native;

        public HwpDocumentInfo doc;

        public int table;

        public int count;

        public string position;

        /// <summary>
        /// Holds a row group with its width and column count; RowHeightsState.SetFixed reads the
        /// width from here, so it must be filled before that call.
        /// </summary>
        public (List<int> rows, double width, int columns) g;

        internal string ExpectedText()
        {
            // A missing or null expectedText throws before any delete is attempted.
            return (string)this.arguments?["expectedText"] ?? throw new ArgumentException("'expectedText' argument is required");
        }

        internal int RequiredInt(string name)
        {
            // A null or absent argument casts to a null int?, which fails the pattern and throws.
            if ((int?)this.arguments?[name] is not int value)
            {
                throw new ArgumentException("'" + name + "' argument is required");
            }

            return value;
        }

        internal (List<int> rows, double width, int columns)? EqualRowGroup()
        {
            return this.native.EqualRowGroup(this.doc, this.table);
        }

        internal TableLinesResult InsertRows()
        {
            // Arguments are evaluated left to right, so a missing "row" throws before position is
            // checked. A null position or "below" passes true, "above" passes false, and any other
            // value throws before the native call.
            return this.native.InsertTableRows(this.doc, this.table, this.RequiredInt("row"), this.count, this.position is null or "below" ? true : ((!(this.position == "above")) ? throw new ArgumentException("position은 below 또는 above입니다.") : false));
        }

        internal TableLinesResult InsertColumns()
        {
            // The same rule for columns: a null position or "right" gives true, "left" gives
            // false, and anything else throws.
            return this.native.InsertTableColumns(this.doc, this.table, this.RequiredInt("col"), this.count, this.position is null or "right" ? true : ((!(this.position == "left")) ? throw new ArgumentException("position은 right 또는 left입니다.") : false));
        }

        internal TableLinesResult DeleteColumns()
        {
            // Both "col" and expectedText are required; either one missing throws before any
            // column is removed.
            return this.native.DeleteTableColumns(this.doc, this.table, this.RequiredInt("col"), this.count, this.ExpectedText());
        }

        internal TableLinesResult DeleteTable()
        {
            return this.native.DeleteTable(this.doc, this.table, this.ExpectedText());
        }
    }

    /// <summary>
    /// Reapplies row heights after rows were inserted, sharing the table, count and row group of
    /// the TableLinesState it points to.
    /// </summary>
    private sealed class RowHeightsState
    {
        public int at;

        public List<int> rowsAfter;

        public TableLinesState lines;

        /// <summary>
        /// Maps a row index from before the insert to after it. With at = 3 and count = 2, row 2
        /// stays 2, row 3 becomes 5 and row 4 becomes 6.
        /// </summary>
        internal int ShiftRow(int r)
        {
            return (r < this.at) ? r : (r + this.lines.count);
        }

        internal RowHeightsResult SetFixed()
        {
            // Fixed mode uses the width stored in lines.g, while SetEqual passes no width and sets
            // the flag to true.
            return this.lines.native.SetRowHeights(this.lines.doc, this.lines.table, this.rowsAfter, "fixed", this.lines.g.width, false, null);
        }

        internal RowHeightsResult SetEqual()
        {
            return this.lines.native.SetRowHeights(this.lines.doc, this.lines.table, this.rowsAfter, "equal", null, true, null);
        }
    }

    private sealed class FitColumnsState
    {
        public HwpComService native;

        public HwpDocumentInfo doc;

        public int table;

        public double? width;

        public List<int> keep;

        public bool dryRun;

        public string rows;

        public FitOptions options;

        public string mode;

        public double budget;

        public int rounds;

        /// <summary>
        /// Only the exact, case-sensitive string "optimize" enables optimize mode; null or any
        /// other mode passes false.
        /// </summary>
        internal TableColumnFitResult Fit()
        {
            return this.native.FitTableColumns(this.doc, this.table, this.width, this.keep, this.dryRun, this.rows, this.options, this.mode == "optimize", this.budget, this.rounds);
        }
    }

    private sealed class FillCellsState
    {
        public McpPipeServer server;

        public HwpDocumentInfo doc;

        public int table;

        public JsonArray rows;

        public int startRow;

        public int startCol;

        public HwpComService native;

        public int? color;

        public Func<HwpTableData, bool> isTable;

        /// <summary>
        /// Matches a table by its Index against the requested table number.
        /// </summary>
        internal bool IsTable(HwpTableData x)
        {
            return x.Index == this.table;
        }
    }

    private sealed class CellPositionState
    {
        public int row;

        public int col;

        /// <summary>
        /// StartsAt is true only for the cell whose top-left corner is at (row, col); the
        /// TableIndex half of the tuple is ignored.
        /// </summary>
        internal bool StartsAt((HwpCellData Cell, int TableIndex) c)
        {
            return c.Cell.Row == this.row && c.Cell.Col == this.col;
        }

        /// <summary>
        /// Spans are half-open: a cell with Row 2 and RowSpan 3 covers rows 2 to 4, and one with
        /// Col 1 and ColSpan 2 covers columns 1 and 2.
        /// </summary>
        internal bool Covers((HwpCellData Cell, int TableIndex) c)
        {
            return this.row >= c.Cell.Row && this.row < c.Cell.Row + c.Cell.RowSpan && this.col >= c.Cell.Col && this.col < c.Cell.Col + c.Cell.ColSpan;
        }
    }

    private sealed class ShapeFieldState
    {
        public string field;

        internal string BeforeValue(ParagraphShapeChange x)
        {
            // Numbers are formatted with the invariant culture, so 1.5 prints as "1.5" on any
            // machine. A null LineSpacing yields the fallback literal, and an unknown field name
            // falls through to the line-spacing branch.
            return field switch
            {
                "align" => x.Before.Align,
                "leftMargin" => x.Before.LeftMarginPt.ToString(CultureInfo.InvariantCulture),
                "indent" => x.Before.IndentPt.ToString(CultureInfo.InvariantCulture),
                "lineSpacing" => (x.Before.LineSpacing?.ToString(CultureInfo.InvariantCulture)) ?? "고정",
                "spaceBefore" => x.Before.SpaceBeforePt.ToString(CultureInfo.InvariantCulture),
                "spaceAfter" => x.Before.SpaceAfterPt.ToString(CultureInfo.InvariantCulture),
                "pageBreakBefore" => x.Before.PageBreakBefore ? "true" : "false",
                "keepWithNext" => x.Before.KeepWithNext ? "true" : "false",
                _ => (x.Before.LineSpacing?.ToString(CultureInfo.InvariantCulture)) ?? "고정",
            };
        }
    }

    private sealed class StyledReplaceState
    {
        public int? table;

        public int? cell;

        public HwpComService native;

        public HwpDocumentInfo doc;

        public string find;

        public int? scopeList;

        public int? scopePara;

        public McpPipeServer server;

        public int? inMemos;

        public int skippedOther;

        public int counted;

        public int? expectedCount;

        public StyledReplaceResult result;

        public string replacement;

        public CharShapeRequest shape;

        public JsonNode arguments;

        /// <summary>
        /// Memo matches are never in scope. With no table every other match counts; with a table,
        /// only that table's matches count, narrowed to one cell when cell is set.
        /// </summary>
        internal bool InScope(HwpTextMatch m)
        {
            if (m.Where != "memo")
            {
                return this.table is not int row || (m.Table == row && (this.cell is not int num || m.Cell == num));
            }

            return false;
        }

        internal StyledReplaceResult Preview()
        {
            // A replacement-free call that lists matches inside the list/paragraph scope, capped
            // at MaxScopedMatches.
            return this.native.ReplaceStyled(doc, find, null, null, null, null, MaxScopedMatches, hangingIndent: false, scopeList, scopePara);
        }

        internal HwpTextMatches FindMatches()
        {
            return this.server._hwpService.FindMatches(this.doc, this.find);
        }

        internal bool Replace()
        {
            // In list-scoped mode no document-wide search runs, so inMemos stays null,
            // skippedOther is untouched, and counting goes through the preview call below.
            HwpTextMatches hwpTextMatches = (this.scopeList.HasValue ? null : this.server._hwpService.FindMatches(this.doc, this.find));
            this.inMemos = (hwpTextMatches != null) ? McpPipeServer.MemoMatchCount(hwpTextMatches) : null;
            // A null inMemos compares as false here, so matches of the "other" kind are counted
            // only when memo matches exist and no table or list scope was given.
            if (this.inMemos > 0 && !this.table.HasValue && !this.scopeList.HasValue)
            {
                this.skippedOther = hwpTextMatches.Matches.Count((HwpTextMatch m) => m.Where == "other");
            }

            // The count comes from in-scope matches of the full search, or otherwise from the
            // number of changes the scoped preview reports.
            this.counted = ((hwpTextMatches != null) ? hwpTextMatches.Matches.Count(this.InScope) : this.native.ReplaceStyled(this.doc, this.find, null, null, null, null, MaxScopedMatches, hangingIndent: false, this.scopeList, this.scopePara).Changes.Count);
            // A mismatch throws before anything is replaced: with expectedCount 2 and 3 matches
            // found, the document is left untouched.
            if (this.expectedCount is int num && num != this.counted)
            {
                throw new InvalidOperationException($"맞는 곳이 {this.counted}곳이라 expectedCount {num}와 달라 바꾸지 않았습니다. dryRun:true로 위치를 확인하세요.");
            }

            // With nothing to replace, an empty result carrying the total match count is stored
            // and no replacement call is made.
            if (this.counted == 0)
            {
                this.result = new StyledReplaceResult([], hwpTextMatches?.Count ?? 0, null, null, 0);
                return false;
            }

            // The match limit is the total found count, so every found match can be reached, or
            // MaxScopedMatches in list-scoped mode. The method returns true only when at least one
            // change was made.
            this.result = this.native.ReplaceStyled(this.doc, this.find, this.replacement, this.shape, this.table, this.cell, hwpTextMatches?.Count ?? MaxScopedMatches, McpPipeServer.HangingIndentArg(this.arguments, false), this.scopeList, this.scopePara, McpPipeServer.AnswerStyleArg(this.arguments));
            return this.result.Changes.Count > 0;
        }
    }

    private sealed class ReplacePreviewState
    {
        public McpPipeServer server;

        public HwpDocumentInfo doc;

        public string find;

        public HwpComService native;

        public HwpTextMatches found;

        public Dictionary<(int? Table, int? Cell), Queue<string>> cellContexts;

        public List<string> body;

        public string where;

        public int? from;

        public int? to;

        /// <summary>
        /// Its result must be stored in found before ListChanges is called, because ListChanges
        /// reads found.Count as its match limit.
        /// </summary>
        internal HwpTextMatches FindMatches()
        {
            return this.server._hwpService.FindMatches(this.doc, this.find);
        }

        internal StyledReplaceResult ListChanges()
        {
            return this.native.ReplaceStyled(doc, find, null, null, null, null, found.Count, hangingIndent: false, null, null);
        }

        internal IReadOnlyList<HwpNode> Structure()
        {
            return this.server.GetStructureSafe(this.doc);
        }

        /// <summary>
        /// Takes up to 12 characters either side of the match and marks each cut with an ellipsis.
        /// With text of length 50, at = 20 and a 4-character find, it returns "…" + text[8..36] +
        /// "…". An index outside 0 to text.Length returns null.
        /// </summary>
        internal string Snippet(string text, int at)
        {
            if (at < 0 || at > text.Length)
            {
                return null;
            }

            int num = Math.Max(0, at - 12);
            int num2 = Math.Min(text.Length, at + this.find.Length + 12);
            return ((num > 0) ? "…" : "") + text[num..num2] + ((num2 < text.Length) ? "…" : "");
        }

        /// <summary>
        /// A body change is given context only when it lies in list 0 and inside body. The first
        /// case-insensitive occurrence in that paragraph is used, so several changes in one
        /// paragraph share one snippet.
        /// </summary>
        internal ChangeRow WithContext(StyledChange c)
        {
            string result;
            if (!(c.Where == "cell"))
            {
                if (c.List == 0 && c.Paragraph < this.body.Count)
                {
                    string text = this.body[c.Paragraph];
                    int num = this.body[c.Paragraph].IndexOf(this.find, StringComparison.OrdinalIgnoreCase);
                    // No occurrence gives -1, which Snippet turns into null.
                    result = this.Snippet(text, (num >= 0) ? num : (-1));
                }
                else
                {
                    result = null;
                }
            }
            else
            {
                // Cell contexts are consumed from a queue per (table, cell), so changes must
                // arrive in the same order the queues were filled; once a queue is exhausted, the
                // context is null.
                result = ((this.cellContexts.TryGetValue((c.Table, c.Cell), out Queue<string> queue) && queue.Count > 0) ? queue.Dequeue() : null);
            }

            string context = result;
            return new ChangeRow(c.Where, c.List, c.Paragraph, c.Start, c.End, c.Table, c.Cell, c.HostList, c.HostParagraph, context);
        }

        /// <summary>
        /// Filters preview rows by an exact where match when one is set. A from or to bound keeps
        /// only list-0 rows within the inclusive range: with from = 5 and to = 9, paragraphs 5 and
        /// 9 pass, 10 fails, and rows in other lists are dropped.
        /// </summary>
        internal bool Matches(ChangeRow x)
        {
            if (this.where == null || x.where == this.where)
            {
                if (this.from.HasValue || this.to.HasValue)
                {
                    if (x.list == 0)
                    {
                        if (this.from is int num && x.paragraph < num)
                        {
                            return false;
                        }

                        if (this.to is int num2)
                        {
                            return x.paragraph <= num2;
                        }

                        return true;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }
    }

    private sealed class CellBordersState
    {
        public JsonNode arguments;

        public HwpComService native;

        public HwpDocumentInfo doc;

        public int table;

        public HashSet<int> wanted;

        public int? fr;

        public int? tr;

        public int? fc;

        public int? tc;

        public int minRow;

        public BorderLine top;

        public BorderLine horizontal;

        public int maxRow;

        public BorderLine bottom;

        public BorderLine header;

        public int headerEnd;

        public int minCol;

        public BorderLine left;

        public BorderLine vertical;

        public int maxCol;

        public BorderLine right;

        public bool setFill;

        public string fill;

        public List<CellBorderChange> changes;

        internal BorderLine Line(string key)
        {
            return McpPipeServer.LineArg(this.arguments?[key]);
        }

        internal IReadOnlyList<CellBorders> ReadBorders()
        {
            return this.native.GetCellBorders(this.doc, this.table, null);
        }

        /// <summary>
        /// A cell passes only if its whole span lies inside every bound that is set. With tr = 3, a
        /// cell at Row 2 with RowSpan 3 ends on row 4 and is excluded.
        /// </summary>
        internal bool IsWanted(CellBorders c)
        {
            if (this.wanted != null && !this.wanted.Contains(c.CellIndex))
            {
                return false;
            }

            if (this.fr is int num && c.Row < num)
            {
                return false;
            }

            if (this.tr is int num2 && c.Row + c.RowSpan - 1 > num2)
            {
                return false;
            }

            if (this.fc is int num3 && c.Col < num3)
            {
                return false;
            }

            if (this.tc is int num4)
            {
                return c.Col + c.ColSpan - 1 <= num4;
            }

            return true;
        }

        /// <summary>
        /// Outer edges take top, bottom, left and right, and inner edges take horizontal or
        /// vertical. With minRow 0, maxRow 5 and headerEnd 1, a row-0 cell gets top and header, and
        /// a row-1 cell gets header above it.
        /// </summary>
        internal CellBorderChange ToChange(CellBorders c)
        {
            int num = c.Row + c.RowSpan - 1;
            int num2 = c.Col + c.ColSpan - 1;
            BorderLine top = ((c.Row == this.minRow) ? this.top : this.horizontal);
            BorderLine bottom = ((num == this.maxRow) ? this.bottom : this.horizontal);
            // The header line goes on the top of a cell starting at headerEnd, as long as
            // headerEnd is still inside the table's rows.
            if (this.header != null && c.Row == this.headerEnd && this.headerEnd <= this.maxRow)
            {
                top = this.header;
            }

            // The bottom of a cell ending just above headerEnd also gets the header line, except
            // on the last row, which keeps its bottom line.
            if (this.header != null && num + 1 == this.headerEnd && num < this.maxRow)
            {
                bottom = this.header;
            }

            return new CellBorderChange(c.CellIndex, top, bottom, (c.Col == this.minCol) ? this.left : this.vertical, (num2 == this.maxCol) ? this.right : this.vertical, this.setFill, this.fill);
        }

        /// <summary>
        /// Sends the changes list as built by ToChange, so that list must be filled before this
        /// call.
        /// </summary>
        internal IReadOnlyList<CellBorders> Apply()
        {
            return this.native.SetCellBorders(this.doc, this.table, this.changes);
        }
    }

    private sealed class HandBackState
    {
        public HwpDocumentInfo doc;

        public McpPipeServer server;

        public HwpComService taker;

        internal bool TakeBack()
        {
            return this.taker.TakeBackFromUser(this.doc);
        }

        /// <summary>
        /// Has a timer-callback shape; the state argument is ignored and only the server's
        /// session-idle check runs.
        /// </summary>
        internal void OnIdleTimer(object a)
        {
            this.server.CheckSessionIdle();
        }
    }

    private sealed class HandOverState
    {
        public HwpComService owner;

        public HandBackState handBack;

        public Func<bool> handToUser;

        internal bool HandToUser()
        {
            return this.owner.HandToUser(this.handBack.doc);
        }

        /// <summary>
        /// The delegate is cached on first use and run through RunOnSta with a fixed 180000
        /// argument; a failure is logged as a warning rather than rethrown.
        /// </summary>
        internal void HandOver()
        {
            try
            {
                this.handBack.server.RunOnSta(this.handToUser ?? (this.handToUser = new Func<bool>(this.HandToUserOnSta)), 180000);
            }
            catch (Exception ex)
            {
                ComLog.Warn("사용자에게 넘기기를 마치지 못했습니다: " + ex.Message);
            }
        }

        internal bool HandToUserOnSta()
        {
            return this.owner.HandToUser(this.handBack.doc);
        }
    }

    private sealed class InsertFileState
    {
        public McpPipeServer server;

        public HwpDocumentInfo doc;

        public HwpComService native;

        public string insert;

        public int? after;

        public bool newPage;

        public bool keepSection;

        public bool keepStyle;

        public List<HwpxRange.SourcePicture> sourcePictures;

        public HwpxRange.PageSpec page;

        public InsertFileResult r;

        public int sourceFirst;

        public HashSet<int> addedTables;

        public bool paired;

        /// <summary>
        /// Tables are read before the insert so the caller can compare them with the new ones.
        /// Summaries and pictures are read afterwards, and each becomes null on the listed
        /// exception types while any other exception propagates.
        /// </summary>
        internal (InsertFileResult r, IReadOnlyList<HwpTableData> tables, IReadOnlyList<TableSummary> tableSummaries, List<PictureListing> pictures) Insert()
        {
            IReadOnlyList<HwpTableData> item = this.server._hwpService.GetTables(this.doc);
            InsertFileResult item2 = this.native.InsertFile(this.doc, this.insert, this.after, this.newPage, this.keepSection, this.keepStyle, this.page);
            IReadOnlyList<TableSummary> item3 = null;
            try
            {
                item3 = this.native.TableSummaries(this.doc);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or XmlException)
            {
            }

            List<PictureListing> item4 = null;
            try
            {
                item4 = this.native.GetPictures(this.doc).Item1;
            }
            catch (Exception ex2) when (ex2 is InvalidOperationException or COMException)
            {
            }

            return (r: item2, tables: item, tableSummaries: item3, pictures: item4);
        }

        /// <summary>
        /// Uses the r field, not the tuple Insert returns, so r must be assigned first. A table
        /// counts as new when its paragraph lies in the inclusive NewFrom..NewTo range; a table
        /// with no paragraph never does.
        /// </summary>
        internal bool IsNewTable(TableSummary t)
        {
            if (t.Paragraph is int num)
            {
                int newFrom = this.r.NewFrom;
                return num >= newFrom && num <= this.r.NewTo;
            }

            return false;
        }

        internal TableRow ToTableRow(TableSummary t, int k)
        {
            return new TableRow(this.sourceFirst + k, t.Index, t.Rows, t.Cols, t.Page);
        }

        /// <summary>
        /// Pictures in list 0 are new when their paragraph lies in the inserted range. Pictures in
        /// other lists are new only inside a table listed in addedTables, and those without a table
        /// index are excluded.
        /// </summary>
        internal bool IsNewPicture(PictureListing p)
        {
            int paragraph;
            if (p.List != 0)
            {
                if (p.TableIndex is not int num)
                {
                    return false;
                }

                return this.addedTables.Contains(num);
            }

            paragraph = p.Paragraph;
            int newFrom = this.r.NewFrom;
            return paragraph >= newFrom && paragraph <= this.r.NewTo;
        }

        internal PictureRow ToPictureRow(PictureListing p, int k)
        {
            // When paired is true, sourcePictures[k] must line up with the k-th new picture;
            // otherwise Source is null.
            return new PictureRow(p.List, p.Paragraph, p.Picture, p.TableIndex, p.CellIndex, p.Page, p.WidthMm, p.HeightMm, this.paired ? this.sourcePictures[k].File : null);
        }
    }

    private sealed class ParagraphMatchState
    {
        public HwpComService native;

        public HwpDocumentInfo doc;

        public int list;

        public int para;

        public string text;

        public JsonObject saved;

        internal HwpComService.ParagraphMatch Match()
        {
            // A missing previous or next key in saved casts to a null string.
            return this.native.MatchParagraph(doc, list, para, text, (string)saved["previous"], (string)saved["next"], 400);
        }
    }

    private sealed class LiveOperationState
    {
        public McpPipeServer server;

        public string operationId;

        public string attachmentId;

        public Func<bool> canEdit;

        internal bool CanEdit()
        {
            return this.server.CanEditLive(this.attachmentId);
        }
    }

    private sealed class LiveLockState
    {
        public int appProcessId;

        public LiveOperationState operation;

        /// <summary>
        /// The input lock is held for the app process while Execute runs and is released when the
        /// using scope ends, whether Execute returns or throws. The CanEdit delegate is created
        /// once and cached on the operation.
        /// </summary>
        internal void Run()
        {
            using IDisposable disposable = HancomInputLock.Hold(this.appProcessId, "document_operation", null, null);
            this.operation.server._liveDocuments.Execute(this.operation.operationId, this.operation.canEdit ?? (this.operation.canEdit = new Func<bool>(this.operation.CanEdit)));
        }
    }

    private sealed partial class LiveAttachState
    {
        public JsonNode args;

        public McpPipeServer server;

        public string name;

        public string id;

        internal string Required(string key)
        {
            return (string)this.args?[key] ?? throw new ArgumentException("Missing " + key);
        }

        /// <summary>
        /// A missing path throws; documentId is optional and passes null when absent.
        /// </summary>
        internal LiveDocumentConnection Attach()
        {
            return this.server._liveDocuments.Attach(this.Required("path"), (int?)this.args?["documentId"]);
        }
    }
}
