using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using ValsaNix.Views;

namespace ValsaNix.Services;

/// <summary>쪽 훑기 화면에 그리는 문단 한 줄.</summary>
public static class PagePeekModel
{
    /// <summary>머리 글자 몇 자(앞뒤 빈칸은 잘라냄).</summary>
    public static string Head(string text, int count)
    {
        // Whitespace runs, including line breaks, collapse to one space so the head reads as a
        // single line; null text gives an empty head.
        var flat = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        // The ellipsis is added only when text was cut, so a cut head is count + 1 characters:
        // with count 5, "가나다라마바" becomes "가나다라마…".
        return flat.Length <= count ? flat : flat[..count] + "…";
    }

    /// <summary>위치 주소로 종류를 짐작한다.</summary>
    private static string KindOf(string key, string location)
        => key.Contains("/caption") ? "캡션"
         : location.Contains("글상자") ? "글상자"
         : key.Contains("/t") && key.Contains("/c") ? "표 칸"
         : "본문";

    /// <summary>
    /// 쪽에 그려진 줄을 문단으로 묶는다. 한 문단이 두 쪽에 걸리면 줄마다
    /// 쪽이 갈리기 때문에, 같은 문단의 그림 면적을 합쳐 대표 위치로 삼는다.
    /// </summary>
    public static IReadOnlyList<PeekParagraph> Paragraphs(
        LayoutPagePresentation page, LayoutAuditReport report)
    {
        // The lookup is built once per report and reused for every page drawn from it.
        var items = ItemsByPlace(report);
        var list = new List<PeekParagraph>();
        // Lines of one paragraph share a ParagraphKey, so each group becomes one overview row even
        // when its lines are split across columns or pages.
        foreach (var g in page.Lines.GroupBy(h => h.ParagraphKey))
        {
            var bounds = Rect.Empty;
            foreach (var h in g)
            {
                // 자리(그림·표 자리)는 몸글 줄과 따로 잴 수 있어, 문단 면적도 더한다.
                var par = h.ParagraphBounds;
                // A line whose paragraph area is empty falls back to its own box; Rect.Union with
                // Rect.Empty leaves the other rectangle unchanged.
                bounds.Union(par.IsEmpty ? h.Bounds : h.ParagraphBounds);
            }
            // The line that starts the paragraph carries its address; without one, the first drawn
            // line stands in.
            var line = g.Select(h => h.Line).FirstOrDefault(f => f.StartsParagraph == true) ?? g.First().Line;
            LayoutAuditParagraph? item = line.List is int l && line.Paragraph is int p
                                         && items.TryGetValue((l, p), out var found) ? found : null;
            // Audit text is preferred because this page may show only part of the paragraph;
            // otherwise the drawn line texts are joined.
            var text = item?.Text ?? string.Concat(g.Select(h => h.Line.Text ?? ""));
            // Lines with an EmptyKind are not counted; both counts are kept at least 1 so an
            // all-empty paragraph still shows one line.
            var lines = g.Count(h => h.Line.EmptyKind == null);
            list.Add(new PeekParagraph(g.Key, page.Page.Page, line.List, line.Paragraph,
                text, Math.Max(1, lines), Math.Max(1, item?.LineCount ?? lines),
                g.Any(h => h.Line.EmptyKind == "anchor")
                    ? "표·그림 자리"
                    : KindOf(g.Key, g.First().Location),
                bounds,
                g.Select(h => h.Line.RepeatedFrom).FirstOrDefault(r => r != null)));
        }
        return list;
    }

    /// <summary>
    /// Keyed weakly on the report, so a cached map goes away with its report and a new report gets
    /// a fresh map.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutAuditReport, Dictionary<(int, int), LayoutAuditParagraph>> Items = new();

    /// <summary>(영역, 문단) 번호로 오디트 문단을 묶어 둔다.</summary>
    private static Dictionary<(int, int), LayoutAuditParagraph> ItemsByPlace(LayoutAuditReport report)
        => Items.GetValue(report, r =>
        {
            var map = new Dictionary<(int, int), LayoutAuditParagraph>();
            // A (list, paragraph) pair seen twice is marked null so that an ambiguous address is
            // never used.
            foreach (var it in r.Items)
                if (it.ComList is int l && it.ComParagraph is int p && !map.TryAdd((l, p), it))
                    map[(l, p)] = null!;
            // Marked keys are collected into a list first because the dictionary cannot change
            // while it is being enumerated.
            foreach (var key in map.Where(p => p.Value == null).Select(p => p.Key).ToList())
                map.Remove(key);
            return map;
        });

