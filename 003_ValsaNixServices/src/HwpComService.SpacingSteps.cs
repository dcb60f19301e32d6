/*
 * Changes character formatting of one paragraph through a dynamic automation object. SetSpacings
 * and Step both select the span between the offsets ParagraphText returns, act on that selection,
 * and then run Cancel in a finally block. Lines counts the lines ParagraphFitReader reports for
 * the paragraph.
 */
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    private static void SetSpacings(object h, int list, int para, int[] values)
    {
        ParagraphText(h, list, para, out var actual, out var active);
        // An empty or reversed span returns here, so nothing is selected or changed.
        if (active <= actual) return;
        ((dynamic)h).SetPos(list, para, actual);
        if ((bool)((dynamic)h).SelectText(para, actual, para, active))
        {
            try
            {
                var charShape = ((dynamic)h).CreateAction("CharShape");
                var set = charShape.CreateSet();
                charShape.GetDefault(set);
                // Each value is paired with SpacingItems by the same index, so values must not be
                // longer than SpacingItems.
                for (var i = 0; i < values.Length; i++) set.SetItem(SpacingItems[i], values[i]);
                charShape.Execute(set);
            }
            finally { ((dynamic)h).HAction.Run("Cancel"); }
        }
    }

    private static int Lines(object h, int list, int para) => ParagraphFitReader.ReadLines(h, list, para).Count;

    private static bool Step(object h, int list, int para, string action, bool down)
    {
        ParagraphText(h, list, para, out var actual, out var active);
        if (active <= actual) return false;
        ((dynamic)h).SetPos(list, para, actual);
        if (!(bool)((dynamic)h).SelectText(para, actual, para, active)) return false;
        // For example, action "Spacing" with down true runs "SpacingDecrease", and the result of
        // that Run call is returned.
        try { return (bool)((dynamic)h).HAction.Run(action + (down ? "Decrease" : "Increase")); }
        finally { ((dynamic)h).HAction.Run("Cancel"); }
    }
}
