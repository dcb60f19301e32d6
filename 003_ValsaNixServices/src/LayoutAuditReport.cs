/*
 * Holds the results of a layout audit of one document as an immutable record: the page and
 * paragraph lists, the counts of matched, mismatched and unread items, and the snapshot and COM
 * timings. Many optional init-only properties add details on PDF output, fonts, COM calls and
 * printing. Instances are set up with object initializers and changed only through non-destructive
 * copies, as WithPdfPrintSetup does.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValsaNix.Services;

public sealed record LayoutAuditReport(
    string Document,
    IReadOnlyList<LayoutAuditPage> Pages,
    int Tables,
    int Paragraphs,
    int Lines,
    int Matched,
    int Mismatched,
    int NotRead,
    long SnapshotMs,
    long ComMs,
    IReadOnlyList<LayoutAuditParagraph> Items)
{
    /// <summary>
    /// Defaults to an empty list, so a report built without an outline still gives
    /// WithPdfPrintSetup a sequence to project.
    /// </summary>
    public IReadOnlyList<PageOutline> Outline { get; init; } = [];

    public string? PdfPath { get; init; }
    public string? PdfError { get; init; }

    public bool TextsFromModel { get; init; }

    public bool SubListsSkipped { get; init; }

    public string? PdfFallback { get; init; }

    public bool PdfExifStripped { get; init; }

    public bool? HncFontFixed { get; init; }

    public string? PdfRetriedNewHancom { get; init; }

    public IReadOnlyList<int> StallPages { get; init; }

    public string? MsPartialPdf { get; init; }

    public IReadOnlyList<int> MsPartialPages { get; init; }

    public string? MsPartialError { get; init; }

    public string? MsPdfChunked { get; init; }

    public IReadOnlyList<int> MsMissingPages { get; init; }

    public int? PageCountAfterSaveAs { get; init; }

    public string? PdfSaveAsOptions { get; init; }

    public PrintSetup? PdfPrintSetup { get; init; }

    /// <summary>
    /// Returns a copy and leaves this report unchanged. The copy stores the setup and clears Grade
    /// to null. Each outline page is copied with its Print set to the same setup, so the page
    /// entries and the report agree.
    /// </summary>
    public LayoutAuditReport WithPdfPrintSetup(PrintSetup setup) => this with
    {
        PdfPrintSetup = setup,
        Grade = null,
        Outline = Outline.Select(p => p with { Print = setup }).ToList(),
    };

    public GradeResult? Grade { get; init; }

    public int? PreciseLines { get; init; }
    public int? ExactLines { get; init; }
    public string? PrintedIn { get; init; }

    /// <summary>
    /// Starts as true unless an initializer sets it otherwise.
    /// </summary>
    public bool Verified { get; init; } = true;

    public int? HancomPageCount { get; init; }
    public IReadOnlyDictionary<string, ComCallCount> ComCalls { get; init; }
    public IReadOnlyList<string> ComSlow { get; init; }
    public string? HancomVersion { get; init; }
    public int? ScreenDpi { get; init; }
    public string? PdfPrinter { get; init; }
    public int? FontFamilies { get; init; }
    public string? FontSetHash { get; init; }
    public IReadOnlyList<string> MissingFonts { get; init; }
    public bool SavedLinesStripped { get; init; }
    public IReadOnlyList<LayoutAuditSubList> SubLists { get; init; }
    public string Timings { get; init; } = "";
    public string? Case { get; init; }
    /// <summary>
    /// System.Text.Json leaves this out of JSON output, as it does PageTexts below; both stay
    /// available in memory.
    /// </summary>
    [JsonIgnore] public IReadOnlyDictionary<string, string> PageBreaks { get; init; }
    [JsonIgnore] public IReadOnlyList<string> PageTexts { get; init; }
}
