using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>문서 창 보이기. <see cref="HwpComService"/>가 구현한다.</summary>
public interface IHwpDocumentWindows
{
    nint GetDocumentWindowHandle(HwpDocumentInfo doc);
    bool IsDocumentWindowShown(HwpDocumentInfo doc);
    void ShowDocumentWindow(HwpDocumentInfo doc);
}
