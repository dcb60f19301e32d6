namespace ValsaNix.Services;
/// <summary>
/// 줄/칸 일괄 변경 결과.
/// At = 기준 위치, Count = 추가·삭제한 행/열 수.
/// RowsBefore/After·ColsBefore/After = 대상 표의 행·열 수, TablesBefore/After = 문서 전체 표 수.
/// Deleted = 삭제된 항목 표시(예: ["행1"]·["열3"]).
/// WidthBefore/AfterMm = 표 폭(mm), 구하지 못하면 null.
/// Note = 이 자동화의 한계 설명.
/// Kind: Table/Frame/Picture/Footnote/ShadowFrame.
/// </summary>
public sealed record TableLinesResult(
    int TableIndex,
    string Kind,
    int At,
    int Count,
    int RowsBefore,
    int RowsAfter,
    int ColsBefore,
    int ColsAfter,
    int TablesBefore,
    int TablesAfter,
    IReadOnlyList<string> Deleted,
    double? WidthBeforeMm,
    double? WidthAfterMm,
    string Note);
/// <summary>
/// 타겟 표(tbl) 행 일괄 삭제 결과.
/// Row 위치부터 Count개 삭제.
/// RowsBefore/After = 대상 표의 행 수, TablesBefore/After = 문서 전체 표 수.
/// Deleted = 삭제된 항목 표시(예: ["행1~3"]), Note = 비고.
/// </summary>
public sealed record TableRowDeleteResult(
    int TableIndex,
    int Row,
    int Count,
    int RowsBefore,
    int RowsAfter,
    int TablesBefore,
    int TablesAfter,
    IReadOnlyList<string> Deleted,
    string Note);
