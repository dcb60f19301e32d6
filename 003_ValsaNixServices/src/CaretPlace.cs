using System.Text.Json;

namespace ValsaNix.Services;

/// <summary>입력 위치가 놓인 자리: 쪽, 표 칸 여부와 칸, 선택 여부, 목록·문단 번호.</summary>
public sealed record CaretPlace(
    int Page,
    bool InCell,
    string? Cell,
    bool Selected,
    int List,
    int Paragraph)
{
    /// <summary>사람이 읽는 한 줄: "3쪽 · 본문 5문단" 또는 "3쪽 · 표 칸 …", 선택이 있으면 " · 선택 있음"이 붙는다.</summary>
    public string Describe() => (InCell ? $"{Page}쪽 · 표 칸 {Cell}" : $"{Page}쪽 · 본문 {Paragraph + 1}문단") + (Selected ? " · 선택 있음" : "");
}
