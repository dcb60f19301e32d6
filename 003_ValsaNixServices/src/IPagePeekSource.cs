using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>쪽 훑기 창이 읽고 움직이는 곳. <see cref="ComPagePeekSource"/>가 구현한다.</summary>
public interface IPagePeekSource
{
    bool Busy { get; }
    Task<IReadOnlyList<HwpDocumentInfo>> DocumentsAsync();
    Task<PeekState> StateAsync(HwpDocumentInfo doc);
    Task<LayoutAuditReport> ReadLayoutAsync(HwpDocumentInfo doc);
    Task<string?> NavigateAsync(HwpDocumentInfo doc, LayoutNavigationTarget target);
    Task ShowAsync(HwpDocumentInfo doc);
}
