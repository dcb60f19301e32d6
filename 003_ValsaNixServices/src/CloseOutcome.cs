namespace ValsaNix.Services;

/// <summary>문서를 닫은 뒤 한글 인스턴스를 어떻게 했는지: 껐으면 AppClosed, 그 이유는 Note.</summary>
public sealed record CloseOutcome(bool AppClosed, string Note);
