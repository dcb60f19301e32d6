/*
 * Declares the document operations offered over COM. Almost every member takes an HwpDocumentInfo
 * to choose its document. FindReopened and ConvertToHwpx return a document descriptor, and the
 * open and create calls return one that may be null.
 */
using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>한컴 문서 COM 서비스. MCP 서버·에이전트 창구·패널이 이것으로 부른다. <see cref="HwpComService"/>가 구현한다.</summary>
public interface IHwpComService
{
    bool IsHwpRunning { get; }
    IReadOnlyList<HwpDocumentInfo> GetOpenDocuments();
    HwpDocumentInfo? CreateDocument();
    HwpDocumentInfo? OpenDocument(string filePath);
    HwpDocumentInfo? FindReopened(HwpDocumentInfo doc);
    HwpDocumentInfo ConvertToHwpx(HwpDocumentInfo doc);
    bool IsDocumentModified(HwpDocumentInfo doc);
    string SaveDocument(HwpDocumentInfo doc, string? path = null);
    /// <summary>
    /// By default this neither saves nor keeps the application.
    /// </summary>
    CloseOutcome CloseDocument(HwpDocumentInfo doc, bool save = false, bool keepApp = false);
    /// <summary>
    /// COM is the default data source.
    /// </summary>
    IReadOnlyList<HwpNode> GetDocumentStructure(HwpDocumentInfo doc, StructureDataSource source = StructureDataSource.Com);
    IReadOnlyList<HwpStyleInfo> GetStyleSheet(HwpDocumentInfo doc);
    IReadOnlyList<HwpTableData> GetTables(HwpDocumentInfo doc);
    NavigatorResult ReadNavigator(HwpDocumentInfo doc, bool fromHancom = false);
    HwpTextMatches FindMatches(HwpDocumentInfo doc, string find);
    int FindReplaceAll(HwpDocumentInfo doc, string find, string replace);
    void WriteText(HwpDocumentInfo doc, string text, int numEnter = 0);
    /// <summary>
    /// afterParagraph is an optional (S, P) pair; atDocumentEnd defaults to false.
    /// </summary>
    int WriteMarkdown(HwpDocumentInfo doc, string markdown, bool atDocumentEnd = false, (int S, int P)? afterParagraph = null);
    int InsertParagraphAfter(HwpDocumentInfo doc, string marker, string content);
    void MoveCursorToParagraph(HwpDocumentInfo doc, int list, int para);
    string MoveCursorToLayoutLine(HwpDocumentInfo doc, LayoutNavigationTarget target);
}
