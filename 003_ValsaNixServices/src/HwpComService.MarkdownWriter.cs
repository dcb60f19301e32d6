/*
 * Writes parsed markdown into an open HWP document through the JalveRa automation wrapper.
 * WriteMarkdownCore finds the instance, parses the text, builds the style layout, holds the input
 * lock, activates the document and places the cursor either at the end or after a given paragraph.
 * It then groups the rendering in one BeginAction/EndAction pair and sends each node to the
 * paragraph or table renderer. The field _circledNumIndex is shared by these calls and counts
 * circled-number list items. Any other paragraph type, or a table, resets it.
 */
using System.Text.Json;
using ValsaNix.Models;
using Melnotor.Automation.JalveRa;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Returns how many paragraph and table nodes were rendered; other node types are skipped and
    /// not counted. Throws InvalidOperationException when no instance or cursor move succeeds, and
    /// ArgumentException when the target paragraph is absent.
    /// </summary>
    private int WriteMarkdownCore(
        HwpDocumentInfo doc,
        string markdown,
        bool atDocumentEnd,
        (int listId, int paraId)? afterParagraph = null)
    {
        var hwp = FindHwpForDocument(doc.Key)
            ?? throw new InvalidOperationException("HWP 인스턴스를 찾을 수 없습니다.");
        var ast = MarkdownParser.Parse(markdown);
        var styles = BuildStyleLayout(hwp, doc.DocumentId);
        LastMarkdownStyles = styles.Names;
        var sNormal = styles.PlainId;
        // With no body style (BodyId of zero or less), list and quote paragraphs fall back to the
        // plain style.
        var sBody = styles.BodyId > 0 ? styles.BodyId : sNormal;
        // The lock stays held until the method returns or throws, covering activation, positioning
        // and every render call.
        using var inputLock = HancomInputLock.Hold(AppProcessId(hwp), "write_markdown");
        Activate(hwp, doc.DocumentId);
        using var exclusive = Writable(hwp, doc.DocumentId);
        if (atDocumentEnd && !hwp.hwp.MovePos(3))
            throw new InvalidOperationException("문서 끝으로 커서를 옮기지 못했습니다.");

        if (atDocumentEnd)
        {
            // GetPos gives list, paragraph and character position. A nonzero position means the
            // last paragraph already has text, so a new one is opened; an empty last paragraph is
            // reused.
            hwp.hwp.hwp.GetPos(out int l, out int m, out int n);
            if (n > 0) hwp.Enter();
        }

        // When both targets are given, this move runs after the end move and overrides it.
        if (afterParagraph is { } p)
        {
            if (!(bool)hwp.hwp.hwp.SetPos(p.listId, p.paraId, 0))
                throw new ArgumentException($"문단 {p.listId}:{p.paraId}이(가) 없습니다.");
            // SetPos can report success yet land elsewhere, so the position is read back and
            // compared before writing.
            hwp.hwp.hwp.GetPos(out int l2, out int p2, out int cn);
            if (l2 != p.listId || p2 != p.paraId)
                throw new ArgumentException($"문단 {p.listId}:{p.paraId}이(가) 없습니다.");
            // Ending the target paragraph and pressing Enter puts the new content in a fresh
            // paragraph directly after it.
            hwp.hwp.hwp.HAction.Run("MoveParaEnd");
            hwp.Enter();
        }

        // A failing BeginAction is ignored and writing goes on without grouping; the same applies
        // to EndAction below.
        try
        {
            hwp.hwp.hwp.BeginAction("WriteMarkdown");
        }
        catch
        {
        }
        var written = 0;
        // Reset so each call numbers its first circled list from the first circled digit.
        _circledNumIndex = 0;
        try
        {
            foreach (var node in ast.Nodes)
            {
                // Checked before every node, so losing the document stops the loop midway; nodes
                // already written stay in place.
                EnsureStillActive(hwp, doc.DocumentId);
                switch (node)
                {
                    case ParagraphNode para:
                        RenderParagraphNode(hwp, para, styles, sNormal, sBody);
                        written++;
                        break;
                    case TableNode tableNode:
                        _circledNumIndex = 0;
                        RenderTableNode(hwp, tableNode, styles.TableId);
                        written++;
                        break;
                }
            }
        }
        finally
        {
            try
            {
                hwp.hwp.hwp.EndAction();
            }
            catch
            {
            }
        }
        EnsureStillActive(hwp, doc.DocumentId);
        return written;
    }

    private void RenderParagraphNode(
        JalveRa hwp,
        ParagraphNode p,
        HwpStyleLayout layout,
        int sNormal,
        int sBody)
    {
        // Any other paragraph type ends the run, so the next circled list starts again at the
        // first number.
        if (p.Type != ParagraphType.ListCircledNum) _circledNumIndex = 0;
        switch (p.Type)
        {
            case ParagraphType.BlankLine:
                hwp.Enter();
                break;

            case ParagraphType.Outline1:
            case ParagraphType.Outline2:
            case ParagraphType.Outline3:
            case ParagraphType.Outline4:
            case ParagraphType.Outline5:
            case ParagraphType.Outline6:
            case ParagraphType.Outline7:
            case ParagraphType.Outline8:
            case ParagraphType.Outline9:
                var level = (int)p.Type - 1;
                // Uses sNormal when the computed level falls outside OutlineIds or the stored id
                // is not positive.
                var outlineStyle = level < layout.OutlineIds.Length && layout.OutlineIds[level] > 0
                    ? layout.OutlineIds[level]
                    : sNormal;
                SetStyleUnlessSame(hwp, outlineStyle);
                WriteInlineSpans(hwp, p.Spans);
                SetStyleUnlessSame(hwp, sNormal);
                break;

            case ParagraphType.ListSquare:
            case ParagraphType.ListCircle:
            case ParagraphType.ListDash:
            case ParagraphType.ListDot:
                SetStyleUnlessSame(hwp, sBody);
                var bulletChar = p.Type switch
                {
                    ParagraphType.ListSquare => '\u25A1',
                    ParagraphType.ListCircle => '\u25CB',
                    ParagraphType.ListDash => '\u2013',
                    ParagraphType.ListDot => '\u00B7',
                    _ => '\u2022'
                };
                ApplyBullet(hwp, bulletChar);
                WriteInlineSpans(hwp, p.Spans);
                // Removing the bullet right after the spans keeps the next paragraph from
                // inheriting it.
                RemoveBullet(hwp);
                SetStyleUnlessSame(hwp, sNormal);
                break;

            case ParagraphType.ListCircledNum:
                SetStyleUnlessSame(hwp, sBody);
                // Circled numbers run from U+2460 to U+2473; items past the twentieth keep the last one.
                ApplyBullet(hwp, (char)('\u2460' + Math.Min(_circledNumIndex++, 19)));
                WriteInlineSpans(hwp, p.Spans);
                RemoveBullet(hwp);
                SetStyleUnlessSame(hwp, sNormal);
                break;

            case ParagraphType.Quote:
                SetStyleUnlessSame(hwp, sBody);
                WriteInlineSpans(hwp, p.Spans);
                SetStyleUnlessSame(hwp, sNormal);
                break;

            case ParagraphType.Body:
            default:
                // Body paragraphs switch style only when the plain and normal ids differ;
                // otherwise the current style is kept.
                if (layout.PlainId != layout.NormalId)
                    SetStyleUnlessSame(hwp, layout.PlainId);
                WriteInlineSpans(hwp, p.Spans);
                break;
        }
    }

    /// <summary>
    /// Reads the current style from the Style action's default parameter set ("Apply") and skips
    /// SetStyle when it already matches.
    /// </summary>
    private static void SetStyleUnlessSame(JalveRa hwp, int styleId)
    {
        var style = hwp.hwp.hwp.CreateAction("Style");
        dynamic ps = style.CreateSet();
        style.GetDefault(ps);
        if (Convert.ToInt32(ps.Item("Apply")) == styleId) return;
        hwp.SetStyle(styleId);
    }

    /// <summary>
    /// A negative cellStyleId leaves cell styles untouched.
    /// </summary>
    private void RenderTableNode(JalveRa hwp, TableNode table, int cellStyleId = -1)
    {
        void CellStyle()
        {
            if (cellStyleId >= 0)
                SetStyleUnlessSame(hwp, cellStyleId);
        }

        // A table with no rows or columns writes nothing, not even the trailing paragraph.
        if (table.Rows == 0 || table.Cols == 0) return;
        var t = hwp.AddTable(table.Rows, table.Cols);
        foreach (var hr in table.HeaderRows)
        {
            // Cells beyond the table's column count are dropped.
            for (int ci = 0; ci < hr.Cells.Count && ci < table.Cols; ci++)
            {
                CellStyle();
                hwp.SetFontBold(true);
                hwp.WriteText(hr.Cells[ci], 0);
                hwp.SetFontBold(false);
                // There is no move after the last column, so the next-line move starts from the
                // row's final cell.
                if (ci < table.Cols - 1) t.TableMoveRight(1, true);
            }
            // Skips the row move only after the last header row of a table with no body rows. For
            // example, one header row and zero body rows produce no TableMoveNextLine.
            if (table.BodyRows.Count > 0 || !ReferenceEquals(table.HeaderRows.Last(), hr))
                t.TableMoveNextLine();
        }
        for (int bi = 0; bi < table.BodyRows.Count; bi++)
        {
            var br = table.BodyRows[bi];
            for (int ci = 0; ci < br.Cells.Count && ci < table.Cols; ci++)
            {
                CellStyle();
                hwp.WriteText(br.Cells[ci], 0);
                if (ci < table.Cols - 1) t.TableMoveRight(1, true);
            }
            if (bi < table.BodyRows.Count - 1)
                t.TableMoveNextLine();
        }
        // Leaves the table and opens a paragraph after it for the next node.
        t.TableExit();
        hwp.Enter();
    }

    private void WriteInlineSpans(JalveRa hwp, List<InlineSpan> spans)
    {
        // A single plain span is written in one call and returns without the explicit Enter that
        // the multi-span path adds.
        if (spans.Count == 1 && spans[0].Type == InlineType.Plain)
        {
            hwp.WriteText(spans[0].Text, 1);
            return;
        }
        foreach (var span in spans)
        {
            // Empty spans are skipped, so their formatting is never toggled.
            if (span.Text.Length == 0) continue;
            var bold = span.Type == InlineType.Bold || span.Type == InlineType.BoldItalic;
            var italic = span.Type == InlineType.Italic || span.Type == InlineType.BoldItalic;
            if (bold) hwp.SetFontBold(true);
            if (italic) ApplyItalic(hwp, true);
            hwp.WriteText(span.Text, 0);
            // Formatting is switched off in reverse order of switching on, so bold and italic
            // never carry into the next span.
            if (italic) ApplyItalic(hwp, false);
            if (bold) hwp.SetFontBold(false);
        }
        hwp.Enter();
    }

    public MarkdownStyles? LastMarkdownStyles { get; private set; }

    private int _circledNumIndex;

    /// <summary>
    /// Returns the first open document whose DocumentID matches, or null when none does.
    /// </summary>
    private static HwpDocument? FindDocument(JalveRa hwp, int documentId)
    {
        var docs = hwp.Documents;
        for (int i = 0; i < docs.Count; i++)
        {
            var d = docs[i];
            if (d.DocumentID == documentId) return d;
        }
        return null;
    }
}
