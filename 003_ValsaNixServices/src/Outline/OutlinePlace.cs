namespace ValsaNix.Services.Outline;

/// <summary>
/// 개요 문단 찾음 하나 — 문단 차례 <paramref name="Paragraph"/>와
/// 몇째 편과 그 편 안의 몇째인지를 보여 준다.
/// </summary>
public sealed record OutlinePlace(int Paragraph, int Section, int SectionParagraph, string From);
