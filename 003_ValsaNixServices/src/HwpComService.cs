/*
 * Holds the shared lookup tables, limits, regular expressions and Win32 imports of the
 * HwpComService partial class, along with its color search. Line types, line widths, number types
 * and spacing items are ordered arrays whose index is the Hancom code, so a position found in one
 * array is the value sent to Hancom. FindColor runs inside TraceCom, looks up the open document by
 * its key, and reads a snapshot of it as a zip archive, which CharColorFind scans for the color.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    // 선 종류: 사용자가 쓰는 이름과 한글 HwpLineType 이름. 둘은 같은 차례다(한글 코드 0~11).
    internal static readonly string[] LineTypeNames =
        ["none", "solid", "dash", "dot", "dashdot", "dashdotdot", "longdash", "circle", "double", "thinthick", "thickthin", "thinthickthin"];
    /// <summary>
    /// Index i here names the same line type as LineTypeNames[i], for example index 9 pairs
    /// "thinthick" with "SlimThick". Both arrays hold 12 entries, so an entry added to only one of
    /// them shifts every later pairing.
    /// </summary>
    private static readonly string[] HancomLineTypes =
        ["None", "Solid", "Dash", "Dot", "DashDot", "DashDotDot", "LongDash", "Circle", "DoubleSlim", "SlimThick", "ThickSlim", "SlimThickSlim"];
    // 한글 HwpLineWidth가 받는 선 굵기(mm), 한글 코드 0~15의 차례.
    internal static readonly double[] LineWidthsMm = [0.1, 0.12, 0.15, 0.2, 0.25, 0.3, 0.4, 0.5, 0.6, 0.7, 1.0, 1.5, 2.0, 3.0, 4.0, 5.0];
    private static readonly string[] Sides = ["Top", "Bottom", "Left", "Right"];
    private static readonly XNamespace CapHp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    // 손으로 적은 캡션 번호: 머리의 구분 글(「표」「그림」「[표」…)과 번호, 뒤따르는 구분 기호까지.
    private static readonly Regex TypedNumber = new(@"^\s*[\[(<]?[^\d\s]*\s*\d+(?:[-.]\d+)*[\])>.:]?\s*");
    internal static int? FailWriteAtForTests;
    private static readonly XNamespace _hp = "http://www.hancom.co.kr/hwpml/2011/paragraph";
    /// <summary>
    /// Keys are upper-case alignment names mapped to Korean labels, and lookups are case-sensitive
    /// because the dictionary uses the default string comparer.
    /// </summary>
    private static readonly Dictionary<string, string> _alignKo = new()
    {
        ["JUSTIFY"] = "양쪽", ["LEFT"] = "왼쪽", ["RIGHT"] = "오른쪽",
        ["CENTER"] = "가운데", ["DISTRIBUTE"] = "배분", ["DISTRIBUTE_SPACE"] = "나눔",
    };
    /// <summary>
    /// Being static, the entries keyed by HwpDocumentKey are shared by every instance and thread,
    /// and ConcurrentDictionary permits that concurrent access.
    /// </summary>
    private static readonly ConcurrentDictionary<HwpDocumentKey, string> HwpSnapshotFallbacks = new();
    private const int MaxEditLayoutParagraphs = 120;
    public const int MinFitSpacing = -50;
    public const int MaxFitSpacing = 50;
    public const int MinFitWidth = 50;
    public const int MaxFitWidth = 200;
    public const int MaxBreakSteps = 50;
    // 글자 모양의 언어별 자간 항목(첫 항목 한글이 기준).
    private static readonly string[] SpacingItems =
        ["SpacingHangul", "SpacingLatin", "SpacingHanja", "SpacingJapanese", "SpacingOther", "SpacingSymbol", "SpacingUser"];
    /// <summary>
    /// U+2007 is the Unicode figure space, a space with the fixed width of a digit, and U+00A0
    /// below is the no-break space.
    /// </summary>
    public const char FixedSpaceChar = '\u2007';
    public const char NonBreakingSpaceChar = '\u00A0';
    // HWPML 블록의 글자 요소 하나: (여는 태그)(글)(닫는 태그).
    private static readonly Regex OneChar = new(@"(<CHAR\b[^>]*>)([^<]*)(</CHAR>)");
    /// <summary>
    /// With ThreadStatic each thread sees its own copy, starting at null on every thread, and a
    /// field initializer would set only the first thread's copy.
    /// </summary>
    [ThreadStatic]
    private static string HeaderSetItems;
    private static readonly string[] HeaderItemCandidates =
        ["HeaderFooterCtrlType", "HeaderFooterStyle", "Type", "ApplyPageType", "PageType", "ApplyTo"];
    // 문단 머리의 글머리 기호·번호와 그 뒤 빈칸(「1. 」「가) 」「(1) 」「① 」「- 」…).
    private static readonly Regex BulletHead = new(
        @"^\s*(?:(?:\d{1,3}(?:\.\d{1,3})*[.)]|\(\d{1,3}\)|[가나다라마바사아자차카타파하][.)]|\([가나다라마바사아자차카타파하]\)|[A-Za-z][.)]|\([A-Za-z]\)|[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅰⅱⅲⅳⅴⅵⅶⅷⅸⅹ]+[.)]?)\s+|[①-⑳㉠-㉭㉮-㉻][ \t]*|[-–•·∙◦▪▫□■○●◎◇◆※▶▷➢✓*][ \t]+)");
    private const string MemoCtrlId = "%%me";
    private const int FieldControlWidth = 8;
    private const int MaxMemosPerCall = 50;
    // 번호 종류: 한글 NumFormatLevel 코드(0부터)의 차례.
    public static readonly string[] OutlineNumberTypes =
        ["digit", "circledDigit", "romanCapital", "romanSmall", "latinCapital", "latinSmall", "circledLatinCapital", "circledLatinSmall",
         "hangulSyllable", "circledHangulSyllable", "hangulJamo", "circledHangulJamo", "hangulPhonetic", "ideograph", "circledIdeograph"];
    // 쪽 번호를 정하거나 새로 시작하거나 감추는 컨트롤: 쪽 번호 위치, 새 번호, 쪽 번호 제어, 감추기.
    private static readonly HashSet<string> PageNumberCtrlIds = ["pgnp", "nwno", "pgct", "pghd"];
    private const int PageNumberSamples = 80;
    public const int MaxReadParagraphs = 80;
    private const int MemoTextClip = 200;
    private const int MaxShapeParagraphs = 1000;
    private const double SpaceWidthMm = 2.2;
    /// <summary>
    /// Equals 7200 / 25.4 because an HWP unit is 1/7200 inch, so 10 mm becomes about 2835 units.
    /// </summary>
    private const double HwpPerMm = 283.46456692913387;
    private const int MaxListedPictures = 300;
    // 그림을 바꿀 때 새 그림에 옮기는 배치 항목.
    private static readonly string[] KeptPictureItems =
        ["TreatAsChar", "AffectsLine", "TextWrap", "TextFlow", "VertRelTo", "VertAlign", "VertOffset", "HorzRelTo", "HorzAlign", "HorzOffset",
         "FlowWithText", "AllowOverlap", "OutsideMarginLeft", "OutsideMarginRight", "OutsideMarginTop", "OutsideMarginBottom"];
    /// <summary>
    /// Unlike the static tables, these three fields are per-instance state, so each service object
    /// keeps its own process id, entry and UTC expiry time.
    /// </summary>
    private int _preparedPid;
    private HancomRot.Entry? _preparedEntry;
    private DateTime _preparedUntilUtc;
    private const int SelectionTextLimit = 2000;
    internal static bool FitCopyReuse;
    /// <summary>
    /// Matches an opening CELL tag with any attributes, and the \b stops it from matching longer
    /// tag names such as CELLZONE.
    /// </summary>
    private static readonly Regex HwpmlCell = new(@"<CELL\b[^>]*>");
    internal const int ReportPadSteps = 3;
    internal const int ReportOddRowPadSteps = 1;
    // 표 머리 문구로 볼 줄: 번호·기호로 시작하는 제목 줄(「1. 」「가. 」「(1) 」「□ 」「<표 1>」「[표 1]」…).
    private static readonly Regex HeadingLine = new(
        @"^\s*(?:[□■○●◎◇◆▶▷※]|\d{1,2}(?:\.\d{1,2})*[.)]|\(\d{1,2}\)|[가나다라마바사아자차카타파하][.)]|\([가나다라마바사아자차카타파하]\)|[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩ]+\.|<[^>]{1,20}>|\[[^\]]{1,20}\])\s*\S");
    private const int ListGap = 64;
    private const int MaxScannedLists = 20000;
    private const int MaxUndoXmlChars = 8000000;
    private const int MaxReviewItems = 300;

    /// <summary>
    /// IsWindow tests whether a handle still names a window, and IsIconic tests whether that window
    /// is minimized. ShowWindowAsync posts a show command without waiting, and SetForegroundWindow
    /// asks to bring the window to the front.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    /// <summary>
    /// Returns an HRESULT, where zero means success, and writes the attribute into the out int
    /// whose size in bytes is passed.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    /// <summary>
    /// The returned ColorScan is whatever CharColorFind.Read produces from the snapshot archive for
    /// the requested color.
    /// </summary>
    public ColorScan FindColor(HwpDocumentInfo doc, string color)
    {
        // The null check throws InvalidOperationException inside the lambda, so a missing document
        // is reported while TraceCom runs the call, not before it.
        return TraceCom($"FindColor(doc={doc.DocumentId}, {color})", () =>
            ReadHwpxSnapshot(FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."), doc.DocumentId,
                "bckhwp_color", (ZipArchive zip) => CharColorFind.Read(zip, color)));
    }
}
