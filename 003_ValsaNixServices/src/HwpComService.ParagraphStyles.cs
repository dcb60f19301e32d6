/*
 * Paragraph-level operations on an open Hancom Hangul document through its COM automation object.
 * They cover moving the caret to a paragraph and reporting its pages, resolving a style reference
 * to one paragraph style, and applying that style paragraph by paragraph. The COM-facing methods
 * wrap their work in TraceCom and run against the document made active by OnActiveDocument.
 * Styling reads the style id at a paragraph's start and applies the style only when it differs. It
 * then reads the id again to report whether the style was applied or failed.
 */
using Melnotor.Automation.JalveRa;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>커서를 문단의 시작·끝으로 놓고 화면을 맞춘다(한컴한글 모드). 선택적으로 글자 구간을 블록으로 잡는다.</summary>
    public (int? Sheet, int? Display, string Text) Reveal(HwpDocumentInfo doc, int list, int paragraph,
        int? start, int? end) => TraceCom(
        $"Reveal(doc={doc.DocumentId}, {list}:{paragraph})",
        () =>
        {
            var hwp = FindHwpForDocument(doc.Key)
                ?? throw new InvalidOperationException("열린 한컴한글 문서를 찾을 수 없습니다.");
            return OnActiveDocument(hwp, doc.DocumentId, () =>
            {
                dynamic d = hwp.hwp!.hwp;
                int length, _pc;
                var text = ParagraphText(d, list, paragraph, out length, out _pc);
                // With no start, begin is the paragraph length, so the caret lands at the
                // paragraph's end; a length of 12 gives offset 12.
                var begin = start ?? length;
                d.SetPos(list, paragraph, begin);
                // A block is selected only when end lies past begin; with no end, or end equal to
                // begin, only the caret is placed.
                if (end is { } last && last > begin)
                    d.SelectText(paragraph, begin, paragraph, last);
                // A failing ShowCaret, whether from COM or late binding, is ignored so the page
                // numbers and text are still returned.
                try { d.Run("ShowCaret"); } catch (Exception e) when (e is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                return ((int?)HancomPage.Sheet(d), (int?)HancomPage.Display(d), (string)Clip(text));
            });
        });

    /// <summary>스타일 참조(이름 또는 id)를 get_styles 목록의 한 항목으로 푼다(문단 스타일만).</summary>
    public static HwpStyleInfo ResolveParagraphStyle(IReadOnlyList<HwpStyleInfo> styles, string? name, int? id)
    {
        if (styles.Count == 0) throw new InvalidOperationException("문서의 스타일 목록을 읽지 못했습니다.");
        HwpStyleInfo style;
        // An id takes precedence, so any name passed alongside it is ignored.
        if (id is { } wanted)
        {
            style = styles.FirstOrDefault(s => s.Id == wanted)
                ?? throw new ArgumentException($"스타일 id {wanted}이(가) 없습니다. get_styles의 id는 0~{styles.Max(s => s.Id)}입니다.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("style(이름 또는 id)을 주세요.");
            var exact = styles.Where(s => s.Name == name).ToList();
            // Exact name matches win, and the Norm comparison is used only when there are none.
            var similar = exact.Count > 0 ? exact : styles.Where(s => Norm(s.Name) == Norm(name)).ToList();
            if (similar.Count == 0)
            {
                // Suggestions are names where either normalized form contains the other, capped at
                // eight; since && binds tighter than ||, the length check applies only to the
                // second containment test.
                var near = styles.Where(s => Norm(s.Name).Contains(Norm(name)) ||
                                           Norm(name).Contains(Norm(s.Name)) && s.Name.Trim().Length > 1)
                    .Take(8).Select(s => $"{s.Id} 「{s.Name}」").ToList();
                throw new ArgumentException($"스타일 「{name}」이(가) 없습니다." +
                    (near.Count > 0 ? $" 비슷한 것: {string.Join(", ", near)}." : "") + " get_styles로 확인하세요.");
            }
            // When several styles match, for example two with the same name, none is picked and
            // the caller must pass an id.
            if (similar.Count > 1)
                throw new ArgumentException($"「{name}」 이름의 스타일이 {similar.Count}개입니다: " +
                    string.Join(", ", similar.Select(s => $"id {s.Id}({s.TypeName})")) + ". style에 id(숫자)를 주세요.");
            style = similar[0];
        }
        // The check follows both lookups, so a character style is refused whether it was found by
        // id or by name.
        if (style.TypeName == "글자")
            throw new ArgumentException($"「{style.Name}」(id {style.Id})은(는) 글자 스타일입니다. 문단 스타일을 주세요.");
        return style;
    }

    /// <summary>문서의 문단 스타일 목록.</summary>
    public IReadOnlyList<HwpStyleInfo> ParagraphStyles(HwpDocumentInfo doc) => GetStyleSheet(doc);

    /// <summary>문단들의 문단 스타일 적용(범위는 ParagraphShapeScope로 미리 펼쳐진 것). 각 문단을 순서대로 읽고 한 건씩 건다.</summary>
    public IReadOnlyList<ParagraphStyleChange> SetParagraphStyle(HwpDocumentInfo doc,
        ParagraphShapeScope scope, HwpStyleInfo style, IReadOnlyList<HwpStyleInfo> styles) => TraceCom(
        $"SetParagraphStyle(doc={doc.DocumentId}, style={style.Id}, {scope.Cells.Count} cells, {scope.Paragraphs.Count} paragraphs)",
        () => WithHwpForDocument(doc, hwp => OnActiveDocument(hwp, doc.DocumentId, () =>
        {
            dynamic d = hwp.hwp!.hwp;
            // Maps a style id to a reference carrying its name, or "?" when the id is not in
            // styles.
            var name = new Func<int, ParagraphStyleRef>(id => new ParagraphStyleRef(id, styles.FirstOrDefault(s => s.Id == id)?.Name ?? "?"));
            return AllParagraphs(hwp, doc, scope)
                .Select(p => (p.cell?.Kind == "container" ? new ParagraphStyleChange(p.list, 0, "container", null, null, null)
                    : StyleAt((object)d, p.list, p.p, style.Id, name))
                    with { TableIndex = p.cell?.TableIndex, CellIndex = p.cell?.CellIndex, Cell = p.cell is { } t ? Address(t.Row, t.Col) : null })
                .ToList();
        })));

    /// <summary>문단 하나의 스타일을 확인하고 필요하면 건다.</summary>
    static ParagraphStyleChange StyleAt(dynamic hwp, int list, int paragraph, int styleId, Func<int, ParagraphStyleRef> name)
    {
        string text;
        try
        {
            text = ParagraphText(hwp, list, paragraph, out int _, out int _);
        }
        catch (ArgumentException) { return new ParagraphStyleChange(list, paragraph, "missing", null, null, null); }
        text = text.Length > 40 ? text[..40] + "…" : text;
        var before = ReadStyleId(hwp, list, paragraph);
        // A paragraph already carrying the style is left untouched.
        if (before == styleId) return new ParagraphStyleChange(list, paragraph, "already", name(before), name(before), text);
        // Applies at the caret that ReadStyleId has just placed at offset 0 of this paragraph.
        ApplyStyleAtCaret(hwp, styleId);
        var after = ReadStyleId(hwp, list, paragraph);
        return new ParagraphStyleChange(list, paragraph, after == styleId ? "applied" : "failed", name(before), name(after), text);
    }

    /// <summary>문단의 시작에 놓고 걸린 스타일의 id를 읽는다.</summary>
    internal static int ReadStyleId(dynamic hwp, int list, int paragraph)
    {
        // Setting the position first makes the Style action's default set describe this paragraph.
        hwp.SetPos(list, paragraph, 0);
        var action = hwp.CreateAction("Style");
        var set = action.CreateSet();
        action.GetDefault(set);
        return Convert.ToInt32(set.Item("Apply"));
    }
}
