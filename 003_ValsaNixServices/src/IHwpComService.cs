using ValsaNix.Models;

namespace ValsaNix.Services;

/// <summary>한컴 문서 COM 서비스. MCP 서버·에이전트 창구·패널이 이것으로 부른다. <see cref="HwpComService"/>가 구현한다.</summary>
public interface IHwpComService
{
    void NavigateToLayout(HwpDocumentInfo doc, LayoutNavigationTarget target);
}
