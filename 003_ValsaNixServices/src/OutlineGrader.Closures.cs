namespace ValsaNix.Services;

// 디컴파일러가 남긴 클로저를 그것을 쓰는 코드가 읽는 필드만으로 적어 둔다.
public static partial class OutlineGrader
{
    /// <summary>한 줄의 글자 맞추기: 읽은 글과 바라는 글.</summary>
    private sealed class chd
    {
        public string text;
        public string wanted;
    }

    /// <summary>쪽 판정 클로저가 가리키는 바깥 범위.</summary>
    private sealed class cgs
    {
    }
}
