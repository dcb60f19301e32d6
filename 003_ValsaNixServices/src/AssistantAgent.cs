namespace ValsaNix.Services;

/// <summary>
/// 패널 도우미의 에이전트: 호스트의 MCP 도구(select_document, outline_*, reveal, get_selection,
/// set_cell_text, set_paragraph_text …)를 부르는 MCP 클라이언트이며, 셀박스 LLM과 차례를 주고받는다.
/// </summary>
public sealed partial class AssistantAgent
{
}
