namespace ValsaNix.Services;

// 여러 람다가 함께 잡는 지역 값 묶음: 그 람다들이 읽고 쓰는 필드.
public partial class HwpComService
{
    /// <summary>문단 지문 찾기: 한글 객체, 읽어 둔 문단별 지문, 찾는 문단이 빈 문단인지.</summary>
    private struct PrintCache
    {
        public object h;
        public Dictionary<int, string?> prints;
        public bool emptyText;
    }

    /// <summary>칸 글 확인이 잡은 서비스.</summary>
    private sealed class CellCheckScope
    {
        public HwpComService service;
    }

    /// <summary>목록별 본문 문단 캐시와 한글 객체, 시작 목록.</summary>
    private struct BodyParagraphCache
    {
        public Dictionary<int, int?> cache;
        public object h;
        public int from;
    }

    /// <summary>메모 찾기가 잡은 삽입 범위(표·칸·목록·문단).</summary>
    private sealed class MemoFindScope
    {
        public InsertScope scope;
    }

    /// <summary>찾은 자리(목록, 문단, 시작, 끝).</summary>
    private struct FoundRange
    {
        public (int A, int B, int C, int D) m;
    }

    /// <summary>글을 넣은 문단.</summary>
    private struct InsertedLine
    {
        public int linePara;
    }

    /// <summary>찾은 자리의 앞뒤 글: 목록, 문단, 시작, 앞 글, 뒤 글.</summary>
    private sealed record MatchContext<T1, T2, T3, T4, T5>(T1 List, T2 Paragraph, T3 Start, T4 Before, T5 After);
}
