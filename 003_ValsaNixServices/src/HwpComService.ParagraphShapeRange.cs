using System.Text.Json;
using ValsaNix.Models;
using ValsaNix.ViewModels;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static ParagraphShapeChange ParagraphShapeAt(
        object hwp, int list, int paragraph, ParagraphShapeRequest shape)
    {
        string text;
        int begin, end;
        try   { text = ParagraphText(hwp, list, paragraph, out begin, out end); }
        catch (ArgumentException)
        {
            // A position naming no paragraph reports "missing".
            return new ParagraphShapeChange(list, paragraph, "missing", null, null, null, null);
        }

        var before  = ReadParagraphShape(hwp, list, paragraph, begin);
        // Snippets longer than 40 characters are cut to 40 plus an ellipsis.
        var snippet = text.Length > 40 ? text[..40] + "…" : text;

        // No request: only read the shape.
        if (shape is null)
            return new ParagraphShapeChange(
                list, paragraph, "read", before, null, null, snippet);

        // An already-matching paragraph is left untouched, and its line count is still reported.
        if (shape.SatisfiedBy(before))
            return new ParagraphShapeChange(
                list, paragraph, "already", before, before,
                ParagraphFitReader.ReadLines(hwp, list, paragraph).Count, snippet);

        dynamic d = hwp;
        d.SetPos(list, paragraph, begin);
        // Select the paragraph's text so the shape covers all of it.
        bool selected = end > begin && (bool)d.SelectText(paragraph, begin, paragraph, end);
        try
        {
            dynamic a = d.CreateAction("ParagraphShape");
            dynamic set = a.CreateSet();
            // GetDefault fills the set before the request overrides its fields.
            a.GetDefault(set);
            shape.ApplyTo(set);
            a.Execute(set);
        }
        finally
        {
            // The selection is cleared even when the action throws.
            if (selected) d.HAction.Run("Cancel");
        }

        // Success is judged by reading the shape back, not by Execute returning, so a request the
        // document ignores reports "failed".
        var after = ReadParagraphShape(hwp, list, paragraph, begin);
        var fit   = ParagraphFitReader.ReadLines(hwp, list, paragraph);
        return new ParagraphShapeChange(
            list, paragraph,
            shape.SatisfiedBy(after) ? "applied" : "failed",
            before, after, (int?)fit.Count, snippet);
    }

    /// <summary>
    /// Set every paragraph in [from..to], at most MaxShapeParagraphs of
    /// them, stopping at the first position that names no paragraph.
    /// </summary>
    internal static List<ParagraphShapeChange> ParagraphShapeRange(
        object hwp, int list, int from, int to, ParagraphShapeRequest shape)
    {
        var changes = new List<ParagraphShapeChange>();
        // The bound counts from from, so at most MaxShapeParagraphs calls run; e.g. from 10 with a
        // limit of 50 stops after paragraph 59 even if to is larger.
        for (int p = from; p <= to && p < from + MaxShapeParagraphs; p++)
        {
            var change = ParagraphShapeAt(hwp, list, p, shape);
            // A missing paragraph ends the range and is not added, so the list holds only
            // paragraphs that exist.
            if (change.Status == "missing") break;
            changes.Add(change);
        }
        return changes;
    }
}
