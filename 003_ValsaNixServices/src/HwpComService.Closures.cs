namespace ValsaNix.Services;

// 디컴파일러가 남긴 클로저(람다가 잡은 지역 변수 묶음)를 그것을 쓰는 코드가 읽는 필드만으로 적어 둔다.
public partial class HwpComService
{
    /// <summary>문단 지문 찾기: 한글 객체, 읽어 둔 문단별 지문, 찾는 문단이 빈 문단인지.</summary>
    private struct aqh
    {
        public object h;
        public Dictionary<int, string?> prints;
        public bool emptyText;
    }

    /// <summary>칸 글 확인이 잡은 서비스.</summary>
    private sealed class atz
    {
        public HwpComService pql;
    }

    /// <summary>목록별 본문 문단 캐시와 한글 객체, 시작 목록.</summary>
    private struct avs
    {
        public Dictionary<int, int?> cache;
        public object h;
        public int from;
    }
}
