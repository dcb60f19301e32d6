using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// Returns one (index, start, count) per section; the last section runs to lastPara. Sections
    /// with no paragraph found stay out, so index is the section number, not the list position.
    /// </summary>
    private static List<(int index, int start, int count)>? SectionStarts(dynamic h)
    {
        h.SetPos(0, 0, 0);   // body start, not header/footer
        h.MovePos(3, 0, 0);  // document end
        h.GetPos(out int lastList, out int lastPara, out int _);
        h.SetPos(0, 0, 0);

        h.KeyIndicator(out int _, out int firstSection, out int _, out int _,
            out int _, out int _, out short _, out string _);

        int SectionOf(int para) => (int)h.GetParentListInfo(para);

        int lastSection = SectionOf(lastPara);
        var starts = new List<(int list, int para)> { (firstSection, 0) };
        int from = 0;
        // Each search starts at the previous section's start because the section number only grows
        // with the paragraph number.
        for (int s = firstSection + 1; s <= lastSection; s++)
        {
            // Binary search: first paragraph that belongs to section s or later
            int lo = from, hi = lastPara;
            // The loop keeps lo below section s and hi at or above it, so hi ends on the first
            // paragraph of s or later.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (SectionOf(mid) >= s) hi = mid;
                else lo = mid;
            }
            // If hi is already past s, section s has no paragraph of its own and gets no entry.
            if (SectionOf(hi) == s) starts.Add((s, hi));
            from = hi;
        }
        return starts.Select((t, i) => (t.list, t.para, (i == starts.Count - 1 ? lastPara + 1 : starts[i + 1].para) - t.para)).ToList();
    }

    private static int? FirstOutlineParagraph(dynamic h, int first, int count)
    {
        for (int i = first; i < first + count; i++)
        {
            // Stops at the first paragraph the caret cannot move to, so a count past the end
            // returns null.
            if (!(bool)h.SetPos(0, i, 0)) break;
            if (Convert.ToInt32(h.ParaShape.Item("HeadingType")) == 1) return i;
        }
        return null;
    }

    private static List<OutlineNumberingLevel> ReadOutlineNumberingAtCaret(dynamic h)
    {
        dynamic action = h.CreateAction("OutlineNumber");
        dynamic numberings = action.CreateSet();
        action.GetDefault(numberings);
        return ReadOutlineShape(numberings.Item("OutlineShape"));
    }
}
