using System.Text.Json.Serialization;

namespace ValsaNix.Services;

/// <summary>
/// 원본 HWP(.hwp/.hwpx)는 건드리지 않고, 표 구조를 본뜬 골격(skeleton) 문서의 *지정한 칸만 비우는* 방식으로
/// 편집할 수 있도록 도입된 "지문(Authored Manifest)" 기능의 데이터.
///
///  - 골격의 각 셀(표 번호, 셀 번호, 행/열, rowSpan·colSpan)이 원본 문서의 어느 구간
///    (문단/오프셋/길이)에서 유래했는지를 <see cref="AuthoredRange"/> 로 기술한다.
///  - 매니페스트는 원본 문서 경로와 원본의 SHA-256, 생성 시각을 함께 보관한다.
/// </summary>
public sealed record AuthoredRange(
    string Id,
    int TableIndex,
    int CellIndex,
    int Row,
    int Col,
    int RowSpan,
    int ColSpan,
    string Kind,
    string ExpectedCellText,
    int Paragraph,
    int Offset,
    int Length);

/// <summary>
/// The local form; DocumentPath and CreatedAt exist only here, while PortableAuthoredManifest keeps
/// just hashes and Ranges, so converting to portable drops both fields, and they cannot be
/// recovered from it.
/// </summary>
public sealed record AuthoredManifest(
    int Version,
    string DocumentPath,
    string SourceSha256,
    DateTimeOffset CreatedAt,
    IReadOnlyList<AuthoredRange> Ranges);
