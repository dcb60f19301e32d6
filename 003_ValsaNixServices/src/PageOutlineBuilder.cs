/*
 * Gathers the settings and lookup helpers for building page outlines from an HwpxLayoutModel.
 * IndexOf scans a model's tables and paragraphs once into a ParagraphIndex, which is cached per
 * model instance. AnchoredTables, CellTables, CellParagraphs and CellParagraph answer their
 * lookups from that index, and it is rebuilt when the model's paragraph or table count changes.
 * Many public static switches and numeric settings are declared; of those, Sp, NoteFitSlack and
 * PageNumber read CellSpacing, NoteLineSpacingNestedOnly and GutterByPageNumber. PageNumber maps a
 * page position to a displayed number through recorded restarts, HasFont memoizes a
 * caller-supplied font probe, and two public helpers summarize missing fonts across PageOutline
 * pages.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ValsaNix.Models;

namespace ValsaNix.Services;

public static partial class PageOutlineBuilder
{
    /// <summary>
    /// Keyed by model reference identity, not content, so an entry goes away once its model is
    /// garbage-collected. Its validity is checked in IndexOf against the model's current counts.
    /// </summary>
    private static readonly ConditionalWeakTable<HwpxLayoutModel, ParagraphIndex> Indexes = new();
    /// <summary>
    /// Each [ThreadStatic] field starts as null, false or zero on every thread and has no
    /// initializer, so each thread must assign it before it relies on it. Maps a pair of ints to a
    /// pair of ints.
    /// </summary>
    [ThreadStatic] private static Dictionary<(int, int), (int, int)>? nestedFilled;
    /// <summary>
    /// A nullable tuple that pairs a model with a list of audit paragraphs. It stays null on a
    /// thread until something assigns it.
    /// </summary>
    [ThreadStatic] private static (HwpxLayoutModel, IReadOnlyList<LayoutAuditParagraph>)? building;
    /// <summary>
    /// Sorted by ascending key, which PageNumber relies on: the last entry whose key is at most the
    /// page is the nearest restart at or before it.
    /// </summary>
    [ThreadStatic] private static SortedDictionary<int, int>? pageNumberRestarts;
    /// <summary>
    /// Unlike the per-thread fields, this dictionary is shared by all threads. It keeps the first
    /// answer for each (face, flag) pair for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, bool), bool> fontAvailableCache = new();
    [ThreadStatic] private static Dictionary<int, int>? carriedNoteRoom;
    /// <summary>
    /// A per-thread flag, false by default.
    /// </summary>
    [ThreadStatic] private static bool fragmentCentringOff;
    [ThreadStatic] private static Dictionary<int, int>? drawnNoteArea;
    /// <summary>
    /// Holds one int array per paragraph instance, held weakly, so an entry disappears together
    /// with its paragraph.
    /// </summary>
    private static readonly ConditionalWeakTable<HwpxLayoutParagraph, int[]> NextLetter = new();
    /// <summary>
    /// A per-thread map from three ints to lists of line tuples. Like every [ThreadStatic] field,
    /// it is not visible to other threads.
    /// </summary>
    [ThreadStatic] private static Dictionary<(int, int, int), List<(HwpxLineSeg, int, bool, double, string, double, string, (bool, bool, int))>>? pagedLinesMemo;
    [ThreadStatic] private static object? memoModel;
    [ThreadStatic] private static object? memoAudit;
    /// <summary>
    /// Keyed by the identity of a read-only dictionary instance. A different dictionary with the
    /// same contents gets its own entry.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyDictionary<(string, int), int>, Dictionary<string, (int, int)>> CellPageCache = new();
    /// <summary>
    /// Jagged int arrays cached per table instance. GrownCache below uses the same keying, and both
    /// release their entries when the table is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<HwpxTable, int[][]> BoundaryCache = new();
    private static readonly ConditionalWeakTable<HwpxTable, int[][]> GrownCache = new();

    /// <summary>
    /// The switches and numbers here and below are plain static auto-properties. They start as
    /// false or zero and are shared by all threads, so setting one while another thread is building
    /// changes what that thread sees.
    /// </summary>
    public static bool DrawNestedLines { get; set; }
    public static bool CellContentExtent { get; set; }
    public static bool PreserveCellPageOffset { get; set; }
    public static bool SplitTailExtent { get; set; }
    public static bool SpanTailFromCell { get; set; }
    public static bool FloatingAboveWithOffset { get; set; }
    public static bool FloatingAboveAfterSpacing { get; set; }
    public static bool OverfullLineFits { get; set; }
    public static bool EmbeddedOverfullFits { get; set; }
    public static bool LeadBeforeObjects { get; set; }
    public static bool SingleLetterNotSpread { get; set; }
    public static bool LongestPathColumnEdges { get; set; }
    public static bool NoSplitTableOverflows { get; set; }
    public static bool TableBreakRowsOverflow { get; set; }
    public static bool InlineTableWhole { get; set; }
    public static bool MidPageColumns { get; set; }
    public static bool NegativeSpacingLastLineExtent { get; set; }
    public static bool NoteAfterTrailingSpace { get; set; }
    public static bool ObjectAfterTrailingSpace { get; set; }
    public static bool TableAfterTrailingSpace { get; set; }
    public static bool LineGridCells { get; set; }
    public static bool OpensPageSkipsInlineFloor { get; set; }
    public static bool CutPieceRealigns { get; set; }
    public static bool DistributeSpaceKeepsLead { get; set; }
    public static bool CellNoRiseIntoText { get; set; }
    public static bool CellNoRiseAnyWrap { get; set; }
    public static bool MidPageColumnsLongest { get; set; }
    public static bool NarrowSquarePushes { get; set; }
    public static bool LoneCellFullPieceCentres { get; set; }
    public static bool MissingFontMergedHeight { get; set; }
    public static bool MissingFontMergedNested { get; set; }
    public static bool InlineTablesMidText { get; set; }
    public static bool CellSpacing { get; set; }
    public static bool SavedCellCentresEveryPiece { get; set; }
    public static bool ContinuedPieceWholeFloat { get; set; }
    public static bool SavedCellFloatExclusion { get; set; }
    public static bool SavedCellFloatCounted { get; set; }
    public static bool NestedRestUnderPitch { get; set; }
    /// <summary>
    /// An int setting whose default is zero.
    /// </summary>
    public static int NestedRestSplitMin { get; set; }
    public static bool FloatOpensPageNoSpaceBefore { get; set; }
    public static bool OverfullSingleCellClosesAlways { get; set; }
    public static bool SavedCellBreakAllowance { get; set; }
    /// <summary>
    /// An int setting whose default is zero, declared beside the SavedCellBreakAllowance switch.
    /// </summary>
    public static int SavedCellBreakAllowanceSize { get; set; }
    public static bool SplitRowSavedRestCarries { get; set; }
    public static bool AboveLineSkipsPageBefore { get; set; }
    public static bool MovedTablesStack { get; set; }
    public static bool FloatStackByPage { get; set; }
    public static bool FloatStackMargins { get; set; }
    public static bool BottomAlignedOutMargin { get; set; }
    public static bool FirstPieceCentreKeepsLeading { get; set; }
    public static bool FirstPieceFloatsElsewhere { get; set; }
    public static bool SquarePictureKeepsBody { get; set; }
    public static bool SquareNarrowedLinesTop { get; set; }
    public static bool CellPieceParagraphLine { get; set; }
    public static bool InlineTallerRises { get; set; }
    public static bool HeldOverFirstParagraphTop { get; set; }
    public static bool DrawTextBoxDrop { get; set; }
    public static bool DrawTextBoxDropInlineOnly { get; set; }
    public static bool OpensPageUnderOwnLine { get; set; }
    public static bool InlineTallestBelowText { get; set; }
    public static bool BesideTallerCaptionedBefore { get; set; }
    public static bool TableBelowFloatingPictureBefore { get; set; }
    public static bool BodySquareNoRise { get; set; }
    public static bool BodyFrontNoRise { get; set; }
    public static bool ColumnPictures { get; set; }
    public static bool PlacedFloatAnyBlocking { get; set; }
    public static bool PlacedFloatSkipsContinued { get; set; }
    public static bool FloatAboveLinePlacedFloor { get; set; }
    public static bool InlineTableColumnSetTop { get; set; }
    public static bool RaisedFloatUnderTail { get; set; }
    public static bool NestedBeforeSpaceAfter { get; set; }
    public static bool NestedFillToPieceEnd { get; set; }
    public static bool NestedFillCap { get; set; }
    public static bool NestedSlackNotAtPieceEnd { get; set; }
    public static bool NestedContinuedInPiece { get; set; }
    public static bool PushedUnderContinuedTable { get; set; }
    public static bool SplitPieceSkipsSpansGoingOn { get; set; }
    public static bool MidPageColumnsTableMargin { get; set; }
    public static bool FloatingTableColumnBefore { get; set; }
    public static bool NestedDeepPages { get; set; }
    public static bool PulledAboveBodyDropsOffset { get; set; }
    public static bool StackedUpSamePage { get; set; }
    public static bool OverfullSkipsWrapPieces { get; set; }
    public static bool FloatTooTallDropsOffset { get; set; }
    public static bool InlineTrailingTab { get; set; }
    public static bool ContinuedPieceFirstColumn { get; set; }
    public static bool ContinuedFloatAnchorDropsLeading { get; set; }
    public static bool ContinuedFloatAnchorTextKeepsLeading { get; set; }
    public static bool AnchorLeadingNotUnderPiece { get; set; }
    public static bool RoomAlignsNotUnderOwnLines { get; set; }
    public static bool InlineDistributed { get; set; }
    public static bool InlineJustified { get; set; }
    public static bool FirstPartKeepsSavedHeight { get; set; }

    /// <summary>
    /// Spacing counts only when the CellSpacing switch is on. Otherwise it is 0, whatever the table
    /// declares.
    /// </summary>
    private static int Sp(HwpxTable t) =>
        CellSpacing ? t.CellSpacing : 0;

    public static bool MergedTailGrowsToRemainder { get; set; }
    public static bool SpanTailKeepsMergedLines { get; set; }
    public static bool MergedTailHoldsSpansStartedHere { get; set; }
    public static bool TablesInColumns { get; set; }
    public static bool FloatSplittableNextColumn { get; set; }
    public static bool FloatSplittableNeedsCom { get; set; }
    public static bool CellPicturesByPage { get; set; }
    public static bool EmptyLinePlacesInBody { get; set; }
    public static bool VerticalAdvance { get; set; }
    public static bool FreePictureLeavesBody { get; set; }
    public static bool InlineOnBaseline { get; set; }
    public static bool InlineCaptionsShareFoot { get; set; }
    public static bool PreviousSpaceAfter { get; set; }
    public static bool ShiftGroupImages { get; set; }
    public static bool EmptyLineInCell { get; set; }
    public static bool RightOffsetInward { get; set; }
    public static bool PlaceWholeBox { get; set; }
    public static bool InlinePicturesInFragment { get; set; }
    public static bool PaperPicturesKeepGutter { get; set; }
    public static bool PreviousOnOtherPage { get; set; }
    public static bool StartBelowFloatingBefore { get; set; }
    public static bool ProtectedCellClipsPicture { get; set; }
    public static bool JustifiedLeadBeforeObject { get; set; }
    public static bool CarriedPictureMarginTop { get; set; }
    public static bool ProtectedCutLinesNotAligned { get; set; }
    public static bool PictureLineTabTakesRoom { get; set; }
    public static bool InlineTablesTakeRoom { get; set; }
    public static bool GutterByPageNumber { get; set; }
    public static bool NoRiseIntoText { get; set; }
    public static bool FloatingFromHoldingLine { get; set; }
    public static bool FloatingPageFromHoldingLine { get; set; }
    public static bool WideCentredOverhangs { get; set; }
    public static bool ObjectsSqueezeText { get; set; }
    public static bool SqueezeOverflowText { get; set; }
    public static bool VerticalPictureLength { get; set; }

    /// <summary>
    /// Builds or reuses the per-model lookup tables. The helpers below all go through this method,
    /// so every lookup sees the same index until the model's counts change.
    /// </summary>
    private static ParagraphIndex IndexOf(HwpxLayoutModel model)
    {
        // The cached index is reused only when both the paragraph count and the table count still
        // match. For example, appending one paragraph makes Count differ and forces a full
        // rebuild.
        if (Indexes.TryGetValue(model, out var cached)
            && cached.Count == model.Paragraphs.Count
            && cached.TableCount == model.Tables.Count)
            return cached;

        // The counts are recorded here so the check above can detect a grown or shrunk model on a
        // later call.
        var index = new ParagraphIndex { Count = model.Paragraphs.Count, TableCount = model.Tables.Count };
        foreach (var table in model.Tables)
        {
            // There are three key shapes. A table nested in table 3, cell 2, anchored on paragraph
            // 0 gives (3, 2, 0). A body table anchored at body index 7 gives (-1, -1, 7). A table
            // with neither joins the shared (-2, -2, -2) group. ParentTable takes precedence over
            // AnchorBody, and a parent with no cell uses -1 for the cell.
            var anchor = table.ParentTable is int parent
                ? (parent, table.ParentCell ?? -1, table.AnchorParagraph)
                : table.AnchorBody is int anchorBody
                    ? (-1, -1, anchorBody)
                    : (-2, -2, -2);
            // Tables under one key are appended in model.Tables order, so callers see them in
            // document order.
            if (!index.TablesByAnchor.TryGetValue(anchor, out var anchored))
                index.TablesByAnchor[anchor] = anchored = new List<HwpxTable>();
            anchored.Add(table);

            // Body tables are listed here even when the table also has a ParentTable and was keyed
            // by its parent above.
            if (table.AnchorBody is int body)
            {
                if (!index.TablesByBody.TryGetValue(body, out var inBody))
                    index.TablesByBody[body] = inBody = new List<HwpxTable>();
                inBody.Add(table);
            }

            // Only tables with both a parent table and a parent cell are listed per cell.
            if (table.ParentTable is int host && table.ParentCell is int cell)
            {
                if (!index.TablesByCell.TryGetValue((host, cell), out var inCell))
                    index.TablesByCell[(host, cell)] = inCell = new List<HwpxTable>();
                inCell.Add(table);
            }
        }

        // Paragraph positions are appended in ascending order, so every ByTable, ByCell and
        // WithNotes list is sorted.
        for (int i = 0; i < model.Paragraphs.Count; i++)
        {
            var p = model.Paragraphs[i];
            if (p.TableIndex is int tableIndex)
            {
                if (!index.ByTable.TryGetValue(tableIndex, out var inTable))
                    index.ByTable[tableIndex] = inTable = new List<int>();
                inTable.Add(i);

                if (p.CellIndex is int cellIndex)
                {
                    if (!index.ByCell.TryGetValue((tableIndex, cellIndex), out var inCell))
                        index.ByCell[(tableIndex, cellIndex)] = inCell = new List<int>();
                    inCell.Add(i);
                    // Maps (table, cell, paragraph number within the cell) to the paragraph's
                    // position in model.Paragraphs. TryAdd keeps the first paragraph when two
                    // share the same key.
                    index.ByKey.TryAdd((tableIndex, cellIndex, p.Index), i);
                }
            }

            // Likewise, the first paragraph seen for a body index wins, and later duplicates are
            // ignored.
            if (p.BodyIndex is int bodyIndex)
                index.ByBody.TryAdd(bodyIndex, i);

            // Records the positions of paragraphs that carry at least one footnote.
            if (p.Footnotes.Count > 0)
                index.WithNotes.Add(i);
        }

        // AddOrUpdate replaces a stale entry whose counts no longer matched. If two threads
        // rebuild at once, the later write is the one kept.
        Indexes.AddOrUpdate(model, index);
        return index;
    }

    /// <summary>
    /// Returns the tables anchored on one paragraph by building the same key that IndexOf used for
    /// the tables.
    /// </summary>
    private static IReadOnlyList<HwpxTable> AnchoredTables(HwpxLayoutModel model, HwpxLayoutParagraph p)
    {
        var byAnchor = IndexOf(model).TablesByAnchor;
        // A body paragraph looks up (-1, -1, body). Any other paragraph uses its table, cell and
        // own Index, with -3 in place of a missing table or cell. Because of that -3, such a
        // paragraph matches neither body keys (-1) nor the unanchored group (-2).
        var key = p.BodyIndex is int body
            ? (-1, -1, body)
            : (p.TableIndex ?? -3, p.CellIndex ?? -3, p.Index);
        // A fresh empty list is returned on a miss, so callers never receive null.
        return byAnchor.TryGetValue(key, out var tables) ? tables : new List<HwpxTable>();
    }

    /// <summary>
    /// Lists the tables nested in one cell of a host table, in model order, or a new empty list
    /// when there are none.
    /// </summary>
    private static IReadOnlyList<HwpxTable> CellTables(HwpxLayoutModel model, int table, int cell) =>
        IndexOf(model).TablesByCell.TryGetValue((table, cell), out var tables) ? tables : new List<HwpxTable>();

    /// <summary>
    /// Returns positions into model.Paragraphs, not paragraph numbers, in ascending order.
    /// </summary>
    private static IReadOnlyList<int> CellParagraphs(HwpxLayoutModel model, int table, int cell) =>
        IndexOf(model).ByCell.TryGetValue((table, cell), out var paragraphs) ? paragraphs : new List<int>();

    /// <summary>
    /// The number is the paragraph's Index within the cell, not its list position. It resolves to
    /// null when no paragraph has that number.
    /// </summary>
    private static HwpxLayoutParagraph? CellParagraph(HwpxLayoutModel model, int table, int cell, int number) =>
        IndexOf(model).ByKey.TryGetValue((table, cell, number), out var at) ? model.Paragraphs[at] : null;

    /// <summary>
    /// Maps a page position to the number displayed on it. The mapping applies only when
    /// GutterByPageNumber is on and restarts have been recorded on this thread.
    /// </summary>
    private static int PageNumber(int page)
    {
        // With restarts {5: 1}, page 7 gives 1 + 7 - 5 = 3. When no key is at or below the page,
        // LastOrDefault yields a default pair whose Key is 0, which the Key > 0 pattern rejects. A
        // restart stored at key 0 is rejected the same way. A null dictionary also falls through
        // to the page itself.
        if (GutterByPageNumber
            && pageNumberRestarts?.LastOrDefault(kv => kv.Key <= page) is { Key: > 0 } restart)
            return restart.Value + page - restart.Key;
        return page;
    }

    public static bool NestedAfterFloatingSibling { get; set; }
    public static bool NestedSiblingSamePage { get; set; }
    public static bool NestedSiblingOffset { get; set; }
    public static bool AnyTitleCellRepeats { get; set; }
    public static bool TitleRowsBySpan { get; set; }
    public static bool TailHoldsDeep { get; set; }
    public static bool HangingHeadTakesIndent { get; set; }
    public static bool TablesBeforeText { get; set; }
    public static bool ContinuedPieceAtTop { get; set; }
    public static bool MergedGrowsWhileUnfinished { get; set; }
    public static bool MergedGrowsByRemainder { get; set; }
    public static bool SharedColumnEdges { get; set; }
    public static bool FootnotesTakeRoom { get; set; }
    public static bool FootnotesReported { get; set; }
    public static bool FootnotesCarried { get; set; }
    public static bool NotesOnDrawnPage { get; set; }
    public static bool SplitCellNotesFirstPage { get; set; }
    public static bool NotesUnderText { get; set; }
    public static bool NoteLineSpacingNestedOnly { get; set; }
    public static bool NoteSplitTableEmptyLines { get; set; }
    public static bool NoteAnchorLines { get; set; }
    public static bool NotesInColumn { get; set; }

    /// <summary>
    /// Chooses NestedOnlySlack when NoteLineSpacingNestedOnly is on, and NoteSplitSlack otherwise.
    /// </summary>
    private static double NoteFitSlack =>
        NoteLineSpacingNestedOnly ? NestedOnlySlack : NoteSplitSlack;

    /// <summary>
    /// Read through NoteFitSlack above. Both slack values default to zero.
    /// </summary>
    public static double NestedOnlySlack { get; set; }
    public static bool NoteTableBottom { get; set; }
    public static double NoteTableOverlap { get; set; }
    public static double NoteSplitSlack { get; set; }
    public static bool NoteRoomDrawn { get; set; }
    public static bool SplitRowFillByRemaining { get; set; }
    public static bool SplitSpanSaved { get; set; }
    public static bool MergedTailInsideSpan { get; set; }
    public static bool FloatingTableOnPageBefore { get; set; }
    public static bool CutRowCarriesOn { get; set; }
    public static bool CutRowCarriesOnAlone { get; set; }
    public static bool CutLastRowCarriesOn { get; set; }
    public static bool PagedLinesComByStart { get; set; }
    public static bool CutRowRestBySplitMin { get; set; }
    public static bool CellFloatsCarryOn { get; set; }
    public static bool CellFloatsCarryOnSplitRow { get; set; }
    public static bool CellFloatsCarryOnLastRow { get; set; }
    public static bool FloatCarryLeavesPiece { get; set; }
    public static bool MarkUncertain { get; set; }
    /// <summary>
    /// A double setting whose default is zero.
    /// </summary>
    public static double UncertainPastPaperMm { get; set; }
    public static bool FloatPastBodyCarries { get; set; }
    public static bool NestedSpanOffPage { get; set; }
    public static bool FloatingTableOpensPage { get; set; }
    public static bool AlignedCaptionOutside { get; set; }
    public static bool OverfullSingleCellCloses { get; set; }
    public static bool MergedTailFromRemainder { get; set; }
    public static bool FirstPieceCentred { get; set; }
    public static bool WholeNestedLetsCentre { get; set; }
    public static bool ContinuedPieceFloatsElsewhere { get; set; }
    public static bool FloatingTablePagesBefore { get; set; }
    public static bool NestedStartHoldsRows { get; set; }
    public static bool FloatingAboveBottomMargin { get; set; }
    public static bool FloatingSquarePageBefore { get; set; }
    public static bool NestedOwnLinesBelow { get; set; }
    public static bool UncentredFirstPieceKeepsLeading { get; set; }
    public static bool NestedInlineHoldingLine { get; set; }
    public static bool PushedOnlyAtPageTop { get; set; }
    public static bool RaisedFloatHeldByLine { get; set; }
    public static bool SplitCellFirstPageKeepsLeading { get; set; }
    public static bool CenterWholeCellFragment { get; set; }
    public static bool CentreFragmentBesideNestedTable { get; set; }
    public static bool NestedFollowsCellOrigin { get; set; }
    public static int SplitRowFill { get; set; }
    public static bool NestedRepeatHeader { get; set; }
    public static bool MergedPagesBySpan { get; set; }
    public static bool NestedFloatingPlace { get; set; }
    public static bool CutRowAlignInPiece { get; set; }
    public static bool SplitRowFillNatural { get; set; }
    public static bool SplitRowFillBySlack { get; set; }
    public static bool FragmentKeepsLeading { get; set; }
    public static bool MergedTailHoldsLines { get; set; }
    public static bool NestedFirstPieceFromTop { get; set; }
    public static bool NestedWholeCellInPiece { get; set; }
    public static bool NestedTailHoldsRows { get; set; }
    public static bool NestedTailCarriedRest { get; set; }
    public static bool NestedTailRestUnderPitch { get; set; }
    public static bool NestedContinuedOutMargin { get; set; }
    public static bool ContinuedNestedAligns { get; set; }
    public static bool ContinuedNestedAlignsWithLines { get; set; }
    public static bool ContinuedNestedAlignsGoingOn { get; set; }
    public static bool NaturalPieceKeepsLeading { get; set; }
    public static bool SpanTailNeedsMergedLines { get; set; }
    public static bool SpanTailSpentFilled { get; set; }
    public static bool ComSinglePageCovers { get; set; }
    public static bool SquarePictureFromParagraphTop { get; set; }
    public static bool DrawTextTablesInBox { get; set; }
    public static bool DrawTextGroupTop { get; set; }
    public static bool DrawTextFloatInGroup { get; set; }
    public static bool DrawTextFloatingGroup { get; set; }
    public static bool NestedRaisedHeldAtLine { get; set; }
    public static bool PictureLineSkipsBoxTables { get; set; }
    public static bool StackedOffsetOnce { get; set; }
    public static bool SameTopRestart { get; set; }
    public static bool SameTopRestartNotEmpty { get; set; }
    public static bool ComLineColumn { get; set; }
    public static bool SquareAboveLine { get; set; }
    public static bool SquareSideBySideAbove { get; set; }
    public static bool CarriedPicturesNextColumn { get; set; }
    public static bool NoteMarkNeedsAutoNumber { get; set; }
    public static bool IndentByLineFlag { get; set; }
    public static bool NestedWholeCellToFoot { get; set; }
    public static bool LastLetterExtraUnaligned { get; set; }
    public static bool LastLetterHftOnly { get; set; }
    public static bool LastLetterBoldAligned { get; set; }
    public static bool LastLetterPositiveOnly { get; set; }
    public static bool PictureLineLastLetter { get; set; }
    public static bool BreakCellSpacesSqueeze { get; set; }
    public static bool SquareHeldBelowFullLines { get; set; }
    public static bool OpenerSquareDropsOffsetFree { get; set; }
    public static bool BlockingFloatEndHolds { get; set; }
    public static bool NestedVerticalCells { get; set; }
    public static bool PushedAnchorFloatsStay { get; set; }
    public static bool OwnTailPushes { get; set; }
    public static bool JustifiedLeadAfterFloats { get; set; }
    public static bool RowStartsWithItsCell { get; set; }
    public static bool PicturesFillPagesBefore { get; set; }
    public static bool StackAroundPlacedFloats { get; set; }
    public static bool LastLetterShadowAnyFace { get; set; }
    public static bool HangingWrapPieceByFlag { get; set; }
    public static bool HangingPieceOverrun { get; set; }
    public static bool PushedStackCaptions { get; set; }
    public static bool NestedElsewhereLetsCentre { get; set; }
    public static bool MergedRestUnderPitch { get; set; }
    public static bool TextHeightOnObjectLines { get; set; }
    public static bool DistributeKeepsLead { get; set; }
    public static bool HangingIndentByLineFlag { get; set; }
    public static bool TallNoSplitOverflows { get; set; }
    public static bool NestedAnchorRestacked { get; set; }
    public static bool FixedNoSplitOverflows { get; set; }
    public static bool NoteMarkBeforeObjects { get; set; }
    public static bool InlineDropWithCaptions { get; set; }
    public static bool CharOffsetBaseline { get; set; }
    public static bool ClippedNestedHidden { get; set; }
    public static bool DistributedPictures { get; set; }
    public static bool FloatStackOwnPageLater { get; set; }
    public static bool PushedUnderCarriedFloat { get; set; }
    public static bool CellPaperLeftFromCell { get; set; }
    public static bool JustifiedPictures { get; set; }
    public static bool FloatStackSkipsUnknown { get; set; }
    public static bool PaperTablesKeepGutter { get; set; }
    public static bool PaperTopOutMargin { get; set; }
    public static bool ShadowRightAligned { get; set; }
    public static bool InlineTrailingNote { get; set; }
    public static bool NoteOverFloatingTable { get; set; }

    /// <summary>
    /// The probe takes a face name and a flag. When it is left null, HasFont treats every font as
    /// available.
    /// </summary>
    public static Func<string, bool, bool>? FontAvailable { get; set; }

    /// <summary>
    /// Answers whether a font face is available, asking FontAvailable at most once per (face, flag)
    /// pair as long as the cache entry survives.
    /// </summary>
    private static bool HasFont(string face, bool hft)
    {
        // Copies the delegate once so the null check and the call use the same instance. Answers
        // already cached from an earlier delegate are returned as they are, even if the property
        // is later replaced.
        var check = FontAvailable;
        // The static lambda receives the probe as the factory argument instead of capturing it.
        // Under concurrent calls, ConcurrentDictionary may run the factory more than once for one
        // key, but only one result is stored.
        return check == null || fontAvailableCache.GetOrAdd((face, hft),
            static (k, f) => f(k.Item1, k.Item2), check);
    }

    /// <summary>
    /// Returns the lowest page number among pages listing missing local fonts. For example, pages 4
    /// and 2 with missing fonts give 2. Min over an empty nullable sequence returns null, so null
    /// means no page reported a missing font.
    /// </summary>
    public static int? MissingFontsAffectFrom(IEnumerable<PageOutline> pages) =>
        pages.Where(p => p.MissingLocalFonts.Count > 0).Select(p => (int?)p.Page).Min();

    /// <summary>
    /// Merges every page's face-to-substitute pairs into one map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MissingFontSubstitutes(IEnumerable<PageOutline> pages)
    {
        // Ordinal comparison sorts faces by character code, with case-sensitive keys.
        var substitutes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the substitute from the first page, in enumeration order, that names a
        // face. Later pages cannot override it, and no pages yields an empty map.
        foreach (var pair in pages.SelectMany(p => p.MissingFontSubstitutes))
            substitutes.TryAdd(pair.Key, pair.Value);
        return substitutes;
    }
}
