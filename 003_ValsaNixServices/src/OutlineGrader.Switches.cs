/*
 * Holds the grader's global on/off switches as public static boolean properties, plus one fixed
 * set of names. Most switches start true. Some are hard-wired that way, while others check the
 * process command line once during static initialization and turn off when their exact --no-
 * argument is present; one starts off and turns on only when its own argument is given. Every
 * property has a public setter, so any caller can change a switch after start-up, and that
 * assigned value replaces the command-line result for every reader in the process.
 */
namespace ValsaNix.Services;

public static partial class OutlineGrader
{
    /// <summary>
    /// The switches from here through NumberGapAccepted are plain true defaults with no
    /// command-line argument behind them. The only way to turn one off is to assign false through
    /// its setter. An assignment affects only reads made after it, so it has to happen before the
    /// code that consults the switch runs.
    /// </summary>
    public static bool PiecesAcrossBaselines { get; set; } = true;
    public static bool PiecesInBoxFirst { get; set; } = true;
    public static bool DistributeSingleAtStart { get; set; } = true;
    public static bool VerticalAbsentIsText { get; set; } = true;
    public static bool VerticalEmptyColumnIsText { get; set; } = true;
    public static bool PiecesInBoxWords { get; set; } = true;
    public static bool CleanPrivateUse { get; set; } = true;
    public static bool UnreadableLineApart { get; set; } = true;
    public static bool ImagesUsedOnce { get; set; } = true;
    public static bool OleInsetSkipped { get; set; } = true;
    public static bool BandLinesJudged { get; set; } = true;
    public static bool TrimmedPrintImages { get; set; } = true;
    public static bool BandInkMiddleInBox { get; set; } = true;
    public static bool BandPiecesJoined { get; set; } = true;
    public static bool BandWidestFirst { get; set; } = true;
    public static bool ShortInBoxOnly { get; set; } = true;
    public static bool BandShortApart { get; set; } = true;
    public static bool BandShortLinesTried { get; set; } = true;
    public static bool BandBracketBlank { get; set; } = true;
    public static bool BandOffLettersTried { get; set; } = true;
    public static bool ShortRepeatedApart { get; set; } = true;
    public static bool NumberGapAccepted { get; set; } = true;
    /// <summary>
    /// This initializer is evaluated once, during the class's static initialization and no later
    /// than the first read of these properties. Environment.GetCommandLineArgs returns the program
    /// name followed by the arguments, and Enumerable.Contains compares whole elements with
    /// ordinal, case-sensitive string equality. Starting with --no-band-right-spaced-start makes
    /// this false. Starting with --No-Band-Right-Spaced-Start, --no-band-right-spaced-start=true,
    /// or the flag split into two arguments leaves it true.
    /// </summary>
    public static bool BandRightSpacedStart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-right-spaced-start");
    public static bool BandLineBoxUnion { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-line-box-union");
    public static bool BandRuleLineOwnInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-rule-line-own-ink");
    public static bool GraderSuspect { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-grader-suspect");
    /// <summary>
    /// Its argument, --no-lead-outside-box-start, and the shorter --no-lead-outside-box read by
    /// LeadOutsideBox further down are separate strings. Passing one leaves the other switch true,
    /// so both must be given to turn both off.
    /// </summary>
    public static bool LeadOutsideBoxStart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-lead-outside-box-start");
    public static bool BandLeadInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-lead-ink");
    public static bool BlankEnd { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-blank-end");
    public static bool GroupClipPaths { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-group-clip-paths");
    public static bool LeadSpeckInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-lead-speck-ink");
    public static bool AfterInlineObjectInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-after-inline-object-ink");
    public static bool GroupOwnWindow { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-group-own-window");
    public static bool PrivateUseNearRun { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-private-use-near-run");
    /// <summary>
    /// --no-rule-line-ink matches only this exact argument. It does not turn off BandRuleLineOwnInk
    /// or BandRuleLineInside, whose arguments merely contain similar words, because the test is
    /// whole-argument equality and not a substring search.
    /// </summary>
    public static bool RuleLineInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-rule-line-ink");
    public static bool OwnStartFarMatch { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-start-far-match");
    public static bool OwnInkTrimmed { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-trimmed");
    public static bool FarMatchDarkInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-far-match-dark-ink");
    public static bool OffPaperNowhere { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-off-paper-nowhere");
    public static bool OleRasterTrimmed { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ole-raster-trimmed");
    public static bool BandTallInkRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-tall-ink-rows");
    public static bool BandSmallInkRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-small-ink-rows");
    public static bool RingOperatorLead { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ring-operator-lead");
    public static bool BandAboveYieldsToFoot { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-above-yields-to-foot");
    public static bool DarkInkLeadObject { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-dark-ink-lead-object");
    public static bool DarkInkDenseRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-dark-ink-dense-rows");
    public static bool BandOutsideSpanInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-outside-span-ink");
    public static bool EquationInkTag { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-equation-ink-tag");
    public static bool InkTitleSkipRules { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-skip-rules");
    public static bool InkTitleTightGap { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-tight-gap");
    /// <summary>
    /// Each of the InkTitle switches here and further down reads its own argument. No shared prefix
    /// argument turns them off together, so disabling all of them means listing every
    /// --no-ink-title- flag one by one.
    /// </summary>
    public static bool InkTitleClipped { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-clipped");
    public static bool InkTitleMiddle { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-middle");
    public static bool InkTitleTopIn { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-top-in");
    public static bool PartInkBeforePage { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-part-ink-before-page");
    public static bool OwnInkEquationLetters { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-equation-letters");
    public static bool OwnInkEquationNoBands { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-equation-no-bands");
    public static bool InkTitleSlants { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-slants");
    public static bool TitleFragmentLetters { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-title-fragment-letters");
    public static bool TitlePrivateLetters { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-title-private-letters");
    public static bool BandFragmentInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-fragment-ink");
    public static bool BandBigTopBearingDesc { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-big-top-bearing-desc");
    public static bool BandRuleLetterMiddle { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-rule-letter-middle");
    public static bool HiddenTextInkY { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-hidden-text-ink-y");
    public static bool NeighbourTextOwnInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-neighbour-text-own-ink");
    public static bool BandSharedInkY { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-shared-ink-y");
    public static bool BandTallRowOwn { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-tall-row-own");
    public static bool BandStackedOwn { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-stacked-own");
    public static bool PictureTextSide { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-text-side");
    public static bool OwnPlaceNearText { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-place-near-text");
    public static bool OwnBoxTextFirst { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-box-text-first");
    public static bool OwnInkPiecesRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-pieces-rows");
    public static bool InklessTextOwnInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-inkless-text-own-ink");
    public static bool BandPictureOverText { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-picture-over-text");
    public static bool BandColourInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-colour-ink");
    public static bool RightPrintShift { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-right-print-shift");
    public static bool ParentCellClipped { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-parent-cell-clipped");
    public static bool BandFootSameTop { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-foot-same-top");
    /// <summary>
    /// A second run of fixed true defaults, through BandThinLeadBlank, again with no command-line
    /// argument. These switches change only by assignment.
    /// </summary>
    public static bool NumberGapHanging { get; set; } = true;
    public static bool UnprintedFieldApart { get; set; } = true;
    public static bool BandNumberGap { get; set; } = true;
    /// <summary>
    /// OffPaperSide and OffPaperApart below are fixed defaults. OffPaperNowhere above, and
    /// OffPaperFoundJudged and OffPaperFoundCounted further down, can be turned off by argument,
    /// but a --no-off-paper-side argument would not be read by anything here.
    /// </summary>
    public static bool OffPaperSide { get; set; } = true;
    public static bool CellClippedApart { get; set; } = true;
    public static bool BandHeadCentred { get; set; } = true;
    public static bool MetafileAsGroup { get; set; } = true;
    public static bool OffPaperApart { get; set; } = true;
    public static bool MarkInRun { get; set; } = true;
    public static bool ShortByWords { get; set; } = true;
    public static bool VerticalSkipsLevelRuns { get; set; } = true;
    public static bool MarkAfterInWidth { get; set; } = true;
    public static bool ObjectsInsideFound { get; set; } = true;
    public static bool ScriptPiecesInBox { get; set; } = true;
    public static bool PiecesToDrawnEnd { get; set; } = true;
    public static bool DrawnTextApart { get; set; } = true;
    public static bool SpacedLinesApart { get; set; } = true;
    public static bool LargeImagesApart { get; set; } = true;
    public static bool VectorGroupsApart { get; set; } = true;
    public static bool VectorGroupsByPaths { get; set; } = true;
    public static bool PageOwnFirst { get; set; } = true;
    public static bool InkBeforePage { get; set; } = true;
    public static bool CoveredPageApart { get; set; } = true;
    public static bool NoteMarksShort { get; set; } = true;
    public static bool MarkBeforeInWidth { get; set; } = true;
    public static bool BandCellClip { get; set; } = true;
    public static bool BandLeadingMarkJoined { get; set; } = true;
    public static bool EquationLettersApart { get; set; } = true;
    public static bool BandThinLeadBlank { get; set; } = true;
    /// <summary>
    /// Command-line switches resume here. The argument is the property name in lower-case words
    /// joined by hyphens after --no-, as --no-path-over-head-mark shows for PathOverHeadMark. The
    /// only link between the two is this string literal, so renaming the property leaves the
    /// argument unchanged, and a mistyped literal leaves the switch permanently true unless it is
    /// assigned.
    /// </summary>
    public static bool PathOverHeadMark { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-path-over-head-mark");
    public static bool BandSquareLeadBlank { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-square-lead-blank");
    public static bool BandDotLeadBlank { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-dot-lead-blank");
    public static bool VerticalDoubleLetters { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vertical-double-letters");
    public static bool BandBigLeadBearing { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-big-lead-bearing");
    /// <summary>
    /// --no-band-big-top-bearing turns off only this switch. BandBigTopBearingDesc earlier has its
    /// own longer argument, and a match needs the whole string, so each must be passed separately.
    /// </summary>
    public static bool BandBigTopBearing { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-big-top-bearing");
    public static bool PictureTileStack { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-tile-stack");
    public static bool PictureGroupInside { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-group-inside");
    public static bool PictureClipShiftSkip { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-clip-shift-skip");
    public static bool PictureTileSpan { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-tile-span");
    public static bool BandFootSpan { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-foot-span");
    public static bool PictureGroupInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-group-ink");
    public static bool PictureClipSide { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-clip-side");
    public static bool GroupStripsCentred { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-group-strips-centred");
    public static bool PictureGroupPaths { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-group-paths");
    public static bool PictureStackGap { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-stack-gap");
    public static bool PrintRebreakApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-print-rebreak-apart");
    public static bool PictureWideClip { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-wide-clip");
    public static bool OverlapText { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-overlap-text");
    public static bool OverlapTextY { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-overlap-text-y");
    public static bool OverlapTabNumber { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-overlap-tab-number");
    public static bool BandFillText { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-fill-text");
    public static bool BandFillCell { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-fill-cell");
    public static bool BandGreyCellX { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-grey-cell-x");
    /// <summary>
    /// Unlike its neighbours, this switch is false by default. The initializer has no negation and
    /// the argument has no no- prefix, so only starting with --band-wide-ink-not-own makes it true.
    /// Passing --no-band-wide-ink-not-own has no effect on it, and no argument sets it back to
    /// false once the positive one is given.
    /// </summary>
    public static bool BandWideInkNotOwn { get; set; } = Environment.GetCommandLineArgs().Contains("--band-wide-ink-not-own");
    /// <summary>
    /// --no-band-grey-cell turns off only this switch. BandGreyCellX above keeps its own
    /// --no-band-grey-cell-x argument, because one argument containing the other's text does not
    /// count as a match.
    /// </summary>
    public static bool BandGreyCell { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-grey-cell");
    /// <summary>
    /// --no-hidden-text-ink affects only this property. HiddenTextInkY earlier needs
    /// --no-hidden-text-ink-y, so giving the shorter argument alone leaves that one true.
    /// </summary>
    public static bool HiddenTextInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-hidden-text-ink");
    public static bool BandObjectsFootYields { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-objects-foot-yields");
    public static bool BandTallYields { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-tall-yields");
    public static bool SuspectInkWidth { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-suspect-ink-width");
    public static bool BandLetterFoot { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-letter-foot");
    public static bool BandDarkInkY { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-dark-ink-y");
    public static bool BandBigInkMiddle { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-big-ink-middle");
    public static bool OwnInkOverlappedStart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-overlapped-start");
    public static bool BandSealLeft { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-seal-left");
    public static bool VerticalUsedMatchedOnly { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vertical-used-matched-only");
    public static bool TablesDrawnTwice { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-tables-drawn-twice");
    public static bool PictureTurnedBox { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-turned-box");
    public static bool VerticalNearestColumn { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vertical-nearest-column");
    public static bool VerticalSamePlaceShared { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vertical-same-place-shared");
    public static bool BandRomanLeadBlank { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-roman-lead-blank");
    public static bool BandRightRomanLead { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-right-roman-lead");
    public static bool PartLettersPartInk { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-part-letters-part-ink");
    /// <summary>
    /// Another run of fixed true defaults, InkBeforeLines through BandBaselineToo, with no argument
    /// able to turn them off.
    /// </summary>
    public static bool InkBeforeLines { get; set; } = true;
    public static bool BandCellEdgeInk { get; set; } = true;
    public static bool EquationMarksShort { get; set; } = true;
    public static bool LeadingBlanksAny { get; set; } = true;
    public static bool BandBaselineToo { get; set; } = true;
    /// <summary>
    /// Giving an argument twice has the same effect as giving it once. Arguments that no
    /// initializer names are simply not matched here. Each initializer only asks whether its own
    /// exact string appears anywhere in the array, position zero with the program name included.
    /// </summary>
    public static bool BandFootScaled { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-foot-scaled");
    public static bool UnderlineOnlyApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-underline-only-apart");
    public static bool BandOwnSpanFirst { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-own-span-first");
    public static bool PictureInsideOthersImage { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-inside-others-image");
    public static bool PictureThinTilesApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-thin-tiles-apart");
    public static bool PictureEdgesShownOrWhole { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-edges-shown-or-whole");
    public static bool VectorBandFirst { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vector-band-first");
    public static bool BlankPrintTailApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-blank-print-tail-apart");
    public static bool VectorGlyphPagesJudged { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-vector-glyph-pages-judged");
    public static bool PictureAroundCutAtPaper { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-around-cut-at-paper");
    /// <summary>
    /// PaperMismatchApart sits among the command-line switches, but it is a fixed true default. No
    /// --no-paper-mismatch-apart argument is read for it.
    /// </summary>
    public static bool PaperMismatchApart { get; set; } = true;
    public static bool BandRightInkLeft { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-right-ink-left");
    public static bool BandSpacedCentreInside { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-spaced-centre-inside");
    public static bool OwnPageSplitFirst { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-page-split-first");
    public static bool TextlessPageApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-textless-page-apart");
    public static bool BandNeighbourInkApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-neighbour-ink-apart");
    public static bool PaperLargerJudged { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-paper-larger-judged");
    /// <summary>
    /// OffPaperFoundJudged and OffPaperFoundCounted on the next line are controlled by two distinct
    /// arguments. Turning off one leaves the other true.
    /// </summary>
    public static bool OffPaperFoundJudged { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-off-paper-found-judged");
    public static bool OffPaperFoundCounted { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-off-paper-found-counted");
    public static bool BandRuleLineInside { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-rule-line-inside");
    public static bool PictureClippedAtPaper { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-clipped-at-paper");
    public static bool OwnInkBeforeFarLetters { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-before-far-letters");
    public static bool BandSpacedApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-spaced-apart");
    public static bool BandPathLettersJoined { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-path-letters-joined");
    public static bool BandFootOnBaseline { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-foot-on-baseline");
    public static bool BandBaselineLettersJoined { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-baseline-letters-joined");
    public static bool SameTextBandFirst { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-same-text-band-first");
    public static bool PicturesJoinedImage { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-pictures-joined-image");
    public static bool BandImagesApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-images-apart");
    public static bool ImageClaimedApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-image-claimed-apart");
    public static bool ImageClaimedClipped { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-image-claimed-clipped");
    public static bool InkImageCentreLeft { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-image-centre-left");
    public static bool InkTitleBearing { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-bearing");
    public static bool InkRowsAnyLine { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-rows-any-line");
    public static bool PrintTextScale { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-print-text-scale");
    public static bool InkRowsSkipRules { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-rows-skip-rules");
    public static bool SameTextOwnPart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-same-text-own-part");
    public static bool BandDarkInkOverPicture { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-dark-ink-over-picture");
    public static bool BandWideInkRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-wide-ink-rows");
    /// <summary>
    /// --no-print-trimmed-centred does not turn off PrintTrimmedCentredGroup on the next line,
    /// which needs --no-print-trimmed-centred-group. The reverse is also true, so the pair can be
    /// disabled independently or together.
    /// </summary>
    public static bool PrintTrimmedCentred { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-print-trimmed-centred");
    public static bool PrintTrimmedCentredGroup { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-print-trimmed-centred-group");
    public static bool BandRowsKeptYields { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-rows-kept-yields");
    public static bool SameTextOwnFragment { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-same-text-own-fragment");
    public static bool SuspectInkRowsStrict { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-suspect-ink-rows-strict");
    public static bool BandImageLead { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-image-lead");
    public static bool BandRightTrailGap { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-right-trail-gap");
    public static bool OleWideImageApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ole-wide-image-apart");
    public static bool PictureWithTables { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-with-tables");
    public static bool BandClippedLead { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-clipped-lead");
    public static bool BandRaisedLead { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-raised-lead");
    /// <summary>
    /// This is the shorter of the two lead-outside-box arguments. --no-lead-outside-box turns off
    /// LeadOutsideBox but not LeadOutsideBoxStart, which waits for --no-lead-outside-box-start.
    /// </summary>
    public static bool LeadOutsideBox { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-lead-outside-box");
    public static bool InkTitleRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-ink-title-rows");
    public static bool BandNarrowInkRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-narrow-ink-rows");
    public static bool OwnInkCentreInkRows { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-own-ink-centre-ink-rows");
    public static bool BandCentreLeadBlank { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-centre-lead-blank");
    public static bool BandPrivateLeadApart { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-band-private-lead-apart");
    public static bool PrintTrimmedInside { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-print-trimmed-inside");
    /// <summary>
    /// The last of the command-line switches. The values come from Environment.GetCommandLineArgs
    /// and not from anything passed to the class. A test or host that wants other values must
    /// assign the properties directly, and it must do so before the code that reads them runs.
    /// </summary>
    public static bool PictureImageClippedAtPaper { get; set; } = !Environment.GetCommandLineArgs().Contains("--no-picture-image-clipped-at-paper");

    /// <summary>
    /// A fixed set of seven lower-case names. The readonly modifier only stops the field from being
    /// pointed at another set; Add, Remove and Clear still change its contents for every user in
    /// the process. A HashSet&lt;string&gt; built this way uses the default ordinal, case-sensitive
    /// comparer. Contains("page") is true, while Contains("Page") or Contains(" page") is false.
    /// Adding an existing name such as "x" again returns false and leaves the count at seven.
    /// </summary>
    public static readonly HashSet<string> Failing = ["y", "page", "lines", "vertical", "x", "pic", "band-error"];
}
