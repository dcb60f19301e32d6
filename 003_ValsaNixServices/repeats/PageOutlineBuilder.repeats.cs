// Left out of the build (see README): pieces that repeat members kept elsewhere.

// ---- from src/PageOutlineBuilder.4.cs, lines 147-258: PicturesOn and VerticalInlinePictures, another generation of the picture model (HwpxPicture X/Y/Nested/ParentIndex/ChildOfGroup/GroupIndex/RelativeTo/Page, HwpxCell.MapParagraph/Margins, yields HwpxPicture as OutlinePicture); BodyPicturesOn now goes through CellPictures (PageOutlineBuilder.CellPictures), the same job on the current model
    /// <summary>TEST seam. Yields (kind, picture) for picture-like objects on
    /// the page. image and ole in the flow: a container's own body emits
    /// them (its graphics are compare-irrelevant, 23-9, 5-person); inline,
    /// absolute or anchored container stays visible.
    /// Float-flow pictures are emitted like inline pictures but face the host paragraph
    /// margins (page margin when the host lies outside a named body area), without any
    /// document-specific key or cut site: the embedded-table excision,
    /// the body-wide TORG=COL offset and the extra-column chain-source vertical placement
    /// are
    /// measured Hancom behavior (KIPRIS observation/024, p320 -- 8.7 golden dumps);
    /// it is 98.6% of the residual pool, so per-picture identity would have been
    /// the whole answer.</summary>
    private static IEnumerable<OutlinePicture> PicturesOn(HwpxLayoutModel model,
        IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table, HwpxCell cell,
        double contentX, double contentY, int page,
        int origin, int? bodyIndex = null, HwpxPage? geometry = null)
    {
        // identity rides INLINE, never a container-reset side channel
        // (object/0067: the kind-keyed text+holder variants were 53% of the
        // host's PAYLOAD identities -- §17.3).
        for (var pi = 0; pi < (cell.Pictures?.Count ?? 0); pi++)
        {
            var o = cell.Pictures![pi];
            // A nested child takes its parent's anchor, with offsets summed as parent offset plus
            // its own X/Y. If no parent has ParentIndex, the child passes on unchanged.
            if (o.Nested)
            {
                // parent absolutely placed: the haptic test module is a CHILD picture
                // inside it
                var parent = cell.Pictures.FirstOrDefault(v => v.Index == o.ParentIndex);
                if (parent is not null)
                {
                    o = o with {
                        HorzRelTo = parent.HorzRelTo, HorzAlign = parent.HorzAlign,
                        HorzOffset = parent.HorzOffset + o.X,
                        VertRelTo = parent.VertRelTo, VertAlign = parent.VertAlign,
                        VertOffset = parent.VertOffset + o.Y, Nested = false };
                }
            }
            // Group children are shifted by the group origin. A child whose InGroupIndex is
            // negative falls through to the plain path below.
            if (o.ChildOfGroup && o.InGroupIndex >= 0)
            {
                // Y is the one signed axis: the group's y+height overflow ABOVE the
                // group cell's top, authored to ride the cell view's LOWER border
                // (e.g. -1062 over a 37771 cell = its FIXED 1874 bottom margin)
                // and resolves to leftover below, not a box above the page.
                var group = cell.Pictures.FirstOrDefault(v => v.GroupIndex == o.InGroupIndex);
                if (group is not null)
                {
                    // the x= side of the identical test lost a 1yb image by 30 HWPUNIT (x offset -30,
                    // overflow 212, resolved is_case). One uniform y + x test.
                    var room = 0;
                    if (geometry is not null)
                    {
                        var run = cell.Pictures.Where(v => v.ChildOfGroup &&
                            v.Paragraph == group.Paragraph).ToList();
                        // The pair test halves each overlap and compares it with 4.5, so two
                        // children must share at least 9 mm of width. Every child must also reach
                        // past the page's left edge less 0.05 mm, and the tallest child must be at
                        // least 3214 units. Only then is the group's top margin added.
                        if (run.Count >= 2 && group.HorzRelTo is "COLUMN" or "PARA"
                            && geometry is not null
                            && run.All(v => geometry.Left < Mm(contentX + v.HorzOffset) + Mm(v.Width)
                                + 0.05) &&
                            run.SelectMany(v => run.Where(u => u.Index != v.Index).Select(u => 0.5 * Math.Max(0d,
                                Math.Min(Mm(contentX + v.HorzOffset) + Mm(v.Width), Mm(contentX + u.HorzOffset) + Mm(u.Width))
                                - Math.Max(Mm(contentX + v.HorzOffset), Mm(contentX + u.HorzOffset))))).Any(v =>
                                v >= 4.5) &&
                            run.Max(v => v.Height) >= 3214)
                        {
                            room = group.MarginTop;
                        }
                    }
                    yield return o with {
                        X = o.X + group.GroupX,
                        Y = o.Y + group.GroupY + Math.Max(0, room), Nested = false,
                        RelativeTo = group.HorzRelTo == "COLUMN" &&
                        cell.Pictures.Count(v => v.ChildOfGroup &&
                            v.Paragraph == group.Paragraph) >= 2 ? "CONTENT" : "BODY",
                        VertRelTo = group.VertRelTo,
                        VertAlign = group.VertAlign, VertOffset = group.VertOffset };
                }
            }
            else if (!o.Kind.StartsWith("image-FA_GROUP"))
            {
                // origin 1 keeps the picture's paragraph index as is; any other origin maps it
                // through the cell.
                yield return o with { Paragraph = origin == 1 ? o.Paragraph : cell.MapParagraph(o.Paragraph) };
            }
        }
    }

    /// <summary>TEST seam: the reverse reading-order SHEET board -- verified
    /// byte-for-byte on 2021-2081. 90-deg-right cells stacked bottom-up,
    /// top-margin-locked, centered on the 1404-unit sheet.</summary>
    private static IEnumerable<OutlinePicture> VerticalInlinePictures(
        HwpxLayoutModel model, IReadOnlyList<LayoutAuditParagraph> audit, HwpxTable table,
        HwpxCell cell, double right, double textTop, int page)
    {
        foreach (var o in cell.Pictures ?? [])
        {
            // Every picture in the cell gets the same X and Y, right-aligned inside the cell's
            // right margin at the top margin.
            yield return o with {
                Kind = $"{o.Kind}-object", Page = page,
                X = right - Mm(cell.Margins.Right) - o.Width,
                Y = textTop + Mm(cell.Margins.Top),
                RelativeTo = "FIXED" };
        }
    }


