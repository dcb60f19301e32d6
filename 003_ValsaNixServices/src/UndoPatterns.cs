using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>실행 취소로 문서를 되돌리지 못했을 때 발행하는 예외.</summary>
public sealed class UndoRefusedException(string? reason, string? message) : InvalidOperationException(message)
{
    /// <summary>거절한 이유.</summary>
    public string? Reason { get; } = reason;
}

/// <summary>import-block 한 번을 넣기 전 본문 문단 상태.</summary>
public sealed record UndoBlockBefore(int List, int First, int Last, int ListLast, string Xml);

/// <summary>글자 모양 바꾸기의 결과.</summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><c>Paragraphs</c> — 바꾼 문단 수.</description></item>
///   <item><description><c>Page</c> — 대상 글이 놓인 쪽. 못 구하면 null.
///   <c>DisplayPage</c> — 그 쪽의 표시 쪽번호.</description></item>
///   <item><description><c>From</c>·<c>To</c> — 글자가 바뀐 구간.</description></item>
///   <item><description><c>Previous</c> — 바꾸기 전 글자 모양.</description></item>
///   <item><description><c>Fingerprint</c> — 되돌리기 전 확인값.</description></item>
/// </list>
/// </remarks>
public sealed record CharShapeResult(int Paragraphs, int? Page, int? DisplayPage, int From, int To, CharShapeRequest Previous, string Fingerprint);

/// <summary>되돌리기 위한 문단 상태: 좌표, 그 문단들 XML, 확인값.</summary>
/// <remarks>
/// <para><see cref="Fingerprint"/>: 되돌릴 때 문서가 그대로인지 다시 확인하는 값.</para>
/// <para><see cref="BeforeLast"/>: 기본값은 <c>-1</c>.</para>
/// </remarks>
public sealed record UndoBlockState(int List, int First, int Last, string Xml, string Fingerprint)
{
    /// <summary>
    /// Not a positional parameter, so it stays -1 unless set in an object initializer or a
    /// with-expression; Deconstruct leaves it out, while record equality and with-copies still
    /// include it. Two states with the same five positional values but different BeforeLast
    /// therefore compare unequal.
    /// </summary>
    public int BeforeLast { get; init; } = -1;
}

/// <summary>떼낸 본문 조각 하나.</summary>
/// <remarks>
/// <para><see cref="Xml"/>: 떼낸 본문 XML 조각.</para>
/// <para><see cref="Look"/>: 조각에 딸린 값.</para>
/// </remarks>
public sealed record DeletedSpan(string Xml, object Look);
