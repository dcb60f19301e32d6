/*
 * Exposes an open Hancom document's outline headings, outline analysis and text units, plus the
 * pages on which chosen paragraphs fall. Each public method first finds the open document by key
 * and throws InvalidOperationException if it is not found, then either reads document content
 * through a ZipArchive callback or moves the live COM caret. Page numbers come from placing the
 * caret at each paragraph and reading sheet and display pages, after which the saved caret
 * position is restored. The class also declares per-document state collections and small static
 * helpers for text cleanup, margins and timing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ValsaNix.Models;
using ValsaNix.Services.Balance;
using ValsaNix.Services.Outline;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Same work as GetOutlineWithLevels, including the COM page lookups; only the level list is
    /// discarded.
    /// </summary>
    public List<OutlineHeading> GetOutline(HwpDocumentInfo doc) => GetOutlineWithLevels(doc).Item1;

    /// <summary>
    /// Reads the description once and feeds it to both override and level-style parsing, while the
    /// heading list from the analysis is dropped.
    /// </summary>
    public (List<OutlineFeature>, Dictionary<string, OutlinePlace>, OutlineResult, List<OutlineOverride>,
        List<OutlineLevelStyleRecord>) AnalyzeOutline(HwpDocumentInfo doc)
        => TraceCom($"AnalyzeOutline(doc={doc.DocumentId})", () =>
            ReadHwpxSnapshot(FindHwpForDocument(doc.Key)
                             ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
                doc.DocumentId, "jalvera_outline", zip =>
                {
                    var description = BalanceSourceFacts.Description(zip);
                    var overrides = OutlineRecords.Read(description);
                    var (_, result, features, places) = OutlineHeadings.Analyze(zip);
                    return (features, places, result, overrides, OutlineRecords.ReadLevelStyles(description));
                }));

    /// <summary>
    /// Returns a map from each distinct paragraph index to its sheet and display page. Paragraphs
    /// where SetPos reports false are left out, and the first COM or binder error ends the loop, so
    /// the map may be partial. For input [5, 5, 9] with SetPos failing on 9, the result holds one
    /// entry, for 5.
    /// </summary>
    public Dictionary<int, (int?, int?)> BodyParagraphPages(HwpDocumentInfo doc, IEnumerable<int> paragraphs)
        => TraceCom($"BodyParagraphPages(doc={doc.DocumentId})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                // The caret is saved before any move so that the finally block can put it back.
                int list = 0, para = 0, pos = 0;
                object app = hwp.hwp.hwp;
                ((dynamic)app).GetPos(out list, out para, out pos);
                var pages = new Dictionary<int, (int?, int?)>();
                try
                {
                    foreach (var paragraph in paragraphs.Distinct())
                    {
                        if ((bool)((dynamic)app).SetPos(0, paragraph, 0))
                            pages[paragraph] = (HancomPage.Sheet(app), HancomPage.Display(app));
                    }
                }
                catch (Exception ex) when (ex is COMException or RuntimeBinderException)
                {
                }
                finally
                {
                    // Runs on success, swallowed errors and any other exception, so the user's
                    // caret always returns to its saved place.
                    LeaveCaret(app, null, (list, para, pos));
                }
                return pages;
            });
        });

    /// <summary>
    /// Outline analysis runs first, before the document is made active; only the page lookup needs
    /// the caret. Headings are replaced in place through record copies, and any heading whose
    /// SetPos fails keeps its original Page and DisplayPage.
    /// </summary>
    public (List<OutlineHeading>, IReadOnlyList<OutlineLevel>) GetOutlineWithLevels(HwpDocumentInfo doc)
        => TraceCom($"GetOutline(doc={doc.DocumentId})", () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                      ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            var (headings, result, _, _) = ReadHwpxSnapshot(hwp, doc.DocumentId, "jalvera_outline",
                zip => OutlineHeadings.Analyze(zip));
            return OnActiveDocument<(List<OutlineHeading>, IReadOnlyList<OutlineLevel>)>(hwp, doc.DocumentId, () =>
            {
                int list = 0, para = 0, pos = 0;
                object app = hwp.hwp.hwp;
                ((dynamic)app).GetPos(out list, out para, out pos);
                try
                {
                    for (var i = 0; i < headings.Count; i++)
                    {
                        if ((bool)((dynamic)app).SetPos(0, headings[i].Paragraph, 0))
                            headings[i] = headings[i] with
                            {
                                Page = HancomPage.Sheet(app),
                                DisplayPage = HancomPage.Display(app)
                            };
                    }
                }
                catch (Exception ex) when (ex is COMException or RuntimeBinderException)
                {
                }
                finally
                {
                    LeaveCaret(app, null, (list, para, pos));
                }
                return (headings, result.Levels);
            });
        });

    /// <summary>
    /// Reads the text units and the description from the same archive and combines them.
    /// </summary>
    internal static ReviewBasis ReadReviewBasis(ZipArchive zip, bool originalForm)
        => ReviewBasis.Read(TextUnits.Read(zip), BalanceSourceFacts.Description(zip), originalForm);

    public TextUnits ReadTextUnits(HwpDocumentInfo doc)
        => TraceCom($"ReadTextUnits(doc={doc.DocumentId})", () =>
            ReadHwpxSnapshot(FindHwpForDocument(doc.Key)
                             ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다."),
                doc.DocumentId, "jalvera_pause", zip => TextUnits.Read(zip)));

    /// <summary>
    /// Plain Dictionary and HashSet fields here are keyed per document or per document and table
    /// index.
    /// </summary>
    private readonly Dictionary<HwpDocumentKey, CellBinding> _cellBindings = new();
    private readonly HashSet<HwpDocumentKey> _laidOut = new();
    private readonly ConcurrentDictionary<int, object> _ownedApps = new();
    private readonly HashSet<HwpDocumentKey> _handedToUser = new();
    /// <summary>
    /// Byte-valued concurrent dictionaries serve as sets of integer keys.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _createdApps = new();
    private readonly ConcurrentDictionary<int, byte> _hiddenUntilOpened = new();
    private readonly ConcurrentDictionary<HancomRot.Entry, ScannedHancom> _lastScan = new();
    private readonly ConcurrentDictionary<HancomRot.Entry, Task<ScannedHancom>> _scansRunning = new();

    internal IReadOnlyList<ScannedHancom> LastScannedHancoms { get; private set; } =
        Array.Empty<ScannedHancom>();

    private readonly ConcurrentDictionary<HancomRot.Entry, byte> _warnedStuck = new();
    private readonly object _scanLock = new();
    /// <summary>
    /// Maps each running scan task to a DateTime.
    /// </summary>
    private readonly ConcurrentDictionary<Task<ScannedHancom>, DateTime> _scanStarted = new();

    private readonly Dictionary<(HwpDocumentKey, int), CellBinding> _tableBindings = new();
    private readonly Dictionary<(HwpDocumentKey, int), (HwpxLayoutModel Model, string Name)> _fitModels = new();
    private readonly Dictionary<HwpDocumentKey, FitCopy> _fitCopies = new();
    private readonly ConcurrentDictionary<HwpDocumentKey, nint> _documentWindows = new();

    /// <summary>
    /// Removes every whitespace character, so "a b\tc" becomes "abc".
    /// </summary>
    internal static string StripWhitespace(string s)
        => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// SingleOrDefault returns default when no target matches and throws when two targets share the
    /// same table and cell.
    /// </summary>
    private static OriginalFormTarget TargetFor(CellBinding binding, CellBatchItem item)
        => binding.Snapshot.Targets.SingleOrDefault(t => t.TableIndex == item.Table && t.CellIndex == item.Cell);

    internal static string ParagraphText(StyledParagraph p)
        => string.Concat(p.Runs.Select(r => r.Text));

    /// <summary>
    /// Joins the direct run text of every descendant paragraph with spaces, then folds whitespace
    /// runs to one space and trims; paragraphs "A  B" and "" give "A B".
    /// </summary>
    internal static string CollapsedText(XElement? e)
    {
        if (e is null) return "";
        return Regex.Replace(string.Join(" ", e.Descendants(_hp + "p")
                .Select(q => string.Concat(q.Elements(_hp + "run").Elements(_hp + "t").Select(t => t.Value)))),
            "\\s+", " ").Trim();
    }

    /// <summary>
    /// Nothing is written until Value is first read; then the bytes go to a unique temp file that
    /// is parsed and deleted, with delete failures ignored.
    /// </summary>
    internal static Lazy<OriginalFormSnapshot> LazyStructure(byte[] bytes)
        => new(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), $"jalvera_structure_{Guid.NewGuid():N}.hwpx");
            File.WriteAllBytes(path, bytes);
            try
            {
                return new OriginalFormReader().ReadStructure(path, false);
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        });

    /// <summary>
    /// Returns the milliseconds since the last restart and restarts, so consecutive calls time
    /// consecutive steps.
    /// </summary>
    private static long Lap(Stopwatch step)
    {
        var elapsed = step.ElapsedMilliseconds;
        step.Restart();
        return elapsed;
    }

    /// <summary>
    /// U+FEFF is stripped explicitly because char.IsWhiteSpace does not treat it as whitespace.
    /// </summary>
    internal static string StripWhitespaceAndBom(string text)
        => new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\uFEFF').ToArray());

    /// <summary>
    /// Matches the child by local name only, ignoring namespace. Returns null when the element or
    /// its value attribute is missing; a non-integer value makes the cast throw.
    /// </summary>
    private static int? MarginValue(string name, XElement? margin)
    {
        var element = margin?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        if (element is null) return null;
        return (int?)element.Attribute("value");
    }

    /// <summary>
    /// With fewer set, continues while lines exceed want (5 vs 3 gives true); otherwise while lines
    /// fall short (3 vs 3 gives false).
    /// </summary>
    private static bool ShouldContinue(bool fewer, int lines, int want)
        => fewer ? lines > want : lines < want;
}
