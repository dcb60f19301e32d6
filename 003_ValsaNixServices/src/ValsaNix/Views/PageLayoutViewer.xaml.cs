/*
 * Shows a read layout report as one drawn image per page with a thumbnail list, and lets the user
 * page, zoom, pan, lay a PDF or printed sheet image under a page, and jump from a clicked line or
 * picture to its place in the editor through host callbacks. A host calls SetDocument with reader
 * delegates, then RefreshAsync or LoadSaved hands a report to LoadSnapshot, which starts
 * background grading against the report's PDF and rebuilds the page list; SelectPage then drives
 * UpdatePage, ResizePage and the overlay. The _generation counter, _closed and a reference check
 * on _report let late async results be dropped instead of overwriting newer state.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Services;
using ValsaNix.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNix.Views;

public partial class PageLayoutViewer : UserControl, IDisposable
{
    /// <summary>
    /// Whole-document reader supplied by SetDocument; RefreshAsync returns at once while it is
    /// null, which is how LoadSaved turns reading off.
    /// </summary>
    private Func<Task<LayoutAuditReport>>? _read;
    /// <summary>
    /// Single-page reader taking a 1-based outline page number and the prior report; RefreshAsync
    /// falls back to the whole read when this or the prior report is missing.
    /// </summary>
    private Func<int, LayoutAuditReport, Task<LayoutAuditReport>>? _readPage;
    /// <summary>
    /// Compared by Key and FullName in SetDocument to decide whether the current read, display and
    /// selection state can be kept.
    /// </summary>
    private HwpDocumentInfo? _document;
    /// <summary>
    /// Incremented whenever the shown document is replaced and on Dispose; reads and navigations
    /// capture it before awaiting and ignore their outcome if it has changed meanwhile.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The report now on screen; the grading continuation compares against it by reference so a
    /// grade for an older report is never shown.
    /// </summary>
    private LayoutAuditReport? _report;
    /// <summary>
    /// Set only at the end of the constructor; UpdatePage, ResizePage and the overlay handlers
    /// return early until then.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True only while RefreshAsync awaits a reader; blocks a second read and all navigation, and
    /// makes ShowProgress ignore progress that arrives after reading ended.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by Dispose; async continuations check it before touching controls.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Key of the selected paragraph or picture; while non-null, Drawn redraws the page with it
    /// highlighted. UpdatePage clears it on every page change.
    /// </summary>
    private string? _selectedParagraph;
    /// <summary>
    /// Extra zoom entry created on the first Ctrl+wheel zoom and reused afterwards, so the combo
    /// box gains at most one such item.
    /// </summary>
    private ComboBoxItem? _wheelZoomItem;
    /// <summary>
    /// Device-independent pixels per millimetre, 96 / 25.4, so a 100% zoom draws 1 mm as about 3.78
    /// DIPs.
    /// </summary>
    private const double DipPerMm = 3.7795275590551185;
    /// <summary>
    /// Set around each NavigateRequested call so a second click cannot start another navigation
    /// before the first returns.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// Path opened by the open-original button; kept even when the button is disabled because the
    /// file is missing.
    /// </summary>
    private string? _originalPath;
    /// <summary>
    /// Last pointer position of a middle-button pan, in PageScroller coordinates; null when not
    /// panning. HandleMainWheel swallows the plain wheel while it is set.
    /// </summary>
    private Point? _panPoint;
    /// <summary>
    /// 1-based sheet being printed by the host; while set, PrintSheetAsync refuses another print
    /// and CaptureOverlayAsync keeps waiting instead of failing early.
    /// </summary>
    private int? _printingSheet;
    /// <summary>
    /// Finished grade for the current report; null while grading runs, when it failed or when no
    /// PDF was available.
    /// </summary>
    private GradeResult? _grade;
    /// <summary>
    /// Failure currently marked on the page; UpdatePage drops it when another page is selected.
    /// </summary>
    private GradeVerdict? _shownIssue;
    /// <summary>
    /// True only for a saved result loaded without an original document; both navigation methods
    /// refuse to run while it is set.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Placement of each outline page on the PDF sheets, computed lazily by PdfOnlySheets or
    /// CellFromReadPdf and reset by LoadSnapshot because it belongs to one PDF.
    /// </summary>
    private Dictionary<int, PdfPrecisePlacement.SheetPlace>? _pdfPlaces;

    /// <summary>
    /// Host callback that moves the editor to a target; a null result means the move succeeded as
    /// shown, any string is an instruction appended to the selection text.
    /// </summary>
    public Func<HwpDocumentInfo, LayoutNavigationTarget, Task<string?>>? NavigateRequested { get; set; }
    public Action? CancelRequested { get; set; }
    public int PageCount => _pages.Count;
    public int SelectedPageIndex => Thumbnails.SelectedIndex;
    public bool IsReading => _loading;
    public LayoutAuditReport? CurrentReport => _report;
    /// <summary>
    /// Host callback that prints one sheet, given the sheet number and the list, paragraph and
    /// control position of a known line on it; the returned image path's folder is deleted after
    /// loading.
    /// </summary>
    public Func<int, (int List, int Paragraph, int ControlPosition), Task<string>>? PrintSheetRequested { get; set; }

    /// <summary>쪽윤곽과 PDF 대조(좌표·잘림). 읽기가 끝난 순간 뜻 있는 판정을 요약에 보여 준다.</summary>
    public Task<GradeResult?> GradeTask { get; private set; } = Task.FromResult<GradeResult?>(null);
    /// <summary>
    /// Maps each synthetic page number appended after the outline pages to the 1-based PDF page it
    /// shows.
    /// </summary>
    private readonly Dictionary<int, int> _pdfOnly = new();

    /// <summary>
    /// Clears issue navigation, then either reuses the grade stored in the report or grades the
    /// outline against the PDF on a worker thread; the summary text and the next-issue button are
    /// filled in later on the UI thread.
    /// </summary>
    private void StartGrading(LayoutAuditReport report)
    {
        _grade = null;
        _issueIndex = -1;
        _shownIssue = null;
        NextIssueButton.IsEnabled = false;
        if (report.Grade != null)
        {
            GradeTask = Task.FromResult<GradeResult?>(report.Grade);
        }
        else
        {
            var pdf = report.PdfPath;
            // Grading runs only when the PDF file exists and at least one line box carries text;
            // otherwise the summary shows the PDF error, if any, and the task completes with null.
            if (pdf == null || !File.Exists(pdf) || !report.Outline.Any(p => p.Blocks.Any(b => b.LineBoxes.Any(l => l.Text != null))))
            {
                GradeSummary.Text = report.PdfError is { } why ? "PDF 없이 보입니다 — PDF를 만들지 못함: " + why : "";
                GradeTask = Task.FromResult<GradeResult?>(null);
                return;
            }
            GradeSummary.Text = "PDF와 대조하는 중…";
            var outline = report.Outline;
            // The outline is captured in a local so the worker never reads _report, which may be
            // replaced meanwhile; any exception from the grader becomes a null grade.
            GradeTask = Task.Run(() => { try { return OutlineGrader.Grade(outline, pdf, false, true); } catch (Exception) { return null; } });
        }
        // The continuation posts to the dispatcher, so control access happens on the UI thread
        // even when the grade came from the report and the task is already complete.
        GradeTask.ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // Drops the result if another report was loaded or the control was disposed while
            // grading ran.
            if (!ReferenceEquals(_report, report) || _closed) return;
            _grade = t.Result;
            if (_grade == null) { GradeSummary.Text = "PDF 대조 실패"; return; }
            var fails = _grade.Failures;
            // Line verdicts are those not starting with "pic"; picture verdicts count every "pic…"
            // kind except pic-skip and pic-none.
            var lines = _grade.Verdicts.Count(v => !v.Verdict.StartsWith("pic"));
            var pics = _grade.Verdicts.Count(v => v.Verdict.StartsWith("pic") && v.Verdict is not "pic-skip" and not "pic-none");
            var diffCount = _grade.PagesDiffer ? $" · 쪽 수 다름(PDF {_grade.PdfPages}, 쪽윤곽 {_grade.OutlinePages})" : "";
            GradeSummary.Text = _grade.Passed
                ? $"PDF와 일치 ✓ 줄 {lines:N0} · 그림 {pics:N0}"
                : $"PDF와 다른 곳 {fails.Count:N0} ({string.Join(" · ", fails.GroupBy(v => v.Verdict).Select(g => $"{VerdictLabel(g.Key)} {g.Count()}"))}){diffCount}";
            NextIssueButton.IsEnabled = fails.Count > 0;
        }));
    }
    /// <summary>「다음 틀린 곳」 — 쪽을 옮기고, 표시되면 표시 크기에 맞춰 표시. 못 보이면 0,0 — 추측으로 찍지 않는다.</summary>
    private void NextIssue_Click(object sender, RoutedEventArgs e)
    {
        if (_grade == null) return;
        var fails = _grade.Failures;
        if (fails.Count == 0) return;
        // Starting from -1, three failures are visited as 0, 1, 2, 0 and so on.
        _issueIndex = (_issueIndex + 1) % fails.Count;
        var f = fails[_issueIndex];
        // Failure pages are 1-based while SelectPage takes a 0-based index.
        SelectPage(f.Page - 1);
        // Set after SelectPage because UpdatePage, which SelectPage calls, clears _shownIssue when
        // its page differs from the newly selected one.
        _shownIssue = f;
        var mark = PlaceIssueMark();
        // Without a mark the view goes to the top-left corner rather than to a guessed position.
        if (mark) IssueMark.BringIntoView(); else { PageScroller.ScrollToHorizontalOffset(0); PageScroller.ScrollToVerticalOffset(0); }
        SelectionDetails.IsExpanded = true;
        // Picture verdicts carry no text line; unmarked failures add their estimated millimetre
        // coordinates.
        SelectionInfo.Text = $"틀린 곳 {_issueIndex + 1}/{fails.Count} · {f.Page}쪽 · {f.Where} · {OutlineGrader.Describe(f)}"
                             + (f.Verdict == "pic" ? "" : "\n" + f.Text)
                             + (mark ? "" : $"\n화면에 그려지는 범위 밖 · 추정 좌표 x {f.Left:0.0}, y {f.Top:0.0} mm · 실제 배치 일치 여부 미확인");
    }

    /// <summary>틀린 곳 사각형 중 화면 캔버스 안에 그려지는 부분.
    /// 틀린 곳이 표 칸 안이면 그 칸 사각형 안으로 좁힌다.</summary>
    public static Rect VisibleIssueBounds(LayoutPagePresentation page, GradeVerdict issue)
    {
        var bounds = Rect.Intersect(page.CanvasBounds,
            new Rect(issue.Left, issue.Top, Math.Max(0, issue.Width), Math.Max(0, issue.Height)));
        // The first cell whose prefix matches wins: with block Location "L" and cell Address "C"
        // the prefix is "L C", which matches a Where of "L C" or "L C / …" but not "L C2".
        foreach (var block in page.Page.Blocks)
            foreach (var cell in block.Cells)
            {
                var prefix = block.Location + " " + cell.Address;
                if (issue.Where != prefix && !issue.Where.StartsWith(prefix + " / ", StringComparison.Ordinal))
                    continue;
                return Rect.Intersect(bounds, new Rect(cell.Left, cell.Top, Math.Max(0, cell.Width), Math.Max(0, cell.Height)));
            }
        return bounds;
    }

    /// <summary>
    /// Returns false and hides the mark when no failure is shown, it belongs to another page, the
    /// image has no size yet or its visible part is empty; ResizePage calls it again after each
    /// scale change.
    /// </summary>
    private bool PlaceIssueMark()
    {
        var f = _shownIssue;
        if (f == null || Thumbnails.SelectedItem is not LayoutPagePresentation page || page.Page.Page != f.Page || PageImage.Width <= 0)
        { IssueMark.Visibility = Visibility.Collapsed; return false; }
        var bounds = VisibleIssueBounds(page, f);
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        { IssueMark.Visibility = Visibility.Collapsed; return false; }
        // Display DIPs per canvas millimetre, taken from the image's current width.
        var scale = PageImage.Width / page.CanvasBounds.Width;
        // The mark is padded 3 DIPs on each side and kept at least 6 DIPs square; with scale 2 and
        // canvas left 0, a failure at 10 mm that is 5 mm wide gets margin 17 and width 16.
        IssueMark.Margin = new Thickness(Math.Max(0, (bounds.Left - page.CanvasBounds.Left) * scale - 3),
                                         Math.Max(0, (bounds.Top - page.CanvasBounds.Top) * scale - 3), 0, 0);
        IssueMark.Width = Math.Max(6, bounds.Width * scale + 6);
        IssueMark.Height = Math.Max(6, bounds.Height * scale + 6);
        IssueMark.Visibility = Visibility.Visible;
        return true;
    }

    public string? LastReadError { get; private set; }

    /// <summary>
    /// Shows a stored report; without an original document a placeholder document is used and
    /// reading, printing and navigation are turned off.
    /// </summary>
    public void LoadSaved(LayoutAuditReport report, string name, HwpDocumentInfo? original = null, string? originalPath = null)
    {
        // SetDocument receives no reader, so RefreshAsync will do nothing for this view.
        SetDocument(original ?? new HwpDocumentInfo(0, name, Path.GetFileName(name), "", 0), null);
        // Must follow SetDocument, which resets _saved and the original path.
        _saved = original == null;
        SetOriginalPath(original?.FullName ?? originalPath);
        if (original == null) PrintSheetRequested = null;
        LoadSnapshot(report);
        // Prepended to the status that LoadSnapshot has just written.
        ReadStatus.Text = "저장된 정답 결과(한글 COM 줄 · 사본 · 한글 PDF)에서 지금 코드로 만든 쪽윤곽 · "
                          + (original == null ? "원본을 열지 못해 한글 이동은 꺼짐" : "문단을 누르면 한글의 원본으로 이동") + " · " + ReadStatus.Text;
        RefreshButton.IsEnabled = false;
    }

    /// <summary>
    /// Readers, the original path and _saved are always replaced, even when the document itself is
    /// kept.
    /// </summary>
    public void SetDocument(HwpDocumentInfo? document, Func<Task<LayoutAuditReport>>? read,
                            Func<int, LayoutAuditReport, Task<LayoutAuditReport>>? readPage = null)
    {
        _read = read;
        _readPage = readPage;
        SetOriginalPath(document?.FullName);
        _saved = false;
        // Same key and path, including both documents being null, keeps everything as it is.
        if (_document?.Key == document?.Key && _document?.FullName == document?.FullName) return;
        // 같은 파일을 다시 연 것이 아니라, 문서를 다시 확인한 준비 결과다.
        // 편집기의 원본 경로가 같으면 기존 읽기·표시·선택·검토 상태를 유지한다.
        if (_document != null && document != null && !string.IsNullOrEmpty(document.FullName)
            && string.Equals(_document.FullName, document.FullName, StringComparison.OrdinalIgnoreCase))
        {
            _document = document;
            return;
        }
        // Bumping the generation makes any in-flight read or navigation discard its result for the
        // old document.
        _generation++;
        _document = document;
        _report = null;
        _pages.Clear();
        DocumentPath.Text = document == null ? "문서를 선택하세요." : string.IsNullOrEmpty(document.FullName) ? document.DisplayTitle : document.FullName;
        DocumentPathBar.Visibility = document != null && !string.IsNullOrEmpty(document.FullName) ? Visibility.Collapsed : Visibility.Visible;
        ReadStatus.Text = document == null ? "열린 문서를 선택하세요." : "아직 읽지 않았습니다. 다시 읽기를 누르면 현재 문서의 XML과 COM 줄을 직접 읽습니다.";
        // Reading is allowed only with a document and when no read is running.
        RefreshButton.IsEnabled = document != null && !_loading;
        UpdatePage();
    }

    /// <summary>
    /// Makes a report current: normalises print setup, drops caches tied to the previous PDF,
    /// starts grading, rebuilds the pages and writes the status summary.
    /// </summary>
    public void LoadSnapshot(LayoutAuditReport report, bool cached = false)
    {
        // PDF의 인쇄 설정이 확인되었으면 모든 쪽윤곽에 그 인쇄 설정을 쓴다.
        if (report.PdfPrintSetup is { } actualPrint)
            report = report with { Outline = report.Outline.Select(p => p with { Print = actualPrint }).ToList() };
        _report = report;
        _sheetImages.Clear();
        // Reset before RebuildPages, whose PdfOnlySheets recomputes placements for this report's
        // PDF only when the cache is null.
        _pdfPlaces = null;
        StartGrading(report);
        RebuildPages();
        // A paragraph counts as unverified when it has no COM list, carries a note or has any line
        // whose page is below 1.
        var unverified = report.Items.Count(p => !p.ComList.HasValue || p.Note != null
                                                 || p.Lines.Any(l => l.Page < 1));
        ReadStatus.Text = $"{(cached ? "이전 분석 스냅숏 · 현재 문서 변경 여부 미확인 · " : $"{DateTime.Now:HH:mm:ss} 분석 · ")}"
                          + $"{(report.Verified ? "COM 직접 읽기 결과" : "저장 정보 기반 · 미검증")}"
                          + $" · 한글 {(report.HancomPageCount?.ToString() ?? "미확인")}쪽 · "
                          + $"문단 {report.Paragraphs} · 줄 {report.Lines} · "
                          + $"XML 줄 경계 일치 {report.Matched} / 다름 {report.Mismatched} · "
                          + $"미확인 문단 {unverified} · x좌표 허용 오차 미검증";
    }

    /// <summary>
    /// Marks the control closed and bumps the generation so pending reads, grades and navigations
    /// stop touching the UI; nothing else is released here.
    /// </summary>
    public void Dispose()
    {
        _closed = true;
        _generation++;
    }

    /// <summary>
    /// Bound to the thumbnail list; one entry per outline page, followed by any pages found only in
    /// the PDF.
    /// </summary>
    private readonly ObservableCollection<LayoutPagePresentation> _pages = new();
    /// <summary>
    /// Under-page images keyed by 1-based sheet number, from the read PDF or from a host print.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> _sheetImages = new();
    /// <summary>
    /// Sheets whose print failed; cleared whenever the PDF overlay toggle changes and per sheet by
    /// CaptureOverlayAsync so they are tried again.
    /// </summary>
    private readonly HashSet<int> _sheetFailed = new();
    /// <summary>
    /// -1 means no failure has been shown yet, so the first next-issue click shows the first
    /// failure.
    /// </summary>
    private int _issueIndex = -1;
    public PageLayoutViewer()
    {
        InitializeComponent();
        Thumbnails.ItemsSource = _pages;
        _ready = true;
        DocumentPath.Text = "문서를 선택하고 다시 읽기를 누르세요.";
        DocumentPathBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        UpdatePage();
    }
    /// <summary>
    /// The button is enabled only when the path is non-blank and the file exists at this moment.
    /// </summary>
    private void SetOriginalPath(string? path)
    {
        _originalPath = path;
        OpenOriginalButton.IsEnabled = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    /// <summary>
    /// Lets the host open the original itself; returning true means it did, so the shell is not
    /// used.
    /// </summary>
    public Func<string, Task<bool>>? ShowOpenOriginalRequested { get; set; }

    /// <summary>
    /// Errors, including a file that has disappeared since the button was enabled, are shown in the
    /// selection panel rather than thrown.
    /// </summary>
    private async void OpenOriginal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_originalPath) || !File.Exists(_originalPath))
                throw new FileNotFoundException("원본 파일을 찾지 못했습니다.", _originalPath);
            if (ShowOpenOriginalRequested != null && await ShowOpenOriginalRequested(_originalPath))
                return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_originalPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SelectionDetails.IsExpanded = true;
            SelectionInfo.Text = "원본 열기 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads the document again, or one outline page when given and possible, and shows the result;
    /// a second call while reading, after Dispose or without a reader returns at once.
    /// </summary>
    public async Task RefreshAsync(int? page = null)
    {
        if (_loading || _closed || _read == null) return;
        var prior = _report;
        // A single-page read needs both the page reader and a prior report to merge into,
        // otherwise the whole document is read.
        if (page != null && (_readPage == null || prior == null)) page = null;
        var generation = _generation;
        _loading = true;
        AppUsageLog.Feature("read-outline");
        LastReadError = null;
        RefreshButton.IsEnabled = false;
        CancelButton.IsEnabled = CancelRequested != null;
        ReadStatus.Text = "문서 사본을 숨은 한글에서 읽고 있습니다. 한글 창은 앞으로 나오지 않고, 한글 커서가 읽는 곳을 따라갑니다(시험 중이라 입력은 잠김). 「읽기 중단」으로 멈출 수 있습니다…";
        ReadProgress.IsIndeterminate = true;
        ReadProgress.Visibility = Visibility.Visible;
        try
        {
            var report = page is { } one
                ? await _readPage!(one, prior!)
                : await _read();
            // The document may have been replaced while the reader ran; its result is then
            // discarded.
            if (_closed || generation != _generation) return;
            LoadSnapshot(report);
            // Queued at Loaded priority so the page is reselected after the rebuilt list has been
            // laid out; the current index is kept, or 0 when nothing was selected.
            await Dispatcher.InvokeAsync(() => SelectPage(Math.Max(0, Thumbnails.SelectedIndex)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (OperationCanceledException)
        {
            LastReadError = "읽기를 중단했습니다.";
            if (!_closed && generation == _generation)
                ReadStatus.Text = "읽기를 중단했습니다." + (_report == null ? "" : " · 화면은 이전 분석 결과입니다.");
        }
        catch (Exception ex)
        {
            LastReadError = ex.Message;
            if (!_closed && generation == _generation)
                ReadStatus.Text = $"읽기 실패: {ex.Message}" + (_report == null ? "" : " · 화면은 이전 분석 결과입니다.");
        }
        finally
        {
            // Reset even after Dispose so the flag never stays set; controls are touched only
            // while the control is open.
            _loading = false;
            if (!_closed)
            {
                RefreshButton.IsEnabled = _document != null;
                CancelButton.IsEnabled = false;
                ReadProgress.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Rebuilds all page drawings with the current layer toggles, keeping the selected index where
    /// possible.
    /// </summary>
    private void RebuildPages()
    {
        if (_report == null) return;
        var selected = Math.Max(0, Thumbnails.SelectedIndex);
        _pages.Clear();
        foreach (var page in _report.Outline)
            _pages.Add(PageLayoutDrawing.Create(page, ShowParagraphs.IsChecked == true, ShowLines.IsChecked == true,
                ShowPictures.IsChecked == true, ShowBorders.IsChecked == true, null, false));
        // PDF에는 있는데 쪽윤곽에 없는 쪽은 빈 쪽윤곽으로 뒤에 덧붙인다.
        _pdfOnly.Clear();
        foreach (var only in PdfOnlySheets())
        {
            var (pdfPage, widthMm, heightMm) = only;
            // With a 10-page outline and PDF pages 11 and 12 left over, they become synthetic
            // pages 11 and 12 mapped to PDF pages 11 and 12; these are always drawn with every
            // layer on.
            var synthetic = _report.Outline.Count + _pdfOnly.Count + 1; // 쪽윤곽 뒤에 이어지는 번호
            _pdfOnly[synthetic] = pdfPage;
            _pages.Add(PageLayoutDrawing.Create(
                new PageOutline(synthetic, 0, widthMm, heightMm, 0, 0, widthMm, heightMm, 0, 0, Array.Empty<OutlineBlock>()),
                true, true, true, true, null, false) with { PdfSheet = pdfPage });
        }
        // With no pages this passes -1, and SelectPage only refreshes the empty display.
        SelectPage(Math.Min(selected, _pages.Count - 1));
    }

    /// <summary>
    /// Out-of-range indexes are clamped, so the previous and next handlers can pass -1 or Count
    /// without checks.
    /// </summary>
    public void SelectPage(int index)
    {
        if (_pages.Count == 0) { UpdatePage(); return; }
        Thumbnails.SelectedIndex = Math.Clamp(index, 0, _pages.Count - 1);
        Thumbnails.ScrollIntoView(Thumbnails.SelectedItem);
        UpdatePage();
    }

    /// <summary>
    /// Refreshes everything that depends on the selected page: image, navigation buttons, caption,
    /// table overflow note, selection panel, size and overlay.
    /// </summary>
    private void UpdatePage()
    {
        if (!_ready) return;
        var page = Thumbnails.SelectedItem as LayoutPagePresentation;
        PageImage.Source = page?.Image;
        PreviousButton.IsEnabled = Thumbnails.SelectedIndex > 0;
        NextButton.IsEnabled = Thumbnails.SelectedIndex >= 0 && Thumbnails.SelectedIndex < _pages.Count - 1;
        PageNumber.Text = page == null ? "" : (Thumbnails.SelectedIndex + 1).ToString();
        PageTotal.Text = $"/ {_pages.Count}";
        PageCaption.Text = page == null
            ? "아직 추출된 쪽이 없습니다."
            : $"{page.Title} · {page.Page.Width} × {page.Page.Height} mm · "
              + $"문단 조각 {page.Paragraphs} · 표시 줄 {page.Lines.Count}";
        // 표가 본문 영역을 넘는 쪽은 여기서 바로 가늠하라고 캡션에도 적는다.
        List<TableLayoutDiagnostics.Finding>? overflow = null;
        if (page != null)
        {
            // Only the selected page is inspected, and only findings with at least one reason are
            // counted.
            overflow = TableLayoutDiagnostics
                .Inspect(new[] { page.Page })
                .Where(f => f.Reasons.Length > 0)
                .ToList();
            if (overflow.Count > 0)
                PageCaption.Text +=
                    $" · 본문 영역 초과 {overflow.Count}개 표 (빨간 영역) · 배치 변경 전 사용자 확인 필요";
        }
        _selectedParagraph = null;
        // Keeps the shown failure only while its page stays selected, so PlaceIssueMark hides it
        // elsewhere.
        if (_shownIssue != null && page?.Page.Page != _shownIssue.Page) _shownIssue = null;
        SelectionInfo.Text = "줄 사각형을 누르면 문단과 줄의 정보를 표시합니다.";
        SelectionDetails.IsExpanded = false;
        // Sizing runs before the overlay update so the overlay sees the new image size.
        ResizePage();
        UpdateOverlay();
    }

    /// <summary>
    /// The sixth zoom entry is the two-page view; NextPage is null outside it and on the last page.
    /// </summary>
    private bool TwoPages => Zoom.SelectedIndex == 5;
    private LayoutPagePresentation? NextPage => TwoPages && Thumbnails.SelectedIndex >= 0 && Thumbnails.SelectedIndex + 1 < _pages.Count
        ? _pages[Thumbnails.SelectedIndex + 1] : null;
    private void PageImage2_Click(object sender, MouseButtonEventArgs e) => SelectPage(Thumbnails.SelectedIndex + 1);

    /// <summary>
    /// Computes a scale in DIPs per millimetre from the zoom choice and sizes the page image, the
    /// under-page sheet image and, in two-page view, the second pair.
    /// </summary>
    private void ResizePage()
    {
        if (!_ready || Thumbnails.SelectedItem is not LayoutPagePresentation page) return;
        var next = NextPage;
        PageStack2.Visibility = next == null ? Visibility.Collapsed : Visibility.Visible;
        var selected = Zoom.SelectedItem as ComboBoxItem;
        // A percentage tag, as set by wheel zoom, wins; entries 1, 2 and 3 are 100%, 150% and 200%
        // of DipPerMm, and every other entry leaves 0 meaning fit to the window.
        double scale = selected?.Tag is double percent
            ? percent / 100d * DipPerMm
            : Zoom.SelectedIndex switch { 1 => DipPerMm, 2 => 5.669291338582678, 3 => 7.559055118110237, _ => 0d };
        // Two pages fit side by side: width is shared by the sum of both canvas widths, height by
        // the taller page, with a 0.1 floor.
        if (TwoPages)
            scale = Math.Max(.1, Math.Min((Math.Max(1, PageScroller.ViewportWidth - 50) / (page.CanvasBounds.Width + (next?.CanvasBounds.Width ?? 0))),
                (Math.Max(1, PageScroller.ViewportHeight - 34) / Math.Max(page.CanvasBounds.Height, next?.CanvasBounds.Height ?? 0))));
        if (scale == 0)
        {
            var allPage = Zoom.SelectedIndex == 4;
            // Entry 4 fits the whole canvas, other fit entries fit the paper; for a 834 × 1134
            // viewport and A4 paper, min(800/210, 1100/297) gives about 3.70.
            scale = Math.Max(.1, Math.Min((Math.Max(1, PageScroller.ViewportWidth - 34) / (allPage ? page.CanvasBounds.Width : page.Page.Width)),
                (Math.Max(1, PageScroller.ViewportHeight - 34) / (allPage ? page.CanvasBounds.Height : page.Page.Height))));
        }
        PageImage.Width = page.CanvasBounds.Width * scale;
        PageImage.Height = page.CanvasBounds.Height * scale;
        // The canvas can start left of or above the paper, so the sheet image is shifted back by
        // the canvas origin to put paper coordinate 0,0 where it belongs.
        SheetImage.Margin = new Thickness(-page.CanvasBounds.Left * scale, -page.CanvasBounds.Top * scale, 0, 0);
        SheetImage.Width = page.Page.Width * scale;
        SheetImage.Height = page.Page.Height * scale;
        if (next != null)
        {
            PageImage2.Width = next.CanvasBounds.Width * scale;
            PageImage2.Height = next.CanvasBounds.Height * scale;
            SheetImage2.Margin = new Thickness(-next.CanvasBounds.Left * scale, -next.CanvasBounds.Top * scale, 0, 0);
            SheetImage2.Width = next.Page.Width * scale;
            SheetImage2.Height = next.Page.Height * scale;
        }
        // The failure mark is repositioned because the scale may have changed.
        PlaceIssueMark();
    }

    private void Overlay_Changed(object sender, RoutedEventArgs e)
    {
        // Any change of the PDF toggle forgets earlier print failures so turning it on again
        // retries them.
        if (sender == OverlaySheet) _sheetFailed.Clear(); // 다시 켜면 재도전
        if (sender == OverlaySheet && OverlaySheet.IsChecked == true) AppUsageLog.Feature("pdf-overlay");
        UpdateOverlay();
    }

    private void FillOpacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers calls before the text element is set.
        if (FillOpacityText != null) FillOpacityText.Text = $"{FillOpacity.Value:0}%";
        // Only the overlay drawing depends on the fill opacity, so the image is redrawn only when
        // the overlay is on.
        if (_ready && Overlaid && Thumbnails.SelectedItem is LayoutPagePresentation page) PageImage.Source = Drawn(page);
    }

    private bool Overlaid => OverlaySheet.IsChecked == true;

    /// <summary>
    /// Returns the cached page image unless the overlay is on or something is selected; the overlay
    /// uses the slider as a fraction, 40 becoming 0.4.
    /// </summary>
    private ImageSource? Drawn(LayoutPagePresentation page)
    {
        if (!Overlaid && _selectedParagraph == null) return page.Image;
        return PageLayoutDrawing.Create(page.Page, ShowParagraphs.IsChecked == true, ShowLines.IsChecked == true, ShowPictures.IsChecked == true,
            ShowBorders.IsChecked == true, _selectedParagraph, Overlaid, Overlaid ? FillOpacity.Value / 100d : 1d).Image;
    }

    /// <summary>
    /// Shows 1-based sheet with its under-page image, waits for that image, then writes a PNG of
    /// sheet and outline at 4 pixels per millimetre.
    /// </summary>
    public async Task<string> CaptureOverlayAsync(int sheet, string output)
    {
        if (sheet < 1 || sheet > _pages.Count) throw new ArgumentException($"{sheet}쪽이 없습니다(쪽윤곽 {_pages.Count}쪽).");
        SelectPage(sheet - 1);
        _sheetFailed.Remove(sheet); // 다시 도전
        OverlaySheet.IsChecked = true;
        UpdateOverlay();
        // Polls every 100 ms for at most 600 rounds, which is the 60 seconds named in the timeout
        // message.
        for (var i = 0; i < 600 && !_sheetImages.ContainsKey(sheet); i++)
        {
            // After the first six rounds, if no print is running and no image has arrived, the
            // current status text is thrown as the error.
            if (_printingSheet == null && !_sheetImages.ContainsKey(sheet) && i > 5)
                throw new InvalidOperationException(SelectionInfo.Text);
            await Task.Delay(100);
        }
        if (!_sheetImages.ContainsKey(sheet)) throw new TimeoutException("한글 인쇄가 60초 안에 끝나지 않았습니다.");
        UpdateOverlay();
        var page = (LayoutPagePresentation)Thumbnails.SelectedItem;
        var canvas = page.CanvasBounds;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The scale is pushed first, so the translation is in millimetres; the two Pops undo
            // them in reverse order.
            dc.PushTransform(new ScaleTransform(4, 4));
            dc.PushTransform(new TranslateTransform(-canvas.Left, -canvas.Top));
            dc.DrawRectangle(Brushes.White, null, canvas);
            dc.DrawImage(_sheetImages[sheet], new Rect(0, 0, page.Page.Width, page.Page.Height));
            dc.DrawImage(PageLayoutDrawing.Create(page.Page, ShowParagraphs.IsChecked == true, ShowLines.IsChecked == true,
                ShowPictures.IsChecked == true, ShowBorders.IsChecked == true, null,
                true, FillOpacity.Value / 100d).Image, canvas);
            dc.Pop();
            dc.Pop();
        }
        // A 210 × 297 mm canvas gives an 840 × 1188 pixel bitmap.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(canvas.Width * 4), (int)Math.Ceiling(canvas.Height * 4), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using (var stream = File.Create(output)) encoder.Save(stream);
        return output;
    }

    /// <summary>
    /// Returns the sheet image taken from the PDF made during reading, or null so the caller falls
    /// back to printing; any exception also yields null.
    /// </summary>
    private BitmapSource? SheetFromReadPdf(int sheet, double pageWidthMm, double pageHeightMm)
    {
        var pdf = _report?.PdfPath;
        if (pdf == null || !File.Exists(pdf)) return null;
        try
        {
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
            // Synthetic PDF-only pages read their mapped PDF page, outline pages their own number,
            // both made 0-based.
            var index = _pdfOnly.TryGetValue(sheet, out var only) ? only - 1 : sheet - 1;
            // When page counts differ, outline pages are cut from the placed sheet without the
            // plain index bounds check.
            if (!_pdfOnly.ContainsKey(sheet) && reader.GetPageCount() != _report!.Outline.Count)
                return CellFromReadPdf(pdf, sheet);
            if (index < 0 || index >= reader.GetPageCount()) return null;
            if (_pdfOnly.ContainsKey(sheet))
                return PdfPaperRaster.Read(pdf, index, pageWidthMm, pageHeightMm, 200);
            return CellFromReadPdf(pdf, sheet);
        }
        catch (Exception)
        {
            return null; // PDF 읽기 실패는 인쇄 경로로 넘긴다
        }
    }

    /// <summary>PDF에는 있는 쪽인데 쪽윤곽 칸에는 없는 쪽.</summary>
    private List<(int PdfPage, double WidthMm, double HeightMm)> PdfOnlySheets()
    {
        var rows = new List<(int, double, double)>();
        var pdf = _report?.PdfPath;
        if (pdf == null || !File.Exists(pdf)) return rows;
        try
        {
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
            var pdfPages = reader.GetPageCount();
            if (pdfPages == _report!.Outline.Count) return rows;
            var outline = _report!.Outline;
            _pdfPlaces ??= PdfPrecisePlacement.PagePlaces(pdf, outline.Select(p => (p.Width, p.Height)).ToList(),
                                                          outline.Count, outline.Count > 0 ? outline[0].Print ?? default : default);
            // Every PDF page after the highest sheet used by an outline page counts as PDF-only;
            // with no placements that start is sheet 1.
            var maxSheet = _pdfPlaces.Where(p => p.Key <= outline.Count)
                                     .Select(p => p.Value.Sheet).DefaultIfEmpty(0).Max();
            for (var s = maxSheet + 1; s <= pdfPages; s++)
            {
                using var page = reader.GetPageReader(s - 1);
                // Page sizes read at scale 1 are treated as points; 595 × 842 becomes 209.9 ×
                // 297.0 mm after rounding to 0.1.
                rows.Add((s, Math.Round(page.GetPageWidth() * 25.4 / 72, 1), Math.Round(page.GetPageHeight() * 25.4 / 72, 1)));
            }
        }
        catch (Exception) { }
        return rows;
    }

    /// <summary>
    /// Renders the PDF sheet an outline page was placed on and cuts that page's rectangle out of
    /// it; null when the page has no placement or no outline entry.
    /// </summary>
    private BitmapSource? CellFromReadPdf(string pdf, int sheet)
    {
        var outline = _report!.Outline;
        _pdfPlaces ??= PdfPrecisePlacement.PagePlaces(pdf, outline.Select(p => (p.Width, p.Height)).ToList(),
                                                      outline.Count, outline.Count > 0 ? outline[0].Print ?? default : default);
        if (!_pdfPlaces.TryGetValue(sheet, out var place)) return null;
        var page = outline.FirstOrDefault(p => p.Page == sheet);
        if (page == null) return null;
        const double ChromeDpi = 200;
        // Points become 200 per inch, enlarged by 1 / Scale so a page shrunk onto the sheet keeps
        // roughly the same pixel density; at Scale 1 a 595-point sheet is about 1653 pixels wide.
        using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions((ChromeDpi / 72) / place.Scale));
        using var pdfPage = reader.GetPageReader(place.Sheet - 1);
        var w = pdfPage.GetPageWidth();
        var h = pdfPage.GetPageHeight();
        // Transparent pixels are replaced by white so the sheet is opaque under the outline.
        var bytes = pdfPage.GetImage(new NaiveTransparencyRemover((byte)255, (byte)255, (byte)255));
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bytes, w * 4);
        // Pixels per millimetre come from the rendered width over the sheet width in millimetres.
        return Cell(bitmap, w / place.SheetWidthMm, place, page.Width, page.Height);
    }

    /// <summary>
    /// Cuts the page area out of a sheet image; the top-left corner is clamped inside the image and
    /// size is page millimetres times Scale times pixels per millimetre, null when either side
    /// rounds to 0 or below.
    /// </summary>
    private static BitmapSource? Cell(BitmapSource image, double pxPerMm, PdfPrecisePlacement.SheetPlace place,
                                      double pageWidthMm, double pageHeightMm)
    {
        int px(double v) => (int)Math.Round(v);
        // At 7.87 pixels per mm, LeftMm 10 gives x 79, and a 210 mm page at Scale 1 is 1653 pixels
        // wide.
        var x = Math.Clamp(px(place.LeftMm * pxPerMm), 0, image.PixelWidth - 1);
        var y = Math.Clamp(px(place.TopMm * pxPerMm), 0, image.PixelHeight - 1);
        var w = px(pageWidthMm * place.Scale * pxPerMm);
        var h = px(pageHeightMm * place.Scale * pxPerMm);
        if (w <= 0 || h <= 0) return null;
        return PdfPaperRaster.Frame(image, x, y, w, h);
    }

    /// <summary>
    /// Gets the under-page image for one sheet, preferring the read PDF and only then asking the
    /// host to print the sheet from a line with a known position.
    /// </summary>
    private async Task PrintSheetAsync(LayoutPagePresentation page)
    {
        var sheet = page.Page.Page;
        // Only one sheet is printed at a time; a second request while printing is ignored.
        if (_printingSheet != null) return;
        if (SheetFromReadPdf(sheet, page.Page.Width, page.Page.Height) is { } fromPdf)
        {
            // 읽기에서 이미 만든 PDF에서 뜬다 — 한글을 또 부르지 않는다.
            _sheetImages[sheet] = fromPdf;
            SelectionInfo.Text = _pdfOnly.TryGetValue(sheet, out var onlySheet)
                ? $"PDF {onlySheet}장: 쪽윤곽에 없는 장(쪽 수가 다름)."
                : $"{sheet}쪽: 한글 PDF(실제 출력 배율, 뒤) · 쪽윤곽(위). PDF 용지 밖 회색 영역은 미확인입니다.";
            if (!_closed && Thumbnails.SelectedItem is LayoutPagePresentation shown)
            {
                if (OverlaySheet.IsChecked == true || shown.PdfSheet.HasValue) UpdateOverlay();
            }
            return;
        }
        if (PrintSheetRequested == null)
        {
            SelectionInfo.Text = "이 화면에서는 한글 쪽을 인쇄할 수 없습니다.";
            return;
        }
        // Includes lines inside table cells; only lines with both list and paragraph numbers can
        // serve as a print start.
        var lines = page.Page.Blocks.SelectMany(block => block.LineBoxes.Concat(block.Cells.SelectMany(c => c.LineBoxes)))
            .Where(l => l.List is int && l.Paragraph is int)
            .ToList();
        // Preference: a paragraph-starting line with a COM start, then any line with a COM start,
        // then any paragraph-starting line.
        var start = lines.FirstOrDefault(l => l.StartsParagraph == true && l.ComStart is int)
                    ?? lines.FirstOrDefault(l => l.ComStart is int)
                    ?? lines.FirstOrDefault(l => l.StartsParagraph == true);
        if (start == null)
        {
            SelectionInfo.Text = $"{sheet}쪽에 한글 위치를 아는 줄이 없어 인쇄할 수 없습니다.";
            return;
        }
        _printingSheet = sheet;
        OverlaySheet.Content = "PDF …";
        SelectionInfo.Text = $"한글이 {sheet}쪽을 그림으로 인쇄하는 중입니다…";
        try
        {
            // A start without a COM position is sent as position 0.
            var output = await PrintSheetRequested(sheet, (start.List!.Value, start.Paragraph!.Value, start.ComStart ?? 0));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully at EndInit, which allows the output folder to be deleted
            // right after; Freeze makes the image usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(output);
            bitmap.EndInit();
            bitmap.Freeze();
            _sheetImages[sheet] = bitmap;
            // Failure to delete the temporary folder is ignored.
            try { Directory.Delete(Path.GetDirectoryName(output)!, true); } catch { }
            SelectionInfo.Text = $"{sheet}쪽: 문서 용지 {page.Page.Width:0.##}×{page.Page.Height:0.##}mm · 한글 인쇄(뒤) · 쪽윤곽(빨강, 위).";
        }
        catch (Exception ex)
        {
            // Recorded so the overlay does not keep retrying this sheet until the toggle changes.
            _sheetFailed.Add(sheet);
            SelectionInfo.Text = $"{sheet}쪽 인쇄 실패: {ex.Message}";
        }
        finally
        {
            _printingSheet = null;
            OverlaySheet.Content = "PDF";
        }
        if (!_closed && Thumbnails.SelectedItem is LayoutPagePresentation) { if (OverlaySheet.IsChecked == true) UpdateOverlay(); }
    }

    /// <summary>
    /// Ctrl+wheel zoom that keeps the point under the cursor fixed; returns false for other input
    /// so the caller can handle it.
    /// </summary>
    public bool ZoomFromWheel(int delta, ModifierKeys modifiers, Point viewportPoint)
    {
        if ((modifiers & ModifierKeys.Control) == 0 || delta == 0 || !_ready
            || Thumbnails.SelectedItem is not LayoutPagePresentation page
            || PageImage.ActualWidth <= 0) return false;
        var pictureBeforePosition = PageScroller.TranslatePoint(viewportPoint, PageImage);
        var horizontal = Math.Clamp(pictureBeforePosition.X / PageImage.ActualWidth, 0, 1);
        var vertical = Math.Clamp(pictureBeforePosition.Y / PageImage.ActualHeight, 0, 1);
        // The current zoom is derived from the image size, so it works after any zoom choice.
        var percent = PageImage.Width / page.CanvasBounds.Width / DipPerMm * 100;
        // Each wheel notch multiplies by 1.1 within 10–800%; one notch up from 100% gives 110%,
        // three down give about 75.1%.
        var target = Math.Clamp(percent * Math.Pow(1.1, delta / (double)Mouse.MouseWheelDeltaForOneLine), 10, 800);
        // Already at a limit: handled, with nothing to change.
        if (Math.Abs(target - percent) < 0.0001) return true;
        if (_wheelZoomItem == null)
        {
            _wheelZoomItem = new ComboBoxItem();
            Zoom.Items.Add(_wheelZoomItem);
        }
        _wheelZoomItem.Tag = target;
        _wheelZoomItem.Content = $"{target:0.#}%";
        // Selecting the item triggers Zoom_Changed, which resizes; when it is already selected
        // ResizePage is called directly.
        if (ReferenceEquals(Zoom.SelectedItem, _wheelZoomItem)) ResizePage(); else Zoom.SelectedItem = _wheelZoomItem;
        // Forces layout so the image's actual size reflects the new scale before the point is
        // mapped back.
        PageScroller.UpdateLayout();
        var wheelPoint = PageImage.TranslatePoint(new Point(horizontal * PageImage.ActualWidth,
            vertical * PageImage.ActualHeight), PageScroller);
        PageScroller.ScrollToHorizontalOffset(PageScroller.HorizontalOffset + wheelPoint.X - viewportPoint.X);
        PageScroller.ScrollToVerticalOffset(PageScroller.VerticalOffset + wheelPoint.Y - viewportPoint.Y);
        return true;
    }

    private void PageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (HandleMainWheel(e.Delta, Keyboard.Modifiers, e.GetPosition(PageScroller))) e.Handled = true;
    }

    /// <summary>
    /// Plain wheel scrolls 80 DIPs per notch within the page and turns the page at an edge;
    /// Ctrl+wheel zooms instead.
    /// </summary>
    public bool HandleMainWheel(int delta, ModifierKeys modifiers, Point viewportPoint)
    {
        if ((modifiers & ModifierKeys.Control) != 0) return ZoomFromWheel(delta, modifiers, viewportPoint);
        if (delta == 0 || !_ready || _pages.Count == 0) return false;
        // The wheel is swallowed during a middle-button pan.
        if (_panPoint != null) return true;
        PageScroller.UpdateLayout();
        var down = delta < 0;
        // Within half a DIP of the bottom (scrolling down) or the top (scrolling up) the page is
        // turned instead of scrolled.
        if (down ? PageScroller.VerticalOffset < PageScroller.ScrollableHeight - .5
                 : PageScroller.VerticalOffset > .5)
        {
            PageScroller.ScrollToVerticalOffset(Math.Clamp(PageScroller.VerticalOffset - delta / (double)Mouse.MouseWheelDeltaForOneLine * 80,
                0, PageScroller.ScrollableHeight));
            return true;
        }
        var next = Math.Clamp(SelectedPageIndex + (down ? 1 : -1), 0, _pages.Count - 1);
        if (next != SelectedPageIndex)
        {
            SelectPage(next);
            PageScroller.UpdateLayout();
            // Going down lands at the top of the next page, going up at the bottom of the previous
            // one.
            PageScroller.ScrollToVerticalOffset(down ? 0 : PageScroller.ScrollableHeight);
        }
        return true;
    }

    /// <summary>
    /// Offsets move opposite to the pointer so the content follows it.
    /// </summary>
    public void PanViewport(Vector movement)
    {
        PageScroller.ScrollToHorizontalOffset(PageScroller.HorizontalOffset - movement.X);
        PageScroller.ScrollToVerticalOffset(PageScroller.VerticalOffset - movement.Y);
    }

    private void PageScroller_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _pages.Count == 0) return;
        // Panning only starts when capture succeeds, so move events keep arriving outside the
        // scroller.
        if (!PageScroller.CaptureMouse()) return;
        _panPoint = e.GetPosition(PageScroller);
        PageScroller.Cursor = Cursors.ScrollAll;
        e.Handled = true;
    }

    private void PageScroller_MouseMove(object sender, MouseEventArgs e)
    {
        if (_panPoint is not { } start) return;
        // The button may have been released where no MouseUp reached us; releasing capture then
        // ends the pan through LostMouseCapture.
        if (e.MiddleButton != MouseButtonState.Pressed)
        {
            PageScroller.ReleaseMouseCapture();
            return;
        }
        var now = e.GetPosition(PageScroller);
        PanViewport(now - start);
        _panPoint = now;
        e.Handled = true;
    }

    private void PageScroller_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || _panPoint == null) return;
        PageScroller.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Every way of losing capture ends up here, so pan state and cursor are cleared in one place.
    /// </summary>
    private void PageScroller_LostMouseCapture(object sender, MouseEventArgs e)
    {
        _panPoint = null;
        PageScroller.ClearValue(CursorProperty);
    }

    /// <summary>
    /// Left click selects and navigates to the picture under the pointer when pictures are shown,
    /// otherwise to the line under it.
    /// </summary>
    private async void PageImage_Click(object sender, MouseButtonEventArgs e)
    {
        Focus();
        if (Thumbnails.SelectedItem is not LayoutPagePresentation page || PageImage.ActualWidth <= 0) return;
        var position = e.GetPosition(PageImage);
        var point = SourcePoint(page, position);
        // The last matching picture is taken, so the one later in the list wins where pictures
        // overlap.
        var picture = ShowPictures.IsChecked == true ? page.Pictures.LastOrDefault(p => p.Bounds.Contains(point)) : null;
        if (picture != null)
        {
            await NavigatePictureAsync(page, picture);
            return;
        }
        var hit = HitAt(page, e.GetPosition(PageImage));
        if (hit == null) return;
        SelectHit(page, hit);
        await NavigateLineAsync(hit);
    }

    /// <summary>
    /// Moves the editor to the clicked line; each refusal or outcome is logged with a reason, and a
    /// result is written only if the document did not change meanwhile.
    /// </summary>
    public async Task NavigateLineAsync(LayoutLineHit hit)
    {
        // Refusal reasons are checked in this order, and only the saved-without-original case is
        // explained to the user.
        var blockedReason = _navigating ? "navigating" : _loading ? "loading" : NavigateRequested == null
            ? "no-handler"
            : _document == null ? "no-document" : _report == null ? "no-report"
            : _saved ? "saved-without-original" : null;
        if (blockedReason != null)
        {
            AppUsageLog.Feature("navigate", reason: blockedReason);
            if (blockedReason == "saved-without-original")
                SelectionInfo.Text += "\n원본이 한글에 열려 있지 않아 이동하지 않습니다.";
            return;
        }
        // A caption key has exactly four slash-separated parts with "caption" third; in
        // "x/t3/caption/1" the table index is 3 (text after the first character) and the caption
        // index 1.
        if (_report?.Verified == true && hit.ParagraphKey.Split('/') is [var _, var expected, "caption", var index]
            && int.TryParse(expected.AsSpan(1), out var tableIndex) && int.TryParse(index, out var captionIndex)
            && hit.Line.ComStart is { } captionStart && hit.Line.ComEnd is { } captionEnd
            && Thumbnails.SelectedItem is LayoutPagePresentation captionPage
            && _report.Items.FirstOrDefault(p => p.TableIndex == tableIndex && p.CellIndex == null) is { ComList: { } captionList } captionTable)
        {
            _navigating = true;
            try
            {
                await NavigateRequested!(_document!, new LayoutNavigationTarget(
                    captionList, captionIndex, captionStart, captionPage.Page.Page,
                    "", captionEnd, hit.Line.NavigationText, null, false, "gso", true, captionTable.Text));
                SelectionInfo.Text += "\n한글의 표 캡션 줄을 선택했습니다.";
            }
            catch (Exception ex)
            {
                SelectionInfo.Text += $"\n캡션 이동 실패: {ex.Message}";
            }
            finally
            {
                _navigating = false;
            }
            return;
        }
        // The empty block binds list, paragraph, start and page for the code below; anything
        // missing means the report cannot place the line.
        if (_report!.Verified
            && hit.Line.List is { } list && hit.Line.Paragraph is { } paragraph && hit.Line.ComStart is { } start
            && Thumbnails.SelectedItem is LayoutPagePresentation page)
        { }
        else
        {
            AppUsageLog.Feature("navigate", reason: "no-com-place");
            SelectionInfo.Text += "\n한글 이동 위치 미확인 · 현재 문서를 다시 읽어 주세요.";
            return;
        }
        var paragraphs = _report.Items.Where(p => p.ComList == list && p.ComParagraph == paragraph).ToList();
        // The COM list and paragraph must identify exactly one report paragraph, or navigation
        // stops.
        if (paragraphs.Count != 1)
        {
            AppUsageLog.Feature("navigate", reason: "paragraph-not-unique");
            SelectionInfo.Text += "\n이 문단의 한글 위치를 하나로 정하지 못했습니다.";
            return;
        }
        var paragraphValue = paragraphs[0];
        // The line must be found exactly once by its start position on the shown page.
        var lineMatches = paragraphValue.Lines.Where(l => l.Start == start && l.Page == page.Page.Page).ToList();
        if (lineMatches.Count != 1)
        {
            AppUsageLog.Feature("navigate", reason: "line-not-found");
            SelectionInfo.Text += "\n이 줄의 한글 위치를 찾지 못했습니다.";
            return;
        }
        var lineValue = lineMatches[0];
        var generation = _generation;
        _navigating = true;
        try
        {
            // For empty lines the end position and text are passed as null.
            var instruction = await NavigateRequested!(
                _document!, new LayoutNavigationTarget(list, paragraph, start, page.Page.Page, paragraphValue.Text,
                    hit.Line.EmptyKind == null ? lineValue.End : null,
                    hit.Line.EmptyKind == null ? hit.Line.NavigationText ?? lineValue.Text : null,
                    hit.Line.HeadingText, false, "gso", false, null));
            AppUsageLog.Feature("navigate", reason: instruction == null ? "ok" : "ok-layout-differs");
            if (generation == _generation)
                SelectionInfo.Text += instruction == null ? "\n한글의 해당 줄을 선택했습니다." : "\n" + instruction;
        }
        catch (Exception ex)
        {
            AppUsageLog.Feature("navigate", reason: "failed:" + ex.GetType().Name);
            if (generation == _generation) SelectionInfo.Text += $"\n한글 이동 실패: {ex.Message}";
        }
        finally
        {
            _navigating = false;
        }
    }

    /// <summary>
    /// Selects and highlights the clicked picture, then moves the editor to it; when navigation is
    /// not possible at all it returns before highlighting anything.
    /// </summary>
    public async Task NavigatePictureAsync(LayoutPagePresentation page, LayoutPictureHit hit)
    {
        if (_navigating || _loading || NavigateRequested == null || _document == null
            || _report == null || _saved) return;
        // 선택한 그림을 강조해 다시 그린다.
        _selectedParagraph = hit.Picture.Key;
        SelectionDetails.IsExpanded = true;
        PageImage.Source = Drawn(page);
        SelectionInfo.Text = $"{hit.Location} · {hit.Picture.Kind} · "
                             + $"{hit.Picture.Width:0.00} × {hit.Picture.Height:0.00} mm";
        if (_report.Verified && hit.Picture.List is { } list && hit.Picture.Paragraph is { } para
            && hit.Picture.ControlPosition is { } cp)
        { }
        else
        {
            SelectionInfo.Text += "\n그림의 한글 위치 미확인 · 현재 문서를 다시 읽어 주세요.";
            return;
        }
        var paragraphs = _report.Items.Where(p => p.ComList == list && p.ComParagraph == para).ToList();
        // Ambiguous or unknown paragraphs end silently after the details have been shown.
        if (paragraphs.Count != 1) return;
        var generation = _generation;
        _navigating = true;
        try
        {
            await NavigateRequested!(
                _document, new LayoutNavigationTarget(list, para, cp, page.Page.Page, paragraphs[0].Text,
                    null, null, null, true,
                    hit.Picture.Kind == "수식" ? "eqed" : "gso", false, null));
            if (generation == _generation) SelectionInfo.Text += "\n한글의 해당 그림을 선택했습니다.";
        }
        catch (Exception ex)
        {
            if (generation == _generation) SelectionInfo.Text += $"\n그림 선택 실패: {ex.Message}";
        }
        finally
        {
            _navigating = false;
        }
    }

    /// <summary>
    /// Finds the line at a display point after converting it to canvas millimetres.
    /// </summary>
    private LayoutLineHit? HitAt(LayoutPagePresentation page, Point position) =>
        PageLayoutDrawing.HitAt(page, SourcePoint(page, position));

    /// <summary>
    /// With canvas left -5 mm, width 220 mm and an image 440 DIPs wide, display x 100 maps to -5 +
    /// 100 × 220 / 440 = 45 mm.
    /// </summary>
    private Point SourcePoint(LayoutPagePresentation page, Point position) =>
        new(page.CanvasBounds.Left + position.X * page.CanvasBounds.Width / PageImage.ActualWidth,
            page.CanvasBounds.Top + position.Y * page.CanvasBounds.Height / PageImage.ActualHeight);

    /// <summary>
    /// Right click offers an ID copy menu for the picture or line under the pointer; the values are
    /// captured when the menu opens, so the copied ID belongs to that page and report even if
    /// _report changes.
    /// </summary>
    private void PageImage_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (_document == null || _report == null
            || Thumbnails.SelectedItem is not LayoutPagePresentation page || PageImage.ActualWidth <= 0) return;
        var point = SourcePoint(page, e.GetPosition(PageImage));
        var pictureHit = ShowPictures.IsChecked == true
            ? page.Pictures.LastOrDefault(p => p.Bounds.Contains(point)) : null;
        // Pictures without a paragraph key fall through to the line menu.
        if (pictureHit?.Picture is { ParagraphKey: { } pictureParagraph })
        {
            var pictureDocument = _document.FullName;
            var pictureNumber = page.Page.Page;
            var pictureReport = _report;
            ContextMenu picturePopup = new()
            {
                Background = System.Windows.Media.Brushes.White, Foreground = System.Windows.Media.Brushes.Black,
            };
            System.Windows.Controls.MenuItem pictureItem = new()
            {
                Foreground = System.Windows.Media.Brushes.Black,
                Header = new TextBlock { Text = pictureHit.Picture.Kind + " ID 복사", Foreground = System.Windows.Media.Brushes.Black }
            };
            pictureItem.Click += (_, _) =>
            {
                try
                {
                    var pictureIdentifier = ParagraphIds.For(
                        pictureDocument, pictureNumber, pictureParagraph, pictureReport,
                        null, pictureHit.Picture);
                    AppUsageLog.Feature("copy-picture-id");
                    Clipboard.SetText(pictureIdentifier);
                    SelectionInfo.Text = $"{pictureIdentifier} · {pictureHit.Location} {pictureHit.Picture.Kind} ID를 복사했습니다.";
                }
                catch (Exception ex)
                {
                    SelectionInfo.Text = $"{pictureHit.Picture.Kind} ID 복사 실패: {ex.Message}";
                }
            };
            picturePopup.Items.Add(pictureItem);
            picturePopup.PlacementTarget = PageImage;
            picturePopup.IsOpen = true;
            e.Handled = true;
            return;
        }
        var hit = HitAt(page, e.GetPosition(PageImage));
        if (hit == null) return;
        SelectHit(page, hit);
        var document = _document.FullName; var paragraph = hit.ParagraphKey;
        var number = page.Page.Page;
        var repeatedFrom = hit.Line.RepeatedFrom;
        var report = _report;
        ContextMenu popup = new()
        {
            Background = System.Windows.Media.Brushes.White,
            Foreground = System.Windows.Media.Brushes.Black,
        };
        System.Windows.Controls.MenuItem item = new()
        {
            Foreground = System.Windows.Media.Brushes.Black,
            Header = new TextBlock { Text = "문단 ID 복사", Foreground = System.Windows.Media.Brushes.Black }
        };
        item.Click += (_, _) =>
        {
            try
            {
                var identifier = ParagraphIds.For(document, number, paragraph, report, repeatedFrom);
                // The extra flag marks copies made from a line repeated from an earlier place.
                AppUsageLog.Feature("copy-paragraph-id", repeatedFrom != null ? true : null);
                Clipboard.SetText(identifier);
                SelectionInfo.Text = $"{identifier} · 문단 ID를 복사했습니다."
                                     + (repeatedFrom is { } first ? "\n" + LayoutParagraphReference.RepeatNote(first) : "");
            }
            catch (Exception ex)
            {
                SelectionInfo.Text = $"문단 ID 복사 실패: {ex.Message}";
            }
        };
        popup.Items.Add(item);
        popup.PlacementTarget = PageImage;
        popup.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Highlights the line's paragraph and describes the line in the selection panel.
    /// </summary>
    public void SelectHit(LayoutPagePresentation page, LayoutLineHit hit)
    {
        _selectedParagraph = hit.ParagraphKey;
        SelectionDetails.IsExpanded = true;
        PageImage.Source = Drawn(page);
        // With Left 30, Width 150, Fill 0.8 and HeadWidth 5 the span is 25 → 150 mm, 125 mm wide;
        // negative head widths count as 0.
        var fillRight = hit.Line.Left + hit.Line.Width * hit.Line.Fill;
        var spanLeft = hit.Line.Left - Math.Max(0, hit.Line.HeadWidth);
        SelectionInfo.Text =
            $"{hit.Location} · 문단 {hit.ParagraphKey} · 이 쪽 {hit.LineNumber}번째 줄 · " +
            $"x {spanLeft:0.00} → {fillRight:0.00} mm · 폭 {fillRight - spanLeft:0.00} mm (추정)" +
            (string.IsNullOrEmpty(hit.Line.Text) ? " · 줄 글 미확인" : "\n" + hit.Line.Text);
        // Empty lines replace the whole description with their kind, height and trailing spacing.
        if (hit.Line.EmptyKind is { } emptyKind)
            SelectionInfo.Text =
                $"{hit.Location} · 문단 {hit.ParagraphKey} · "
                + (emptyKind switch
                {
                    "anchor" => "표·그림 앵커 문단",
                    "whitespace" => "공백·탭만 있는 문단",
                    _ => "빈 문단",
                })
                + $" · 줄 높이 {hit.Line.Height:0.00} mm · 줄간격 {hit.Line.TrailingSpacing:0.00} mm";
    }

    /// <summary>
    /// Offers a whole-document read and a read of the current page; the page entry is disabled on
    /// PDF-only pages and without a page reader.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var page = _report is { } report && Thumbnails.SelectedIndex >= 0 && Thumbnails.SelectedIndex < report.Outline.Count
            ? report.Outline[Thumbnails.SelectedIndex].Page
            : (int?)null;
        var menu = new ContextMenu { PlacementTarget = RefreshButton, Placement = PlacementMode.Bottom };
        var all = new MenuItem
        {
            Header = "현재 문서 다시 읽기",
            ToolTip = "문서 전체를 숨은 한글에서 다시 읽습니다.",
        };
        all.Click += async (_, _) => await RefreshAsync();
        var one = new MenuItem
        {
            Header = page is { } n ? $"현재 쪽 다시 읽기 ({n}쪽)" : "현재 쪽 다시 읽기",
            IsEnabled = page != null && _readPage != null,
            ToolTip = "이 쪽의 문단·표 칸만 숨은 한글에서 다시 읽고, 다른 쪽은 이전 읽기를 씁니다. 문단 수가 달라졌으면 전체를 읽습니다.",
        };
        one.Click += async (_, _) => await RefreshAsync(page);
        menu.Items.Add(all);
        menu.Items.Add(one);
        menu.IsOpen = true;
    }

    /// <summary>
    /// May be called from any thread; the update is posted to the UI thread and ignored once
    /// reading has ended or the control is closed.
    /// </summary>
    public void ShowProgress(LayoutReadProgress now)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!_loading || _closed) return;
            ReadStatus.Text = $"사본을 숨은 한글에서 읽는 중: {now.Text} · 「읽기 중단」으로 멈출 수 있습니다.";
            // A missing fraction switches the bar to indeterminate.
            ReadProgress.IsIndeterminate = now.Fraction == null;
            if (now.Fraction is { } value) ReadProgress.Value = value;
        });
    }

    /// <summary>
    /// The host is expected to cancel the running reader; RefreshAsync then reports the stop
    /// through its cancellation path.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        ReadStatus.Text = "읽기를 멈추는 중입니다…";
        CancelRequested?.Invoke();
    }
    /// <summary>
    /// Out-of-range targets at either end are clamped by SelectPage.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) => SelectPage(Thumbnails.SelectedIndex - 1);
    private void Next_Click(object sender, RoutedEventArgs e) => SelectPage(Thumbnails.SelectedIndex + 1);
    private void Thumbnails_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePage();
    private void Zoom_Changed(object sender, SelectionChangedEventArgs e) => ResizePage();
    private void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e) => ResizePage();
    /// <summary>
    /// Layer toggles change every page drawing, so the whole list is rebuilt.
    /// </summary>
    private void Layers_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) RebuildPages();
    }
    /// <summary>
    /// The typed number is 1-based; text that is not a number restores the shown number through
    /// UpdatePage.
    /// </summary>
    private void GoToEnteredPage()
    {
        if (int.TryParse(PageNumber.Text, out var page)) SelectPage(page - 1);
        else UpdatePage();
    }
    private void PageNumber_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        GoToEnteredPage();
        e.Handled = true;
    }
    private void PageNumber_LostFocus(object sender, RoutedEventArgs e) => GoToEnteredPage();
    /// <summary>
    /// Keys are left alone while a text box or combo box has focus; Up and PageUp go back a page,
    /// Down and PageDown forward.
    /// </summary>
    private void Viewer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox or ComboBox || _pages.Count == 0) return;
        if (e.Key is Key.PageUp or Key.Up) { SelectPage(Thumbnails.SelectedIndex - 1); e.Handled = true; }
        if (e.Key is Key.PageDown or Key.Down) { SelectPage(Thumbnails.SelectedIndex + 1); e.Handled = true; }
    }

    /// <summary>판정 분류(x/y/page…)를 화면에 보일 말로 바꾼다.</summary>
    internal static string VerdictLabel(string verdict) => verdict switch
    {
        "x" => "가로", "y" => "높이", "page" => "쪽", "lines" => "줄 나눔",
        "vertical" => "세로쓰기", "pic" => "그림", "clipped" => "잘림", _ => verdict,
    };
}
