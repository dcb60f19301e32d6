using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;

namespace ValsaNix.Services;

/// <summary>
/// HWP COM 백엔드 구현.
/// </summary>
public partial class HwpComService : IHwpComService, IHwpDocumentWindows
{
    /// <summary>
    /// 문단 텍스트를 선택한 뒤 CharShape 파라미터의 항목 값을 읽는다. 실패하면 null.
    /// </summary>
    private static int? Shape(dynamic h, int list, int para, string item)
    {
        try
        {
            ParagraphText((object)h, list, para, out int start, out int end);

            h.SetPos(list, para, start);
            // An empty paragraph has nothing to select; the caret position alone then decides
            // which formatting is read.
            if (end > start)
            {
                if (!(bool)h.SelectText(para, start, para, end)) return null;
            }

            try
            {
                // The action object reads the current selection's formatting; GetDefault fills the
                // set from it, so the selection must already be in place.
                dynamic a = h.CreateAction("CharShape");
                dynamic act = a.CreateSet();
                a.GetDefault(act);
                return (bool)act.ItemExists(item) ? Convert.ToInt32(act.Item(item)) : null;
            }
            finally
            {
                // Runs even after an early return or exception so the selection is cleared before
                // the caller moves on.
                h.HAction.Run("Cancel");
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                         or RuntimeBinderException
                                         or InvalidCastException)
        {
            // Any failure of the call or cast yields null, the same as a missing item.
            return null;
        }
    }

    /// <summary>
    /// HWP 특수 공백 글자(NBSP, U+2007)의 항목 이름. 해당하지 않으면 null.
    /// </summary>
    internal static string? SpecialSpaceElement(char c) =>
          c == '\u00A0' ? "NBSPACE"
        : c == '\u2007' ? "FWSPACE"
        : null;

    /// <summary>
    /// 특수 공백을 일반 공백으로 바꾸고 그 위치와 항목 이름을 돌려준다.
    /// </summary>
    internal static (string NoSpaceText, List<(int Offset, string Item)> Overrides) SplitSpecialSpaces(string text) {
        var overrides = new List<(int, string)>();
        char[] buffer = text.ToCharArray();
        for (int i = 0; i < buffer.Length; i++)
        {
            if (SpecialSpaceElement(buffer[i]) is string item)
            {
                overrides.Add((i, item));
                buffer[i] = ' ';
            }
        }
        return (new string(buffer), overrides);
    }

    /// <summary>텍스트에 특수 공백이 있는지 확인한다.</summary>
    internal static bool HasSpecialSpaces(string text) =>
        text != null && text.Any(c => SpecialSpaceElement(c) is not null);
}
