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
    internal static readonly string[] LineTypeNames;
    private static readonly string[] HancomLineTypes;
    internal static readonly double[] LineWidthsMm;
    private static readonly string[] Sides;
    private static readonly XNamespace CapHp;
    private static readonly Regex TypedNumber;
    /// <summary>
    /// When FailWriteAtForTests is null, no forced write failure is set; tests assign a value to
    /// make a write fail on purpose.
    /// </summary>
    internal static int? FailWriteAtForTests;
    private static readonly XNamespace _hp;
    private static readonly Dictionary<string, string> _alignKo;
    private static readonly ConcurrentDictionary<HwpDocumentKey, string> HwpSnapshotFallbacks;
    private const int MaxEditLayoutParagraphs = 120;
    public const int MinFitSpacing = -50;
    public const int MaxFitSpacing = 50;
    public const int MinFitWidth = 50;
    public const int MaxFitWidth = 200;
    public const int MaxBreakSteps = 50;
    private static readonly string[] SpacingItems;
    public const char FixedSpaceChar = '\u2007';
    public const char NonBreakingSpaceChar = '\u00A0';
    private static readonly Regex OneChar;
    /// <summary>
    /// HeaderSetItems is thread-static, so each thread keeps its own value and concurrent calls on
    /// different threads do not overwrite each other's value.
    /// </summary>
    [ThreadStatic]
    private static string HeaderSetItems;
    private static readonly string[] HeaderItemCandidates;
    private static readonly Regex BulletHead;
    private const string MemoCtrlId = "%%me";
    private const int FieldControlWidth = 8;
    private const int MaxMemosPerCall = 50;
    public static readonly string[] OutlineNumberTypes;
    private static readonly HashSet<string> PageNumberCtrlIds;
    private const int PageNumberSamples = 80;
    public const int MaxReadParagraphs = 80;
    private const int MemoTextClip = 200;
    private const int MaxShapeParagraphs = 1000;
    private const double SpaceWidthMm = 2.2;
    /// <summary>
    /// This is 7200 units per inch divided by 25.4 mm per inch, so 10 mm converts to about 2835
    /// units.
    /// </summary>
    private const double HwpPerMm = 283.46456692913387;
    private const int MaxListedPictures = 300;
    private static readonly string[] KeptPictureItems;
    private int _preparedPid;
    private HancomRot.Entry? _preparedEntry;
    private DateTime _preparedUntilUtc;
    private const int SelectionTextLimit = 2000;
    internal static bool FitCopyReuse;
    private static readonly Regex HwpmlCell;
    internal const int ReportPadSteps = 3;
    internal const int ReportOddRowPadSteps = 1;
    private static readonly Regex HeadingLine;
    private const int ListGap = 64;
    private const int MaxScannedLists = 20000;
    private const int MaxUndoXmlChars = 8000000;
    private const int MaxReviewItems = 300;

    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    public ColorScan FindColor(HwpDocumentInfo doc, string color)
    {
        // FindColor does not read the live document through automation; it searches a saved HWPX
        // snapshot of it, opened as a zip archive and handed to CharColorFind.Read with the
        // requested colour.
        return TraceCom($"FindColor(doc={doc.DocumentId}, {color})", () =>
            ReadHwpxSnapshot(FindHwpForDocument(doc.Key) ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."), doc.DocumentId,
                "bckhwp_color", (ZipArchive zip) => CharColorFind.Read(zip, color)));
    }
}