    /// <summary>영역·문단 번호로 오디트 문단을 찾는다.</summary>
    public static LayoutAuditParagraph? Item(LayoutAuditReport report, int list, int paragraph)
        => ItemsByPlace(report).TryGetValue((list, paragraph), out var item) ? item : null;

    /// <summary>이 문단이 어느 문단 조각(키)으로 시작하는지 — 오디트 목록에서 현재 위치를 고를 때.</summary>
    public static string? CaretKey(LayoutPagePresentation page, int list, int paragraph)
        => page.Lines.FirstOrDefault(h => h.Line.List == list && h.Line.Paragraph == paragraph)?.ParagraphKey;

    /// <summary>
    /// 문단 조각 하나를 이동 목표로 만든다. 그림·표 자리가 섞인 문단이면
    /// 자리가 아닌 몸글 줄을 고른다(한글은 자리만 고른 이동을 거부한다).
    /// 한글 주소를 모르는 문단(머리말·글상자)은 못 고른 까닭을 돌려 준다.
    /// </summary>
    public static LayoutNavigationTarget? Target(LayoutAuditReport report,
        LayoutPagePresentation page, string key, out string? why)
    {
        why = null;
        var parts = page.Lines.Where(h => h.ParagraphKey == key).Select(h => h.Line).ToList();
        // Only a line that starts the paragraph has a usable list and paragraph address; header
        // and text-box parts lack one.
        var drawn = parts.FirstOrDefault(f => f.StartsParagraph == true);
        if (drawn == null)
        {
            why = "이 문단의 한글 위치를 모릅니다(머리말·글상자 등).";
            return null;
        }
        // A starting line is taken to carry both numbers, so the nullable values are read
        // directly.
        var item = Item(report, drawn.List!.Value, drawn.Paragraph!.Value);
        // Null here also covers an address dropped as a duplicate in the lookup.
        if (item == null)
        {
            why = "이 문단의 한글 위치를 하나로 정하지 못했습니다.";
            return null;
        }
        return LineTarget(item, drawn, page.Page.Page,
            parts.FirstOrDefault(l => l.StartsParagraph == true)?.HeadingText);
    }

    /// <summary>
    /// 오디트 문단 안의 줄 하나를 한글 이동 주소로 만든다.
    /// </summary>
    private static LayoutNavigationTarget LineTarget(
        LayoutAuditParagraph item, OutlineLine drawn, int page, string? heading)
    {
        // The audit line on this page comes first; otherwise the line is matched by its COM start
        // offset.
        var line = item.Lines.FirstOrDefault(l => l.Page == page)
            ?? (drawn.ComStart is int start
                ? item.Lines.FirstOrDefault(l => l.Start == start)
                : null);
        var source = drawn.ComStart ?? line?.Start ?? 0;
        // With no usable line, or one that is empty or has zero length, the target points only at
        // the start offset, falling back to 0.
        return line == null || line.End <= line.Start || string.IsNullOrEmpty(line.Text)
            ? new LayoutNavigationTarget(drawn.List!.Value, drawn.Paragraph!.Value, source, page, item.Text)
            : new LayoutNavigationTarget(drawn.List!.Value, drawn.Paragraph!.Value,
                line.Start, page, item.Text, line.End, line.Text,
                HeadingText: line.Start == 0 ? heading : null);
    }

    /// <summary>
    /// 쪽에서 가장 먼저 읽히는 문단(본문 영역 먼저, 위에서 아래·왼쪽에서
    /// 오른쪽)을 이동 목표로 만든다. 한글 위치를 아는 문단이 없으면 까닭을 돌려 준다.
    /// </summary>
    public static LayoutNavigationTarget? PageStart(LayoutAuditReport report,
        LayoutPagePresentation page, out string? why)
    {
        why = null;
        // Lines without a full address cannot be targets, so they are dropped before ordering.
        var groups = page.Lines
            .Where(h => h.Line.List != null && h.Line.Paragraph != null)
            .GroupBy(h => h.ParagraphKey)
            .OrderBy(g => g.First().Line.List == 0 ? 0 : 1)
            .ThenBy(g => g.Min(h => h.Line.Top))
            .ThenBy(g => g.Min(h => h.Line.Left));
        // The first readable paragraph with a single audit match wins; ambiguous ones are skipped.
        foreach (var group in groups)
        {
            var drawn = group.First().Line;
            var item = Item(report, drawn.List!.Value, drawn.Paragraph!.Value);
            if (item != null)
                return LineTarget(item, drawn, page.Page.Page,
                    group.Select(h => h.Line).FirstOrDefault(l => l.StartsParagraph == true)?.HeadingText);
        }
        why = "이 쪽에 한글 위치를 아는 줄이 없습니다.";
        return null;
    }
}
