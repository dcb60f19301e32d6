namespace ValsaNix.Services;

// 디컴파일러가 남긴 클로저(람다가 잡은 지역 변수 묶음)를 그것을 쓰는 코드가 읽는 필드만으로 적어 둔다.
public partial class HwpComService
{
    /// <summary>메모 찾기가 잡은 삽입 범위(표·칸·목록·문단).</summary>
    private sealed class ala
    {
        public InsertScope scope;
    }

    /// <summary>찾은 자리(목록, 문단, 시작, 끝).</summary>
    private struct alc
    {
        public (int A, int B, int C, int D) m;
    }

    /// <summary>글을 넣은 문단.</summary>
    private struct ald
    {
        public int linePara;
    }

    /// <summary>찾은 자리의 앞뒤 글: 목록, 문단, 시작, 앞 글, 뒤 글.</summary>
    private sealed record ba<T1, T2, T3, T4, T5>(T1 List, T2 Paragraph, T3 Start, T4 Before, T5 After);
}
