/*
 * Reads and applies character formatting on a range inside one paragraph through the dynamic HWP
 * automation object. The range methods move the caret, select from..to, act on the selection, then
 * run Cancel in a finally block so the selection is dropped even if that step throws. The read
 * methods turn listed failures into null, while ApplyTo lets exceptions propagate.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;
using ValsaNix.Models;

namespace ValsaNix.Services;

public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    internal static int? ScriptOf(dynamic hwp, int list, int paragraph, int from, int to)
    {
        try
        {
            hwp.SetPos(list, paragraph, from);
            if ((bool)hwp.SelectText(paragraph, from, paragraph, to))
            {
                try
                {
                    dynamic ch = hwp.CharShape;
                    object sup = ch.Item("SuperScript");
                    object sub = ch.Item("SubScript");
                    int? s1 = sup == null ? null : Convert.ToInt32(sup);
                    int? s2 = sub == null ? null : Convert.ToInt32(sub);
                    // A 1 in either flag wins; both 0 gives 0; any other mix, such as 0 and null,
                    // gives -1.
                    if (s1 == 1 || s2 == 1)
                        return 1;
                    return s1 == 0 && s2 == 0 ? 0 : -1;
                }
                finally
                {
                    hwp.HAction.Run("Cancel");
                }
            }
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException or FormatException)
        {
        }
        // This is reached when SelectText reports false or a listed exception is swallowed.
        return null;
    }

    private static bool ApplyTo(dynamic hwp, int list, int paragraph, int from, int to, CharShapeRequest shape)
    {
        hwp.SetPos(list, paragraph, from);
        if ((bool)hwp.SelectText(paragraph, from, paragraph, to))
        {
            try
            {
                return shape.ApplyToSelection(hwp);
            }
            finally
            {
                hwp.HAction.Run("Cancel");
            }
        }

        // The selection failed, so nothing was applied.
        return false;
    }

    internal static int? StrikeoutShapeAtCaret(dynamic hwp)
    {
        try
        {
            object t = hwp.CharShape.Item("StrikeOutShape");
            // A null property and a failed read both yield null.
            return t == null ? null : Convert.ToInt32(t);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException or FormatException)
        {
            return null;
        }
    }
}
