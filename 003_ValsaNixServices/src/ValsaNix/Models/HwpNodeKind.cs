namespace ValsaNix.Models;

/// <summary>문서 구조 트리의 노드 종류.</summary>
public enum HwpNodeKind
{
    Section,
    Paragraph,
}