// ---- from src/PageOutlineBuilder.4.cs, lines 112-144: body of EmbeddedLines, another generation (HwpxCaption.Direction/Paragraph, HwpxLineSeg.Indent/Height, paragraph Style, an 11-argument OutlineLine); rewritten in place for the current HwpxCaption and OutlineLine
        // markFirst: the caller verified this held CELL indent as the host
        // body's included-paragraph authored margin reappearing embedded
        // (same paragraph table, l2 = body l3 exactly, page 340); paragraph
        // margin tuples differ, so identity alone stays deliberately out.
        var right = text is null ? 0 : text.Width;
        // A ToLeft caption shifts left by its full width and a Center caption by half of it, so
        // Width 4000 Center gives -2000.
        var shift = text is null ? 0 : text.Direction == "ToLeft" ? -text.Width :
            text.Direction == "Center" ? -text.Width / 2 : 0;
        bool covered = text is null && !EmbeddedObjects; // pictures only: objects travel unpromoted
        // With EmbeddedIndent off, caption lines are emitted only when the caption paragraph has a
        // nonzero indent, left or right margin.
        if (!EmbeddedIndent && text is not null)
        {
            var v = model.Paragraphs[text.Paragraph].Style;
            covered = v.IndentPt == 0 && v.LeftPt == 0 && v.RightPt == 0;
        }
        if (!covered)
        for (var l = 0; l < (text?.Lines.Count ?? 0); l++)
        {
            // payload flag: caption line 0 of a multi-line caption = first
            // rendered payload line, is_follow canon graduated
            // (layout_objpost.rs predicted equality, 6-0004 4.1mm vs doc leader
            // 0.4mm); holding-line and early lines exact.
            var payload = markFirst || (l == 0 && text!.Lines.Count > 1);
            bool cross = false;
            // Indent and shift are summed in layout units before Mm, so each coordinate is rounded
            // once.
            yield return new OutlineLine(Mm(left + text!.Lines[l].Indent + shift),
                Mm(top + text.Lines[l].VertPos), Mm(text.Lines[l].HorzPos),
                Mm(right), Mm(text.Lines[l].Height), key, l, payload,
                RelativeTo: "CHAR", Baseline: Mm(text.Lines[l].Baseline), CrossFlush: cross);
        }
