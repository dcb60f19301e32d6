namespace ValsaNix.Services;

/// <summary>Verdicts about a page as a whole, made from the outline and the PDF's rules; they are
/// rebuilt on every grade, as they are not cached per page.</summary>
internal static class PageGrader
{
    /// <summary>A picture covering nine tenths of the page or more hides what lies under it: the
    /// page gets one "covered" verdict, not graded.</summary>
    internal static IEnumerable<GradeVerdict> FullPageVerdicts(PageOutline page, Dictionary<int, List<PdfRule>>? rules)
    {
        if (!OutlineGrader.CoveredPageApart || page.Width <= 0 || page.Height <= 0) yield break;
        foreach (var block in page.Blocks)
            foreach (var picture in block.Pictures.Concat(block.Cells.SelectMany(c => c.Pictures)))
            {
                double w = Math.Min(picture.Left + picture.Width, page.Width) - Math.Max(picture.Left, 0);
                double h = Math.Min(picture.Top + picture.Height, page.Height) - Math.Max(picture.Top, 0);
                if (w <= 0 || h <= 0 || w * h < 0.9 * page.Width * page.Height) continue;
                yield return new GradeVerdict("covered", page.Page, block.Location, 0, 0, picture.Kind,
                    $"full-page picture {picture.Left:F1},{picture.Top:F1}-{picture.Left + picture.Width:F1},{picture.Top + picture.Height:F1}",
                    picture.Left, picture.Top, picture.Width, picture.Height);
                yield break;
            }
    }

    /// <summary>A horizontal PDF rule drawn through the middle of a text line (between 30 and 70
    /// percent of its height, over at least half its drawn width) clashes with its ink: one
    /// "ink-clash" verdict per such line, not counted as a failure.</summary>
    internal static IEnumerable<GradeVerdict> InkClashVerdicts(PageOutline page, Dictionary<int, List<PdfRule>>? rules)
    {
        if (rules?.GetValueOrDefault(page.Page) is not { Count: > 0 } own) yield break;
        foreach (var block in page.Blocks)
            foreach (var line in block.LineBoxes.Concat(block.Cells.SelectMany(c => c.LineBoxes)))
            {
                if (string.IsNullOrWhiteSpace(line.Text) || line.Vertical || line.Height <= 0) continue;
                double drawn = line.Width * Math.Clamp(line.Fill, 0, 1);
                var rule = own.FirstOrDefault(r => r.Horizontal
                    && r.At >= line.Top + 0.3 * line.Height && r.At <= line.Top + 0.7 * line.Height
                    && Math.Min(r.To, line.Left + drawn) - Math.Max(r.From, line.Left) >= 0.5 * drawn);
                if (rule == null) continue;
                yield return new GradeVerdict("ink-clash", page.Page, block.Location, 0, 0, line.Text,
                    $"pdf rule y {rule.At:F1} x {rule.From:F1}–{rule.To:F1} through the line",
                    line.Left, line.Top, Math.Max(0.5, drawn), line.Height);
            }
    }
}
