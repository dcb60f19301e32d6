using System.Collections.Generic;
using Melnotor.Automation.JalveRa;

namespace ValsaNix.Services;

/// <summary>
/// 표/그림 번호 목록 한 항목.
/// </summary>
public sealed record PictureListing(
    int List,
    int Paragraph,
    int Picture,
    double? WidthMm,
    double? HeightMm,
    int? Page,
    int? DisplayPage,
    string? Cell,
    int? TableIndex,
    int? CellIndex,
    string? Description,
    string? ParagraphText,
    string? Before,
    string? After,
    string? Source = null);
