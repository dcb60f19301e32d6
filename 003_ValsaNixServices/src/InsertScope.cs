namespace ValsaNix.Services;

/// <summary>
/// 문서 안에서 새 내용을 넣을 자리.
/// HWP 에서는 표 안·셀 안·글상자 안이 서로 다른 한 겹의 세계이므로,
/// 어디에 넣을지 글은 이 주소로 적는다. 비워 두면 본문이다.
/// </summary>
public sealed record InsertScope(
    int? Table = null,
    int? Cell = null,
    int? List = null,
    int? Paragraph = null
)
{
    /// <summary>
    /// Only Table and List decide this; a scope holding just Cell or Paragraph still means the
    /// body.
    /// </summary>
    public bool IsEmpty => Table is null && List is null;
}
