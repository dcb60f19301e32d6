// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/HwpComService.cs, lines 90-90: IsWindowVisible, declared again in HwpComService.HancomScanAndSelection.cs
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);

// ---- from src/HwpComService.cs, lines 88-88: GetWindowThreadProcessId, declared again in HwpComService.HancomScanAndSelection.cs
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

// ---- from src/HwpComService.cs, lines 70-71: HancomPictureDpi and CaptionReserveMm, declared again in HwpComService.PlacePicture.cs
    private const double HancomPictureDpi = 96d;
    private const double CaptionReserveMm = 15d;

// ---- from src/HwpComService.cs, lines 58-58: OutlineNumberingLevels, declared again in HwpComService.ReplaceAllAndCreate.cs
    public const int OutlineNumberingLevels = 10;

// ---- from src/HwpComService.cs, lines 31-36: FitStop, declared again in HwpComService.TextMatches.cs
    /// <summary>
    /// FitStop is thread-static, so a stop callback set on one thread is seen only by fitting work
    /// running on that same thread.
    /// </summary>
    [ThreadStatic]
    internal static Func<bool> FitStop;

// ---- from src/HwpComService.cs, lines 30-30: MatchContextChars, declared again in HwpComService.TextMatches.cs
    private const int MatchContextChars = 12;

// ---- from src/HwpComService.cs, lines 28-28: _ht without its value, declared with it in HwpComService.TextMatches.cs
    private static readonly XNamespace _ht;

// ---- from src/HwpComService.cs, lines 24-24: _hh without its value, declared with it in HwpComService.ActivationAndSnapshots.cs
    private static readonly XNamespace _hh;

// ---- from src/HwpComService.25.cs, lines 17-17: OutlineNumberingLevels, declared again in HwpComService.ReplaceAllAndCreate.cs
    public const int OutlineNumberingLevels = 10;

// ---- from src/HwpComService.76.cs, lines 16-16: _cellBindings, declared again in HwpComService.OutlineAndTextUnits.cs
    private readonly Dictionary<HwpDocumentKey, CellBinding> _cellBindings = [];

// ---- from src/HwpComService.21.cs, lines 12-13: _createdApps, declared again in HwpComService.OutlineAndTextUnits.cs
    // 이 프로그램이 CreateDocument로 띄운 한글 인스턴스의 PID.
    private readonly ConcurrentDictionary<int, byte> _createdApps = new();

// ---- from src/HwpComService.98.cs, lines 54-54: StripWhitespace, declared again in HwpComService.OutlineAndTextUnits.cs
    internal static string StripWhitespace(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

// ---- from src/HwpComService.ColumnFit.cs, lines 58-58: RowHeight, declared again in HwpComService.method.cs
    private static int RowHeight(HwpxTable t, int r) => t.Cells.Where(c => c.Row == r && c.RowSpan <= 1).Select(c => (int?)c.Height).Max() ?? 0;

// ---- from src/HwpComService.56.cs, lines 31-95: DeleteParagraph, the other body of the one in HwpComService.DeleteParagraph.cs (that one is kept)
    public DeleteParagraphResult DeleteParagraph(HwpDocumentInfo doc, int list, int paragraph,
        string expectedText, bool pictures = false, bool objects = false) =>
        TraceCom($"DeleteParagraph(doc={doc.DocumentId}, {list}:{paragraph})",
            () => ExecuteOnHwpAsync(hwp =>
            {
                // A paragraph that is blank but carries outline, paragraph numbering or a bullet
                // is refused here unless expectedText is "", as the advice text asks, so the
                // caller gets that advice instead of a deletion.
                var empty = EmptyNumbered(hwp, list, paragraph);
                if (empty != null && expectedText != "") throw new ToolInputException(empty.Reason);

                // The first-letter shape is captured only when a tool request is running, and
                // before any move, so it reflects the paragraph as it was.
                LetterShape? letter = HttpToolRunner.Current == null ? null : LetterShape.Capture(hwp, list, paragraph);
                HwpComLayer.MoveTo(hwp, list, paragraph, 0);
                const uint moveLineEnd = 1u << 27;                // mvLineEnd
                const uint moveParaNext = 1u << 8;                // mvParaNext
                const uint selectLineEnd = (1u << 27) | (1u << 16); // mvLineEnd + mvSelect
                const uint selectParaNext = (1u << 8) | (1u << 16); // mvParaNext + mvSelect
                bool noText() => ParagraphText(hwp, list, paragraph, out _, out _).Trim().Length == 0;
                if (!HwpComLayer.Move(hwp, selectLineEnd)) throw new InvalidOperationException("Cannot move to paragraph end.");
                // The compare is exact, with no trimming, so a caller must pass the paragraph text
                // as it reads now; on mismatch the selection is cancelled before throwing.
                if (ParagraphText(hwp, list, paragraph, out _, out _) != expectedText)
                {
                    HwpComLayer.Cancel(hwp);
                    throw new ToolFailureException($"DELETE_PARAGRAPH_EXPECTED_TEXT_MISMATCH: Text at {list}:{paragraph} does not match expectedText.");
                }
                // Selecting from this paragraph's start to the next one's start takes the
                // paragraph break too; when that fails, as it can for the last paragraph, the text
                // and the following break are deleted in two steps.
                bool whole = HwpComLayer.Invoke<bool>(hwp, "SelectText", paragraph, 0, paragraph + 1, 0);
                if (whole) HwpComLayer.Invoke(hwp, "DeleteBlock");
                else
                {
                    HwpComLayer.MoveTo(hwp, list, paragraph, 0);
                    if (!HwpComLayer.Move(hwp, selectLineEnd)) throw new InvalidOperationException("Cannot select paragraph text.");
                    HwpComLayer.DeleteSelection(hwp);
                    if (!HwpComLayer.Move(hwp, moveParaNext)) throw new InvalidOperationException("Cannot move to next paragraph.");
                    if (!HwpComLayer.Move(hwp, selectParaNext)) throw new InvalidOperationException("Cannot select next paragraph.");
                    HwpComLayer.DeleteSelection(hwp);
                }
                foreach (var (item, kind) in new (bool, string)[] { (pictures, "Picture"), (objects, "OLE") })
                {
                    if (item is not true) continue;
                    HwpComLayer.Invoke(hwp, "SelectCtrlFront");
                    // Each pass reselects the control in front of the caret and stops once the
                    // code reads zero; a control of another kind is left in place and ends the pass.
                    while ((uint)HwpComLayer.Invoke<int>(hwp, "GetCtrlCode") != 0u)
                    {
                        if (HwpComLayer.Invoke<string>(hwp, "GetCtrlID") == kind) HwpComLayer.Invoke(hwp, "DeleteCtrl");
                        else break;
                        HwpComLayer.Invoke(hwp, "SelectCtrlFront");
                    }
                }
                // When the spot is left empty under an outline heading, renumbering is requested;
                // COM and argument failures there are ignored so the deletion still counts.
                if (noText() && HwpNumbering.Heading(hwp, list, paragraph) == EHeadingType.EHT_Outline && HwpNumbering.TryFindOutline(hwp, list, paragraph, out var outline))
                {
                    try { HwpNumbering.RegisterRenumber(hwp, outline.List, outline.Paragraph); }
                    catch (COMException) { }
                    catch (ArgumentException) { }
                }
                if (noText() && letter != null) LetterShape.Apply(hwp, list, paragraph, letter);
                return new DeleteParagraphResult(list, paragraph, ".hwp");
            }, doc.BackPath).GetAwaiter().GetResult());
